using BribeRio.SharedModels;
using BribeRio.SharedModels.Update;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Installer.Services;

/// <summary>
/// Die Verwaltung der Schnittstelle: Einspielen, Einrichten und Entfernen
/// ihres Dienstes. Dafür braucht sie die Administratorrechte, die der
/// Installer ohnehin trägt.
/// </summary>
public sealed class SchnittstelleKomponente
{
    /// <summary>Name des Systemdienstes.</summary>
    public const string DienstName = "BribeRio Schnittstelle";

    /// <summary>Das Programm im Programmordner.</summary>
    public const string Programm = "BribeRio.Schnittstelle.exe";

    /// <summary>Der Unterordner mit dem Einrichtungsprogramm.</summary>
    public const string EinrichtungOrdner = "Einrichtung";

    /// <summary>Der Einrichtungsassistent; liegt im Unterordner.</summary>
    public const string EinrichtungProgramm = "BribeRio.Schnittstelle.Einrichtung.exe";

    private readonly ISchnittstelleSystem _system;
    private readonly Func<string, string, CancellationToken, Task> _laden;
    private readonly Func<string> _arbeitsOrdner;
    /// <summary>
    /// The same lock path guards both installing and removal, so the two never overlap.
    /// </summary>
    private readonly string _sperre;
    private readonly TimeSpan _sperreWarten;

    /// <summary>
    /// Die Ausgänge der Verwaltungsschritte.
    /// </summary>
    public static class Codes
    {
        /// <summary>Eingespielt und eingerichtet.</summary>
        public const string Installiert = "installiert";
        /// <summary>Einrichtung gestartet, fertig macht der Assistent.</summary>
        public const string Gestartet = "gestartet";
        /// <summary>Dienst und Programm entfernt.</summary>
        public const string Entfernt = "entfernt";
        /// <summary>Der Katalog führt diese Art nicht.</summary>
        public const string KeinAngebot = "kein_angebot";
        /// <summary>Paket nicht vom vertrauten Host.</summary>
        public const string FremdeAdresse = "fremde_adresse";
        /// <summary>Der Katalog liefert keine Prüfsumme.</summary>
        public const string OhnePruefsumme = "ohne_pruefsumme";
        /// <summary>Die geladene Datei stimmt nicht mit der Prüfsumme überein.</summary>
        public const string PruefsummeFalsch = "pruefsumme_falsch";
        /// <summary>Laden oder Prüfen fehlgeschlagen.</summary>
        public const string LadenFehlgeschlagen = "laden_fehlgeschlagen";
        /// <summary>Paket ohne Programm oder ohne Einrichtungsprogramm.</summary>
        public const string PaketUngueltig = "paket_ungueltig";
        /// <summary>Schon die vom Katalog angebotene Fassung; nichts zu tun.</summary>
        public const string SchonInstalliert = "schon_installiert";
        /// <summary>Die letzte Einspielung läuft noch; bitte kurz warten.</summary>
        public const string Gesperrt = "gesperrt";
        /// <summary>Der Programmordner ist belegt und lässt sich nicht leeren.</summary>
        public const string OrdnerBelegt = "ordner_belegt";
        /// <summary>Kein Einrichtungsprogramm zum Starten.</summary>
        public const string EinrichtungFehlt = "einrichtung_fehlt";
        /// <summary>Der Dienst läuft noch und wollte nicht anhalten.</summary>
        public const string DienstLaeuftNoch = "dienst_laeuft_noch";
        /// <summary>Etwas ließ sich nicht entfernen; Einzelheiten im Begründungsfeld.</summary>
        public const string Teilweise = "teilweise";

        /// <summary>Alle Datenwerte.</summary>
        public static readonly string[] Alle =
        [
            Installiert, Gestartet, Entfernt, KeinAngebot, FremdeAdresse,
            OhnePruefsumme, PruefsummeFalsch, LadenFehlgeschlagen,
            PaketUngueltig, SchonInstalliert, Gesperrt, OrdnerBelegt, EinrichtungFehlt,
            DienstLaeuftNoch, Teilweise,
        ];
    }

    /// <summary>Der Standardordner der Schnittstelle.</summary>
    public static string StandardOrdner =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     DienstName);

    /// <summary>Der Standardordner ihrer Daten.</summary>
    public static string StandardDatenOrdner =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "BribeRio", "Schnittstelle");

    /// <summary>Der Programmordner dieser Anlage.</summary>
    public string Ordner { get; }

    /// <summary>Der Datenordner dieser Anlage.</summary>
    public string DatenOrdner { get; }

    /// <param name="ordner">
    /// Der Programmordner. Standard: Programme\<see cref="DienstName"/>.
    /// </param>
    /// <param name="datenOrdner">Der Datenordner.</param>
    /// <param name="system">Fürs Testen; Dienst und Windows-Dateisystem.</param>
    /// <param name="laden">Fürs Testen; lädt eine Adresse in eine Datei.</param>
    /// <param name="arbeitsOrdner">
    /// Woher der Arbeitsordner kommt. Standard der leere von
    /// <see cref="ArbeitsOrdner.Neu(string?)"/>.
    /// </param>
    /// <param name="sperre">Fürs Testen; der Pfad der Sperre.</param>
    /// <param name="sperreWarten">Fürs Testen; wie lange ein Versuch auf die Sperre wartet.</param>
    public SchnittstelleKomponente(
        string? ordner = null,
        string? datenOrdner = null,
        ISchnittstelleSystem? system = null,
        Func<string, string, CancellationToken, Task>? laden = null,
        Func<string>? arbeitsOrdner = null,
        string? sperre = null,
        TimeSpan? sperreWarten = null)
    {
        Ordner = ordner ?? StandardOrdner;
        DatenOrdner = datenOrdner ?? StandardDatenOrdner;
        _system = system ?? new WindowsSchnittstelleSystem();
        _laden = laden ?? ((url, ziel, ct) =>
            UpdateQuelle.LadeAsync(MainViewModel.SharedHttp, url, ziel, null, ct));
        _arbeitsOrdner = arbeitsOrdner ?? (() => ArbeitsOrdner.Neu());
        _sperre = sperre ?? ErsetzenSperre.StandardPfad;
        // The lock is waited for 30 seconds unless a test passes another time.
        _sperreWarten = sperreWarten ?? TimeSpan.FromSeconds(30);
    }

    private string ProgrammPfad => Path.Combine(Ordner, Programm);
    private string EinrichtungPfad => Path.Combine(Ordner, EinrichtungOrdner, EinrichtungProgramm);

    /// <summary>
    /// Prüft, ob das angebotene Paket eingespielt werden darf.
    /// </summary>
    /// <param name="feed">Der Versionskatalog.</param>
    /// <returns>Der Ausgang; <c>null</c> wenn es ein vertretbares Angebot ist.</returns>
    public static string? AngebotsFehler(VersionDesktopModel feed)
    {
        // The first rule that fails decides the outcome: no offer, then a foreign host, then a
        // missing checksum.
        if (feed is null
            || string.IsNullOrWhiteSpace(feed.SchnittstelleVersion)
            || string.IsNullOrWhiteSpace(feed.SchnittstelleUrl))
            return Codes.KeinAngebot;

        if (!UpdateQuelle.IstErlaubt(feed.SchnittstelleUrl)) return Codes.FremdeAdresse;

        // Ohne Prüfsumme ließe sich das geladene Paket nicht prüfen.
        if (string.IsNullOrWhiteSpace(feed.SchnittstelleSha256)) return Codes.OhnePruefsumme;

        return null;
    }

    /// <summary>Liest den Zustand, ohne etwas zu ändern.</summary>
    /// <param name="feed">Der Versionskatalog; sagt, was angeboten wird.</param>
    public SchnittstelleStand Lesen(VersionDesktopModel feed)
    {
        var installiert = File.Exists(ProgrammPfad);
        string? fassung = null;
        if (installiert)
        {
            try
            {
                // Anything after "+" in the product version is dropped, e.g. "2.1.0+abc" becomes
                // "2.1.0". A null ProductVersion leaves the version null.
                fassung = FileVersionInfo.GetVersionInfo(ProgrammPfad).ProductVersion?.Split('+')[0];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Die Datei ist da, die Version lässt sich nicht lesen.
            }
        }

        bool vorhanden = false, laeuft = false;
        try
        {
            vorhanden = _system.DienstVorhanden();
            // Whether the service runs is only asked once it is known to exist. If the first query
            // throws, both values stay false.
            laeuft = vorhanden && _system.DienstLaeuft();
        }
        catch (Exception ex)
        {
            // Ein nicht lesbarer Dienst ist nicht „aus“, er ist unbekannt.
            InstallerLogService.Warn("[Schnittstelle] Dienst nicht lesbar: " + ex.Message);
        }

        // A version is offered only when the offer passes every check. Otherwise the reason code
        // is passed on instead.
        var warum = AngebotsFehler(feed);
        return new SchnittstelleStand(
            Installiert: installiert,
            Fassung: fassung,
            EinrichtungDa: File.Exists(EinrichtungPfad),
            DienstVorhanden: vorhanden,
            DienstLaeuft: laeuft,
            AngebotFassung: warum is null ? feed.SchnittstelleVersion : null,
            AngebotsFehler: warum);
    }

    /// <summary>
    /// Lädt das angebotene Paket, prüft es und spielt es ein.
    /// </summary>
    public async Task<SchnittstelleAusgang> PaketEinspielenAsync(
        VersionDesktopModel feed, CancellationToken ct)
    {
        var fehler = AngebotsFehler(feed);
        if (fehler is not null) return new(false, fehler);

        // A new work folder per call, so an earlier download is never reused.
        var arbeit = _arbeitsOrdner();
        var zip = Path.Combine(arbeit, "Schnittstelle.zip");
        try
        {
            // Die Adresse kommt aus dem Katalog; das Paket muss auf dessen
            // Prüfsumme passen.
            await _laden(feed.SchnittstelleUrl!, zip, ct);

            // The package is checked against the catalogue checksum before the archive is opened
            // at all. A mismatching file is discarded.
            if (!UpdateSignatur.PruefeSha256(zip, feed.SchnittstelleSha256))
            {
                UpdateSignatur.ZipVerwerfen(zip);
                return new(false, Codes.PruefsummeFalsch);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation is passed to the caller rather than reported as a failed download.
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidOperationException or TimeoutException)
        {
            InstallerLogService.Warn("[Schnittstelle] Laden fehlgeschlagen: " + ex.Message);
            // Discarding the file is best effort. An IOException here is ignored so that the
            // download outcome is still returned.
            try { UpdateSignatur.ZipVerwerfen(zip); } catch (IOException) { }
            return new(false, Codes.LadenFehlgeschlagen);
        }

        // Completeness is checked before the lock is taken and before anything is stopped. A bad
        // package therefore never touches the running service.
        if (!PaketVollstaendig(zip)) return new(false, Codes.PaketUngueltig);

        // The lock is taken only after the download, so waiting for it does not include download
        // time. It is held until the method returns.
        using var sperre = ErsetzenSperre.Versuche(_sperre, _sperreWarten);
        if (sperre is null) return new(false, Codes.Gesperrt);

        // The decision whether to install is made under the lock. An installation finishing in the
        // meantime is then seen as already current.
        var stand = new BribeRio.SharedModels.Update.VersionsErsetzung(
            File.Exists(ProgrammPfad)).EinspielungWarum(feed.SchnittstelleVersion!);
        if (stand == BribeRio.SharedModels.Update.VersionsErsetzung.Warum.BereitsAktuell)
            return new(true, Codes.SchonInstalliert);

        try
        {
            // The service is stopped only if it exists. If it does not stop within the deadline,
            // placement is aborted with a TimeoutException.
            BribeRio.SharedModels.Update.VersionsErsetzung.Platziere(
                zip, Ordner, stand, sperre,
                angehalten: () =>
                {
                    if (!_system.DienstVorhanden()) return;
                    if (!_system.DienstAnhalten(AnhaltenFrist))
                        throw new TimeoutException("Die Dienststeuerung stand. Die Datei ist noch belegt.");
                });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                       or TimeoutException)
        {
            InstallerLogService.Warn("[Schnittstelle] " + ex.Message);
            // BleibtBelegt decides whether the failure counts as a locked folder or as a general
            // failure. The exception message goes along as the reason.
            return new(false, BribeRio.SharedModels.Update.VersionsErsetzung.BleibtBelegt(ex)
                ? Codes.OrdnerBelegt : Codes.LadenFehlgeschlagen, ex.Message);
        }

        return new(true, Codes.Installiert);
    }

    /// <summary>Hat das Paket Programm und Einrichtung?</summary>
    internal static bool PaketVollstaendig(string zip)
    {
        try
        {
            using var archiv = ZipFile.OpenRead(zip);
            // Separators are normalised and case is ignored, so
            // "einrichtung\BribeRio.Schnittstelle.Einrichtung.exe" still matches. Both files must
            // sit at these exact paths from the archive root.
            var eintraege = archiv.Entries.Select(e => e.FullName.Replace('\\', '/'))
                                          .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return eintraege.Contains(Programm)
                && eintraege.Contains(EinrichtungOrdner + "/" + EinrichtungProgramm);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            InstallerLogService.Warn("[Schnittstelle] Paket nicht lesbar: " + ex.Message);
            return false;
        }
    }

    /// <summary>Startet den Einrichtungsassistenten.</summary>
    public SchnittstelleAusgang EinrichtungStarten(string sprache)
    {
        if (!File.Exists(EinrichtungPfad)) return new(false, Codes.EinrichtungFehlt);

        try
        {
            // Only "en", in any casing, adds a language argument. Any other value, including null,
            // starts the assistant without arguments.
            _system.Starte(EinrichtungPfad,
                string.Equals(sprache, "en", StringComparison.OrdinalIgnoreCase) ? "--sprache en" : "");
            return new(true, Codes.Gestartet);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                       or InvalidOperationException or IOException)
        {
            InstallerLogService.Error("[Schnittstelle] Einrichtung nicht gestartet", ex);
            // A start failure is reported with the same code as a missing setup program, with the
            // exception message as the reason.
            return new(false, Codes.EinrichtungFehlt, ex.Message);
        }
    }

    /// <summary>Dienst, Programm und Einstellungsordner entfernen.</summary>
    public SchnittstelleAusgang Abbauen()
    {
        // Removal takes the same lock as installing, so it cannot run while files are being
        // placed.
        using var sperre = ErsetzenSperre.Versuche(_sperre, _sperreWarten);
        if (sperre is null) return new(false, Codes.Gesperrt);

        try
        {
            // The service must stop before it is deleted. If it does not stop, the method returns
            // early and nothing at all is removed.
            if (_system.DienstVorhanden())
            {
                if (!_system.DienstAnhalten(AnhaltenFrist))
                    return new(false, Codes.DienstLaeuftNoch);
                _system.DienstLoeschen();
            }
            // The firewall rule is deleted even when no service exists, so a leftover rule is
            // cleared as well.
            _system.FirewallregelLoeschen();
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("[Schnittstelle] Dienst nicht entfernt", ex);
            // Every failure in the service step reports DienstLaeuftNoch. The folders and
            // certificates stay untouched.
            return new(false, Codes.DienstLaeuftNoch, ex.Message);
        }

        // Folders are deleted only after the service is gone. Each failure is collected rather
        // than stopping the removal.
        var nichtGeloescht = new List<string>();
        if (!Loeschen(Ordner)) nichtGeloescht.Add(Ordner);
        if (!Loeschen(DatenOrdner)) nichtGeloescht.Add(DatenOrdner);

        // Die eigenen Zertifikate des Dienstes entfernen; keins gefunden ist
        // hier kein Fehler.
        try
        {
            var weg = _system.EigeneZertifikateEntfernen();
            if (weg > 0)
                InstallerLogService.Info($"[Schnittstelle] {weg} eigene(s) Zertifikat(e) entfernt.");
        }
        catch (Exception ex)
        {
            InstallerLogService.Warn("[Schnittstelle] Zertifikat nicht entfernt: " + ex.Message);
            // A failed certificate removal is listed with the folders, but the other steps have
            // already run.
            nichtGeloescht.Add("Zertifikat");
        }

        if (nichtGeloescht.Count > 0)
        {
            InstallerLogService.Warn("[Schnittstelle] Nicht alles entfernt: "
                                     + string.Join(", ", nichtGeloescht));
            // The reason lists every item that was not removed, one per line.
            return new(false, Codes.Teilweise, string.Join(Environment.NewLine, nichtGeloescht));
        }

        InstallerLogService.Info("[Schnittstelle] Dienst, Programm und Einstellungen entfernt.");
        return new(true, Codes.Entfernt);
    }

    // Der gerade angehaltene Dienst kann Dateien noch kurz belegen; daher
    // einige Versuche.
    private static bool Loeschen(string ordner)
    {
        // At most five attempts with 500 ms pauses, so about 2.5 seconds of waiting in all.
        for (var i = 0; i < 5; i++)
        {
            try
            {
                // A folder that does not exist counts as removed.
                if (Directory.Exists(ordner)) Directory.Delete(ordner, true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(500);
            }
        }
        // After the last failed attempt, success is still reported if the folder has disappeared
        // anyway.
        return !Directory.Exists(ordner);
    }

    /// <summary>Wie lange der Anhaltevorgang längstens dauert.</summary>
    private static readonly TimeSpan AnhaltenFrist = TimeSpan.FromSeconds(30);
}
