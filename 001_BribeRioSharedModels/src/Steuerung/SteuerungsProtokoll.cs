using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BribeRio.SharedModels.Mcp;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Die eine und einzige Wahrheit der Steuerungs-Schnittstelle zwischen dem MCP-Server
/// (eigener Prozess, startet auf Zuruf von Claude) und der laufenden Desktop-App.
///
/// Die Pipe (<c>\\.\pipe\BribeRio.Steuerung.{SID}</c>) ist auf den aktuellen Windows-Benutzer
/// beschränkt: für jeden anderen Windows-Benutzer ist sie weg.
///
/// Ein Satz = eine Nachricht: Anfrage hinüber, Antwort zurück, beide je eine JSON-Zeile. Die Antwort
/// kommt IMMER – mit <see cref="SteuerungsAntwort.Ok"/> = false hat der Aufruf nicht stattgefunden.
/// Ist die Desktop-App nicht erreichbar (nicht gestartet, anderer Benutzer, alte Fassung), liefert
/// der Client die Fehlschlag-Antwort <c>app_nicht_erreichbar</c> – <b>nie stumm OK</b>.
/// </summary>
public static class SteuerungsProtokoll
{
    /// <summary>Protokollversion. Eine unbekannte Version ist ein Fehlschlag mit deutscher Erklaerung, kein Ratespiel.</summary>
    public const int Version = 1;

    /// <summary>Grosszuegig genug fuer einen Aufruf mit vielen Texten, aber endlich.</summary>
    public const int HoechstBytes = 1_000_000;

    /// <summary>Der Pipename je Benutzer: per SID, sonst per Benutzername.</summary>
    public static string PipeName()
    {
        // On Windows the pipe is named after the user's SID. Elsewhere, or when no SID is
        // available, it is named after Environment.UserName. Client and server must arrive at the
        // same name.
        var sid = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User?.Value : null;
        return @"BribeRio.Steuerung." + (sid ?? Environment.UserName);
    }

    /// <summary>Schreibt eine Nachricht als eine einzige JSON-Zeile.</summary>
    public static string AlsZeile(object nachricht) =>
        JsonSerializer.Serialize(nachricht, nachricht.GetType(), Json);

    public static SteuerungsAnfrage AnfrageAus(string zeile)
    {
        var anfrage = Lies<SteuerungsAnfrage>(zeile);
        // A JSON null or an empty Befehl is rejected, so callers never get a request without a
        // command.
        if (string.IsNullOrEmpty(anfrage?.Befehl)) throw new SteuerungsProtokollException("Die Anfrage nennt keinen Befehl.");
        return anfrage;
    }

    /// <summary>
    /// A reply that is the JSON literal null becomes a protocol error, not an empty reply.
    /// </summary>
    public static SteuerungsAntwort AntwortAus(string zeile) =>
        Lies<SteuerungsAntwort>(zeile) ?? throw new SteuerungsProtokollException("Die Antwort ist leer.");

    /// <summary>Schreibt eine Zeile; Zeilenumbrüche im Text werden zu Leerzeichen.</summary>
    public static async Task SchreibeZeileAsync(Stream ziel, string zeile, CancellationToken abbruch)
    {
        // The final newline is the only message separator, so no raw newline may remain inside the
        // text.
        var bytes = Encoding.UTF8.GetBytes(zeile.Replace("\n", " ") + "\n");
        await ziel.WriteAsync(bytes, abbruch);
        await ziel.FlushAsync(abbruch);
    }

    /// <summary>
    /// Liest eine Zeile. Gelesen wird von Hand, NIE mit <c>new StreamReader(stream, leaveOpen: true)</c> –
    /// der Reader zieht ohne Rücksicht auf die Zeile mehr Bytes in seinen Puffer.
    /// </summary>
    public static async Task<string> LiesZeileAsync(Stream quelle, CancellationToken abbruch)
    {
        using var gelesen = new MemoryStream();
        var puffer = new byte[4096];
        while (true)
        {
            var n = await quelle.ReadAsync(puffer, abbruch);
            // A closed stream also ends the line, so text without a trailing newline is still
            // accepted.
            if (n == 0) break; // Gegenseite weg
            // Bytes after the newline in the same chunk are dropped. Each connection carries
            // exactly one line in each direction.
            var umbruch = Array.IndexOf(puffer, (byte)'\n', 0, n);
            gelesen.Write(puffer, 0, umbruch >= 0 ? umbruch : n);
            // The limit is checked after each chunk. Up to 1_000_000 + 4096 = 1_004_096 bytes can
            // be buffered before the error.
            if (gelesen.Length > HoechstBytes) throw new SteuerungsProtokollException("Die Nachricht ist zu groß.");
            if (umbruch >= 0) break;
        }
        // An empty line or a connection closed at once is a protocol error.
        if (gelesen.Length == 0) throw new SteuerungsProtokollException("Die Gegenseite hat nichts geschickt.");
        // Decoding happens once at the end, so UTF-8 characters split across chunks come out
        // whole. A CRLF ending loses its \r.
        return Encoding.UTF8.GetString(gelesen.ToArray()).TrimEnd('\r');
    }

    private static T Lies<T>(string zeile)
    {
        // Deserialize yields null for the literal null. AnfrageAus and AntwortAus check for that.
        try { return JsonSerializer.Deserialize<T>(zeile, Json)!; }
        catch (JsonException ex) { throw new SteuerungsProtokollException("Kein gültiges JSON: " + ex.Message); }
    }

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading on both sides.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = false };
}

/// <summary>Ein von der Gegenseite gebrochenes Protokoll.</summary>
public sealed class SteuerungsProtokollException(string meldung) : Exception(meldung);

/// <summary>
/// Eine einzelne Anfrage. <see cref="Argumente"/> sind die Eingabe-Felder als JSON.
/// </summary>
public sealed class SteuerungsAnfrage
{
    /// <summary>Version unseres Protokolls. Eine fremde Version wird nicht geraten, sondern gemeldet.</summary>
    public int Version { get; init; } = SteuerungsProtokoll.Version;

    /// <summary>Die Befähigung, die aufgerufen wird.</summary>
    public string Befehl { get; init; } = "";

    /// <summary>Die Felder der Eingabe.</summary>
    public JsonElement Argumente { get; init; }

    /// <summary>Der auslösende MCP-Server-Prozess (<c>claude-code</c>, <c>codex</c>, …).</summary>
    public string? Absender { get; init; }

    /// <summary>Was der aufrufende MCP-Server über die Arbeitsumgebung der Desktop-App weiss.</summary>
    public McpAppKontext? AppKontext { get; init; }

    /// <summary>Zusatzschutz der Sitzung; wird nur geschrieben, wenn vorhanden.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SitzungsSchluessel { get; init; }
}

/// <summary>
/// Antwort auf eine Anfrage. Immer vorhanden, auch bei einem Fehlschlag:
/// <c>app_nicht_erreichbar</c> (die Desktop-App antwortet nicht) ist ein anderer Fall als
/// <c>zeitueberschreitung</c> oder <c>falsche_version</c> – und Claude erzählt dem Menschen jeden Fall.
/// </summary>
public sealed class SteuerungsAntwort
{
    /// <summary>
    /// This defaults to false, so a reply without "ok" reads as a failure.
    /// </summary>
    public bool Ok { get; init; }

    /// <summary>Fehlschlag-Code, z. B. app_nicht_erreichbar, falsche_version, ungueltige_anfrage, zeitueberschreitung, fehlgeschlagen.</summary>
    public string? Fehler { get; init; }

    /// <summary>Deutscher Text für Claude und Mensch: das Ergebnis oder die Erklärung, warum es nicht ging.</summary>
    public string? Meldung { get; init; }

    /// <summary>Ergebnis-Daten, falls vorhanden.</summary>
    public JsonElement? Daten { get; init; }

    /// <summary>
    /// Daten is serialized by its runtime type into a JsonElement with the shared options.
    /// </summary>
    public static SteuerungsAntwort Erfolg(string meldung, object? daten = null) => new()
    {
        Ok = true,
        Meldung = meldung,
        Daten = daten is null ? null : JsonSerializer.SerializeToElement(daten, daten.GetType(), SteuerungsProtokoll.Json)
    };

    public static SteuerungsAntwort Fehlschlag(string code, string meldung) => new()
    {
        Ok = false,
        Fehler = code,
        Meldung = meldung
    };
}
