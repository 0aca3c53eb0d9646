/*
 * Builds the buyer and delivery addresses for an invoice print from a customer record and an
 * optional document delivery address. Kaeufer fills each field from the customer and normalises
 * the country through LandIso2. Lieferung starts from that buyer address and replaces it with the
 * delivery address when that address has data.
 */
using System;
using BribeRio.SharedModels.Helper;

namespace BribeRio.SharedModels.Services.ERechnung
{
    /// <summary>
    /// Käufer (BG-4) und Lieferung (BG-13 + Lieferland aus ShipTo.Country) für einen Belegdruck.
    /// </summary>
    public static class ERechnungAnschrift
    {
        /// <summary>Ländername beliebiger Form → ISO-2. Ohne Treffer: <paramref name="rueckfall"/>.</summary>
        public static string LandIso2(string? land, string rueckfall = "DE")
        {
            // A failed lookup and a blank code both return the fallback, so null or unknown input
            // yields "DE" unless another fallback is passed.
            if (!CountryLookup.TryGetCode(land ?? string.Empty, out var code) || string.IsNullOrWhiteSpace(code))
            {
                return rueckfall;
            }

            return code.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// When Anrede is exactly "Firma", only Nachname is used; otherwise first and last name are
        /// joined and trimmed, so a missing first name leaves no leading space.
        /// </summary>
        public static string KaeuferName(Kunde kunde) =>
            kunde.Anrede == "Firma"
                ? kunde.Nachname ?? string.Empty
                : ((kunde.Vorname ?? string.Empty) + " " + (kunde.Nachname ?? string.Empty)).Trim();

        public static Anschrift Kaeufer(Kunde kunde) =>
            new(KaeuferName(kunde),
                Zusatz: string.Empty,
                kunde.Strasse ?? string.Empty,
                kunde.PLZ ?? string.Empty,
                kunde.Ort ?? string.Empty,
                LandIso2(kunde.Land));

        /// <summary>Beleglieferadresse mit Rückfällen; <paramref name="lieferlandKey"/> aus <c>AdresseFaktura.Lieferland</c>.</summary>
        public static Anschrift Lieferung(Kunde kunde, BelegLieferadresse? lieferadresse, string? lieferlandKey)
        {
            var kaeufer = Kaeufer(kunde);
            // An empty key keeps the buyer's country, and a key that fails the lookup also falls
            // back to the buyer's country rather than to "DE".
            var iso = string.IsNullOrWhiteSpace(lieferlandKey)
                ? kaeufer.LandIso2
                : LandIso2(lieferlandKey, kaeufer.LandIso2);

            // Without usable delivery data, the buyer address is reused and only its country is
            // replaced by the delivery country.
            if (lieferadresse == null || !lieferadresse.HatDaten)
            {
                return kaeufer with { LandIso2 = iso };
            }

            return new Anschrift(
                Name: string.IsNullOrWhiteSpace(lieferadresse.Name) ? kaeufer.Name : lieferadresse.Name.Trim(),
                Zusatz: lieferadresse.Zusatz?.Trim() ?? string.Empty,
                Strasse: lieferadresse.Strasse?.Trim() ?? string.Empty,
                PLZ: lieferadresse.PLZ?.Trim() ?? string.Empty,
                Ort: lieferadresse.Ort?.Trim() ?? string.Empty,
                LandIso2: string.IsNullOrWhiteSpace(lieferadresse.Land) ? iso : LandIso2(lieferadresse.Land, iso));
        }

        public sealed record Anschrift(
            string Name,
            string Zusatz,
            string Strasse,
            string PLZ,
            string Ort,
            string LandIso2);
    }
}
