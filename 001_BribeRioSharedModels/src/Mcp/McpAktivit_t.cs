using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BribeRio.SharedModels.Verteilung;

namespace BribeRio.SharedModels.Mcp;

/// <summary>Ein Werkzeug-Aufruf über die Anmeldung gegenüber einer KI.</summary>
/// <param name="Pid">Die Nummer des Server-Prozesses.</param>
public sealed record McpAktivitaetsEintrag(
    DateTimeOffset Zeit,
    string Werkzeug,
    bool Ok,
    string? Fehler = null,
    int DauerMs = 0,
    string? Client = null,
    string? ClientVersion = null,
    int Pid = 0);

/// <summary>
/// Die Aktivität der Anmeldung gegenüber einer KI (Claude) — eine Zeile JSON je Werkzeug-Aufruf
/// in <c>%LocalAppData%\BribeRio\mcp-aktivitaet.jsonl</c>.
/// </summary>
public static class McpAktivitaet
{
    /// <summary>
    /// Kommt der Aufruf nach der Wartezeit nicht an die Datei, entfällt der Eintrag
    /// (Fail-Open) — es läuft nebenher und darf keinen Aufruf blockieren.
    /// </summary>
    private static readonly TimeSpan Wartezeit = TimeSpan.FromSeconds(2);

    /// <summary>Größe, ab der weitergedreht wird. Die volle Datei wird zur älteren Hälfte.</summary>
    public const long HoechstGroesse = 512 * 1024; // HoechstGroesse: 512 KB

    private static readonly JsonSerializerOptions Schreiben = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static readonly JsonSerializerOptions Lesen = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Einer je Profil.</summary>
    public static string StandardPfad => Path.Combine(AppDatenOrte.LocalAppData, "BribeRio", "mcp-aktivitaet.jsonl");

    /// <summary>Die ältere Hälfte.</summary>
    public static string AltPfad(string pfad) => Path.ChangeExtension(pfad, ".alt.jsonl");

    /// <summary>
    /// Hängt einen Eintrag an. Liefert <c>false</c>, wenn die Sperre nicht rechtzeitig
    /// erhalten wurde oder das Schreiben fehlschlug.
    /// </summary>
    public static bool Schreibe(McpAktivitaetsEintrag eintrag, string? pfad = null)
    {
        try
        {
            // Resolving the full path first makes relative and absolute spellings of one file map
            // to the same mutex name.
            pfad = Path.GetFullPath(pfad ?? StandardPfad);
            // The line is built before locking, so the lock covers only the file work.
            var zeile = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(eintrag, Schreiben) + "\n");
            using var sperre = new Sperre(pfad);
            if (!sperre.Erhalten)
                return false;
            Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
            var info = new FileInfo(pfad);
            // Once the file reaches 524,288 bytes it replaces the older half, dropping the
            // previous one. Both files together therefore stay near 1 MB plus one line.
            if (info.Exists && info.Length >= HoechstGroesse)
                File.Move(pfad, AltPfad(pfad), overwrite: true);
            // Sharing read and delete lets readers open the file while a line is being appended.
            using var stream = new FileStream(pfad, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete);
            stream.Write(zeile, 0, zeile.Length);
            return true;
        }
        catch
        {
            // Fail-Open: das Protokoll ist Zubehör, das Ergebnis gehört nicht verloren.
            return false;
        }
    }

    /// <summary>Die jüngsten Einträge, neueste zuerst — erst aus der aktuellen Datei,
    /// dann aus der älteren Hälfte.</summary>
    public static IReadOnlyList<McpAktivitaetsEintrag> Lies(int hoechstens = 500, string? pfad = null)
    {
        var ergebnis = new List<McpAktivitaetsEintrag>();
        // A zero or negative limit returns an empty list without touching the files.
        if (hoechstens <= 0)
            return ergebnis;
        try
        {
            pfad = Path.GetFullPath(pfad ?? StandardPfad);
            foreach (var datei in new[] { pfad, AltPfad(pfad) })
            {
                var zeilen = ZeilenVon(datei);
                // Walking backwards yields newest first. The older file is read only when the
                // current one did not reach the limit.
                for (var i = zeilen.Count - 1; i >= 0 && ergebnis.Count < hoechstens; i--)
                {
                    var eintrag = Zerlege(zeilen[i]);
                    if (eintrag is not null)
                        ergebnis.Add(eintrag);
                }
                if (ergebnis.Count >= hoechstens)
                    break;
            }
        }
        catch
        {
            // Ohne Protokoll bleibt der Bereich leer.
        }
        return ergebnis;
    }

    /// <summary>Löscht beide Dateien, unter derselben Sperre wie das Schreiben.</summary>
    public static void Loeschen(string? pfad = null)
    {
        pfad = Path.GetFullPath(pfad ?? StandardPfad);
        using var sperre = new Sperre(pfad);
        foreach (var datei in new[] { pfad, AltPfad(pfad) })
            if (File.Exists(datei))
                File.Delete(datei);
    }

    private static List<string> ZeilenVon(string datei)
    {
        var zeilen = new List<string>();
        if (!File.Exists(datei))
            return zeilen;
        // The share mode must admit a concurrent appender and the rotation's move. Otherwise
        // reading would fail while logging runs.
        using var stream = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var lesen = new StreamReader(stream, Encoding.UTF8);
        string? zeile;
        while ((zeile = lesen.ReadLine()) is not null)
            if (zeile.Length > 0)
                zeilen.Add(zeile);
        return zeilen;
    }

    private static McpAktivitaetsEintrag? Zerlege(string zeile)
    {
        try
        {
            var eintrag = JsonSerializer.Deserialize<McpAktivitaetsEintrag>(zeile, Lesen);
            // Lines without a tool name are skipped, just like lines that do not parse.
            return eintrag is null || string.IsNullOrWhiteSpace(eintrag.Werkzeug) ? null : eintrag;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Ein benannter Mutex je Datei. Der Name enthält die ersten 24 Hex-Zeichen des
    /// SHA256 des vollständigen, in Großbuchstaben geschriebenen Pfads, sodass alle Prozesse
    /// für dieselbe Datei denselben Mutex verwenden.</summary>
    private sealed class Sperre : IDisposable
    {
        private readonly Mutex _mutex;
        public Sperre(string pfad)
        {
            // Upper-casing makes paths that differ only in letter case share one mutex. The 24 hex
            // characters are the first 12 bytes of the hash.
            var schluessel = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pfad.ToUpperInvariant()))).Substring(0, 24);
            // The Local\ prefix limits the mutex to the current session.
            _mutex = new Mutex(false, @"Local\BribeRio.McpAktivitaet." + schluessel);
            try
            {
                Erhalten = _mutex.WaitOne(Wartezeit);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex still passes ownership to this thread, so Dispose must
                // release it like a normal acquisition.
                Erhalten = true;
            }
        }

        public bool Erhalten { get; }

        public void Dispose()
        {
            // Releasing a mutex that this thread does not own would throw, hence the check.
            if (Erhalten)
                _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }
}
