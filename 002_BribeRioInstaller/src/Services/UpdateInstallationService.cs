using System.IO;
using System.IO.Compression;

namespace BribeRio.Installer.Services;

/// <summary>
/// Handles installation of application updates from ZIP files.
/// Validates, backs up, and installs updates with rollback capability.
/// </summary>
public sealed class UpdateInstallationService
{
    private readonly string _targetDirectory;
    private readonly string _mainExeName;
    private readonly string? _arbeitsOrdner;

    public enum InstallPhase
    {
        Vorbereitung,
        Entpacken,
        Validierung,
        Backup,
        Installation,
        Validierung_Final,
        Abschluss,
        Rollback,
        Fehler,
    }

    /// <summary>
    /// The callback receives the phase, a message and a percent from 0 to 100. A rollback starts
    /// again at 0.
    /// </summary>
    public Action<InstallPhase, string, int>? OnProgress { get; set; }

    public bool AbbruchAlsAusnahme { get; set; }

    public bool LeeresZielVerschieben { get; set; }

    public bool ZipNachErfolgLoeschen { get; set; } = true;

    public bool AppsUndFeaturesNachziehen { get; set; } = true;

    /// <summary>
    /// Wurde nach einem fehlgeschlagenen Rollback kein unveränderter Stand wiederhergestellt,
    /// überlebt die verschobene Sicherung den Lauf: gesetzt ist der Pfad des verbleibenden Backups.
    /// </summary>
    public string? BehalteneSicherung { get; private set; }

    /// <summary>
    /// This is true only after a rollback failed in the current run.
    /// </summary>
    public bool RollbackGescheitert => BehalteneSicherung != null;

    public UpdateInstallationService(
        string targetDirectory,
        string mainExeName = "BribeRio.exe",
        string? arbeitsOrdner = null)
    {
        _targetDirectory = targetDirectory;
        _mainExeName = mainExeName;
        _arbeitsOrdner = arbeitsOrdner;
    }

    // =========================================================================
    // PUBLIC API
    // =========================================================================

    /// <summary>
    /// Installs a ZIP update file with full validation and rollback support.
    /// </summary>
    /// <returns>Doppelpack aus Erfolg (ja/nein) und verständlicher Meldung.</returns>
    public async Task<(bool success, string message)> InstallUpdateAsync(
        string zipFilePath,
        CancellationToken ct = default)
    {
        // This is reset on every run, so RollbackGescheitert and the finally block reflect only
        // the current run.
        BehalteneSicherung = null;
        // Arbeitsordner: entweder der vom Aufrufer geteilte (Fensterdialog) oder einer je Lauf.
        string arbeitsOrdner;
        try
        {
            arbeitsOrdner = _arbeitsOrdner ?? ArbeitsOrdner.Neu();
            Directory.CreateDirectory(arbeitsOrdner);
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("Geschützter Arbeitsordner nicht anlegbar", ex);
            return (false, $"Der geschützte Arbeitsordner ließ sich nicht anlegen ({ex.Message}). Es wurde nichts verändert.");
        }

        // Only a work folder created for this run is removed afterwards; a folder passed in by the
        // caller is left in place.
        var eigenerOrdner = _arbeitsOrdner == null;

        // Eight hex characters of a GUID keep the staging folder name short and unique per run,
        // even when the work folder is shared.
        var stagingDir = Path.Combine(arbeitsOrdner, "Entpackt_" + Guid.NewGuid().ToString("N")[..8]);
        var backupDir = Path.Combine(
            arbeitsOrdner,
            $"Sicherung_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..6]}");

        // Liegt der Arbeitsordner unter dem Zielordner, wird er beim Sichern und Zurückspielen
        // ausgelassen – sonst kopierte sich die Sicherung je Lauf in sich selbst.
        string? auslassen = ArbeitsOrdner.IstUnter(arbeitsOrdner, _targetDirectory) ? arbeitsOrdner : null;

        // Rollback is attempted only when this run created a backup. Without one, the target was
        // empty or missing, and a failure just returns the message.
        var sicherungAngelegt = false;
        try
        {
            // Phase 1: ZIP entpacken
            ReportProgress(InstallPhase.Entpacken, "Extrahiere Update-Dateien...", 10);
            ct.ThrowIfCancellationRequested();

            // The token only prevents the extraction from starting. Once started, the extraction
            // runs to completion and cancellation is seen at the next check.
            await Task.Run(() => ZipFile.ExtractToDirectory(zipFilePath, stagingDir, overwriteFiles: true), ct);
            InstallerLogService.Info($"ZIP entpackt nach: {stagingDir}");

            // Phase 2: Staging validieren
            ReportProgress(InstallPhase.Validierung, "Überprüfe entpackte Dateien...", 25);
            ct.ThrowIfCancellationRequested();

            var (valid, valMsg) = ValidateStaging(stagingDir);
            if (!valid)
            {
                InstallerLogService.Error($"Staging-Validierung fehlgeschlagen: {valMsg}");
                // Nothing in the target has been touched at this point, so no rollback is needed.
                return (false, valMsg);
            }
            InstallerLogService.Info($"Staging-Validierung OK: {valMsg}");

            // Phase 3: Backup erstellen
            ReportProgress(InstallPhase.Backup, "Erstelle Sicherungskopie...", 40);
            ct.ThrowIfCancellationRequested();

            // A target that is missing, empty or unreadable gets no backup.
            if (Directory.Exists(_targetDirectory) && HasFiles(_targetDirectory, auslassen))
            {
                InstallerLogService.Info($"Backup nach: {backupDir}");
                await Task.Run(() => CopyDirectoryRecursive(_targetDirectory, backupDir, auslassen), ct);
                sicherungAngelegt = true;
                InstallerLogService.Info("Backup erfolgreich erstellt.");
            }

            // Phase 4: Dateien installieren
            ReportProgress(InstallPhase.Installation, "Installiere Update-Dateien...", 55);
            ct.ThrowIfCancellationRequested();

            // The move is tried only when no backup was made, so a target that holds old files is
            // never swapped out this way. After a successful move the staging folder is gone, and
            // the cleanup in finally finds nothing to delete.
            var hatGeleert = LeeresZielVerschieben && !sicherungAngelegt
                             && await Task.Run(() => LeeresZielUebernehmen(stagingDir, _targetDirectory), ct);
            if (hatGeleert)
            {
                InstallerLogService.Info("Dateien aus Staging in den (leeren) Zielordner verschoben.");
            }
            else
            {
                if (!Directory.Exists(_targetDirectory))
                {
                    Directory.CreateDirectory(_targetDirectory);
                }
                await Task.Run(() => CopyDirectoryRecursive(stagingDir, _targetDirectory), ct);
                InstallerLogService.Info("Dateien aus Staging nach Zielordner kopiert.");
            }

            // Phase 5: Neue Exe vorhanden, aber NICHT gestartet.
            ReportProgress(InstallPhase.Validierung_Final, "Überprüfe Installation...", 85);
            var finalExePath = Path.Combine(_targetDirectory, _mainExeName);
            if (!File.Exists(finalExePath))
            {
                var fehlt = $"Finale Validierung fehlgeschlagen: {_mainExeName} nicht im Zielordner gefunden.";
                InstallerLogService.Error(fehlt);
                return sicherungAngelegt
                    ? await ZurueckrollenAsync(fehlt, backupDir, auslassen)
                    : (false, fehlt);
            }
            InstallerLogService.Info("Finale Validierung OK.");

            // Phase 6: Erfolg
            if (AppsUndFeaturesNachziehen)
            {
                // The installed-apps entry is updated only after the new exe has been confirmed in
                // the target.
                VerknuepfungsService.EintragNachziehen(finalExePath);
            }
            ReportProgress(InstallPhase.Abschluss, "Update erfolgreich installiert.", 100);
            if (ZipNachErfolgLoeschen)
            {
                // The ZIP is deleted only after success, so after any failure it remains available
                // for a retry.
                CleanupFile(zipFilePath);
            }
            return (true, "Update erfolgreich installiert.");
        }
        catch (OperationCanceledException)
        {
            InstallerLogService.Info("Update-Installation abgebrochen.");
            var abgebrochen = sicherungAngelegt
                ? await ZurueckrollenAsync("Update wurde abgebrochen.", backupDir, auslassen)
                : (false, "Update wurde abgebrochen.");
            // The exception is rethrown only if the rollback did not fail. After a failed rollback
            // the returned message carries the backup path, and rethrowing would lose it. The
            // finally block still runs in either case.
            if (AbbruchAlsAusnahme && !RollbackGescheitert)
            {
                throw;
            }
            return abgebrochen;
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("Fehler bei der Update-Installation", ex);
            // Zurückgerollt wird nur mit eigener, vollständiger Sicherung.
            return sicherungAngelegt
                ? await ZurueckrollenAsync($"Fehler bei der Installation: {ex.Message}", backupDir, auslassen)
                : (false, $"Fehler bei der Installation: {ex.Message}");
        }
        finally
        {
            CleanupDirectory(stagingDir);
            // Ist der Rollback gescheitert, bleibt die Sicherung als letzter Stand erhalten.
            if (!RollbackGescheitert)
            {
                CleanupDirectory(backupDir);
                // Eigener Ordner: wieder weg. Der vom Aufrufer geteilte gehört dem Aufrufer und bleibt.
                if (eigenerOrdner)
                {
                    ArbeitsOrdner.Entfernen(arbeitsOrdner);
                }
            }
        }
    }

    /// <summary>
    /// Rückabwicklung aus der Sicherung. Gelingt sie nicht, bleibt die Sicherung erhalten und ihr
    /// Pfad landet in der Meldung, damit sie von Hand zurückgespielt werden kann.
    /// </summary>
    private async Task<(bool success, string message)> ZurueckrollenAsync(string grund, string backupDir, string? auslassen)
    {
        var (rollbackOk, rollbackError) = await PerformRollbackAsync(backupDir, auslassen);
        if (rollbackOk)
        {
            return (false, grund + "\nRollback wurde durchgeführt – vorheriger Stand wiederhergestellt.");
        }

        // Set only when the restore fails. Its presence makes the finally block in
        // InstallUpdateAsync keep the backup and the work folder.
        BehalteneSicherung = backupDir;
        return (false, RollbackGescheitertMeldung(grund, rollbackError, backupDir, _targetDirectory));
    }

    /// <summary>
    /// Meldung, wenn sich der vorherige Stand nicht wiederherstellen ließ.
    /// </summary>
    public static string RollbackGescheitertMeldung(string grund, string? fehler, string sicherung, string ziel)
    {
        // An empty or whitespace error leaves the sentence ending in "."; otherwise the error is
        // added as " (error).".
        var warum = string.IsNullOrWhiteSpace(fehler) ? "." : $" ({fehler}).";
        return $"{grund}\n\nDer vorherige Stand ließ sich NICHT vollständig wiederherstellen{warum}\n" +
               $"Die Sicherung liegt unverändert in:\n{sicherung}\n\n" +
               $"Bitte BribeRio erst wieder starten, wenn „{ziel}“ daraus wiederhergestellt oder mit dem " +
               $"Installer repariert ist.";
    }

    private async Task<(bool success, string? error)> PerformRollbackAsync(string backupDir, string? auslassen)
    {
        try
        {
            ReportProgress(InstallPhase.Rollback, "Rollback – stelle vorherigen Stand wieder her...", 0);
            InstallerLogService.Warn("Rollback gestartet aus: " + backupDir);

            // Ohne Sicherung kein Rollback: der Fehler kommt hoch und die Meldung trägt den Sachstand.
            if (!Directory.Exists(backupDir))
            {
                // This exception is caught below and turned into a failed rollback, so the backup
                // path is retained and reported.
                throw new DirectoryNotFoundException("Sicherung fehlt: " + backupDir);
            }

            if (Directory.Exists(_targetDirectory))
            {
                await Task.Run(() =>
                {
                    // Only files are deleted here; empty folders stay in place. Files under the
                    // excluded work folder are skipped, since the backup being restored lives
                    // there.
                    foreach (var file in Directory.GetFiles(_targetDirectory, "*", SearchOption.AllDirectories))
                    {
                        if (auslassen == null || !ArbeitsOrdner.IstUnter(file, auslassen))
                        {
                            try
                            {
                                File.Delete(file);
                            }
                            catch
                            {
                                // Datei kann gesperrt sein – die kopierte Sicherung überschreibt sie ohnehin
                            }
                        }
                    }
                });
            }

            // No cancellation token is passed here or to the delete step above, so a cancelled run
            // still restores the backup completely.
            await Task.Run(() => CopyDirectoryRecursive(backupDir, _targetDirectory));

            InstallerLogService.Info("Rollback erfolgreich abgeschlossen.");
            ReportProgress(InstallPhase.Rollback, "Rollback abgeschlossen – vorheriger Stand wiederhergestellt.", 100);
            return (true, null);
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("KRITISCH: Rollback fehlgeschlagen – Sicherung bleibt in " + backupDir, ex);
            ReportProgress(InstallPhase.Fehler, $"Rollback fehlgeschlagen: {ex.Message}\nBitte manuell wiederherstellen aus: {backupDir}", 0);
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Verschiebt den Staging-Ordner an die Stelle des Zielordners. Nur wenn das Ziel leer ist
    /// oder fehlt und beide auf demselben Laufwerk liegen; sonst wird false geliefert.
    /// </summary>
    internal static bool LeeresZielUebernehmen(string quelle, string ziel)
    {
        try
        {
            // Both roots are compared ignoring case, so "c:\" and "C:\" count as the same drive.
            if (!string.Equals(Path.GetPathRoot(Path.GetFullPath(quelle)),
                               Path.GetPathRoot(Path.GetFullPath(ziel)),
                               StringComparison.OrdinalIgnoreCase))
            {
                return false; // verschieben geht nur innerhalb desselben Laufwerks
            }

            if (Directory.Exists(ziel))
            {
                if (Directory.EnumerateFileSystemEntries(ziel).Any())
                {
                    return false; // nicht leer: kein heimliches Überschreiben mit gemischtem Inhalt
                }
                // Directory.Move fails if the destination already exists, so an empty target
                // folder is removed before the move.
                Directory.Delete(ziel);
            }
            else
            {
                // Path.GetDirectoryName on a path with a trailing separator would return the
                // folder itself, so the separator is trimmed first: "D:\Apps\BribeRio\" becomes
                // "D:\Apps\BribeRio", whose parent is "D:\Apps". The parent must exist before
                // Directory.Move can succeed.
                var eltern = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(ziel)));
                if (!string.IsNullOrEmpty(eltern))
                {
                    Directory.CreateDirectory(eltern);
                }
            }

            Directory.Move(quelle, ziel);
            return true;
        }
        catch (Exception ex)
        {
            // Schlägt das Verschieben fehl (z.B. gesperrte Datei), greift der Aufrufer auf das
            // Kopieren zurück.
            InstallerLogService.Warn("Verschieben in den leeren Zielordner nicht möglich (" + ex.Message + ") – es wird kopiert.");
            return false;
        }
    }

    // =========================================================================
    // PRIVATE IMPLEMENTATION
    // =========================================================================

    /// <summary>
    /// Validates that the staging folder contains the expected files.
    /// </summary>
    private (bool valid, string message) ValidateStaging(string stagingDir)
    {
        if (!Directory.Exists(stagingDir))
            return (false, "Staging-Ordner existiert nicht.");

        var files = Directory.GetFiles(stagingDir, "*", SearchOption.AllDirectories);
        if (files.Length == 0)
            return (false, "Staging-Ordner ist leer – ZIP enthält keine Dateien.");

        // The main exe is matched by file name anywhere in the tree, ignoring case. The final
        // check after installing requires it directly in the target folder, so an exe that exists
        // only in a subfolder passes this check but fails that one.
        var hasMainExe = files.Any(f =>
            Path.GetFileName(f).Equals(_mainExeName, StringComparison.OrdinalIgnoreCase));

        if (!hasMainExe)
            return (false, $"Die Datei '{_mainExeName}' fehlt im Update-Paket.");

        return (true, $"{files.Length} Dateien validiert.");
    }

    private static void CopyDirectoryRecursive(string sourceDir, string targetDir, string? auslassen = null)
    {
        Directory.CreateDirectory(targetDir);

        // Kopiere Dateien
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var fileName = Path.GetFileName(file);
            var targetFile = Path.Combine(targetDir, fileName);
            // Existing files are overwritten. Files in the target that the source lacks are left
            // in place.
            File.Copy(file, targetFile, overwrite: true);
        }

        // Rekursiv Unterordner – ohne den Arbeitsordner selbst, falls er mit im Baum liegt, sonst
        // kopierte die Sicherung sich bei jedem Lauf mit, immer tiefer ineinander.
        foreach (var subdir in Directory.GetDirectories(sourceDir))
        {
            // Only subfolders are checked against the excluded path. Files directly in sourceDir
            // are always copied.
            if (auslassen != null && ArbeitsOrdner.IstUnter(subdir, auslassen))
            {
                continue;
            }
            var dirName = Path.GetFileName(subdir);
            var targetSubdir = Path.Combine(targetDir, dirName);
            CopyDirectoryRecursive(subdir, targetSubdir, auslassen);
        }
    }

    /// <summary>
    /// Any enumeration error counts as "no files", which means no backup is taken.
    /// </summary>
    private static bool HasFiles(string directory, string? auslassen = null)
    {
        try
        {
            // Dateien im ausgelassenen Arbeitsordner zählen nicht zum alten Stand.
            foreach (var f in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                if (auslassen == null || !ArbeitsOrdner.IstUnter(f, auslassen))
                {
                    return true;
                }
            }
            return false;
        }
        catch { return false; }
    }

    private static void CleanupDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (Exception ex)
        {
            InstallerLogService.Warn($"Aufräumen fehlgeschlagen ({path}): {ex.Message}");
        }
    }

    private static void CleanupFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            InstallerLogService.Warn($"Aufräumen fehlgeschlagen ({path}): {ex.Message}");
        }
    }

    private void ReportProgress(InstallPhase phase, string message, int percent)
    {
        OnProgress?.Invoke(phase, message, percent);
    }
}
