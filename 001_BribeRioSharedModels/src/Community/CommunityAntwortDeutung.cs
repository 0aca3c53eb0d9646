/*
 * Turns a response's status code and body into a CommunitySendeErgebnis. Deute first settles
 * missing, sub-200, 3xx and 5xx statuses by the retry flag alone. Otherwise it parses the body
 * once with Lies and reads fields through Feld-based helpers, each of which yields null for a
 * missing or wrongly typed field. Statuses 200–299 give the ids and address, some 401, 404, 422
 * and 429 responses get their own kinds, and all other responses end as Unbekannt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace BribeRio.SharedModels.Community;

/// <summary>
/// Deutet eine Antwort auf ihren Rumpf und ihren Statuscode.
/// </summary>
public static class CommunityAntwortDeutung
{
    /// <summary>
    /// Serves both as the exclusive upper bound of success statuses and as the length cap for the
    /// reason text in Kurz.
    /// </summary>
    private const int GrundHoechst = 300;

    /// <param name="status">Statuscode; <c>null</c>, wenn keine Antwort ankam.</param>
    /// <param name="wiederholbar">
    /// Ob der Versuch wiederholt werden kann.
    /// </param>
    public static CommunitySendeErgebnis Deute(int? status, string rumpf, bool wiederholbar)
    {
        // No body is read here; for example, 503 with wiederholbar true gives NichtZugestellt, and
        // a missing status with false gives Gescheitert.
        if (status is null || status >= 500 || status < 200 || status is >= 300 and < 400)
            return new CommunitySendeErgebnis(wiederholbar ? CommunitySendeArt.NichtZugestellt : CommunitySendeArt.Gescheitert);

        // Yields null for an empty, non-JSON or non-object body, so every field read below then
        // returns null.
        var doc = Lies(rumpf);
        if (status is >= 200 and < GrundHoechst)
        {
            return new CommunitySendeErgebnis(
                CommunitySendeArt.Angelegt,
                Zahl(doc, "threadId"),
                Zahl(doc, "postId"),
                Text(doc, "adresse"));
        }

        var code = Text(doc, "code");
        var grund = Kurz(Text(doc, "message"));
        return status switch
        {
            401 => new CommunitySendeErgebnis(CommunitySendeArt.Angemeldet, Code: code, Grund: grund),
            429 => new CommunitySendeErgebnis(CommunitySendeArt.Gedrosselt, Code: code, WiederAb: Utc(doc, "wiederAb"), Grund: grund),
            404 when code is null => new CommunitySendeErgebnis(CommunitySendeArt.UrlFalsch),
            404 when code == "ki_bereich_fehlt" => new CommunitySendeErgebnis(CommunitySendeArt.BereichFehlt, Code: code, Grund: grund),
            422 when code == "ki_daten_im_text" =>
                new CommunitySendeErgebnis(CommunitySendeArt.GeprueftAbgewiesen, Code: code, Funde: Liste(doc, "funde"), Grund: grund),
            422 when code == "ki_fremder_verweis" =>
                new CommunitySendeErgebnis(CommunitySendeArt.GeprueftAbgewiesen, Code: code, Grund: grund),
            _ => new CommunitySendeErgebnis(CommunitySendeArt.Unbekannt, Code: code, Grund: grund),
        };
    }

    private static JsonElement? Lies(string rumpf)
    {
        if (string.IsNullOrWhiteSpace(rumpf)) return null;
        try
        {
            using var doc = JsonDocument.Parse(rumpf);
            // The clone is needed because the document is disposed when this block ends and the
            // root element would otherwise point into released memory.
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool Feld(JsonElement? wurzel, string name, out JsonElement wert)
    {
        wert = default;
        if (wurzel is not { ValueKind: JsonValueKind.Object } doc)
            return false;
        foreach (var prop in doc.EnumerateObject())
        {
            // Names match ignoring case, and the first match wins if a name repeats.
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                wert = prop.Value;
                return true;
            }
        }
        return false;
    }

    private static string Text(JsonElement? wurzel, string name)
        => Feld(wurzel, name, out var w) && w.ValueKind == JsonValueKind.String ? w.GetString() : null;

    private static long? Zahl(JsonElement? wurzel, string name)
        => Feld(wurzel, name, out var w) && w.ValueKind == JsonValueKind.Number && w.TryGetInt64(out var v)
            ? v
            : null;

    private static IReadOnlyList<string> Liste(JsonElement? wurzel, string name)
    {
        if (!Feld(wurzel, name, out var w) || w.ValueKind != JsonValueKind.Array)
            return null;
        var liste = new List<string>();
        // Non-string entries are skipped, so a present array of numbers yields an empty list
        // rather than null.
        foreach (var eintrag in w.EnumerateArray())
            if (eintrag.ValueKind == JsonValueKind.String)
                liste.Add(eintrag.GetString());
        return liste;
    }

    private static DateTime? Utc(JsonElement? wurzel, string name)
    {
        var roh = Text(wurzel, name);
        if (string.IsNullOrWhiteSpace(roh)) return null;
        // AssumeUniversal: ein Zeitpunkt ohne Zone ist UTC, nicht die Ortszeit des Geräts.
        if (!DateTime.TryParse(roh, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var wann))
            return null;
        // A parsed year of 1 counts as no time and gives null.
        return wann.Year > 1 ? DateTime.SpecifyKind(wann, DateTimeKind.Utc) : null;
    }

    private static string Kurz(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The text is cut before trimming, so a 350-character message becomes its first 300
        // characters, then possibly fewer.
        return text.Length <= GrundHoechst ? text.Trim() : text[..GrundHoechst].Trim();
    }
}
