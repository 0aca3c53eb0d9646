/*
 * Static helpers the installer uses for logging, opening and starting programs, system checks and
 * setup files. Log lines are appended under a process-wide lock to a file in the common
 * application data folder. `ProtokollLeser` reads the tail of that same file with sharing that
 * tolerates concurrent writes. Opening links and files goes through the shell only when the
 * installer runs as the session user, and failures are logged as warnings. Other helpers cover the
 * pending-reboot, disk, memory, server and .NET runtime checks and the dark title bar. The local
 * SQL connection file is written through a temporary file, then read back.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using BribeRio.Database.Services;
using Microsoft.Win32;

namespace BribeRio.Installer.Services;

/// <summary>Das Protokoll des Installers (ProgramData\BribeRio\Logs\installer.log).</summary>
public static class InstallerLogService
{
    /// <summary>
    /// Serializes directory creation and appends between threads of this process.
    /// </summary>
    private static readonly object Sperre = new();

    public static string GetLogFilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BribeRio", "Logs", "installer.log");

    public static void Info(string text) => Schreibe("INFO", text);
    public static void Warn(string text) => Schreibe("WARN", text);
    /// <summary>
    /// The exception is appended through its `ToString`, so type, message and stack trace land in
    /// the line.
    /// </summary>
    public static void Error(string text, Exception? ex = null) => Schreibe("ERROR", ex is null ? text : text + ": " + ex);

    private static void Schreibe(string stufe, string text)
    {
        // IO and access errors while logging go only to debug output, so a locked or read-only log
        // cannot fail the caller.
        try
        {
            var pfad = GetLogFilePath();
            lock (Sperre)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
                // Each entry is one line: local timestamp, level in brackets, then the text.
                File.AppendAllText(pfad, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{stufe}] {text}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Debug.WriteLine(text); }
    }
}

/// <summary>Liest das Ende des Protokolls für die Protokollansicht.</summary>
public static class ProtokollLeser
{
    public static IReadOnlyList<string> LetzteZeilen(string pfad, int max, bool nurFehler)
    {
        try
        {
            if (!File.Exists(pfad)) return [];
            // Sharing `ReadWrite` and `Delete` lets the log be read while `InstallerLogService`
            // keeps appending to it.
            using var strom = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var leser = new StreamReader(strom, Encoding.UTF8);
            // The queue holds at most `max` lines. With max 3 and lines a–e it ends with c, d, e;
            // with max 0 every line is dropped again and the result is empty.
            var zeilen = new Queue<string>();
            while (leser.ReadLine() is { } zeile)
            {
                // With `nurFehler`, only lines containing "[ERROR]" or "[WARN]" anywhere are kept.
                if (nurFehler && !zeile.Contains("[ERROR]") && !zeile.Contains("[WARN]")) continue;
                zeilen.Enqueue(zeile);
                if (zeilen.Count > max) zeilen.Dequeue();
            }
            return zeilen.ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }
}

/// <summary>Öffnet Links, Dateien und Ordner im Konto des angemeldeten Benutzers.</summary>
public static class OeffnenHelfer
{
    /// <summary>Geöffnet wird nur, wenn der Installer als angemeldeter Benutzer läuft (sonst öffnete es ein fremdes Konto).</summary>
    public static bool DarfOeffnen(string? ziel) => InstallerBenutzerKontext.IstSitzungsbenutzer();

    public static bool Link(string adresse)
        => Uri.TryCreate(adresse, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" && Starte(adresse, null);

    /// <summary>
    /// Explorer's `/select` argument opens the folder with the file highlighted.
    /// </summary>
    public static bool DateiZeigen(string pfad) => File.Exists(pfad) && Starte("explorer.exe", "/select,\"" + pfad + "\"");
    /// <summary>
    /// `Directory.Exists` returns false for null, so `Starte` is reached only with a real path.
    /// </summary>
    public static bool Ordner(string? pfad) => Directory.Exists(pfad) && Starte(pfad!, null);
    public static bool DateiOeffnen(string pfad) => File.Exists(pfad) && Starte(pfad, null);

    /// <summary>
    /// The check sits here so every public helper is bound by it. `UseShellExecute` opens files and
    /// URLs with their associated program.
    /// </summary>
    private static bool Starte(string ziel, string? argumente)
    {
        if (!DarfOeffnen(ziel)) return false;
        try
        {
            // Success means no exception was thrown; a null process from the shell still counts as
            // opened.
            using var p = Process.Start(new ProcessStartInfo(ziel) { Arguments = argumente ?? "", UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            InstallerLogService.Warn($"Öffnen von {ziel} fehlgeschlagen: {ex.Message}");
            return false;
        }
    }
}

/// <summary>Startet ein Programm als angemeldeter Benutzer ohne Administrator-Token (über die Shell).</summary>
public static class ProzessStartHelfer
{
    public static bool StarteOhneAdminToken(string exe, InstallerBenutzerLage lage)
    {
        // Returns false for a missing executable, a null `lage` or a process that is not running
        // as the session user.
        if (!File.Exists(exe) || lage is null || !lage.IstSitzungsbenutzer) return false;
        try
        {
            // Die laufende Shell (explorer.exe) startet das Programm mit ihrem eigenen, nicht erhöhten Token.
            using var p = Process.Start(new ProcessStartInfo("explorer.exe", "\"" + exe + "\"") { UseShellExecute = false });
            // True only says explorer.exe was started; whether the target program itself launched
            // is not observed.
            return p is not null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            InstallerLogService.Warn($"Start von {exe} fehlgeschlagen: {ex.Message}");
            return false;
        }
    }

    /// <summary>Startet ein Installationsprogramm ohne Fenster und wartet auf seinen Exit-Code. Beim Abbruch endet es samt
    /// den Programmen, die es gestartet hat, bevor der Aufrufer seinen Ordner entfernt.</summary>
    /// <param name="geheim">Ein Wert der Argumente, der nicht ins Protokoll geht.</param>
    public static async Task<int> AusfuehrenAsync(string exe, string argumente, CancellationToken ct, string? geheim = null)
    {
        // The secret is masked only in the log line; the process still receives the full
        // arguments.
        InstallerLogService.Info($"Starte {exe} {(geheim is null ? argumente : argumente.Replace(geheim, "***"))}");
        using var prozess = Process.Start(new ProcessStartInfo(exe, argumente) { UseShellExecute = false, CreateNoWindow = true })!;
        try
        {
            await prozess.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Kills the whole process tree and waits without cancellation, so nothing still holds
            // files when the exception is rethrown.
            prozess.Kill(entireProcessTree: true);
            await prozess.WaitForExitAsync(CancellationToken.None);
            InstallerLogService.Info($"{Path.GetFileName(exe)} beim Abbruch beendet");
            throw;
        }
        // The exit code is returned uninterpreted; callers decide which codes mean success.
        InstallerLogService.Info($"{Path.GetFileName(exe)} endete mit {prozess.ExitCode}");
        return prozess.ExitCode;
    }
}

/// <summary>Die Titelleiste folgt hell/dunkel des angemeldeten Benutzers.</summary>
public static class InstallerDarstellung
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribut, ref int wert, int groesse);

    private const int DwmwaUseImmersiveDarkMode = 20;

    /// <summary>Vor dem ersten Zeichnen aufrufen (im Konstruktor des Fensters).</summary>
    public static void TitelleisteFrueh(Window fenster)
    {
        // Dark mode depends on the user's registry setting in the session context and on high
        // contrast.
        bool dunkel = DarstellungsRegel.SystemIstDunkel((k, n) => Registry.GetValue(k, n, null), InstallerBenutzerKontext.Ermitteln(),
            SystemParameters.HighContrast);
        // In light mode nothing is set and the window keeps the default title bar.
        if (!dunkel) return;
        void Setzen()
        {
            int an = 1;
            // A missing dwmapi export is ignored and the title bar stays light.
            try { DwmSetWindowAttribute(new WindowInteropHelper(fenster).EnsureHandle(), DwmwaUseImmersiveDarkMode, ref an, sizeof(int)); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
        }
        // Without a handle yet, the attribute is applied once the window's source is initialized,
        // still before the first paint.
        if (new WindowInteropHelper(fenster).Handle != 0) Setzen();
        else fenster.SourceInitialized += (_, _) => Setzen();
    }
}

/// <summary>Die Systemwerte der Vorprüfung (Betriebssystem, Speicher, ausstehender Neustart, Server).</summary>
public static class SystemPruefung
{
    /// <summary>Die Server, die der Installer erreichen muss: der Update-Dienst (aus dessen Feed-Adresse).</summary>
    public static IReadOnlyList<ServerProbe> Server { get; } =
        [new ServerProbe("Update", BribeRio.SharedModels.Update.UpdateQuelle.FeedUrl)];

    public static SystemAngaben SystemLesen()
        => new(RuntimeInformation.OSDescription, Environment.OSVersion.Version, Environment.Is64BitOperatingSystem);

    /// <summary>
    /// Uses the root of the full path, so "C:\x\y" is checked on "C:\". Errors give null, meaning
    /// the value is unknown.
    /// </summary>
    public static long? FreiBytesLesen(string pfad)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(pfad))!).AvailableFreeSpace; }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { return null; }
    }

    public static long? ArbeitsspeicherLesen()
    {
        // Reports the memory available to the garbage collector; a value of 0 or less becomes
        // null.
        var info = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        return info > 0 ? info : null;
    }

    /// <summary>Was einen Neustart verlangt (Registry-Kennzeichen von Windows Update, Komponentenpflege, Umbenennungen).</summary>
    public static IReadOnlyList<string> NeustartGruendeLesen()
    {
        var gruende = new List<string>();
        try
        {
            // The 64-bit view makes a 32-bit process see the same keys as the system.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // The mere presence of these keys counts as a reason.
            using (var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                if (k is not null) gruende.Add("Windows Update");
            using (var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
                if (k is not null) gruende.Add("Component Based Servicing");
            // Renames count only when the value is a non-empty string array.
            using (var k = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
                if (k?.GetValue("PendingFileRenameOperations") is string[] { Length: > 0 }) gruende.Add("PendingFileRenameOperations");
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        // Reasons collected before an access error are still returned.
        return gruende;
    }

    /// <summary>Antwortet die Adresse auf eine HEAD-Anfrage?</summary>
    public static async Task<bool> KopfAnfrageAsync(HttpClient http, string adresse, CancellationToken ct)
    {
        try
        {
            using var anfrage = new HttpRequestMessage(HttpMethod.Head, adresse);
            using var antwort = await http.SendAsync(anfrage, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // Any status below 500 counts as answering. For example, 404 or 405 means reachable,
            // while 503 does not.
            return (int)antwort.StatusCode < 500;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return false; }
    }
}

/// <summary>Prüfsumme eines geladenen Pakets.</summary>
public static class UpdateSignatur
{
    public static bool PruefeSha256(string zip, string? sha256)
        => BribeRio.SharedModels.Update.UpdateQuelle.Sha256Passt(zip, sha256);

    public static void ZipVerwerfen(string zip)
    {
        if (File.Exists(zip)) File.Delete(zip);
    }
}

/// <summary>Gründe, aus denen ein Feed nicht geprüft werden konnte.</summary>
public static class UpdateSchlichtheitPruefung
{
    /// <summary>Der Feed war wegen eines Fehlers (Netz, Format) nicht lesbar.</summary>
    public const string WegenFehler = "inhalt";
}

/// <summary>Der Ort der Claude-Vormerkung in der Registry (HKLM).</summary>
public static class ClaudeWunsch
{
    public const string Pfad = @"SOFTWARE\BribeRio\ClaudeWunsch";
}

/// <summary>Schreibt die Verbindung zur lokalen Datenbank für BribeRio (C:\BribeRio_Data\DATA\local_sql.json).</summary>
public static class LocalSqlVerbindungsWriter
{
    public const string Ordner = @"C:\BribeRio_Data\DATA";

    public static async Task<(bool Ok, string Fehler)> SchreibenUndPruefenAsync(string connectionString, string dataSource)
    {
        try
        {
            // Die Verbindung muss lesbar sein, bevor sie geschrieben wird.
            SqlServerConnectionService.ParseConnectionString(connectionString);
            Directory.CreateDirectory(Ordner);
            var daten = new LocalSqlDaten { ConnectionString = connectionString, InstanceName = dataSource, SavedAt = DateTime.Now };
            var datei = Path.Combine(Ordner, "local_sql.json");
            // Writing to ".neu" and then moving it over the target means the previous file stays
            // intact if writing fails.
            await File.WriteAllTextAsync(datei + ".neu", JsonSerializer.Serialize(daten, new JsonSerializerOptions { WriteIndented = true })).ConfigureAwait(false);
            File.Move(datei + ".neu", datei, overwrite: true);
            // Success also requires that the file can be read back through the same rules that
            // load it later.
            return VerwaltungsRegeln.GespeicherteVerbindungLesen(Ordner) is not null
                ? (true, "")
                : (false, Localization.InstallerSprache.Instanz.T("Dienste.Verbindung.NichtLesbar"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            InstallerLogService.Error("Verbindung nicht gespeichert", ex);
            return (false, Localization.InstallerSprache.Instanz.F("Dienste.Verbindung.NichtGespeichert", ex.Message));
        }
    }
}

/// <summary>Ein Paket der .NET-Laufzeit, das BribeRio braucht (Name des Shared-Framework-Ordners).</summary>
public sealed record DotNetPaket(string FreigabeName, string Anzeige);

public static class DotNetLaufzeit
{
    /// <summary>
    /// All three shared frameworks are checked by name under the dotnet shared folder.
    /// </summary>
    public static IReadOnlyList<DotNetPaket> BenoetigtePakete { get; } =
    [
        new("Microsoft.NETCore.App", ".NET Runtime"),
        new("Microsoft.WindowsDesktop.App", ".NET Desktop Runtime"),
        new("Microsoft.AspNetCore.App", "ASP.NET Core Runtime"),
    ];
}

/// <summary>Prüft die installierten .NET-Laufzeiten (Programme\dotnet\shared).</summary>
public static class DotNetLaufzeitService
{
    public static bool IstPaketVorhanden(DotNetPaket paket, int major)
    {
        try
        {
            var ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", paket.FreigabeName);
            // Only the major version is compared, after cutting any suffix at '-'. For example,
            // "8.0.0-rc.2" becomes "8.0.0" and matches major 8.
            return Directory.Exists(ordner) && Directory.GetDirectories(ordner)
                .Select(Path.GetFileName)
                .Any(v => Version.TryParse(v?.Split('-')[0], out var fassung) && fassung.Major == major);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
