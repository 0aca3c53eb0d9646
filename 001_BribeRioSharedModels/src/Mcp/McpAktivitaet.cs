using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Aktivitätsprotokoll des MCP-Bridges als JSONL-Datei. Das Bridge ist ein eigener Prozess; die
/// Datei ist die einzige geteilte Wahrheit zwischen ihm und dem Aktivitäts-Monitor der Desktop-App.
/// </summary>
public static class McpAktivitaet
{
    /// <summary>Wie lange ein Eintrag auf die Sperre warten darf.</summary>
    private static readonly TimeSpan Wartezeit = TimeSpan.FromSeconds(2);

    /// <summary>Ab dieser Größe wird die Datei in die Altdatei rotiert.</summary>
    public const long HoechstGroesse = 512 * 1024;

    /// <summary>Schreiben kleingeschrieben und ohne Null-Felder; Lesen unabhängig von der
    /// Groß-/Kleinschreibung.</summary>
    private static readonly JsonSerializerOptions Schreiben = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    private static readonly JsonSerializerOptions Lesen = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>Standard-Datei im lokalen Anwendungsdatenordner.</summary>
    public static string StandardPfad => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BribeRio", "mcp-aktivitaet.jsonl");

    /// <summary>Altdatei für die Rotation.</summary>
    public static string AltPfad(string pfad) => Path.ChangeExtension(pfad, ".alt.jsonl");

    /// <summary>
    /// Schreibt ein Ereignis als ganze JSON-Zeile ans Ende; die Sperre serialisiert parallele
    /// Schreiber. Gibt true bei Erfolg zurück. Darf nie scheitern: ist die Sperre nicht zu
    /// bekommen oder das Schreiben unmöglich, geht das Ereignis verloren.
    /// </summary>
    public static bool Schreibe(McpAktivitaetsEintrag eintrag, string? pfad = null)
    {
        try
        {
            // Normalising the path keeps the mutex name identical for relative and absolute
            // spellings of the same file.
            pfad = Path.GetFullPath(pfad ?? StandardPfad);
            var bytes = Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(eintrag, Schreiben) + "\n");
            // Size check, rotation and append run under the lock, so two writers cannot both
            // rotate and lose a file.
            using var sperre = new Sperre(pfad);
            if (!sperre.Erhalten) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
            var info = new FileInfo(pfad);
            // Rotation happens before writing, so the current file can exceed the limit by one
            // line; e.g. at 524,287 bytes a 300-byte line is still appended.
            if (info.Exists && info.Length >= HoechstGroesse)
                File.Move(pfad, AltPfad(pfad), overwrite: true);
            // Opening with Append and writing one buffer puts each line whole at the end;
            // FileShare.Delete lets another process rotate or delete while a reader holds the
            // file.
            using var strom = new FileStream(pfad, FileMode.Append, FileAccess.Write,
                                             FileShare.Read | FileShare.Delete);
            strom.Write(bytes, 0, bytes.Length);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Liest die letzten <paramref name="hoechstens"/> Ereignisse, neueste zuerst. Die Altdatei
    /// wird nachgelesen, falls die aktuelle Datei nicht genug Einträge enthält — sonst zeigte der
    /// Monitor unmittelbar nach einer Rotation leer.
    /// </summary>
    public static IReadOnlyList<McpAktivitaetsEintrag> Lies(int hoechstens = 500, string? pfad = null)
    {
        var ergebnis = new List<McpAktivitaetsEintrag>();
        if (hoechstens <= 0) return ergebnis;
        try
        {
            pfad = Path.GetFullPath(pfad ?? StandardPfad);
            foreach (var datei in new[] { pfad, AltPfad(pfad) })
            {
                var zeilen = ZeilenVon(datei);
                // Walking backwards yields newest first; the old file is read only if the current
                // one gave too few entries.
                for (var i = zeilen.Count - 1; i >= 0 && ergebnis.Count < hoechstens; i--)
                    if (Zerlege(zeilen[i]) is { } e) ergebnis.Add(e);
                if (ergebnis.Count >= hoechstens) break;
            }
        }
        catch
        {
            // Protokoll nicht verfügbar: bisher Gelesenes zurückgeben.
        }
        return ergebnis;
    }

    /// <summary>
    /// Löscht das Protokoll samt Altdatei unter der geteilten Sperre.
    /// </summary>
    public static void Loeschen(string? pfad = null)
    {
        pfad = Path.GetFullPath(pfad ?? StandardPfad);
        // Deletion goes ahead even when the lock was not acquired within the wait time.
        using var sperre = new Sperre(pfad);
        foreach (var datei in new[] { pfad, AltPfad(pfad) })
            if (File.Exists(datei)) File.Delete(datei);
    }

    private static List<string> ZeilenVon(string datei)
    {
        var zeilen = new List<string>();
        if (!File.Exists(datei)) return zeilen;
        // Sharing Write and Delete lets the reader open the file while a writer appends or rotates
        // it.
        using var strom = new FileStream(datei, FileMode.Open, FileAccess.Read,
                                         FileShare.Read | FileShare.Write | FileShare.Delete);
        using var leser = new StreamReader(strom, Encoding.UTF8);
        string? zeile;
        while ((zeile = leser.ReadLine()) != null)
            if (zeile.Length > 0) zeilen.Add(zeile);
        return zeilen;
    }

    private static McpAktivitaetsEintrag? Zerlege(string zeile)
    {
        try
        {
            var e = JsonSerializer.Deserialize<McpAktivitaetsEintrag>(zeile, Lesen);
            // Lines without a tool name are discarded like unreadable ones, so a partly written
            // line never shows up.
            return e is null || string.IsNullOrWhiteSpace(e.Werkzeug) ? null : e;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Prozessübergreifende Sperre über einen sitzungslokalen, benannten Mutex, dessen Name aus
    /// dem Pfad abgeleitet ist.
    /// </summary>
    private sealed class Sperre : IDisposable
    {
        private readonly Mutex _mutex;

        public Sperre(string pfad)
        {
            // The name uses the full path upper-cased, so paths differing only in case share one
            // lock; 24 hex characters keep the first 12 bytes of the SHA-256 hash.
            var knoten = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(pfad.ToUpperInvariant()))).Substring(0, 24);
            // The Local\ prefix limits the mutex to the current session, so the bridge and the
            // desktop app must run in the same session to exclude each other.
            _mutex = new Mutex(false, @"Local\BribeRio.McpAktivitaet." + knoten);
            try { Erhalten = _mutex.WaitOne(Wartezeit); }
            catch (AbandonedMutexException) { Erhalten = true; }
        }

        public bool Erhalten { get; }

        public void Dispose()
        {
            // ReleaseMutex must run on the thread that acquired, and only when acquired; otherwise
            // it throws.
            if (Erhalten) _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }
}
