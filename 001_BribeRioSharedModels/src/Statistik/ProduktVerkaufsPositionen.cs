/*
 * Derives a product's sales price history from stored documents. PasstZumArtikel matches positions
 * by product ID or by trimmed article number. AusBeleg keeps only sales and reversals via
 * IstRueckbuchungOderVerkauf, skips lines without amount, computes unit prices with
 * BelegZeilenRechner and yields one point per line. Neueste orders documents newest first and
 * takes the first N points. LIKE patterns for database prefiltering and the list of
 * revenue-relevant document type names complete the shared contract.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Positionen;

namespace BribeRio.SharedModels.Statistik;

/// <summary>
/// Gemeinsame Filter und Spaltenvertrag für Produkt → Verkaufsgeschichte.
/// Die „Preisentwicklung“ der Zentrale wird aus dieser Quelle neu abgeleitet;
/// historische Sofortdrucke (Historie_DocPositions) bleiben als zweite Stufe eigenständig —
/// nicht in derselben SELECT gemischt (Dedupe Restposten A.2).
/// </summary>
public static class ProduktVerkaufsPositionen
{
    /// <summary>Filter auf eine persistierte Positionszeile (deserialisiert aus Dokumente.Positionen).</summary>
    public static bool PasstZumArtikel(
        DokumentPositionSnapshot? position,
        int produktId,
        string? artikelNr)
    {
        if (position is null)
            return false;

        // An ID match wins; otherwise the article number is still tried, even when produktId is
        // positive.
        if (produktId > 0 && position.ProduktID == produktId)
            return true;

        // Example: artikelNr " AB12 " matches position number "ab12"; an empty number without ID
        // match yields false.
        string? nr = artikelNr?.Trim();
        return !string.IsNullOrEmpty(nr)
            && !string.IsNullOrWhiteSpace(position.ArtikelNr)
            && string.Equals(position.ArtikelNr!.Trim(), nr, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Preispunkte aus persistierten Belegen (gleiche Filter wie der spätere SQL-Pfad).</summary>
    public static IEnumerable<ProductPriceHistoryPointDto> AusBeleg(
        Dokument? beleg,
        int produktId,
        string? artikelNr)
    {
        if (beleg?.Positionen is null || beleg.Positionen.Count == 0)
            yield break;
        // Also sets the reversal flag that every yielded point carries.
        if (!IstRueckbuchungOderVerkauf(beleg, out bool rueckbuchung))
            yield break;

        // With one name part missing, Trim leaves only the other part.
        string kundeName = (beleg.KundeVorname + " " + beleg.KundeNachname).Trim();
        foreach (DokumentPositionSnapshot? p in beleg.Positionen)
        {
            if (!PasstZumArtikel(p, produktId, artikelNr))
                continue;
            if (ZeileOhneBetrag.Ist(p))
                continue;

            // Computed from net unit prices; the resulting unit amounts are then rounded.
            BelegZeilenBetrag betrag = BelegZeilenRechner.Berechne(
                p.Anzahl,
                p.EinzelpreisNetto,
                p.EinzelpreisBrutto,
                p.RabattProzent,
                p.UmsatzsteuerProzent,
                nettoPreise: true);

            // Unit prices round to 2 places away from zero (1.005 becomes 1.01); ZeileNetto is
            // absolute, so direction comes only from IstKorrekturOderStorno.
            yield return new ProductPriceHistoryPointDto
            {
                Datum = beleg.Datum,
                DokumentNr = beleg.Nr > 0 ? beleg.Nr.ToString(CultureInfo.InvariantCulture) : "",
                DokumentId = beleg.ID,
                EinzelpreisNetto = decimal.Round(betrag.StueckNetto, 2, MidpointRounding.AwayFromZero),
                EinzelpreisBrutto = decimal.Round(betrag.StueckBrutto, 2, MidpointRounding.AwayFromZero),
                Menge = p.Anzahl,
                RabattProzent = p.RabattProzent,
                ZeileNetto = Math.Abs(betrag.Netto),
                EkNettoSnapshot = p.EinkaufspreisNettoSnapshot,
                DokumentArt = beleg.DokumentTyp ?? "",
                Quelle = "Dokumente.Positionen",
                KundeId = beleg.KundeId ?? 0,
                KundeName = kundeName,
                IstKorrekturOderStorno = rueckbuchung
            };
        }
    }

    /// <summary>Neueste Punkte zuerst — sortiert nach BelegDatum desc, Top N.</summary>
    public static List<ProductPriceHistoryPointDto> Neueste(
        IEnumerable<Dokument?> belege,
        int produktId,
        string? artikelNr,
        int anzahl)
    {
        if (anzahl <= 0 || belege is null)
            return new List<ProductPriceHistoryPointDto>();

        // Ties on date are ordered by ID; Take counts points, not documents, and lazy expansion
        // stops once enough points exist.
        return belege
            .Where(b => b is not null)
            .OrderByDescending(b => b!.Datum)
            .ThenByDescending(b => b!.ID)
            .SelectMany(b => AusBeleg(b, produktId, artikelNr))
            .Take(anzahl)
            .ToList();
    }

    /// <summary>
    /// Belege, die in Dokumente.Positionen als normale Verkäufe oder Rückbuchungen greifen.
    /// Gutschriften bilden noch keine geprüften Auszahlungs-/Abschluss-Positionen ab; Angebote
    /// sind keine Verkäufe.
    /// </summary>
    public static bool IstRueckbuchungOderVerkauf(Dokument? beleg, out bool rueckbuchung)
    {
        // The out flag stays false on every false return.
        rueckbuchung = false;
        StatistikKlassifikation klassifikation = StatistikRegeln.Klassifiziere(beleg?.DokumentTyp);
        if (beleg is null || !klassifikation.IstUmsatzrelevant)
            return false;

        // Revenue-relevant types without negative effect count as plain sales.
        if (klassifikation.Wirkung != StatistikUmsatzWirkung.Negativ)
            return true;

        // The direction code stored on the document takes precedence over the correction metadata;
        // both missing gives null.
        KorrekturRichtung? richtung = (KorrekturRichtung?)beleg.KorrekturRichtungCode
                                      ?? beleg.CorrectionMetadata?.KorrekturRichtung;
        if (richtung is KorrekturRichtung.Neutral or KorrekturRichtung.SteuerNeutral)
            return false;

        // Every direction except Erhoehend counts as reversal, including null.
        rueckbuchung = richtung.GetValueOrDefault() != KorrekturRichtung.Erhoehend;
        return true;
    }

    /// <summary>Umsatzrelevante Belegtypen, jeweils als Enum-Name und Beschreibung.</summary>
    public static IReadOnlyList<string> Belegtypen { get; } = Enum.GetValues<DokumentArt>()
        .Where(a => StatistikRegeln.Klassifiziere(a).IstUmsatzrelevant)
        .SelectMany(a => new[] { a.ToString(), Beschreibung(a) })
        .Where(s => !string.IsNullOrWhiteSpace(s))
        .Distinct(StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// Returns an empty string when the enum value has no Description attribute; Belegtypen then
    /// drops it.
    /// </summary>
    private static string Beschreibung(DokumentArt art)
    {
        var field = typeof(DokumentArt).GetField(art.ToString());
        return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? "";
    }

    /// <summary>
    /// JSON-LIKE-Muster für den DB-nahen Lookup (grobvorfilter, danach <see cref="PasstZumArtikel"/>).
    /// </summary>
    public static string LikeMusterProduktId(int produktId)
        => $"%\"ProduktID\":{produktId.ToString(CultureInfo.InvariantCulture)}%";

    /// <summary>
    /// Example: "A_1" becomes "%A[_]1%"; a number with any character outside the allowed set
    /// returns null, so no pattern is offered.
    /// </summary>
    public static string? LikeMusterArtikelNr(string? artikelNr)
    {
        string? nr = artikelNr?.Trim();
        if (string.IsNullOrEmpty(nr))
            return null;
        // Nur einfache Nummern (ASCII-Buchstaben, Ziffern, wenige Sonderzeichen); SQL-Wildcards werden maskiert.
        if (nr.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is ' ' or '#' or '-' or '_' or '.' or '/' or ':'))
            return "%" + nr.Replace("[", "[[]", StringComparison.Ordinal)
                .Replace("%", "[%]", StringComparison.Ordinal)
                .Replace("_", "[_]", StringComparison.Ordinal) + "%";
        return null;
    }
}
