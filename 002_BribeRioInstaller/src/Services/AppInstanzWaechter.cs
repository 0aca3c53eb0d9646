using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BribeRio.Installer.Services;

/// <summary>
/// Erkennt BribeRio-Instanzen, <b>die aus dem zu aktualisierenden Programmordner
/// starten</b> (<c>BribeRio.exe</c>), und wartet vor dem Kopieren, bis sie
/// beendet sind — der Updater tauscht gesperrte Dateien nicht fremd aus.
///
/// Bewusst nach dem Bildnamen UND dem Abbildpfad: Instanzen aus anderen Ordnern
/// (Entwicklungs-Arbeitskopie, UAT neben Produktion, das BribeRio, das den
/// Update gerade anstößt) blockieren ein fremdes Produkt nicht.
/// </summary>
public static class AppInstanzWaechter
{
    /// <summary>Bildname der Desktop-Anwendung (<c>BribeRio.exe</c>).</summary>
    public const string ProzessName = "BribeRio";

    /// <summary>Mindestrecht für <c>QueryFullProcessImageNameW</c>.</summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint zugriff, bool erben, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(nint prozess, int flags, StringBuilder name, ref int laenge);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Liefert die Instanzen, die einen Dateitausch im gegebenen Programmordner
    /// blockieren — Instanzen mit unbekanntem Pfad werden vorsorglich mitgezählt.
    /// </summary>
    public static IReadOnlyList<LaufendeInstanz> Blockierende(IEnumerable<LaufendeInstanz> laufende, string zielOrdner)
        => laufende.Where(i => i.Pfad == null || LiegtIn(i.Pfad, zielOrdner)).ToList();

    public static bool LiegtIn(string exePfad, string ordner)
    {
        // Empty paths never count as lying in the folder. Instances whose path is unknown are
        // still counted as blocking by Blockierende through the null check.
        if (string.IsNullOrWhiteSpace(exePfad) || string.IsNullOrWhiteSpace(ordner)) return false;
        try
        {
            // Only the directory of the executable is compared. An executable in a subfolder of
            // the target folder therefore does not count as lying in it.
            var exeOrdner = Path.GetDirectoryName(Path.GetFullPath(exePfad.Trim()));
            if (exeOrdner == null) return false;

            // Windows paths are case-insensitive. Both sides are normalised without a trailing
            // separator, so "C:\App\" and "c:\app" are equal.
            return string.Equals(
                Normalisiere(exeOrdner),
                Normalisiere(ordner.Trim()),
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Fragt in festem Takt ab, bis keine blockierenden Instanzen mehr gemeldet werden.
    /// </summary>
    /// <param name="frist">Höchste Wartezeit; danach meldet die Methode den Stillstand.</param>
    /// <returns>Wahr sobald keine Instanz mehr läuft, sonst Falsch nach Ablauf der Frist.</returns>
    public static async Task<bool> WarteBisFreiAsync(
        Func<IReadOnlyList<LaufendeInstanz>> blockierende,
        TimeSpan frist,
        TimeSpan takt,
        Action<int>? meldeAnzahl,
        CancellationToken ct,
        Func<TimeSpan, CancellationToken, Task>? warte = null)
    {
        warte ??= Task.Delay;
        // Number of polls: frist 10 s with takt 3 s gives ceil(3.33) = 4 waits, so the list is
        // queried up to five times. A zero or negative takt allows no wait at all, only the single
        // first check.
        var takte = takt <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(frist.TotalMilliseconds / takt.TotalMilliseconds);

        for (var i = 0; ; i++)
        {
            ct.ThrowIfCancellationRequested();
            var offen = blockierende();
            if (offen.Count == 0) return true;
            // The limit is checked after the query and before the wait, so the last poll after the
            // final wait still counts and can return true.
            if (i >= takte) return false;

            meldeAnzahl?.Invoke(offen.Count);
            await warte(takt, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Wartet, bis der zu aktualisierende Programmordner von keiner
    /// BribeRio-Instanz mehr blockiert wird — ohne Abfragetakt, über die
    /// Prozess-Handles, die beim Ende ihres Prozesses signalisiert werden.
    /// Nach jedem Ende wird der Ordner erneut geprüft, bis die Frist abläuft.
    /// </summary>
    /// <returns>Wahr wenn der Ordner frei ist, sonst Falsch nach Ablauf der Frist.</returns>
    public static async Task<bool> WarteBisBeendetAsync(
        string zielOrdner,
        TimeSpan frist,
        Action<int>? meldeAnzahl,
        CancellationToken ct,
        Func<IReadOnlyList<LaufendeInstanz>>? laufende = null)
    {
        laufende ??= Laufende;

        // The linked source ends on the caller's cancellation or on the deadline. The filter below
        // only catches the deadline case.
        using var fristCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        fristCts.CancelAfter(frist);

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // The list is re-read on every pass, so instances that started during the wait are
            // also taken into account.
            var offen = Blockierende(laufende(), zielOrdner);
            if (offen.Count == 0) return true;

            meldeAnzahl?.Invoke(offen.Count);
            try
            {
                await AufEinEndeWartenAsync(offen, fristCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Frist abgelaufen: ein letztes Mal prüfen, ob der Ordner inzwischen frei ist.
                return Blockierende(laufende(), zielOrdner).Count == 0;
            }
        }
    }

    /// <summary>
    /// Wartet, bis der erste der offenen Prozesse endet. Ist ein Prozess schon
    /// verschwunden, kehrt die Methode sofort zurück; lässt sich ein Prozess nicht
    /// öffnen, wird nach einer Sekunde erneut geprüft.
    /// </summary>
    private static async Task AufEinEndeWartenAsync(IReadOnlyList<LaufendeInstanz> liste, CancellationToken ct)
    {
        var prozesse = new List<Process>();
        try
        {
            var warte = new List<Task>();
            foreach (var laufende in liste)
            {
                try
                {
                    // An ArgumentException here means the PID no longer exists. Returning at once
                    // lets the caller re-read the list instead of waiting on the remaining
                    // processes.
                    var prozess = Process.GetProcessById(laufende.Pid);
                    prozesse.Add(prozess);
                    warte.Add(prozess.WaitForExitAsync(ct));
                    continue;
                }
                catch (ArgumentException)
                {
                    // Die Instanz hat sich kurz vorher beendet.
                    return;
                }
                catch (Exception)
                {
                    // Kein Handle möglich: nach einer Sekunde erneut prüfen.
                    warte.Add(Task.Delay(TimeSpan.FromSeconds(1), ct));
                }
            }

            // WhenAny returns on the first finished task, so a single exit or a single one-second
            // delay is enough to trigger a new check of the whole folder.
            var erster = await Task.WhenAny(warte).ConfigureAwait(false);
            if (erster.IsFaulted)
            {
                // A faulted wait, for example when the process has no access, would otherwise make
                // the outer loop spin without a pause.
                await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
            }

            // WhenAny does not throw on cancellation, so cancellation is raised here. This lets
            // the caller tell an expired deadline apart from a finished process.
            ct.ThrowIfCancellationRequested();
        }
        finally
        {
            // The Process objects are disposed only here, after all waits are done, because
            // WaitForExitAsync still uses them until then.
            foreach (var prozess in prozesse) prozess.Dispose();
        }
    }

    /// <summary>
    /// Beendet die blockierenden Instanzen im Hintergrund: zuerst höflich über
    /// das Hauptfenster, nach Ablauf einer Frist erzwungen.
    /// </summary>
    public static Task<(bool Erfolg, string Meldung)> BeendenAsync(
        string zielOrdner,
        CancellationToken ct,
        Func<IReadOnlyList<LaufendeInstanz>>? laufende = null)
    {
        laufende ??= Laufende;

        return Task.Run(async () =>
        {
            foreach (var instanz in Blockierende(laufende(), zielOrdner))
            {
                Process gefunden;
                try
                {
                    gefunden = Process.GetProcessById(instanz.Pid);
                }
                catch (ArgumentException)
                {
                    continue;
                }

                using var prozess = gefunden;
                // Exit status is checked before CloseMainWindow, so that an instance which has
                // already ended neither gets a message nor is waited on.
                if (prozess.HasExited)
                {
                    continue;
                }

                try
                {
                    prozess.CloseMainWindow();
                }
                catch { /* Instanz bereits beendet. */ }

                using (var hoeflich = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The polite request gets 8 seconds, for example to allow a save prompt,
                    // before the process is killed.
                    hoeflich.CancelAfter(TimeSpan.FromSeconds(8));
                    try
                    {
                        await prozess.WaitForExitAsync(hoeflich.Token).ConfigureAwait(false);
                        // A polite exit skips the kill and goes on to the next instance.
                        continue;
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                    }
                }

                try
                {
                    // The whole process tree is killed, so that child processes do not keep files
                    // locked.
                    prozess.Kill(entireProcessTree: true);
                }
                catch { /* Instanz bereits beendet. */ }

                using var zwang = CancellationTokenSource.CreateLinkedTokenSource(ct);
                zwang.CancelAfter(TimeSpan.FromSeconds(10));
                try
                {
                    await prozess.WaitForExitAsync(zwang.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // The first instance that does not respond stops the run. Instances after it
                    // in the list are not handled.
                    return (false,
                        $"Eine laufende {ProzessName}-Instanz (PID {instanz.Pid}) reagiert nicht." +
                        " Bitte BribeRio manuell beenden (ggf. per Task-Manager) und die Zusammenfassung wieder aufrufen.");
                }
            }

            return (true, "BribeRio wurde beendet. Das Update setzt sich nun fort.");
        }, ct);
    }

    /// <summary>Liefert die laufenden BribeRio-Instanzen samt Abbildpfad.</summary>
    public static IReadOnlyList<LaufendeInstanz> Laufende() => Laufende("BribeRio");

    /// <summary>Liefert die laufenden Instanzen eines Programms (Prozessname ohne .exe) samt Abbildpfad.</summary>
    public static IReadOnlyList<LaufendeInstanz> Laufende(string prozessName)
    {
        var liste = new List<LaufendeInstanz>();
        Process[] alle;
        try
        {
            alle = Process.GetProcessesByName(prozessName);
        }
        catch (Exception ex)
        {
            InstallerLogService.Warn($"Prozessliste nicht lesbar: {ex.Message}");
            return liste;
        }

        foreach (var prozess in alle)
        {
            try
            {
                // HasExited can throw on a process that is exiting or not accessible. The catch
                // then simply leaves that instance out.
                if (!prozess.HasExited)
                    liste.Add(new LaufendeInstanz(prozess.Id, BildPfad(prozess.Id)));
            }
            catch { /* Gerade beendet. */ }
            finally { prozess.Dispose(); }
        }

        return liste;
    }

    private static string Normalisiere(string ordner)
        => Path.GetFullPath(ordner).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Vollständiger Abbild-Pfad über QueryFullProcessImageName; null, wenn der Prozess nicht geöffnet werden kann.
    /// </summary>
    private static string? BildPfad(int pid)
    {
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        // Without the limited query right the path stays unknown, and the instance is then counted
        // as blocking.
        if (handle == IntPtr.Zero) return null;

        try
        {
            var name = new StringBuilder(1024);
            // laenge goes in as the buffer size in characters and comes back as the length written
            // without the terminating null character.
            var laenge = name.Capacity;
            return QueryFullProcessImageNameW(handle, 0, name, ref laenge)
                ? name.ToString(0, laenge)
                : null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }
}
