using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Community;

/// <summary>
/// Der Qualitäts-Befund für einen Text. Prüft nur, der Text selbst bleibt ungetastet.
/// <see cref="Funde"/> tragen Stelle, Stufe und Art; die Flags leiten sich von ihnen ab, damit ein
/// Aufrufer nicht mit (Text, Stufe)-Paaren hantieren muss.
/// </summary>
public sealed record CommunityTextBefund(IReadOnlyList<CommunityFund> Funde)
{
    public bool HatHarte => Funde.Any(f => f.Stufe == CommunityFundStufe.Hart);
    public bool HatNamen => Funde.Any(f => f.Stufe == CommunityFundStufe.Name);
    public bool HatHinweise => Funde.Any(f => f.Stufe == CommunityFundStufe.Hinweis);

    /// <summary>Kein einziger Fund — auch nicht die leisen Hinweise.</summary>
    public bool Sauber => Funde.Count == 0;

    /// <summary>Die verschiedenen Art-Namen der Funde, ohne Wiederholungen, harte zuerst.</summary>
    public IReadOnlyList<string> Arten => Funde.OrderBy(f => f.Stufe).ThenBy(f => f.Start).Select(f => f.Art)
        .Distinct(StringComparer.Ordinal).ToList();
}

/// <summary>
/// Die aufbereiteten Benutzerangaben der Prüfung: Namenswörter, kleingeschriebene Phrasen,
/// Firmenangaben und Nummernpräfixe als Regex, Artikelnummern. <see cref="Leer"/> ist die Form ohne
/// Benutzerangaben.
/// </summary>
public sealed class CommunityPruefDaten
{
    private CommunityPruefDaten(HashSet<string> namen, HashSet<string> phrasen,
        IReadOnlyList<Regex> firma, Regex praefixe, HashSet<string> artikel)
    {
        Namen = namen;
        Phrasen = phrasen;
        // Longest phrase in words, counted by its single spaces: "müller bau gmbh" gives 3. It is
        // zero when there are no phrases, which keeps Max off an empty set and ends the phrase
        // loop in Pruefe at once.
        PhrasenWoerter = phrasen.Count == 0 ? 0 : phrasen.Max(p => p.Count(c => c == ' ') + 1);
        Firma = firma;
        Praefixe = praefixe;
        Artikel = artikel;
    }

    internal HashSet<string> Namen { get; }
    internal HashSet<string> Phrasen { get; }
    internal int PhrasenWoerter { get; }
    internal IReadOnlyList<Regex> Firma { get; }
    internal Regex? Praefixe { get; }
    internal HashSet<string> Artikel { get; }

    /// <summary>Anzahl der Namenswörter in der Prüfsumme.</summary>
    public int AnzahlNamen => Namen.Count;

    /// <summary>
    /// Bereitet die Benutzerangaben auf. Namen, Firmenangaben, Präfixe und Artikelnummern zählen
    /// Groß/Klein-unabhängig: so schlägt ein Groß-Schreiben des Kunden bei der Zählung nicht durch.
    /// </summary>
    public static CommunityPruefDaten Bereite(IEnumerable<string> namen, IEnumerable<string> firmaAngaben,
        IEnumerable<string> nummernPraefixe, IEnumerable<string> artikelNummern)
    {
        // Name words match regardless of case, so "MÜLLER" in a post hits the entry "Müller".
        // Phrase lowercases both sides, so ordinal comparison is enough for phrases.
        HashSet<string> wortsatz = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> phrasen = new(StringComparer.Ordinal);
        foreach (string angabe in namen)
        {
            if (string.IsNullOrWhiteSpace(angabe)) continue;
            // Only letter runs count, and digits and signs drop out: "Müller & Söhne 2 GmbH" gives
            // Müller, Söhne and GmbH.
            List<string> woerter = CommunityTextPruefung.WortMuster.Matches(angabe).Select(m => m.Value).ToList();
            foreach (string wort in woerter)
            {
                if (CommunityTextPruefung.ZaehltAlsName(wort)) wortsatz.Add(wort);
            }
            // Phrase aus zwei bis sechs Wörtern für die Kombiprüfung. Einwort-Angaben tragen keine.
            if (woerter.Count is >= 2 and <= CommunityTextPruefung.PhraseHoechstWoerter)
                phrasen.Add(CommunityTextPruefung.Phrase(woerter));
            // Dieselbe Phrase noch einmal ohne Rechtsform.
            List<string> ohneRechtsform = woerter.Where(t => !CommunityTextPruefung.IstRechtsform(t)).ToList();
            // "Müller Bau GmbH" also yields "müller bau". "Müller GmbH" leaves one word and adds
            // nothing here.
            if (ohneRechtsform.Count is >= 2 and <= CommunityTextPruefung.PhraseHoechstWoerter)
                phrasen.Add(CommunityTextPruefung.Phrase(ohneRechtsform));
            // Ein Gattungswort allein zählt nur mit voranstehender Anrede, sonst träfe es jede
            // gewöhnliche Prosa ("... im Lager.").
            if (woerter.Count == 1 && woerter[0].Length >= CommunityTextPruefung.NameMindestLaenge
                && CommunityTextPruefung.Gattungswoerter.Contains(woerter[0]))
            {
                // The entry "Koch" becomes "herr koch" and "frau koch".
                phrasen.Add(CommunityTextPruefung.Phrase(["herr", woerter[0]]));
                phrasen.Add(CommunityTextPruefung.Phrase(["frau", woerter[0]]));
            }
        }

        List<Regex> firma = [];
        foreach (string angabe in firmaAngaben.Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => a.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Words are joined by \s+, so extra spaces or a line break between them still match.
            // The lookarounds keep the entry "Muster" from hitting inside "Mustermann".
            if (angabe.Length >= CommunityTextPruefung.NameMindestLaenge)
                firma.Add(new Regex(@"(?<![\p{L}\p{N}])"
                    + string.Join(@"\s+", angabe.Split((char[]?) null, StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape))
                    + @"(?![\p{L}\p{N}])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                    CommunityTextPruefung.Grenze));
        }

        // Longer prefixes come first in the alternation. At least two digits must follow, with at
        // most one space, dash or slash between: "RE-2026" hits and "RE-7" does not.
        List<string> praefixe = nummernPraefixe.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim())
            .Where(p => p.Any(char.IsLetter))              // nur Kürzel wie "R-" oder "INV", nicht "2026-2"
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(p => p.Length)
            .Select(Regex.Escape).ToList();
        Regex? praefixMuster = praefixe.Count == 0 ? null : new Regex(
            @"(?<![\p{L}\p{N}])(?:" + string.Join("|", praefixe) + @")[ \-/]?\d{2,}",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, CommunityTextPruefung.Grenze);

        // Entries shorter than four characters or without a digit are dropped: "A-12" stays, while
        // "ABCD" and "12" go.
        HashSet<string> artikel = new(artikelNummern.Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => a.Trim()).Where(a => a.Length >= 4 && a.Any(char.IsDigit)), StringComparer.OrdinalIgnoreCase);

        return new CommunityPruefDaten(wortsatz, phrasen, firma, praefixMuster, artikel);
    }

    /// <summary>Die Form ohne Benutzerangaben.</summary>
    public static CommunityPruefDaten Leer { get; } = Bereite([], [], [], []);
}

/// <summary>
/// Die Qualitätsprüfung eines Textes, bevor er zur Community hinausgeht: fester Firmenname, bekannte
/// Kundennamen, Beträge, Beleg- und Artikelnummern. Akzente gehören zum Wort (<see cref="WortMuster"/>).
/// Filtert nichts: der Text bleibt, wie er ist.
/// </summary>
public static class CommunityTextPruefung
{
    /// <summary>Die Art-Namen der Funde.</summary>
    public const string Firma = "firma";
    public const string Name = "name";
    public const string Betrag = "betrag";
    public const string Belegnummer = "belegnummer";
    public const string Artikelnummer = "artikelnummer";

    /// <summary>
    /// This minimum is shared by name words, firm entries and the generic-word phrases.
    /// </summary>
    public const int NameMindestLaenge = 4;
    /// <summary>
    /// Entries with more words give no phrase. This also bounds the phrase search in Pruefe.
    /// </summary>
    internal const int PhraseHoechstWoerter = 6;

    /// <summary>
    /// This is the match timeout for the patterns that can backtrack. A timeout in Sammle turns the
    /// whole text into one finding.
    /// </summary>
    internal static readonly TimeSpan Grenze = TimeSpan.FromMilliseconds(250);

    /// <summary>Die Buchstaben mit ihren Akzenten: ein blankes <c>\w</c>/<c>[a-zA-ZäöüÄÖÜß]</c> reißt "Müller" in "M"+"ller".</summary>
    internal static readonly Regex WortMuster = new(@"\p{L}[\p{L}\p{M}]*", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// A token starts and ends with a letter or digit and may hold - . / inside. So "1234." yields
    /// "1234", and "A-1234" stays one token that the entry "1234" does not match.
    /// </summary>
    private static readonly Regex ArtikelMuster = new(@"[\p{L}\p{N}](?:[\p{L}\p{N}\-./]*[\p{L}\p{N}])?",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// The currency may stand before or after the number, with at most one whitespace: "€ 12,50",
    /// "12.50 EUR", "$5". A bare number is no finding.
    /// </summary>
    private static readonly Regex BetragMuster = new(
        @"(?<![\p{L}\p{N}])(?:(?:€|EUR|USD|CHF|GBP|£|\$)\s?\d[\d.,]*|\d[\d.,]*\s?(?:€|EUR|USD|CHF|GBP|£|\$))",
        RegexOptions.CultureInvariant, Grenze);

    /// <summary>
    /// These are compared against whole words, so "GmbH &amp; Co. KG" loses GmbH, Co and KG.
    /// </summary>
    private static readonly HashSet<string> Rechtsformen = new(StringComparer.OrdinalIgnoreCase)
        { "gmbh", "mbh", "ag", "kg", "ohg", "ug", "gbr", "ek", "co", "kgaa", "se",
          "inh", "haftungsbeschränkt", "partg", "eg", "ev" };

    /// <summary>
    /// Gebräuchliche Sammelwörter, die nie als eigene Namensangabe zählen: sie kommen in gewöhnlicher
    /// Prosa vor — "klein" steht in jedem dritten Satz.
    /// </summary>
    internal static readonly HashSet<string> Gattungswoerter = new(StringComparer.OrdinalIgnoreCase)
    {
        "klein", "lange", "lang", "braun", "schwarz", "weiss", "weiß", "koch", "kaiser", "könig", "wolf",
        "fuchs", "vogel", "berg", "busch", "hahn", "sommer", "winter", "frank", "ernst", "service", "handel",
        "technik", "elektro", "elektrik", "haus", "gruppe", "team", "partner", "verwaltung", "vertrieb",
        "kunde", "kunden", "lieferant", "firma", "office", "omni", "briberio", "rechnung", "lager", "artikel",
        "holding", "international", "europe", "germany", "deutschland", "nord", "west", "zentrale", "zentrum",
        "center", "shop", "online", "digital", "media", "logistik", "transport", "versand", "metall", "holz",
        "druck", "praxis", "hotel", "garten", "sanitär", "heizung", "werkstatt", "gesellschaft", "verein",
        "stiftung", "institut", "schule", "kanzlei", "beratung", "consulting", "dienst", "dienste", "systeme",
        "systemhaus", "software", "computer", "daten", "energie", "solar", "immobilien", "produktion",
        "fertigung", "maschinen", "anlagen", "bauunternehmen", "neue", "stadt", "werke", "solutions",
    };

    internal static bool IstRechtsform(string wort) => Rechtsformen.Contains(wort);

    /// <summary>Die Phrasenform einer Wortfolge: kleingeschrieben, durch Leerzeichen getrennt.</summary>
    internal static string Phrase(IEnumerable<string> woerter) =>
        string.Join(' ', woerter.Select(w => w.ToLowerInvariant()));

    /// <summary>Zählt als eigene Namensangabe: lang genug, keine Rechtsform, kein Gattungswort.</summary>
    internal static bool ZaehltAlsName(string wort) => wort.Length >= NameMindestLaenge
        && !Rechtsformen.Contains(wort) && !Gattungswoerter.Contains(wort);

    /// <summary>
    /// Prüft Titel und Text auf feste Angaben. Die Muster kommen bereits aufbereitet
    /// (<see cref="CommunityPruefDaten.Bereite"/>). Läuft die Zeitgrenze eines Musters ab, gilt der ganze
    /// Text als Fund der jeweiligen Stufe.
    /// </summary>
    public static CommunityTextBefund Pruefe(string titel, string text, CommunityPruefDaten daten)
    {
        // All positions refer to this joined string, where the text starts at titel.Length + 1.
        // The newline keeps the last title word and the first text word apart.
        string gesamt = titel + "\n" + text;
        List<CommunityFund> funde = [];
        // These findings are always recorded as hard.
        foreach (var f in CommunityKiPruefung.Fundstellen(gesamt))
            funde.Add(new CommunityFund(CommunityFundStufe.Hart, f.Art, f.Start, f.Laenge));
        foreach (Regex fmrx in daten.Firma)
            Sammle(funde, CommunityFundStufe.Hart, Firma, gesamt, fmrx);
        if (daten.Namen.Count > 0)
            foreach (Match range in WortMuster.Matches(gesamt))
                if (daten.Namen.Contains(range.Value))
                    funde.Add(new CommunityFund(CommunityFundStufe.Name, Name, range.Index, range.Length));

        if (daten.Phrasen.Count > 0)
        {
            // Starting at each word, every run of 2 to PhrasenWoerter consecutive words is tried.
            List<Match> serie = WortMuster.Matches(gesamt).Cast<Match>().ToList();
            for (int anfang = 0; anfang < serie.Count; anfang++)
            {
                for (int laenge = 2; laenge <= daten.PhrasenWoerter && anfang + laenge <= serie.Count; laenge++)
                {
                    List<Match> folge = serie.GetRange(anfang, laenge);
                    if (!daten.Phrasen.Contains(Phrase(folge.Select(w => w.Value))))
                        continue;
                    // Only runs made solely of short, generic or legal-form words add a finding
                    // here, e.g. "Herr Koch".
                    if (folge.Any(w => daten.Namen.Contains(w.Value)))
                        continue; // kommt ohnehin als Einwortmarke — keine Doppelmarke
                    // The span runs from the first word's start to the last word's end, with
                    // separators included. Runs of different length may overlap.
                    int ende = folge[^1].Index + folge[^1].Length;
                    funde.Add(new CommunityFund(CommunityFundStufe.Name, Name, folge[0].Index,
                        ende - folge[0].Index));
                }
            }
        }
        // Nur Hinweise: Beträge, Beleg- und Artikelnummern.
        Sammle(funde, CommunityFundStufe.Hinweis, Betrag, gesamt, BetragMuster);
        if (daten.Praefixe != null)  Sammle(funde, CommunityFundStufe.Hinweis, Belegnummer, gesamt, daten.Praefixe);
        if (daten.Artikel.Count > 0)
            foreach (Match range in ArtikelMuster.Matches(gesamt))
                if (daten.Artikel.Contains(range.Value))
                    funde.Add(new CommunityFund(CommunityFundStufe.Hinweis, Artikelnummer, range.Index, range.Length));

        // Findings are ordered by position, then by stage at the same position.
        return new CommunityTextBefund(funde.OrderBy(f => f.Start).ThenBy(f => f.Stufe).ToList());
    }

    private static void Sammle(List<CommunityFund> funde, CommunityFundStufe stufe, string art, string text, Regex muster)
    {
        // Läuft die Zeitgrenze ab, gilt der ganze Text als Fund.
        try
        {
            // Matches is evaluated lazily, so a timeout surfaces inside this loop. Findings added
            // before it remain.
            foreach (Match range in muster.Matches(text))
                funde.Add(new CommunityFund(stufe, art, range.Index, range.Length));
        }
        catch (RegexMatchTimeoutException)
        {
            // This span covers the title, the separator and the text.
            funde.Add(new CommunityFund(stufe, art, 0, text.Length));
        }
    }
}
