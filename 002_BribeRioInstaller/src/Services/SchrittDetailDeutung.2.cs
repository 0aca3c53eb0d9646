/*
 * Turns a step's detail into a SchrittDetail that holds a TextBaustein key with values, so the run
 * tab can show localized text instead of the services' raw strings. The step overload of Deute
 * uses the structured DetailSchluessel when there is one, mapping it through Kurzform or passing
 * it on unchanged. Otherwise it falls back to the string overload, which tries exact phrases
 * first, then prefixes, then the regex patterns in order. Text that nothing recognizes gives null.
 * ClaudeHinweis separately reduces the final Claude note to one of three keys.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BribeRio.Installer.Services;

/// <summary>
/// Übersetzt die vorformulierten Detailtexte der Dienste in <see cref="SchrittDetail"/>, damit der
/// Reiter „Durchlauf“ sie nicht roh zeigt.
/// </summary>
public static class SchrittDetailDeutung
{
    /// <summary>Bekannte Kurzformen für besonders formelhafte Meldungen.</summary>
    private static readonly IReadOnlyDictionary<string, string> Kurzform = new Dictionary<string, string>(StringComparer.Ordinal)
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
    /// Matches "a / b MB", anchored at both ends, with a dot or comma decimal in either number; for
    /// "12,5 / 300 MB" the group a is "12,5" and the group b is "300".
    /// </summary>
    private static readonly Regex MbVonMb = new(@"^\s*(?<a>\d+(?:[.,]\d+)?)\s*/\s*(?<b>\d+(?:[.,]\d+)?)\s*MB\s*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a single "a MB" and nothing else; "MB" is case-sensitive.
    /// </summary>
    private static readonly Regex NurMb = new(@"^\s*(?<a>\d+(?:[.,]\d+)?)\s*MB\s*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Anchored only at the start, so any text after "heruntergeladen" is allowed.
    /// </summary>
    private static readonly Regex MbGeladen = new(@"^\s*(?<a>\d+(?:[.,]\d+)?)\s*MB heruntergeladen", RegexOptions.CultureInvariant);
    /// <summary>
    /// The lazy name takes everything before the final " gefunden"; "keiner gefunden" never reaches
    /// this pattern because the switch maps it first.
    /// </summary>
    private static readonly Regex Gefunden = new(@"^(?<name>.+?) gefunden$", RegexOptions.CultureInvariant);
    private static readonly Regex MitDatenbank = new(@"^(?<name>.+?) \(Datenbank vorhanden\)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The trailing "…" is one ellipsis character, not three dots, so text ending in "..." does not
    /// match.
    /// </summary>
    private static readonly Regex PaketGeladen = new(@"^(?<name>.+?) wird geladen …$", RegexOptions.CultureInvariant);
    private static readonly Regex PaketInstalliert = new(@"^(?<name>.+?) wird installiert …$", RegexOptions.CultureInvariant);

    /// <summary>Die Detailzeile eines Schritts – bevorzugt strukturiert, sonst gedeutet.</summary>
    /// <remarks>
    /// Strukturierte Schritte tragen <see cref="EinrichtungsSchritt.DetailSchluessel"/> + Werte;
    /// sonst wird der Text gedeutet. In beiden Fällen wird die Kopierphase
    /// mitgereicht (<see cref="SchrittDetail.Kopierphase"/>).
    /// </remarks>
    public static SchrittDetail? Deute(EinrichtungsSchritt schritt)
    {
        // Only a non-null key takes the structured path; a null key falls through to parsing the
        // text.
        if (schritt.DetailSchluessel is { } schluessel)
        {
            // Null values become empty strings, so the TextBaustein never receives a null
            // argument.
            var werte = schritt.DetailWerte.Select(w => w ?? "").ToArray();
            // A key found in Kurzform is swapped for its Lauf key, e.g.
            // "Dienste.Detail.ClaudeNicht" becomes "Lauf.Detail.NichtEingerichtet". Any other key
            // is used as it is.
            return new SchrittDetail(
                Kurzform.TryGetValue(schluessel, out var kurz) ? new TextBaustein(kurz, werte) : new TextBaustein(schluessel, werte),
                schritt.Kopierphase);
        }

        var gedeutet = Deute(schritt.Detail);
        // The string overload sets Kopierphase to false, so the copy made with "with" puts back
        // the step's own flag.
        return gedeutet is null ? null : gedeutet with { Kopierphase = schritt.Kopierphase };
    }

    /// <summary>
    /// Ob ein Schritt das Ergebnis <i>jenes</i> Dienstes ist – gemessen am Schlüssel, nicht am Text.
    /// </summary>
    public static bool IstErgebnis(EinrichtungsSchritt? schritt, string dienstSchluessel)
        => string.Equals(schritt?.DetailSchluessel, dienstSchluessel, StringComparison.Ordinal);

    /// <summary>
    /// Can be called on its own; its results always carry Kopierphase false.
    /// </summary>
    public static SchrittDetail? Deute(string? detail)
    {
        // Null, empty or whitespace-only detail gives no line at all.
        if (string.IsNullOrWhiteSpace(detail)) return null;
        // Trimming lets the exact case labels below match even with surrounding whitespace.
        var text = detail.Trim();

        // Exact ordinal matches. Several phrases share one key: both "Überprüfe …" texts map to
        // Pruefen, and two different unpack texts map to Entpacken.
        switch (text)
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
            case "Installationsprogramm wird geladen …": return Fest("Lauf.Detail.SetupLaden");
            case "Installationsdateien werden entpackt …": return Fest("Lauf.Detail.Entpacken");
            case "SQL Server wird installiert – das dauert einige Minuten …": return Fest("Lauf.Detail.SqlSetupLaeuft");
            case "Download wird vorbereitet …": return Fest("Lauf.Detail.DownloadVorbereiten");
            case "wird installiert …": return Fest("Lauf.Detail.WirdInstalliert");
            case "Extrahiere Update-Dateien...": return Fest("Lauf.Detail.Entpacken");
            case "Überprüfe entpackte Dateien...": return Fest("Lauf.Detail.Pruefen");
            case "Erstelle Sicherungskopie...": return Fest("Lauf.Detail.Sicherung");
            case "Installiere Update-Dateien...": return Fest("Lauf.Detail.Kopieren");
            case "Überprüfe Installation...": return Fest("Lauf.Detail.Pruefen");
        }

        // Case-sensitive prefix checks, reached only when no exact phrase matched; for example
        // "Rollback läuft" gives the Rollback key.
        if (text.StartsWith("Rollback", StringComparison.Ordinal)) return Fest("Lauf.Detail.Rollback");
        if (text.StartsWith("übersprungen", StringComparison.Ordinal)) return Fest("Lauf.Detail.Uebersprungen");
        if (text.StartsWith("nicht eingerichtet", StringComparison.Ordinal)) return Fest("Lauf.Detail.NichtEingerichtet");

        // The patterns are tried in the order below, and the first success returns.
        Match m;
        // "12,5 / 300 MB" gives key Lauf.Detail.MbVonMb with the values 12.5 and 300.
        if ((m = MbVonMb.Match(text)).Success) return new SchrittDetail(new TextBaustein("Lauf.Detail.MbVonMb", Zahl(m, "a"), Zahl(m, "b")), Kopierphase: false);
        if ((m = NurMb.Match(text)).Success) return new SchrittDetail(new TextBaustein("Lauf.Detail.Mb", Zahl(m, "a")), Kopierphase: false);
        // "40 MB heruntergeladen von …" gives Lauf.Detail.MbGeladen with the value 40.
        if ((m = MbGeladen.Match(text)).Success) return new SchrittDetail(new TextBaustein("Lauf.Detail.MbGeladen", Zahl(m, "a")), Kopierphase: false);

        // The captured name is passed on as raw text and is not translated.
        if ((m = MitDatenbank.Match(text)).Success) return new SchrittDetail(new TextBaustein("Lauf.Detail.GefundenMitDatenbank", m.Groups["name"].Value), Kopierphase: false);
        if ((m = Gefunden.Match(text)).Success) return new SchrittDetail(new TextBaustein("Lauf.Detail.Gefunden", m.Groups["name"].Value), Kopierphase: false);
        if ((m = PaketGeladen.Match(text)).Success) return new SchrittDetail(new TextBaustein("Lauf.Detail.PaketLaden", m.Groups["name"].Value), Kopierphase: false);
        if ((m = PaketInstalliert.Match(text)).Success) return new SchrittDetail(new TextBaustein("Lauf.Detail.PaketInstallieren", m.Groups["name"].Value), Kopierphase: false);

        // Unrecognized text gives null, and the step overload then also returns null.
        return null;
    }

    /// <summary>Den festen Claude-Hinweis des Endergebnisses übersetzen.</summary>
    public static TextBaustein? ClaudeHinweis(string? hinweis)
    {
        // Null or blank notes give no hint.
        if (string.IsNullOrWhiteSpace(hinweis)) return null;
        // The checks run in this order. A note containing "sobald der Update-Dienst" gives
        // Spaeter. Any one of the three following phrases gives Nicht. Every other non-blank note
        // falls through to ErsterStart.
        if (hinweis.Contains("sobald der Update-Dienst", StringComparison.Ordinal))
            return new TextBaustein("Lauf.Fertig.Claude.Spaeter");
        if (hinweis.Contains("nicht vorgemerkt", StringComparison.Ordinal) || hinweis.Contains("nicht ermitteln", StringComparison.Ordinal)
            || hinweis.Contains("Bitte in BribeRio unter Einstellungen → „BribeRio für Claude\u201c einrichten.", StringComparison.Ordinal))
            return new TextBaustein("Lauf.Fertig.Claude.Nicht");
        return new TextBaustein("Lauf.Fertig.Claude.ErsterStart");
    }

    /// <summary>
    /// A key with no values, used for the fixed phrases and the prefix matches.
    /// </summary>
    private static SchrittDetail Fest(string schluessel) => new(new TextBaustein(schluessel), Kopierphase: false);

    /// <summary>
    /// Commas are swapped for dots before the culture-invariant parse, so "12,5" becomes 12.5
    /// whatever the current culture is. The regex groups contain only digits with at most one
    /// separator.
    /// </summary>
    private static double Zahl(Match m, string gruppe) => double.Parse(m.Groups[gruppe].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
}
