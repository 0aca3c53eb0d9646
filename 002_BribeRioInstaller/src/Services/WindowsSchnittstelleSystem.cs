/*
 * Implements ISchnittstelleSystem against the local Windows machine, for the Windows service named
 * "BribeRio Schnittstelle". It queries, stops and deletes that service, deletes a firewall rule of
 * the same name, removes machine certificates whose friendly name matches, and launches programs.
 * The service state is read through ServiceController. Deletions go through sc.exe and netsh.exe,
 * which run via Ausfuehren with a 30-second limit.
 */
using System.Diagnostics;

using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;

namespace BribeRio.Installer.Services;

/// <summary>Greift auf den Rechner zu. In einer eigenen Klasse, damit der Ablauf ohne ihn geprüft werden kann.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSchnittstelleSystem : ISchnittstelleSystem
{
    /// <summary>
    /// Builds the full path inside the system folder, so the tools are started from there rather
    /// than looked up by name.
    /// </summary>
    private static string System32(string programm) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), programm);

    public bool DienstVorhanden() =>
        ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, "BribeRio Schnittstelle", StringComparison.OrdinalIgnoreCase));

    public bool DienstLaeuft()
    {
        using var dienst = new ServiceController("BribeRio Schnittstelle");
        var s = dienst.Status;
        // A starting service already counts as running.
        return s is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending;
    }

    /// <summary>
    /// Returns true when the service is already stopped or stops within frist, and false on
    /// timeout. If a stop is already pending, it only waits and does not send another Stop.
    /// </summary>
    public bool DienstAnhalten(TimeSpan frist)
    {
        using var dienst = new ServiceController("BribeRio Schnittstelle");
        if (dienst.Status == ServiceControllerStatus.Stopped) { return true; }
        if (dienst.Status != ServiceControllerStatus.StopPending) { dienst.Stop(); }
        try { dienst.WaitForStatus(ServiceControllerStatus.Stopped, frist); return true; }
        catch (System.ServiceProcess.TimeoutException) { return false; }
    }

    public void DienstLoeschen()
    {
        var code = Ausfuehren(System32("sc.exe"), "delete \"BribeRio Schnittstelle\"");
        // Any other exit code throws with the code in the message.
        if (code is 0 or 1060 or 1072)   // also: gelöscht / gab es nicht / wird schon gelöscht.
        {
            return;
        }
        throw new InvalidOperationException($"sc.exe delete endete mit {code}.");
    }

    /// <summary>
    /// The exit code is ignored, so a missing rule does not fail. A start failure or timeout in
    /// Ausfuehren still throws.
    /// </summary>
    public void FirewallregelLoeschen() =>
        Ausfuehren(System32("netsh.exe"), "advfirewall firewall delete rule name=\"BribeRio Schnittstelle\"");

    /// <summary>Entfernt die eigenen Zertifikate aus dem Speicher des Rechners und gibt ihre Anzahl zurück.</summary>
    public int EigeneZertifikateEntfernen()
    {
        // Works on the machine-wide personal store, opened for writing.
        using var laden = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        laden.Open(OpenFlags.ReadWrite);
        // Matches are collected into a list first, and the returned count is the number of matches
        // removed.
        var hier = laden.Certificates.Where(c => c.FriendlyName == "BribeRio Schnittstelle").ToList();
        foreach (var c in hier) { laden.Remove(c); }
        return hier.Count;
    }

    /// <summary>
    /// Starts through the shell without waiting, and the process handle is released at once.
    /// </summary>
    public void Starte(string programm, string argumente) =>
        Process.Start(new ProcessStartInfo(programm, argumente) { UseShellExecute = true })?.Dispose();

    private static int Ausfuehren(string programm, string argumente)
    {
        var info = new ProcessStartInfo(programm, argumente) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(info) ?? throw new InvalidOperationException(programm + " nicht gestartet.");
        // Both outputs are read and discarded before the exit is awaited.
        p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();
        // After 30 seconds the process is killed and an exception is thrown. An
        // InvalidOperationException from Kill is ignored so that the timeout message is still
        // thrown.
        if (!p.WaitForExit(30_000)) { try { p.Kill(); } catch (InvalidOperationException) { } throw new InvalidOperationException(programm + " antwortet nicht."); }
        return p.ExitCode;
    }
}
