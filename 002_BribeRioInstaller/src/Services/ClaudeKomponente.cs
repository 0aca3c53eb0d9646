using System.Net.Http;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Mcp;

namespace BribeRio.Installer.Services;

/// <summary>Installer-Seite von „BribeRio für Claude“: merkt die Einrichtung fuer den angemeldeten Benutzer vor.</summary>
public sealed class ClaudeKomponente
{
    /// <summary>Hinweis nach einer Vormerkung: die Einrichtung erledigt BribeRio im Kontext des angemeldeten Benutzers.</summary>
    public const string ErledigtHinweis = "BribeRio erledigt es beim nächsten Start; danach Claude Desktop neu starten.";

    public const string InBribeRioEinrichten = "Bitte in BribeRio unter Einstellungen → „BribeRio für Claude“ einrichten.";

    private readonly Func<InstallerBenutzerLage> _lage;
    private readonly Func<VersionDesktopModel, McpStatus> _statusLesen;
    // Beide lassen sich fuer Tests ersetzen (Registry-Basis bzw. Pfad der Erledigt-Datei).
    private readonly Microsoft.Win32.RegistryKey? _wunschBasis;
    /// <summary>
    /// Null means McpEinrichtungsWunsch and IstOffen fall back to their own default locations.
    /// </summary>
    private readonly string? _erledigtPfad;

    public ClaudeKomponente(Func<InstallerBenutzerLage>? lage = null, Func<VersionDesktopModel, McpStatus>? statusLesen = null,
        Microsoft.Win32.RegistryKey? wunschBasis = null, string? erledigtPfad = null)
    {
        // Defaults read the real signed-in user and the real MCP status; tests inject both,
        // together with the registry base and the done-file path.
        _lage = lage ?? InstallerBenutzerKontext.Ermitteln;
        _statusLesen = statusLesen
            ?? (feed => new McpEinrichtung().Status(feed));
        _wunschBasis = wunschBasis;
        _erledigtPfad = erledigtPfad;
    }

    /// <summary>Das angemeldete Benutzerkonto.</summary>
    public InstallerBenutzerLage Lage() => _lage();

    /// <summary>Asynchrone Huelle um <see cref="Einrichten"/> fuer die Installationsschritte im Installer.</summary>
    public Task<ClaudeSchrittErgebnis> EinrichtenAsync(VersionDesktopModel feed, bool steuerung)
        => Task.FromResult(Einrichten(feed, steuerung));

    /// <summary>Der Einrichtungsschritt im Installer: schreibt nur einen Wunsch - eingerichtet wird beim naechsten
    /// BribeRio-Start im Kontext des angemeldeten Benutzers (<see cref="McpEinrichtungsWunsch"/>).</summary>
    public ClaudeSchrittErgebnis Einrichten(VersionDesktopModel feed, bool steuerung)
    {
        InstallerBenutzerLage lage = _lage();
        // Every action needs the session SID as its target; without it nothing is written and the
        // text sends the user to the settings page in BribeRio.
        if (string.IsNullOrWhiteSpace(lage.SitzungsSid))
        {
            // Ohne SID gaebe es kein Ziel - der Installer ist trotzdem fertig, die Einstellungsseite soll es dann
            // mit ihrem eigenen Benutzer richten.
            InstallerLogService.Warn($"[Claude] nicht vorgemerkt: SID von {lage.SitzungsbenutzerAnzeige} nicht ermittelbar.");
            // Ok is false but no exception is raised, so the installer continues and reports the
            // hint instead of failing.
            return new ClaudeSchrittErgebnis
            {
                Ok = false,
                Meldung = "angemeldetes Windows-Konto nicht ermittelbar",
                Hinweis = "BribeRio für Claude: Das angemeldete Windows-Konto ließ sich nicht ermitteln. " + InBribeRioEinrichten,
            };
        }
        // A write failure is turned into a result with the exception message, so one failed step
        // does not abort the whole install.
        try
        {
            McpEinrichtungsWunsch.Schreiben(lage.SitzungsSid, McpWunschAktion.Einrichten, steuerung, _wunschBasis);
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("[Claude] Wunsch nicht geschrieben", ex);
            return new ClaudeSchrittErgebnis
            {
                Ok = false,
                Meldung = "nicht vorgemerkt: " + ex.Message,
                Hinweis = $"BribeRio für Claude: nicht vorgemerkt ({ex.Message}). " + InBribeRioEinrichten,
            };
        }
        // PaketFehler returning null is taken to mean the feed offers the package; this only
        // changes the wording, since the wish is written in both cases.
        bool paketImFeed = McpEinrichtung.PaketFehler(feed) is null;
        InstallerLogService.Info($"[Claude] vorgemerkt für {lage.SitzungsbenutzerAnzeige} ({lage.SitzungsSid}), Steuerung: {steuerung}, Feed bietet an: {paketImFeed}.");
        return new ClaudeSchrittErgebnis
        {
            Ok = true,
            // Ohne Angebot bleibt der Wunsch, bis der Feed das Paket anbietet - nicht als erledigt melden
            Meldung = paketImFeed ? "vorgemerkt – beim ersten Start" : "vorgemerkt – sobald angeboten",
            Hinweis = paketImFeed
                ? $"BribeRio für Claude wird beim ersten Start von BribeRio für {lage.SitzungsbenutzerAnzeige} eingerichtet; danach Claude Desktop neu starten."
                : $"BribeRio für Claude ist für {lage.SitzungsbenutzerAnzeige} vorgemerkt und wird eingerichtet, sobald der Update-Dienst es anbietet; danach Claude Desktop neu starten.",
        };
    }

    /// <summary>Installer-Einstellungsseite: die Vormerkung (Einrichten/Entfernen) fuer den angemeldeten
    /// Benutzer ablegen - eingerichtet wird beim naechsten BribeRio-Start in dessen Kontext.</summary>
    public ClaudeAktionsErgebnis Vormerken(McpWunschAktion aktion, bool steuerung)
    {
        InstallerBenutzerLage lage = _lage();
        if (string.IsNullOrWhiteSpace(lage.SitzungsSid))
        {
            return new ClaudeAktionsErgebnis(false,
                "Nicht vorgemerkt: das angemeldete Windows-Konto ließ sich nicht ermitteln. " + InBribeRioEinrichten);
        }
        // Only an Einrichten wish carries the control flag; a removal wish is always written with
        // control off, whatever the page passed in.
        bool mitSteuerung = aktion == McpWunschAktion.Einrichten && steuerung;
        try
        {
            McpEinrichtungsWunsch.Schreiben(lage.SitzungsSid, aktion, mitSteuerung, _wunschBasis);
            InstallerLogService.Info($"[Claude] vorgemerkt ({aktion}, Steuerung: {mitSteuerung}) für {lage.SitzungsbenutzerAnzeige} ({lage.SitzungsSid}).");
            return new ClaudeAktionsErgebnis(true, ErledigtHinweis);
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("[Claude] Vormerken fehlgeschlagen", ex);
            return new ClaudeAktionsErgebnis(false, "Nicht vorgemerkt: " + ex.Message);
        }
    }

    /// <summary>Die Vormerkung zuruecknehmen - BribeRio setzt sie dann nicht mehr um.</summary>
    public ClaudeAktionsErgebnis Zuruecknehmen()
    {
        InstallerBenutzerLage lage = _lage();
        if (string.IsNullOrWhiteSpace(lage.SitzungsSid))
        {
            return new ClaudeAktionsErgebnis(false, "Nichts zurückgenommen: das angemeldete Windows-Konto ließ sich nicht ermitteln.");
        }
        try
        {
            McpEinrichtungsWunsch.Zuruecknehmen(lage.SitzungsSid, _wunschBasis);
            InstallerLogService.Info($"[Claude] Vormerkung für {lage.SitzungsbenutzerAnzeige} ({lage.SitzungsSid}) zurückgenommen.");
            return new ClaudeAktionsErgebnis(true, "Vormerkung zurückgenommen.");
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("[Claude] Zurücknehmen fehlgeschlagen", ex);
            return new ClaudeAktionsErgebnis(false, "Nicht zurückgenommen: " + ex.Message);
        }
    }

    /// <summary>Was die Einstellungsseite fuer die Claude-Zeilen zeigen soll. Die Seite beschafft nur den Feed und
    /// die Anzeige – Status, Offline-Ursache, Vormerkung, Zeilen und Buttons kommen von hier.</summary>
    public ClaudeAnzeigeZustand AnzeigeBerechnen(VersionDesktopModel feed)
    {
        InstallerBenutzerLage lage = _lage();
        // Status is read only when the installer runs as the signed-in user, because it comes from
        // that user's profile; otherwise the page shows a "not readable" line instead.
        McpStatus? status = lage.IstSitzungsbenutzer ? _statusLesen(feed) : null;
        McpEinrichtungsWunsch.Wunsch? wunsch = McpEinrichtungsWunsch.Lesen(lage.SitzungsSid, _wunschBasis);
        // mit gesetztem Pfad daraus lesen, nicht aus dem Nutzerprofil - dieselbe Stelle wie in BribeRio
        bool? wunschOffen = (wunsch is not null && lage.IstSitzungsbenutzer)
            ? McpEinrichtungsWunsch.IstOffen(wunsch, _erledigtPfad) : null;
        return ClaudeAnzeige.Berechne(status, McpEinrichtung.PaketFehler(feed), lage, wunsch, wunschOffen);
    }
}

/// <summary>Reine Zusammensetzung der Claude-Zeilen in der Einstellungsseite – kein UI-, Registry- und Netzzugriff.
/// Status, Offline-Ursache, Vormerkung und Aktionen muessen sich gegenseitig kennen. Die Seite bindet nur ihr Ergebnis.</summary>
public static class ClaudeAnzeige
{
    public static ClaudeAnzeigeZustand Berechne(McpStatus? status, string? paketFehler, InstallerBenutzerLage lage,
        McpEinrichtungsWunsch.Wunsch? wunsch, bool? wunschOffen)
    {
        // Without a SID every flag is false and no wish text is shown, so the page offers no
        // action aimed at an unknown account.
        if (string.IsNullOrWhiteSpace(lage.SitzungsSid))
        {
            // ohne SID gibt es kein Ziel - die Einstellungsseite zeigt keine Vormerkung und richtet im eigenen Konto ein
            return new ClaudeAnzeigeZustand(
                "Angemeldetes Windows-Konto nicht ermittelbar – " + ClaudeKomponente.InBribeRioEinrichten,
                null, false, false, false, false, false);
        }
        // A wish counts as pending unless it is known to be done: wunschOffen null (not readable
        // here) still shows it, only an explicit false hides it.
        bool vorgemerkt = wunsch is not null && wunschOffen != false;
        var teile = new List<string>();
        if (!lage.IstSitzungsbenutzer)
        {
            // Der Installer laeuft unter einem anderen Konto als dem angemeldeten - kein Lesen aus fremden Profilpfaden.
            teile.Add($"Stand im Konto {lage.SitzungsbenutzerAnzeige} hier nicht lesbar (Installer läuft als {lage.ProzessKonto})");
            // Whether the feed offers the package can still be shown, since that does not need the
            // other user's profile.
            if (paketFehler is not null)
            {
                teile.Add("nicht im Feed");
            }
        }
        else if (status is null)
        {
            teile.Add("Status unbekannt");
        }
        else
        {
            teile.Add(status.Installiert
                ? "Installiert " + status.InstallierteVersion
                : "Nicht installiert");
            if (!status.FeedBietetPaket) { teile.Add("nicht im Feed"); }
            else if (!status.Installiert || status.UpdateVerfuegbar) { teile.Add("verfügbar " + status.FeedVersion); }
            if (status.Eingetragen) { teile.Add("in Claude eingetragen"); }
            else if (status.Installiert) { teile.Add("nicht in Claude eingetragen"); }
            // Das ist ein Umgebungszustand, keine BribeRio-Aktion.
            if (!status.ClaudeGefunden) { teile.Add("Claude Desktop nicht gefunden"); }
            if (status.SteuerungAktiv) { teile.Add("Steuerung freigegeben"); }
        }
        // Entfernen ergibt Sinn, sobald etwas eingerichtet sein koennte oder eine Einrichtung vorgemerkt ist.
        bool entfernenMoeglich = status is null || status.Installiert || status.Eingetragen
            || status.SteuerungAktiv || (vorgemerkt && wunsch!.Aktion == McpWunschAktion.Einrichten);
        // A pending Einrichten wish decides the control checkbox; otherwise it mirrors the current
        // status, and an unknown status shows it unchecked.
        bool steuerung = vorgemerkt && wunsch!.Aktion == McpWunschAktion.Einrichten
            ? wunsch.Steuerung : status?.SteuerungAktiv == true;
        return new ClaudeAnzeigeZustand(
            string.Join(" · ", teile),
            vorgemerkt ? WunschText(wunsch!, wunschOffen) : null,
            true,
            entfernenMoeglich,
            vorgemerkt,
            true,
            steuerung);
    }

    /// <summary>Lesbarer Vertrag: Was, seit wann – und dass BribeRio die Einrichtung erledigt.</summary>
    public static string WunschText(McpEinrichtungsWunsch.Wunsch wunsch, bool? offen)
    {
        // Any action other than Entfernen is worded as setting up, with the control flag spelled out.
        string was = wunsch.Aktion == McpWunschAktion.Entfernen
            ? "entfernen"
            : (wunsch.Steuerung ? "einrichten, Claude darf steuern" : "einrichten, ohne Steuerung");
        string? seit = Seit(wunsch.Zeitstempel);
        string text = (seit is null ? "Vorgemerkt" : "Vorgemerkt seit " + seit) + ": " + was
            + ". " + ClaudeKomponente.ErledigtHinweis;
        // A null offen means the done file could not be checked, so the text says the completion
        // state is unknown.
        if (!offen.HasValue)
        {
            // eine Erledigung ist hier nicht lesbar
            text += " (Ob BribeRio es schon erledigt hat, ist hier nicht lesbar.)";
        }
        return text;
    }

    /// <summary>Lokale Zeit, nur fuer Anzeige.</summary>
    public static string? Seit(string? zeitstempel) =>
        DateTime.TryParse(zeitstempel, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out DateTime dt)
        ? dt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)
        : null;
}

/// <summary>Systemvariante der Oberflaeche – reine Bedingung plus Registry-Lesen. <see cref="SystemIstDunkel"/>
/// folgt dem angemeldeten Konto: die Elevierung laese sonst ihren eigenen Themeschalter.</summary>
public static class DarstellungsRegel
{
    /// <summary>Unterschluessel relativ zum Benutzerhive.</summary>
    public const string PersonalizePfad = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public const string WertName = "AppsUseLightTheme";

    /// <summary>Dunkel, wenn der Wert 0 ist: DWORD 0 = dunkel, jeder andere Wert = hell, nicht vorhanden = hell.
    /// Bei Hochkontrast nie dunkel.</summary>
    public static bool IstDunkel(object? wert, bool hochkontrast) =>
        !hochkontrast && wert is int hell && hell == 0;

    /// <summary>Nur zugelassene SID-Form (<c>S-1-&lt;alphanumerisch und Bindestriche&gt;</c>), sonst das eigene
    /// Konto.</summary>
    public static string SchluesselFuer(InstallerBenutzerLage lage)
    {
        // HKEY_USERS is used only when the installer runs under another account and the SID passes
        // the check; otherwise HKCU is already the right hive.
        if (lage is not null && !lage.IstSitzungsbenutzer && IstBrauchbareSid(lage.SitzungsSid))
        {
            // The SID is concatenated into a registry path, so it is first restricted to letters,
            // digits and hyphens.
            return "HKEY_USERS\\" + lage.SitzungsSid.Trim() + "\\" + PersonalizePfad;
        }
        return "HKEY_CURRENT_USER\\" + PersonalizePfad;
    }

    public static bool SystemIstDunkel(Func<string, string, object?> leser, InstallerBenutzerLage lage, bool hochkontrast)
    {
        if (hochkontrast)
        {
            return false;
        }
        object? wert;
        try
        {
            // Any error from the reader, for example a missing key or hive, is treated like a
            // missing value and so means light.
            wert = leser(SchluesselFuer(lage), WertName);
        }
        catch
        {
            wert = null;
        }
        return IstDunkel(wert, hochkontrast: false);
    }

    private static bool IstBrauchbareSid(string? sid)
    {
        if (string.IsNullOrWhiteSpace(sid))
        {
            return false;
        }
        string kandidat = sid.Trim();
        if (!kandidat.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Only hyphens and letters or digits are allowed, so backslashes or spaces cannot change
        // the path.
        foreach (char zeichen in kandidat)
        {
            if (!(char.IsLetterOrDigit(zeichen) || zeichen == '-'))
            {
                return false;
            }
        }
        return true;
    }
}
