using System.Text.Json;
using System.Text.Json.Nodes;

namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Der BribeRio-Server-Eintrag in einer JSON-Konfiguration (<c>{ "mcpServers": { "briberio": { command, args, env } } }</c>
/// oder mit der Wurzel <c>servers</c>). Außerhalb des eigenen Eintrags bleibt alles, wie es ist.
/// </summary>
public static class McpJsonKonfiguration
{
    /// <summary>
    /// Every read, write and removal touches only this key under the root, and other entries are
    /// never addressed.
    /// </summary>
    private const string Name = "briberio";

    /// <summary>Prüft eine Datei auf der Platte. Fehlt sie, ist nichts eingetragen; nicht lesbar ⇒ unlesbar.</summary>
    public static KiDateiBefund PruefeDatei(string pfad, string wurzel)
    {
        try
        {
            // A missing file is not an error: it is reported like a readable file that lacks the
            // entry.
            if (!File.Exists(pfad)) return new KiDateiBefund(true, true, false, null);
            var inhalt = File.ReadAllText(pfad);
            var doc = Lies(inhalt);
            // Text that does not parse, or whose root is not an object, counts as unreadable.
            if (doc is null) return new KiDateiBefund(false, false, false, null);
            var eintrag = doc[wurzel]?[Name];
            return new KiDateiBefund(true, true, eintrag is not null, Befehl(eintrag));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new KiDateiBefund(false, false, false, null);
        }
    }

    /// <summary>Der Befehl des eigenen Eintrags oder <c>null</c>.</summary>
    public static string? EingetragenerBefehl(string? inhalt, string wurzel)
        => Befehl(Lies(inhalt ?? "")?[wurzel]?[Name]);

    public static KiDateiErgebnis Eintragen(string pfad, string wurzel, string exePfad, bool mitTyp = false,
        IReadOnlyDictionary<string, string>? umgebung = null)
    {
        try
        {
            var war = File.Exists(pfad) ? File.ReadAllText(pfad) : null;
            // An empty or whitespace-only file starts from a fresh object, so it is replaced on
            // write.
            var doc = string.IsNullOrWhiteSpace(war) ? new JsonObject() : Lies(war);
            // This returns before any write, so unreadable content is never overwritten.
            if (doc is null) return new KiDateiErgebnis(pfad, KiAusgang.Unlesbar, "Die Konfiguration ist unlesbar und wurde nicht verändert.");
            var alt = doc[wurzel]?[Name];
            // An entry whose command is missing or not a string is left in place rather than
            // replaced.
            if (alt is not null && Befehl(alt) is null)
                return new KiDateiErgebnis(pfad, KiAusgang.Fremd, "Ein eigener Eintrag „briberio“ ohne Befehl (Internet-Server) bleibt, wie er ist.");
            // A missing or non-object root is replaced by an empty object, which discards any
            // non-object value stored there.
            if (doc[wurzel] is not JsonObject server)
            {
                server = new JsonObject();
                doc[wurzel] = server;
            }
            // A null umgebung falls back to ClaudeDesktopKonfiguration.StandardUmgebung. An empty
            // dictionary instead writes no env key.
            var neu = Eintrag(exePfad, umgebung ?? ClaudeDesktopKonfiguration.StandardUmgebung, mitTyp);
            // The whole entry is compared, so a differing env, args or type triggers a rewrite. An
            // identical entry leaves the file untouched.
            if (alt is not null && JsonNode.DeepEquals(alt, neu))
                return new KiDateiErgebnis(pfad, KiAusgang.BereitsEingetragen, "Bereits eingetragen.");
            server[Name] = neu;
            // Only this key changes, and other servers and top-level keys keep their values.
            // Comments in the file are skipped on read, so they are gone after the rewrite.
            KiDateiZugriff.SchreibeAtomar(pfad, war, doc.ToJsonString(Schreiben));
            // Success is confirmed by reading the file back and comparing the command path, not by
            // the write alone.
            return KiDateiZugriff.GleicherPfad(PruefeDatei(pfad, wurzel).Befehl, exePfad)
                ? new KiDateiErgebnis(pfad, KiAusgang.Eingetragen, "Eingetragen.")
                : new KiDateiErgebnis(pfad, KiAusgang.Fehler, "Eintrag geschrieben, aber beim Zurücklesen nicht gefunden.");
        }
        catch (Exception ex) { return new KiDateiErgebnis(pfad, KiAusgang.Fehler, $"Konfiguration nicht geschrieben: {ex.Message}"); }
    }

    public static KiDateiErgebnis Austragen(string pfad, string wurzel, string? exePfad)
    {
        try
        {
            if (!File.Exists(pfad)) return new KiDateiErgebnis(pfad, KiAusgang.NichtEingetragen, "Nicht eingetragen.");
            var war = File.ReadAllText(pfad);
            var doc = Lies(war);
            if (doc is null) return new KiDateiErgebnis(pfad, KiAusgang.Unlesbar, "Die Konfiguration ist unlesbar und wurde nicht verändert.");
            if (doc[wurzel] is not JsonObject server || !server.ContainsKey(Name))
                return new KiDateiErgebnis(pfad, KiAusgang.NichtEingetragen, "Nicht eingetragen.");
            // With exePfad null, the entry is removed whatever it points to. Otherwise it is
            // removed only when its command matches.
            if (exePfad is not null && !KiDateiZugriff.GleicherPfad(Befehl(server[Name]), exePfad))
                return new KiDateiErgebnis(pfad, KiAusgang.Fremd, "Der Eintrag zeigt auf einen anderen Server und bleibt.");
            // The root object stays in place even if this leaves it empty.
            server.Remove(Name);
            KiDateiZugriff.SchreibeAtomar(pfad, war, doc.ToJsonString(Schreiben));
            return new KiDateiErgebnis(pfad, KiAusgang.Ausgetragen, "Ausgetragen.");
        }
        catch (Exception ex) { return new KiDateiErgebnis(pfad, KiAusgang.Fehler, $"Konfiguration nicht geschrieben: {ex.Message}"); }
    }

    /// <summary>Der eigene Eintrag als JSON-Text, so wie er in eine leere Datei geschrieben wird.</summary>
    public static string Ausschnitt(string wurzel, string exePfad, IReadOnlyDictionary<string, string> umgebung, bool mitTyp = false)
        => new JsonObject { [wurzel] = new JsonObject { [Name] = Eintrag(exePfad, umgebung, mitTyp) } }.ToJsonString(Schreiben);

    /// <summary>
    /// Writes and Ausschnitt share these options, so both produce the same indented layout.
    /// </summary>
    private static readonly JsonSerializerOptions Schreiben = new() { WriteIndented = true };

    private static JsonObject Eintrag(string exePfad, IReadOnlyDictionary<string, string> umgebung, bool mitTyp)
    {
        var e = new JsonObject();
        // JsonObject keeps insertion order, so the output lists type, command, args and env in
        // that order.
        if (mitTyp) e["type"] = "stdio";
        e["command"] = exePfad;
        // args is always written as an empty array.
        e["args"] = new JsonArray();
        // An empty umgebung omits the env key entirely instead of writing an empty object.
        if (umgebung.Count > 0)
        {
            var env = new JsonObject();
            foreach (var u in umgebung) env[u.Key] = u.Value;
            e["env"] = env;
        }
        return e;
    }

    private static JsonObject? Lies(string inhalt)
    {
        // Empty or whitespace-only text counts as an empty object, not as unreadable.
        if (string.IsNullOrWhiteSpace(inhalt)) return new JsonObject();
        try
        {
            // Comments and trailing commas are accepted. Valid JSON with a non-object root yields
            // null through the cast.
            return JsonNode.Parse(inhalt, documentOptions: new JsonDocumentOptions
            { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Only a string value counts as a command. A number, an object or a missing key yields null.
    /// </summary>
    private static string? Befehl(JsonNode? eintrag)
        => eintrag is JsonObject o && o["command"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
