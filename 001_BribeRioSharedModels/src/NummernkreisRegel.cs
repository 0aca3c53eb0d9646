namespace BribeRio.SharedModels;

using Enums;
using EnumExtensions;

/// <summary>
/// Nummernbereichs-Regeln je Firma, gemeinsam genutzt von Eingabe (Nr.-Kalender), Dokumenterstellung
/// (<see cref="Dokument.NeuesDokument"/>) und Migration:
/// <list type="bullet">
///   <item>
///     Ein Kreis ohne Präfix gehört zum Raum <c>RECHNUNG#</c> + Datum, sofern er eine Rechnungsart ist —
///     alle Rechnungsarten der Firma mit gleichem Datumsformat teilen dort <b>einen</b> laufenden Nummernkreis.
///     Andere Belegarten ohne Präfix bleiben isoliert.
///   </item>
///   <item>
///     Kreise mit gleichem Präfix und gleichem Datumsformat teilen sich einen Nummernraum.
///   </item>
/// </list>
/// </summary>
public static class NummernkreisRegel
{
    /// <summary>
    /// Same text as the first DatumOptions entry. An empty Datum is mapped to it, so both land in
    /// one number space.
    /// </summary>
    private const string OhneDatum = "Keine";

    /// <summary>Gemeinsamer Präfix-Raum aller Rechnungsarten ohne eigenes Präfix (ohne Datum).</summary>
    public const string RaumRechnungsartenOhnePraefix = "RECHNUNG#";

    /// <summary>Belegarten, die sich (ohne Präfix) einen Nummernkreis teilen.</summary>
    private static readonly string[] Rechnungsarten =
        [
            DokumentArt.Rechnung.GetDescription(),
            DokumentArt.Abschlagsrechnung.GetDescription(),
            DokumentArt.Schlussrechnung.GetDescription(),
            DokumentArt.Stornorechnung.GetDescription(),
            DokumentArt.Rechnungskorrektur.GetDescription(),
            DokumentArt.Gutschrift.GetDescription(),
        ];

    /// <summary>
    /// Trimmed, case-insensitive match against the descriptions above. Null, empty or whitespace is
    /// never an invoice type.
    /// </summary>
    public static bool IstRechnungsart(string? dokumentTyp)
    {
        string typ = (dokumentTyp ?? string.Empty).Trim();
        return typ.Length > 0 && Rechnungsarten.Any(r => string.Equals(r, typ, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Normiert einen Präfix fürs Vergleichen/Gruppieren: getrimmt und groß geschrieben.</summary>
    public static string Vergleichspraefix(string? praefix) => (praefix ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Maps null, "" and whitespace to "Keine", so they and "Keine" give the same key.
    /// </summary>
    private static string Datumsteil(string? datum) =>
        string.IsNullOrWhiteSpace(datum) ? OhneDatum : datum.Trim();

    /// <summary>
    /// Gleicher (nicht leerer, case-insensitiver) Präfix der beiden Kreise — unabhängig vom Datumsformat
    /// (zwei Kreise mit gleichem Präfix und verschiedenen Datumsformaten vergeben doppelte Belegnummern).
    /// </summary>
    public static bool GleichesPraefix(Nummernkreis? a, Nummernkreis? b)
    {
        if (a is null || b is null)
        {
            return false;
        }

        // An empty prefix never matches, so two circles without a prefix do not count as "same
        // prefix".
        string pa = Vergleichspraefix(a.Präfix);
        return pa.Length > 0 && string.Equals(pa, Vergleichspraefix(b.Präfix), StringComparison.Ordinal);
    }

    /// <summary>True, wenn beide Kreise aus demselben Nummernraum (Präfix/Datum) vergeben.</summary>
    public static bool TeilenNummern(Nummernkreis a, Nummernkreis b)
    {
        // A null key means an isolated circle, which shares with no other circle, not even with
        // itself.
        string? raumA = Raumschluessel(a);
        return raumA is not null && string.Equals(raumA, Raumschluessel(b), StringComparison.Ordinal);
    }

    /// <summary>
    /// Nummernraum-Schlüssel eines Kreises: mit eigenem Präfix <c>#PRAEFIX#DATUM</c>; ohne Präfix nur für
    /// Rechnungsarten <see cref="RaumRechnungsartenOhnePraefix"/> + Datum. Sonst <see langword="null"/>
    /// (isolierter Kreis).
    /// </summary>
    /// <remarks>
    /// Der Präfix wird vor dem Schlüssel normiert (<see cref="Vergleichspraefix"/>: trim + Case-Insensitive),
    /// damit Schreibvarianten ("LS-" vs. "ls-", trailing Whitespace) denselben Raum liefern — sonst entstünden
    /// je Variante eigene Ketten und doppelte Belegnummern.
    /// </remarks>
    public static string? Raumschluessel(Nummernkreis? kreis)
    {
        if (kreis is null)
        {
            return null;
        }

        // Datum is upper-cased too, so "jjjj" and "JJJJ" give the same space. Example: prefix "
        // re- " with Datum "JJJJ" gives "#RE-#JJJJ"; an invoice type without a prefix and with an
        // empty Datum gives "RECHNUNG#KEINE".
        string datum = Datumsteil(kreis.Datum).ToUpperInvariant();
        string praefix = Vergleichspraefix(kreis.Präfix);
        if (praefix.Length > 0)
        {
            // The leading "#" keeps prefix keys apart from the prefixless invoice space, even for
            // the prefix "RECHNUNG": "#RECHNUNG#KEINE" against "RECHNUNG#KEINE".
            return "#" + praefix + "#" + datum;
        }

        return IstRechnungsart(kreis.StrDokumentTyp) ? RaumRechnungsartenOhnePraefix + datum : null;
    }

    /// <summary>
    /// Nummernraum-Schlüssel eines Belegtyps: der Raum des passenden Kreises, sonst der Belegtypenname
    /// selbst (isolierter Raum — etwa Belege ohne Kreis-Konfiguration).
    /// </summary>
    public static string RaumVonBelegtyp(IEnumerable<Nummernkreis> kreise, string? dokumentTyp)
    {
        string typ = (dokumentTyp ?? string.Empty).Trim();
        // The first match wins. The type is compared trimmed and case-insensitive here, unlike in
        // KreisVon.
        Nummernkreis? kreis = (kreise ?? Enumerable.Empty<Nummernkreis>())
            .FirstOrDefault(k => k is not null && string.Equals((k.StrDokumentTyp ?? string.Empty).Trim(), typ, StringComparison.OrdinalIgnoreCase));
        // With no matching circle the trimmed type text itself is the key; a null type gives "".
        return Raumschluessel(kreis) ?? typ;
    }

    private static Nummernkreis? KreisVon(IEnumerable<Nummernkreis> kreise, DokumentArt art)
    {
        string typ = art.GetDescription();
        // Exact ordinal match without trimming, so a circle whose type differs in case or spaces
        // is not found here.
        return kreise.FirstOrDefault(k => k is not null && string.Equals(k.StrDokumentTyp, typ, StringComparison.Ordinal));
    }

    /// <summary>
    /// Belegtyp-Gruppenmerkmal: die eigene Belegart plus alle Belegarten, deren Kreis denselben
    /// Nummernraum nutzt wie der Kreis der Belegart.
    /// </summary>
    public static IReadOnlyList<string> Belegtypen(IEnumerable<Nummernkreis> kreise, DokumentArt art)
    {
        string basis = art.GetDescription();
        // The own type always comes first, even when no circle exists for it.
        List<string> ergebnis = [basis];
        List<Nummernkreis> liste = (kreise ?? Enumerable.Empty<Nummernkreis>()).ToList();
        Nummernkreis? eigener = KreisVon(liste, art);
        if (eigener is null)
        {
            return ergebnis;
        }

        foreach (Nummernkreis k in liste)
        {
            // Contains keeps a type name from being added twice when several circles carry it.
            if (k is not null && k != eigener && !string.IsNullOrWhiteSpace(k.StrDokumentTyp)
                && TeilenNummern(eigener, k) && !ergebnis.Contains(k.StrDokumentTyp!, StringComparer.Ordinal))
            {
                ergebnis.Add(k.StrDokumentTyp!);
            }
        }

        return ergebnis;
    }

    /// <summary>
    /// Startnummer des Kreises der Belegart, sofern sie größer als 1 ist; sonst <see langword="null"/>.
    /// </summary>
    public static int? Startnummer(IEnumerable<Nummernkreis> kreise, DokumentArt art)
    {
        int? s = KreisVon((kreise ?? Enumerable.Empty<Nummernkreis>()).ToList(), art)?.Startnummer;
        // Null, 1 and anything lower all give null, which means counting on from the history.
        return s > 1 ? s : null;
    }

    /// <summary>Alle Kreise anderer Belegarten mit gleichem Präfix (unabhängig vom Datumsformat) wie <paramref name="kreis"/> —
    /// eigener ausgenommen (per Referenz).</summary>
    public static IReadOnlyList<Nummernkreis> MitGleichemPraefix(IEnumerable<Nummernkreis> kreise, Nummernkreis? kreis) =>
        kreis is null
            ? Array.Empty<Nummernkreis>()
            : (kreise ?? Enumerable.Empty<Nummernkreis>()).Where(k => k is not null && !ReferenceEquals(k, kreis)
                && !string.Equals(k.StrDokumentTyp, kreis.StrDokumentTyp, StringComparison.Ordinal)
                && GleichesPraefix(k, kreis)).Select(k => k!).ToList();

    /// <summary>
    /// Nächste zu vergebende Nummer: Fortschritt des Nummernraums,
    /// mindestens die Startnummer — deren Wert bzw. die über dem Fortschritt stehende.
    /// </summary>
    public static int NaechsteNr(int? hoechsteVergebene, int? startnummer) =>
        Math.Max(Math.Max(hoechsteVergebene ?? 0, 0) + 1, (startnummer is > 1) ? startnummer.Value : 1);

    /// <summary>
    /// Greift eine Startnummer und liegt der letzte Beleg darunter, wird ein Platzhalter-Beleg mit
    /// <c>Startnummer - 1</c> geliefert, damit die nächste automatisch vergebene Nummer exakt die Startnummer ist.
    /// Ist die Startnummer nicht kleiner als <paramref name="maxNrExklusiv"/>, bleibt es beim letzten Beleg.
    /// </summary>
    public static Dokument? LetzterOderStart(Dokument? letzter, int? startnummer, DokumentArt art, int? maxNrExklusiv = null)
    {
        // True for null as well as for values of 1 or less.
        if (startnummer is not > 1)
        {
            return letzter;
        }

        int vorZiel = startnummer.Value - 1;
        // A missing last document counts as Nr 0. Example with start 100: a last Nr of 99 or
        // higher is returned unchanged; a last Nr of 40 yields a placeholder with Nr 99.
        if ((letzter?.Nr ?? 0) >= vorZiel)
        {
            return letzter;
        }

        // With maxNrExklusiv 100, a start of 100 or more gives no placeholder and the last
        // document is kept.
        if (maxNrExklusiv is not null && startnummer.Value >= maxNrExklusiv.Value)
        {
            return letzter;
        }

        // Only Nr and DokumentTyp are set; all other members keep their Dokument defaults.
        return new Dokument { Nr = vorZiel, DokumentTyp = art.GetDescription() };
    }

    /// <summary>
    /// Prüft, ob eine gewünschte Startnummer zulässig ist: nur, wenn sie grösser ist als die
    /// höchste im Nummernraum bereits vergebene <c>Nr</c> — sonst kollidiert sie mit bestehenden Belegen
    /// und es wird die nächste freie Nummer verwendet (siehe <see cref="NaechsteNr"/>).
    /// </summary>
    public static bool StartnummerZulaessig(int gewuenscht, int? hoechsteVergebene) =>
        gewuenscht >= 1 && gewuenscht > (hoechsteVergebene ?? 0);
}
