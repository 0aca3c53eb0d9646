/*
 * Turns what a setup step reports into a TextBaustein, a text key plus values that the view
 * translates. Deute(step) prefers the step's structured DetailSchluessel: known service keys are
 * mapped to "Lauf.Detail" keys through Kurzform, and unknown keys pass through unchanged. Without
 * a key, it falls back to Deute(string), which recognises the German detail text. That method
 * tries exact phrases first, then prefixes, then the regex patterns, in a fixed order. The step's
 * Kopierphase flag is carried into the result on both paths, while ClaudeHinweis separately sorts
 * a hint string into one of three keys by substring.
 */
namespace BribeRio.Installer.Services;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// Macht aus dem, was ein Einrichtungsschritt meldet, einen Textbaustein für die Anzeige.
/// </summary>
/// <remarks>
/// Bevorzugt wird der Schlüssel des Schritts mit seinen Werten; fehlt er, wird der deutsche Detailtext erkannt.
/// </remarks>
public static class SchrittDetailDeutung
{
    /// <summary>Dienst-Schlüssel und der Sprachbaustein, der neben dem Titel steht.</summary>
    private static readonly IReadOnlyDictionary<string, string> Kurzform =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Dienste.Detail.VorhandenerServer"] = "Lauf.Detail.VorhandenerServer",
            ["Dienste.Detail.DatenbankDa"] = "Lauf.Detail.DatenbankDa",
            ["Dienste.Detail.Installiert"] = "Lauf.Detail.Installiert",
            ["Dienste.Detail.InstalliertNeustart"] = "Lauf.Detail.InstalliertNeustart",
            ["Dienste.Detail.WarVorhanden"] = "Lauf.Detail.WarVorhanden",
            ["Dienste.Detail.Angelegt"] = "Lauf.Detail.Angelegt",
            ["Dienste.Detail.Geprueft"] = "Lauf.Detail.Geprueft",
            ["Dienste.Detail.Bereit"] = "Lauf.Detail.Bereit",
            ["Dienste.Detail.BereitNeustart"] = "Lauf.Detail.BereitNeustart",
            ["Dienste.Detail.Uebersprungen"] = "Lauf.Detail.Uebersprungen",
            ["Dienste.Detail.Abgebrochen"] = "Lauf.Detail.Abgebrochen",
            ["Dienste.Detail.NichtVerfuegbar"] = "Lauf.Detail.NichtVerfuegbar",
            ["Dienste.Detail.ClaudeNicht"] = "Lauf.Detail.NichtEingerichtet",
            ["Dienste.Detail.Eingerichtet"] = "Lauf.Detail.Eingerichtet",
            ["Dienste.Sql.Vorbereiten"] = "Lauf.Detail.SetupLaden",
            ["Dienste.Sql.Entpacken"] = "Lauf.Detail.Entpacken",
            ["Dienste.Laufzeit.Laden"] = "Lauf.Detail.PaketLaden",
            ["Dienste.Laufzeit.Installieren"] = "Lauf.Detail.PaketInstallieren",
            ["Dienste.App.Vorbereiten"] = "Lauf.Detail.DownloadVorbereiten",
            ["Dienste.App.Laden"] = "Lauf.Detail.Laedt",
            ["Dienste.App.Installieren"] = "Lauf.Detail.WirdInstalliert",
            ["Dienste.Phase.Entpacken"] = "Lauf.Detail.Entpacken",
            ["Dienste.Phase.Pruefen"] = "Lauf.Detail.Pruefen",
            ["Dienste.Phase.Sichern"] = "Lauf.Detail.Sicherung",
            ["Dienste.Phase.Kopieren"] = "Lauf.Detail.Kopieren",
            ["Dienste.Phase.Rollback"] = "Lauf.Detail.Rollback",
        };

    /// <summary>
    /// Matches a whole "amount / amount MB" text with optional surrounding blanks and a comma or
    /// point as decimal separator, e.g. "12,5 / 80 MB" gives a = "12,5" and b = "80".
    /// </summary>
    private static readonly Regex MbVonMb = new(@"^\s*(?<a>\d+(?:[.,]\d+)?)\s*/\s*(?<b>\d+(?:[.,]\d+)?)\s*MB\s*$", RegexOptions.CultureInvariant);
    private static readonly Regex NurMb = new(@"^\s*(?<a>\d+(?:[.,]\d+)?)\s*MB\s*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Anchored only at the start, so text may follow "heruntergeladen". For example, "35 MB
    /// heruntergeladen (40 %)" still matches with a = "35".
    /// </summary>
    private static readonly Regex MbGeladen = new(@"^\s*(?<a>\d+(?:[.,]\d+)?)\s*MB heruntergeladen", RegexOptions.CultureInvariant);
    /// <summary>
    /// The lazy name group takes everything before the final " gefunden". The exact text "keiner
    /// gefunden" never reaches this pattern because the switch handles it first.
    /// </summary>
    private static readonly Regex Gefunden = new(@"^(?<name>.+?) gefunden$", RegexOptions.CultureInvariant);
    private static readonly Regex MitDatenbank = new(@"^(?<name>.+?) \(Datenbank vorhanden\)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Needs a name, a space and the "…" character. A fixed phrase such as "Installationsprogramm
    /// wird geladen …" would also fit, but the switch catches it earlier and maps it to SetupLaden
    /// instead.
    /// </summary>
    private static readonly Regex PaketGeladen = new(@"^(?<name>.+?) wird geladen …$", RegexOptions.CultureInvariant);
    private static readonly Regex PaketInstalliert = new(@"^(?<name>.+?) wird installiert …$", RegexOptions.CultureInvariant);

    /// <summary>Der Baustein für einen Schritt. <c>null</c> heißt: keiner.</summary>
    public static SchrittDetail? Deute(EinrichtungsSchritt schritt)
    {
        // Erst der Schlüssel: Ist er bekannt, gilt die Kurzform, sonst der Schlüssel selbst.
        if (schritt.DetailSchluessel is { } ganzerSchluessel)
        {
            // Fehlende Werte werden leer eingesetzt.
            var werte = schritt.DetailWerte.Select(w => w ?? "").ToArray();
            // Null entries in DetailWerte have already become empty strings here. An unknown key
            // is handed to the view as it stands, so the view sees the raw service key.
            return Kurzform.TryGetValue(ganzerSchluessel, out var kurz)
                ? new SchrittDetail(new TextBaustein(kurz, werte), schritt.Kopierphase)
                : new SchrittDetail(new TextBaustein(ganzerSchluessel, werte), schritt.Kopierphase);
        }

        // The text path only runs when there is no key. Its result always carries Kopierphase
        // false, so the `with` copies the step's own flag over it.
        if (Deute(schritt.Detail) is not { } deutung)
        {
            return null;
        }
        return deutung with { Kopierphase = schritt.Kopierphase };
    }

    /// <summary>Ob der Schritt genau diesen Dienst-Schlüssel trägt.</summary>
    public static bool IstErgebnis(EinrichtungsSchritt schritt, string dienstSchluessel) =>
        string.Equals(schritt?.DetailSchluessel, dienstSchluessel, StringComparison.Ordinal);

    /// <summary>
    /// Deutet den Claude-Hinweis des Pakets als Baustein. Ohne Hinweis <c>null</c>.
    /// </summary>
    public static TextBaustein? ClaudeHinweis(string? hinweis)
    {
        // A null, empty or blank hint yields no text at all.
        if (string.IsNullOrWhiteSpace(hinweis))
        {
            return null;
        }

        // Erkannt wird am deutschen Text des Pakets.
        if (hinweis.Contains("sobald der Update-Dienst", StringComparison.Ordinal))
        {
            // This check runs first, so a hint containing both this phrase and "nicht vorgemerkt"
            // is reported as the later case.
            return new TextBaustein("Lauf.Fertig.Claude.Spaeter");
        }
        if (hinweis.Contains("nicht vorgemerkt", StringComparison.Ordinal)
            || hinweis.Contains("nicht ermitteln", StringComparison.Ordinal)
            || hinweis.Contains("Bitte in BribeRio unter Einstellungen → „BribeRio für Claude“ einrichten.", StringComparison.Ordinal))
        {
            return new TextBaustein("Lauf.Fertig.Claude.Nicht");
        }
        // Any other non-empty hint, including text matching none of the phrases above, is treated
        // as the first-start case.
        return new TextBaustein("Lauf.Fertig.Claude.ErsterStart");
    }

    /// <summary>
    /// Macht aus dem deutschen Detailtext wieder das, was er meint — einen Baustein, keine Worte.
    /// </summary>
    public static SchrittDetail? Deute(string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail))
        {
            return null;
        }
        // Trimming lets the exact phrases in the switch match despite surrounding whitespace; the
        // regexes below allow it anyway.
        var d = detail.Trim();

        switch (d)
        {
            case "vorhandener Server wird genutzt": return Fest("Lauf.Detail.VorhandenerServer");
            case "Datenbank ist schon da": return Fest("Lauf.Detail.DatenbankDa");
            case "installiert – Neustart empfohlen": return Fest("Lauf.Detail.InstalliertNeustart");
            case "installiert": return Fest("Lauf.Detail.Installiert");
            case "war schon vorhanden": return Fest("Lauf.Detail.WarVorhanden");
            case "angelegt": return Fest("Lauf.Detail.Angelegt");
            case "geprüft": return Fest("Lauf.Detail.Geprueft");
            case "bereit – Neustart empfohlen": return Fest("Lauf.Detail.BereitNeustart");
            case "bereit": return Fest("Lauf.Detail.Bereit");
            case "abgebrochen": return Fest("Lauf.Detail.Abgebrochen");
            case "nicht verfügbar": return Fest("Lauf.Detail.NichtVerfuegbar");
            case "eingerichtet": return Fest("Lauf.Detail.Eingerichtet");
            case "keiner gefunden": return Fest("Lauf.Detail.KeinerGefunden");
            case "vorgemerkt – beim ersten Start": return Fest("Lauf.Detail.VorgemerktErsterStart");
            case "vorgemerkt – sobald angeboten": return Fest("Lauf.Detail.VorgemerktSpaeter");

            // SQL Server.
            case "Installationsprogramm wird geladen …": return Fest("Lauf.Detail.SetupLaden");
            // Two different texts map to the same Entpacken key, the SQL Server one here and the
            // interface phase "Extrahiere Update-Dateien...". Likewise, both check phases lead to
            // Pruefen.
            case "Installationsdateien werden entpackt …": return Fest("Lauf.Detail.Entpacken");
            case "SQL Server wird installiert – das dauert einige Minuten …": return Fest("Lauf.Detail.SqlSetupLaeuft");

            // Die App.
            case "Download wird vorbereitet …": return Fest("Lauf.Detail.DownloadVorbereiten");
            case "wird installiert …": return Fest("Lauf.Detail.WirdInstalliert");

            // Die Phasen der Schnittstelle.
            case "Extrahiere Update-Dateien...": return Fest("Lauf.Detail.Entpacken");
            case "Überprüfe entpackte Dateien...": return Fest("Lauf.Detail.Pruefen");
            case "Erstelle Sicherungskopie...": return Fest("Lauf.Detail.Sicherung");
            case "Installiere Update-Dateien...": return Fest("Lauf.Detail.Kopieren");
            case "Überprüfe Installation...": return Fest("Lauf.Detail.Pruefen");
        }

        // Prefix checks are ordinal and case-sensitive, so "Rollback …" with any continuation
        // matches, but "rollback" does not.
        if (d.StartsWith("Rollback", StringComparison.Ordinal))
        {
            return Fest("Lauf.Detail.Rollback");
        }
        if (d.StartsWith("übersprungen", StringComparison.Ordinal))
        {
            return Fest("Lauf.Detail.Uebersprungen");
        }
        if (d.StartsWith("nicht eingerichtet", StringComparison.Ordinal))
        {
            return Fest("Lauf.Detail.NichtEingerichtet");
        }
        // The amount patterns are tried before the name patterns. For example, "12,5 / 80 MB"
        // becomes MbVonMb with the values 12.5 and 80.
        if (MbVonMb.Match(d) is { Success: true } anteil)
        {
            return new SchrittDetail(new TextBaustein("Lauf.Detail.MbVonMb", Zahl(anteil, "a"), Zahl(anteil, "b")));
        }
        if (NurMb.Match(d) is { Success: true } nur)
        {
            return new SchrittDetail(new TextBaustein("Lauf.Detail.Mb", Zahl(nur, "a")));
        }
        if (MbGeladen.Match(d) is { Success: true } geladen)
        {
            return new SchrittDetail(new TextBaustein("Lauf.Detail.MbGeladen", Zahl(geladen, "a")));
        }
        // A text like "Server (Datenbank vorhanden)" yields GefundenMitDatenbank with the value
        // "Server".
        if (MitDatenbank.Match(d) is { Success: true } mitDb)
        {
            return new SchrittDetail(new TextBaustein("Lauf.Detail.GefundenMitDatenbank", mitDb.Groups["name"].Value));
        }
        if (Gefunden.Match(d) is { Success: true } gefunden)
        {
            return new SchrittDetail(new TextBaustein("Lauf.Detail.Gefunden", gefunden.Groups["name"].Value));
        }
        if (PaketGeladen.Match(d) is { Success: true } paketGeladen)
        {
            return new SchrittDetail(new TextBaustein("Lauf.Detail.PaketLaden", paketGeladen.Groups["name"].Value));
        }
        if (PaketInstalliert.Match(d) is { Success: true } paketInstalliert)
        {
            return new SchrittDetail(new TextBaustein("Lauf.Detail.PaketInstallieren", paketInstalliert.Groups["name"].Value));
        }
        // Unrecognised text gives null, so no detail is shown beside the step.
        return null;
    }

    /// <summary>
    /// A fixed key with no values; Kopierphase keeps its default of false until Deute(step)
    /// overrides it.
    /// </summary>
    private static SchrittDetail Fest(string schluessel) => new(new TextBaustein(schluessel));

    /// <summary>Liest eine Zahl aus dem Detailtext, Komma oder Punkt als Dezimaltrenner.</summary>
    private static double Zahl(Match m, string gruppe) => double.Parse(m.Groups[gruppe].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
}
