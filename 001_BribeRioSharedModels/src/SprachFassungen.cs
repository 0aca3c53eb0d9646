using System.Text;
using System.Text.Json;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.SharedModels;

/// <summary>
/// Mehrsprachige Stamm-Texte – für die <b>Belege</b> ebenso wie für die
/// <b>E-Mail-Vorlagen</b>.
///
/// Die deutsche Fassung steht in den bekannten Spalten. Die übrigen Sprachen liegen
/// gemeinsam in einem einzigen JSON-Feld, das diese Spalten nur ergänzt:
/// <code>
/// { "en": { "schluss": "Best regards, …", "html": "…" },
///   "fr": { … } }
/// </code>
/// <para>Die Feldnamen je Sprache sind frei wählbar; die üblichen stehen als
/// Konstanten bereit.</para>
/// </summary>
public static class SprachFassungen
{
    /// <summary>Die Einleitung je Sprache.</summary>
    public const string Einleitung = "einleitung";

    /// <summary>Die Schlussformel je Sprache, so wie sie im Dokument steht.</summary>
    public const string Schluss = "schluss";

    /// <summary>Der Betreff je Sprache.</summary>
    public const string Betreff = "betreff";

    /// <summary>Das HTML-Feld je Sprache.</summary>
    public const string Html = "html";

    /// <summary>Oberste Grenze für die Länge eines Übersetzungs-Felds beim Lesen.</summary>
    public const int HoechstZeichen = 2_000_000;

    /// <summary>Die Sprachen neben Deutsch, in der Reihenfolge, in der sie geschrieben
    /// werden.</summary>
    public static readonly IReadOnlyList<string> Sprachen =
        ["en", "fr", "it", "es", "nl", "pl", "pt"];

    // Schreibweise der Spalte: UTF-8.
    private static readonly JsonWriterOptions Schreibweise = new()
    {
        // Umlaute unverfälscht („Fußball" bleibt „Fußball", nicht „Fu\u00dfball").
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Liest die Sprachfassungen. Leere Texte, leere Abschnitte und unbekannte
    /// Sprachen entfallen; ungültiges JSON ergibt eine leere Sammlung.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Lies(string json)
    {
        var alle = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        // Null, blank or over-long input returns the empty collection without parsing. The length
        // limit counts UTF-16 characters, not bytes.
        if (string.IsNullOrWhiteSpace(json) || json.Length > HoechstZeichen) return alle;
        try
        {
            // Nesting deeper than eight levels makes Parse throw, and the catch below turns that
            // into an empty result.
            using var dok = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            if (dok.RootElement.ValueKind != JsonValueKind.Object) return alle;
            foreach (var sprache in dok.RootElement.EnumerateObject())
            {
                // Names are trimmed and lowercased before the check, so " EN " is accepted as
                // "en".
                if (!Sprachen.Contains(Norm(sprache.Name))) continue;
                if (sprache.Value.ValueKind != JsonValueKind.Object) continue;

                var felder = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var feld in sprache.Value.EnumerateObject())
                {
                    // Numbers, nulls and nested objects under a field are skipped. String values
                    // are kept exactly, without trimming.
                    if (feld.Value.ValueKind != JsonValueKind.String) continue;
                    var wert = feld.Value.GetString();
                    if (!string.IsNullOrWhiteSpace(wert)) felder[Norm(feld.Name)] = wert;
                }
                // If two section names normalise to the same code, the later section replaces the
                // earlier one entirely. Likewise, a later field name that normalises the same
                // overwrites the earlier one.
                if (felder.Count > 0) alle[Norm(sprache.Name)] = felder;
            }
            return alle;
        }
        catch (JsonException)
        {
            // Any JSON error, including excess depth, yields a fresh empty collection, so callers
            // never see a partial result.
            return new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        }
    }

    /// <summary>Schreibt die Fassungen zurück – die Sprachen in der Reihenfolge von
    /// <see cref="Sprachen"/>, die Felder darunter der Reihe nach. Unbekannte Sprachen
    /// entfallen. Bleibt nichts übrig, gibt diese Methode <c>null</c>.</summary>
    public static string? Schreibe(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> fassungen)
    {
        if (fassungen is null || fassungen.Count == 0) return null;

        var enthaelt = false;
        using var stream = new MemoryStream();
        using (var schreiber = new Utf8JsonWriter(stream, Schreibweise))
        {
            schreiber.WriteStartObject();
            foreach (var code in Sprachen)
            {
                // Codes are looked up exactly as listed in Sprachen, through the dictionary's own
                // comparer. Keys must therefore already be lowercase, as Lies and Veraenderbar
                // produce them.
                if (!fassungen.TryGetValue(code, out var felder) || felder is null) continue;

                // Ordinal sortiert, und nur mit Inhalt – ein Feld, dessen Übersetzung
                // gelöscht wird, entfällt.
                var sortiert = felder
                    .Where(f => !string.IsNullOrWhiteSpace(f.Value))
                    .OrderBy(f => f.Key, StringComparer.Ordinal)
                    .ToList();
                // A language whose fields are all blank writes no empty section.
                if (sortiert.Count == 0) continue;

                enthaelt = true;
                schreiber.WriteStartObject(code);
                foreach (var feld in sortiert) schreiber.WriteString(Norm(feld.Key), feld.Value);
                schreiber.WriteEndObject();
            }
            schreiber.WriteEndObject();
        }
        // With no section written, the result is null rather than an empty object.
        if (!enthaelt) return null;

        // The writer was disposed at the end of its using block, which flushed its buffer. Reading
        // the stream before that would give incomplete JSON.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    // ── Bequem zu benutzen ─────────────────────────────────────────────

    /// <summary>Der Text <b>eines</b> Felds in <b>einer</b> Sprache.</summary>
    public static string? Text(string? json, string code, string feld)
    {
        if (!Lies(json).TryGetValue(Norm(code), out var felder)) return null;
        return felder.TryGetValue(Norm(feld), out var text) ? text : null;
    }

    /// <summary>Setzt <b>einen</b> Text. Liegt danach keines der Felder der Sprache
    /// mehr vor, verschwindet <b>der ganze Abschnitt und damit die Sprache</b> aus dem
    /// Feld. Die übrigen Sprachen bleiben unangetastet.</summary>
    public static string? Setze(string? json, string code, string feld, string? text)
    {
        // The whole column is rebuilt from Lies. Anything Lies drops (unknown languages,
        // non-string values, blank texts, the whole content of invalid JSON) is lost on every
        // write.
        var alle = Veraenderbar(json);

        var sprache = Norm(code);
        // An unknown code changes no text but still returns the re-serialised column, or null if
        // nothing is left.
        if (!Sprachen.Contains(sprache)) return Schreibe(Fest(alle));

        var felder = alle.TryGetValue(sprache, out var vorhanden)
            ? vorhanden : new Dictionary<string, string>(StringComparer.Ordinal);

        // A null or blank text deletes the field instead of storing it.
        if (string.IsNullOrWhiteSpace(text)) felder.Remove(Norm(feld));
        else felder[Norm(feld)] = text;

        // For example, removing "html" from {"en":{"html":"x"}} drops "en", and the result is
        // null.
        if (felder.Count == 0) alle.Remove(sprache);
        else alle[sprache] = felder;

        return Schreibe(Fest(alle));
    }

    /// <summary>Entfernt alle Fassungen einer Sprache in einem Zug.</summary>
    public static string? Entferne(string? json, string code)
    {
        var alle = Veraenderbar(json);
        // Removing a language that is not present changes nothing, but the column is still
        // re-serialised.
        alle.Remove(Norm(code));
        return Schreibe(Fest(alle));
    }

    /// <summary>Die Sprachen, in denen die Vorlage etwas enthält, in der Anzeigefolge.</summary>
    public static IReadOnlyList<string> SprachenMit(string? json)
    {
        var alle = Lies(json);
        // The order follows Sprachen, not the order in the JSON.
        return Sprachen.Where(alle.ContainsKey).ToList();
    }

    /// <summary>Jeder nicht leere <paramref name="feld"/>-Text in allen Sprachen der
    /// Vorlage.</summary>
    public static IReadOnlyList<string> AlleTexte(string? json, string feld)
    {
        var name = Norm(feld);
        return Lies(json).Values
            .Select(felder => felder.TryGetValue(name, out var text) ? text : null)
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Select(text => text!)
            .ToList();
    }

    /// <summary>Vergleicht zwei Vorlagen, ohne auf die Schreibweise zu achten – für die
    /// Anzeige neuer Änderungen unabhängig davon, wie die Spalte entstanden ist.</summary>
    public static bool Gleich(string? a, string? b)
    {
        var links = Lies(a);
        var rechts = Lies(b);
        // Both sides go through the same normalising round trip, so {"EN":{"Html":"x"}} equals
        // {"en":{"html":"x"}}. Invalid, blank and null input all give null and therefore compare
        // equal.
        return string.Equals(Schreibe(links), Schreibe(rechts), StringComparison.Ordinal);
    }

    /// <summary>
    /// Deep copy into mutable dictionaries so that Setze and Entferne can edit a section in place.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> Veraenderbar(string? json)
        => Lies(json).ToDictionary(
            satz => satz.Key,
            satz => new Dictionary<string, string>(
                satz.Value.ToDictionary(f => f.Key, f => f.Value), StringComparer.Ordinal),
            StringComparer.Ordinal);

    /// <summary>
    /// Only the outer dictionary is new. The section dictionaries are passed on by reference.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Fest(
        Dictionary<string, Dictionary<string, string>> alle)
        => alle.ToDictionary(
            satz => satz.Key,
            satz => (IReadOnlyDictionary<string, string>)satz.Value,
            StringComparer.Ordinal);

    /// <summary>
    /// Trims and lowercases with the invariant culture, so " Html " becomes "html". Null is treated
    /// like an empty name.
    /// </summary>
    private static string Norm(string? text) => (text ?? string.Empty).Trim().ToLowerInvariant();
}

/// <summary>Die Datenbank kennt die Spalten für die Sprachfassungen noch nicht.</summary>
public sealed class SprachFassungenNichtVerfuegbarException : InvalidOperationException
{
    public const string Meldung =
        "Für Texte in anderen Sprachen braucht die Datenbank ein Update (Migration 358).";

    /// <summary>
    /// The optional inner exception is kept as InnerException, so the original database error stays
    /// reachable.
    /// </summary>
    public SprachFassungenNichtVerfuegbarException(Exception? innen = null) : base(Meldung, innen) { }

    /// <summary>Erkennt den Datenbank-Fehler, der entsteht, wenn eine Übersetzungs-Spalte
    /// fehlt: Der Fehlertext muss „Uebersetzungen" enthalten und eine der üblichen
    /// Meldungen für eine unbekannte Spalte.</summary>
    public static bool IstFehlend(Exception? ex)
        => IstFehlend(InventurKampagnenNichtVerfuegbarException.Fehlertext(ex));

    public static bool IstFehlend(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Both conditions must hold: the text has to name Uebersetzungen and carry one of the
        // unknown-column markers. Errors about other missing columns therefore do not count as
        // this case.
        if (text.IndexOf("Uebersetzungen", StringComparison.OrdinalIgnoreCase) < 0) return false;
        // The two codes are matched case-sensitively, the phrases case-insensitively. The last two
        // phrases are an English and a German wording of the same message.
        return text.Contains("PGRST204") || text.Contains("42703")
            || text.IndexOf("could not find the", StringComparison.OrdinalIgnoreCase) >= 0
            || text.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0
            || text.IndexOf("Invalid column name", StringComparison.OrdinalIgnoreCase) >= 0
            || text.IndexOf("Ungültiger Spaltenname", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
