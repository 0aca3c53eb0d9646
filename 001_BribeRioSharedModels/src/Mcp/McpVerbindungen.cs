/*
 * Keeps one JSON file per process in a per-user folder, named after the process id. Melden writes
 * an entry, Abmelden deletes it, and Aktive reads all entries back. While reading, Aktive deletes
 * entries that do not parse, whose id differs from the file name, or whose process is gone or
 * started at a different time. Errors are swallowed; Melden reports them only by returning false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using BribeRio.SharedModels.Verteilung;

namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Benutzerbezogene Verzeichnis-Ablage für MCP-Verbindungen. Zugangsdaten liegen nicht
/// in diesen Einträgen; dafür gelten die jeweiligen DPAPI-Zugangsabschnitte.
/// </summary>
public static class McpVerbindungen
{
    public static string StandardOrdner => Path.Combine(AppDatenOrte.LocalAppData, "BribeRio", "McpVerbindungen");

    /// <summary>
    /// Writing to "&lt;pid&gt;.json.neu" first and then moving it over the target means Aktive,
    /// which lists only *.json, never reads the half-written temporary file.
    /// </summary>
    public static bool Melden(McpVerbindung verbindung, string? ordner = null)
    {
        try
        {
            ordner ??= StandardOrdner;
            Directory.CreateDirectory(ordner);
            string datei = Datei(ordner, verbindung.Pid), temp = datei + ".neu";
            File.WriteAllText(temp, JsonSerializer.Serialize(verbindung, Format));
            File.Move(temp, datei, true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void Abmelden(int pid, string? ordner = null)
    {
        try
        {
            string datei = Datei(ordner ?? StandardOrdner, pid);
            if (File.Exists(datei)) File.Delete(datei);
        }
        catch { }
    }

    /// <summary>
    /// prozessStart can be replaced, for example in tests, and defaults to StartzeitVon.
    /// </summary>
    public static IReadOnlyList<McpVerbindung> Aktive(string? ordner = null,
        Func<int, DateTimeOffset?>? prozessStart = null)
    {
        var verbindungen = new List<McpVerbindung>();
        ordner ??= StandardOrdner;
        prozessStart ??= StartzeitVon;
        string[] dateien;
        try
        {
            if (!Directory.Exists(ordner)) return verbindungen;
            dateien = Directory.GetFiles(ordner, "*.json");
        }
        catch { return verbindungen; }

        foreach (string datei in dateien)
        {
            McpVerbindung? verbindung;
            // An IOException, such as a file still locked, skips the file and leaves it on disk.
            // Any other error is treated as a broken entry, which is deleted below.
            try { verbindung = JsonSerializer.Deserialize<McpVerbindung>(File.ReadAllText(datei), Format); }
            catch (IOException) { continue; }
            catch { verbindung = null; }
            // The file name must equal the stored id: 1234.json must contain Pid 1234.
            if (verbindung == null || verbindung.Pid <= 0
                || !string.Equals(Path.GetFileNameWithoutExtension(datei), verbindung.Pid.ToString(),
                    StringComparison.Ordinal))
                Wegraeumen(datei);
            else
            {
                DateTimeOffset? start;
                // If the lookup throws, the entry stays on disk but is not returned.
                try { start = prozessStart(verbindung.Pid); }
                catch { continue; }
                // A recorded start within 2 seconds of the actual one still matches. An id reused
                // by a process started later gives a larger gap, so the stale entry is removed.
                if (start == null || (start.Value - verbindung.Start).Duration() > Toleranz)
                    Wegraeumen(datei);
                else
                    verbindungen.Add(verbindung);
            }
        }
        // Sorted with the oldest process first.
        return verbindungen.OrderBy(v => v.Start).ToList();
    }

    public static DateTimeOffset? StartzeitVon(int pid)
    {
        try
        {
            using var prozess = Process.GetProcessById(pid);
            // An exited process yields null, and GetProcessById throws ArgumentException when no
            // process has that id.
            return prozess.HasExited ? null : new DateTimeOffset(prozess.StartTime);
        }
        catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    private static string Datei(string ordner, int pid) => Path.Combine(ordner, pid + ".json");
    private static void Wegraeumen(string datei)
    {
        try { File.Delete(datei); } catch { }
    }
    private static readonly TimeSpan Toleranz = TimeSpan.FromSeconds(2);
    private static readonly JsonSerializerOptions Format = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true };
}
