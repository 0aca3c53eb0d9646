using BribeRio.SharedModels.Helper;

namespace BribeRio.SharedModels.Services.ERechnung;

/// <summary>
/// Anschriften für die E-Rechnung (XRechnung, EN 16931).
/// Benötigt werden Name, Straße, PLZ, Ort und ein zweistelliger Ländercode.
/// </summary>
public static class ERechnungAnschrift
{
    /// <param name="land">Ländername aus den Kundendaten, zum Beispiel ‚Deutschland‘.</param>
    /// <param name="rueckfall">ISO-Code, wenn das Land nicht erkannt wird.</param>
    public static string LandIso2(string land, string rueckfall = "DE")
    {
        // Unknown, empty or null names return the fallback as given, without trimming or
        // upper-casing. Only a found code is normalised.
        return CountryLookup.TryGetCode(land ?? string.Empty, out var code) && !string.IsNullOrWhiteSpace(code)
            ? code.Trim().ToUpperInvariant()
            : rueckfall;
    }

    /// <summary>
    /// Firmenname, sonst ‚Vorname Nachname‘. Ein leerer Name bleibt leer,
    /// statt einen Platzhalter einzutragen.
    /// </summary>
    public static string KaeuferName(Kunde kunde)
    {
        // Only the exact, case-sensitive salutation "Firma" takes the company name from Nachname.
        // Otherwise Trim removes the space left by a missing first or last name.
        return kunde.Anrede == "Firma"
            ? kunde.Nachname ?? string.Empty
            : ((kunde.Vorname ?? string.Empty) + " " + (kunde.Nachname ?? string.Empty)).Trim();
    }

    public static Anschrift Kaeufer(Kunde kunde)
    {
        // The buyer address never carries an addition; Zusatz is always empty.
        return new Anschrift(
            KaeuferName(kunde),
            string.Empty,
            kunde.Strasse ?? string.Empty,
            kunde.PLZ ?? string.Empty,
            kunde.Ort ?? string.Empty,
            LandIso2(kunde.Land));
    }

    /// <summary>
    /// Lieferanschrift bevorzugen, sonst Kundenanschrift. Ohne Namen in der
    /// Lieferanschrift wird der Name des Käufers verwendet.
    /// Der Länderfallback folgt <paramref name="lieferlandKey"/>; ohne Angabe gilt
    /// das Land der Rechnungsanschrift.
    /// </summary>
    public static Anschrift Lieferung(Kunde kunde, BelegLieferadresse lieferadresse, string lieferlandKey)
    {
        var rechnung = Kaeufer(kunde);
        // A lieferlandKey that cannot be resolved falls back to the billing country, not to "DE".
        var lieferland = string.IsNullOrWhiteSpace(lieferlandKey)
            ? rechnung.LandIso2
            : LandIso2(lieferlandKey, rechnung.LandIso2);
        // Without usable delivery data the billing address is reused, and only the country may
        // differ.
        if (lieferadresse == null || !lieferadresse.HatDaten)
        {
            return rechnung with { LandIso2 = lieferland };
        }

        return new Anschrift(
            string.IsNullOrWhiteSpace(lieferadresse.Name) ? rechnung.Name : lieferadresse.Name.Trim(),
            lieferadresse.Zusatz?.Trim() ?? string.Empty,
            lieferadresse.Strasse?.Trim() ?? string.Empty,
            lieferadresse.PLZ?.Trim() ?? string.Empty,
            lieferadresse.Ort?.Trim() ?? string.Empty,
            string.IsNullOrWhiteSpace(lieferadresse.Land) ? lieferland : LandIso2(lieferadresse.Land, lieferland));
    }

    /// <param name="Zusatz">Institution/Adresszusatz</param>
    public sealed record Anschrift(string Name, string Zusatz, string Strasse, string PLZ, string Ort, string LandIso2);
}
