/*
 * Pure decision and text helpers for the management view, with no UI resources. The state methods
 * map an installed version, a feed version and loading flags to one state value. The repair
 * methods choose which package to restore: the feed package if it matches the installed version,
 * else the installed version from the package store, else the feed package. They also build the
 * confirmation texts that callers show. A stored SQL connection file is read, failing quietly to
 * null. MCP package status and pending wishes are condensed into pill and status texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BribeRio.Installer.Localization;
using BribeRio.SharedModels.Mcp;

namespace BribeRio.Installer.Services;

/// <summary>Die Regeln der Verwaltung, reine Werte ohne Ressourcen oder XAML.</summary>
/// <remarks>
/// Die Bestätigungsfragen werden zurückgegeben, nicht selbst gestellt.
/// </remarks>
public static class VerwaltungsRegeln
{
    /// <summary>
    /// Public page addresses are kept as constants so that callers can open them directly.
    /// </summary>
    public const string UpdatesSeite = "https://vendor-portal.example/updates";
    public const string DownloadSeite = "https://vendor-portal.example/download";
    public const string HandbuchSeite = "https://vendor-portal.example/artikel";
    public const string SupportSeite = "https://vendor-portal.example/support";

    /// <summary>Ablage der einzelnen Updates.</summary>
    public const string PaketAblage = "https://update-storage.example/updates/";

    /// <summary>Adresse der Programmdatei einer einzelnen Version.</summary>
    public static string VersionsUrl(string version) => PaketAblage + "BribeRio_" + version.Trim() + ".zip";

    /// <summary>Die Formate, in denen Datumsfelder des Feeds gelesen werden.</summary>
    private static readonly string[] FeedFormate =
    [
        "dd.MM.yyyy", "d.M.yyyy",
        "dd.MM.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss",
        "yyyy-MM-dd",
        "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-ddTHH:mm:ss.fffZ",
        "o",
    ];

    // ── Stand ─────────────────────────────────────────────────────────────────

    /// <summary>Installiert, feed.json erreichbar, steht die neuere Fassung da.</summary>
    public static AppStand AppStandErmitteln(bool laedt, bool installiert,
        string? installierteVersion, string? feedVersion)
    {
        // The loading flag only matters while there is nothing to compare, so a running load shows
        // as loading instead of as a missing install.
        if (!installiert) return laedt ? AppStand.Laedt : AppStand.NichtInstalliert;
        // A blank feed version means the feed gave nothing usable, so no update check is
        // attempted.
        if (string.IsNullOrWhiteSpace(feedVersion)) return laedt ? AppStand.Laedt : AppStand.FeedFehlt;
        // InstallerVersionCheck.IsUpdateAvailable receives the feed version first and the
        // installed version second; its result alone decides between update and current.
        return InstallerVersionCheck.IsUpdateAvailable(feedVersion, installierteVersion)
            ? AppStand.UpdateVerfuegbar : AppStand.Aktuell;
    }

    /// <summary>Ob der Verwaltungsinstaller selbst aktuell ist oder nicht.</summary>
    public static InstallerStand InstallerStandErmitteln(string? eigeneVersion, string? feedVersion,
        bool selbstupdateAngeboten)
    {
        // Without a feed version the installer's own state stays unknown rather than being
        // reported as current.
        if (string.IsNullOrWhiteSpace(feedVersion)) return InstallerStand.Unbekannt;
        if (!InstallerVersionCheck.IsUpdateAvailable(feedVersion, eigeneVersion)) return InstallerStand.Aktuell;
        // An outdated installer either offers the self-update or points to the website, depending
        // on the caller's flag.
        return selbstupdateAngeboten ? InstallerStand.Selbstupdate : InstallerStand.NeuAufWebsite;
    }

    /// <summary>Gleich, wenn dieselbe Fassung: 3.19 und 3.19.0 sind es, System.Version.Parse nach.</summary>
    public static bool GleicheVersion(string a, string b)
    {
        Version Normal(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        // Blank on either side never counts as equal, which also covers a null installed version
        // passed from the repair choice.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        if (Version.TryParse(a.Trim(), out Version? va) && Version.TryParse(b.Trim(), out Version? vb))
            return Normal(va) == Normal(vb);
        // If either string is not a parsable version, the trimmed texts are compared
        // case-insensitively instead.
        return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    // ── Anzeigekanten ────────────────────────────────────────────────────────

    public static string RelativeZeit(DateTime? zeitpunkt, DateTime jetzt, InstallerSprache sprache)
    {
        // DateTime.MinValue is treated like null, as "never".
        if (zeitpunkt is null || zeitpunkt.Value == DateTime.MinValue) return sprache.T("Verwaltung.Zeit.Nie");
        var spanne = jetzt - zeitpunkt.Value;
        // A negative span from a time in the future also lands here and reads as "just now".
        if (spanne < TimeSpan.FromMinutes(1)) return sprache.T("Verwaltung.Zeit.GeradeEben");
        if (spanne < TimeSpan.FromHours(1)) return sprache.F("Verwaltung.Zeit.VorMinuten", (int)spanne.TotalMinutes);
        // The hours are truncated: 90 minutes gives (int)1.5 = 1 hour.
        if (spanne < TimeSpan.FromDays(1)) return sprache.F("Verwaltung.Zeit.VorStunden", (int)spanne.TotalHours);
        // From one day on, the plain short date in the language's culture is shown instead of a
        // relative time.
        return sprache.F("Verwaltung.Zeit.Am", Datum(zeitpunkt, sprache));
    }

    /// <summary>
    /// The "d" format uses the language's culture; null or MinValue yield an empty string.
    /// </summary>
    public static string Datum(DateTime? datum, InstallerSprache sprache) =>
        datum is null || datum.Value == DateTime.MinValue ? "" : datum.Value.ToString("d", sprache.Kultur);

    /// <summary>Datumsfeld des Feeds in einem der bekannten Formate, sonst null.</summary>
    public static DateTime? FeedDatum(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null
        : DateTime.TryParseExact(text.Trim(), FeedFormate, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AllowLeadingWhite | System.Globalization.DateTimeStyles.AllowTrailingWhite
                | System.Globalization.DateTimeStyles.AllowInnerWhite | System.Globalization.DateTimeStyles.AssumeLocal,
            out DateTime gelesen) ? gelesen : null;

    // ── Reparieren ───────────────────────────────────────────────────────────

    /// <summary>Die Reparatur legt eine Fassung wieder hin: verlangt wird nicht die neueste, sondern die installierte.</summary>
    public sealed record ReparaturQuelle(string? Url, string? Sha256, string? Version, bool IstInstallierteFassung);

    /// <remarks>
    /// <paramref name="feedUrl"/> ist, was der Feed als Programmdatei nennt. Passt die
    /// installierte Fassung nicht zum Feed, wird sie aus der Ablage geholt, sofern sie
    /// dort abrufbar ist; sonst bleibt nur das Paket des Feeds.
    /// </remarks>
    public static ReparaturQuelle? ReparaturQuelleWaehlen(string? installiert,
        string? feedVersion, string? feedUrl, string? feedSha256, bool installierteAbrufbar)
    {
        // A feed only counts as offering a package when both its version and its URL are
        // non-blank.
        bool feedHatPaket = !string.IsNullOrWhiteSpace(feedVersion) && !string.IsNullOrWhiteSpace(feedUrl);
        // First choice is the feed package when it is the same version, e.g. installed 3.19
        // against feed 3.19.0; its checksum is kept.
        if (feedHatPaket && GleicheVersion(installiert!, feedVersion!))
            return new ReparaturQuelle(feedUrl, feedSha256, feedVersion!.Trim(), IstInstallierteFassung: true);
        // Second choice is the installed version fetched from the store, e.g. installed 3.18 when
        // the feed has 3.19. No checksum is known for that file.
        if (Version.TryParse(installiert?.Trim(), out _) && installierteAbrufbar)
            return new ReparaturQuelle(VersionsUrl(installiert!), null, installiert!.Trim(), IstInstallierteFassung: true);
        // Last choice is the feed package, marked as not the installed version so that the
        // question warns about the replacement.
        if (feedHatPaket) return new ReparaturQuelle(feedUrl, feedSha256, feedVersion!.Trim(), IstInstallierteFassung: false);
        // No usable installed version and no feed package leaves nothing to repair.
        return null;
    }

    /// <summary>Eine frühere Fassung aus der Ablage: nur eine gültige Versionsnummer wird zur Adresse, ohne bekannte Prüfsumme.</summary>
    public static ReparaturQuelle? FruehereQuelle(string? version) =>
        Version.TryParse(version?.Trim(), out _) ? new ReparaturQuelle(VersionsUrl(version!), null, version!.Trim(), IstInstallierteFassung: false) : null;

    /// <param name="installiert">Die installierte Fassung.</param>
    public static (string Titel, string Text, string Knopf) ReparaturFrage(
        ReparaturQuelle quelle, string? installiert, InstallerSprache sprache)
    {
        var text = sprache.F("Verwaltung.Reparieren.Frage.Text", quelle.Version);
        // When a different version replaces the installed one, a note naming both versions is
        // placed before the normal question.
        if (!quelle.IstInstallierteFassung && !string.IsNullOrWhiteSpace(installiert))
            text = sprache.F("Verwaltung.Reparieren.Frage.Ersatz", installiert, quelle.Version) + "\n\n" + text;
        return (sprache.T("Verwaltung.Reparieren.Frage.Titel"), text, sprache.T("Verwaltung.Reparieren.Frage.Knopf"));
    }

    /// <param name="version">Die Fassung, zu der das Paket zurückgedreht wird.</param>
    public static (string Titel, string Text, string Knopf) FruehereVersionFrage(
        string version, string? installiert, InstallerSprache sprache) =>
        (sprache.T("Verwaltung.Frueher.Frage.Titel"),
         sprache.F("Verwaltung.Frueher.Frage.Text", version, string.IsNullOrWhiteSpace(installiert) ? "—" : installiert),
         sprache.F("Verwaltung.Frueher.Frage.Knopf", version));

    // ── SQL ──────────────────────────────────────────────────────────────────

    /// <summary>Die gespeicherte Verbindung: ohne Meldung ist nichts eingerichtet.</summary>
    public static LocalSqlDaten? GespeicherteVerbindungLesen(string? ordner = null)
    {
        // Any read or parse failure is swallowed and treated as "not set up".
        try
        {
            // A blank folder argument falls back to a fixed default data folder.
            var datei = Path.Combine(string.IsNullOrWhiteSpace(ordner) ? "C:\\BribeRio_Data\\DATA" : ordner, "local_sql.json");
            if (!File.Exists(datei)) return null;
            LocalSqlDaten? daten = JsonSerializer.Deserialize<LocalSqlDaten>(File.ReadAllText(datei));
            // A file without a connection string counts as no stored connection.
            return string.IsNullOrWhiteSpace(daten?.ConnectionString) ? null : daten;
        }
        catch { return null; }
    }

    public static (string Titel, string Text, string Knopf) SqlEntfernenFrage(string instanz, InstallerSprache sprache) =>
        (sprache.F("Verwaltung.Gefahr.Frage.Titel", instanz),
         sprache.F("Verwaltung.Gefahr.Frage.Text", instanz),
         sprache.T("Verwaltung.Gefahr.Frage.Knopf"));

    // ── Claude ───────────────────────────────────────────────────────────────

    /// <remarks>
    /// <c>WunschOffen</c> ist <c>null</c>, wenn nicht lesbar ist, ob ein vorgemerkter
    /// Wunsch schon erledigt wurde.
    /// </remarks>
    public sealed record ClaudeLage(McpStatus? Status, bool PaketImFeed, InstallerBenutzerLage Lage,
        McpEinrichtungsWunsch.Wunsch? Wunsch, bool? WunschOffen);

    /// <param name="Pille">Text der Pille oben im Tab.</param>
    /// <param name="Wunsch">Zeile zum vorgemerkten Wunsch, nur solange er offen ist.</param>
    public sealed record ClaudeAnzeigeTexte(string Pille, AnzeigeArt PillenArt, string Status, string? Wunsch);

    /// <summary>
    /// This reduces a full MCP situation to one pill, its display kind, a status line joined with "
    /// · ", and an optional wish line.
    /// </summary>
    public static ClaudeAnzeigeTexte ClaudeTexte(ClaudeLage l, InstallerSprache s)
    {
        // Ohne bekannte Sitzung ist kein Benutzer zuzuordnen.
        if (string.IsNullOrWhiteSpace(l.Lage.SitzungsSid))
            return new ClaudeAnzeigeTexte(s.T("Verwaltung.Claude.Pille.KontoUnbekannt"),
                AnzeigeArt.Warnung, s.T("Verwaltung.Claude.Status.KontoUnbekannt"), null);

        // Ein Wunsch gilt als offen, solange nicht bekannt ist, dass er erledigt ist.
        bool wunschOffen = l.Wunsch is not null && l.WunschOffen != false;

        // Status fragments are collected in order and joined at the end.
        var punkte = new List<string>();
        var art = AnzeigeArt.Neutral;
        string pille;

        // When the process runs under a different account than the session user, that user's
        // settings cannot be read, so only that fact is reported.
        if (!l.Lage.IstSitzungsbenutzer)
        {
            // An unknown session user name is replaced by a generic "signed-in user" text.
            var wer = string.IsNullOrWhiteSpace(l.Lage.Sitzungsbenutzer)
                ? s.T("Verwaltung.Claude.Status.Angemeldeter") : l.Lage.Sitzungsbenutzer!;
            punkte.Add(s.F("Verwaltung.Claude.Status.NichtLesbar", wer, l.Lage.ProzessKonto));
            if (!l.PaketImFeed) punkte.Add(s.T("Verwaltung.Claude.Status.NichtImFeed"));
            pille = s.T("Verwaltung.Claude.Pille.NichtLesbar");
        }
        else if (l.Status is not { } st)
        {
            punkte.Add(s.T("Verwaltung.Claude.Status.Unbekannt"));
            pille = s.T("Verwaltung.Claude.Pille.Unbekannt");
        }
        else
        {
            punkte.Add(st.Installiert
                ? s.F("Verwaltung.Claude.Status.Installiert", st.InstallierteVersion ?? "?")
                : s.T("Verwaltung.Claude.Status.NichtInstalliert"));
            // The availability note appears only if the feed has a package and it is either not
            // installed or newer.
            if (!st.FeedBietetPaket)
                punkte.Add(s.T("Verwaltung.Claude.Status.NichtImFeed"));
            else if (!st.Installiert || st.UpdateVerfuegbar)
                punkte.Add(s.F("Verwaltung.Claude.Status.Verfuegbar", st.FeedVersion ?? "?"));
            // "Not registered" is only worth saying when the package is installed.
            if (st.Eingetragen) punkte.Add(s.T("Verwaltung.Claude.Status.Eingetragen"));
            else if (st.Installiert) punkte.Add(s.T("Verwaltung.Claude.Status.NichtEingetragen"));
            if (!st.ClaudeGefunden) punkte.Add(s.T("Verwaltung.Claude.Status.ClaudeFehlt"));
            if (st.SteuerungAktiv) punkte.Add(s.T("Verwaltung.Claude.Status.Steuerung"));

            // The update pill requires all three flags; otherwise installed means set up (Ok) and
            // the rest stays neutral.
            if (st is { Installiert: true, UpdateVerfuegbar: true, FeedBietetPaket: true })
                { pille = s.F("Verwaltung.Claude.Pille.Update", st.FeedVersion ?? "?"); art = AnzeigeArt.Info; }
            else if (st.Installiert)
                { pille = s.T("Verwaltung.Claude.Pille.Eingerichtet"); art = AnzeigeArt.Ok; }
            else
                pille = s.T("Verwaltung.Claude.Pille.NichtEingerichtet");
        }

        // An open wish overrides any pill chosen above, including the unreadable and unknown
        // cases.
        if (wunschOffen)
        {
            pille = s.T("Verwaltung.Claude.Pille.Vorgemerkt");
            art = AnzeigeArt.Info;
        }

        // The wish line is added only for an open wish; WunschOffen is passed through so that an
        // unknown state gets its extra hint.
        return new ClaudeAnzeigeTexte(pille, art, string.Join(" · ", punkte),
            wunschOffen ? ClaudeWunschText(l.Wunsch!, l.WunschOffen, s) : null);
    }

    public static string ClaudeWunschText(McpEinrichtungsWunsch.Wunsch wunsch, bool? offen, InstallerSprache s)
    {
        // Removal takes precedence; otherwise the steering flag picks between the two setup texts.
        var was = wunsch.Aktion == McpWunschAktion.Entfernen ? s.T("Verwaltung.Claude.Wunsch.Entfernen")
            : wunsch.Steuerung ? s.T("Verwaltung.Claude.Wunsch.MitSteuerung") : s.T("Verwaltung.Claude.Wunsch.OhneSteuerung");
        // The timestamp is read round-trip and invariant, then shown in local time. If it cannot
        // be parsed, the "since" part is dropped.
        string? wann = DateTime.TryParse(wunsch.Zeitstempel, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out DateTime d) ? d.ToLocalTime().ToString("g", s.Kultur) : null;
        var text = (wann is null ? s.F("Verwaltung.Claude.Wunsch.Ohne", was)
                                 : s.F("Verwaltung.Claude.Wunsch.Seit", wann, was))
                 + " " + s.T("Verwaltung.Claude.Wunsch.Erledigt");
        // A null state means completion could not be read, so a further note is appended.
        return offen.HasValue ? text : text + " " + s.T("Verwaltung.Claude.Wunsch.NichtLesbar");
    }
}
