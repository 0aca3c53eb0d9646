/*
 * Turns JSON answers for the three named Kontenplan functions into typed results: an Ergaenzung
 * count pair, one page of person-account rows, and a set of booked account numbers. Each public
 * reader runs its raw parser inside Sicher, and Lies rejects blank or unparsable text, so callers
 * see a FormatException rather than parser or JsonElement exceptions. Every raw parser first
 * checks the root kind, then reads fields with the Ganz and Text helpers.
 */
using System.Globalization;
using System.Text.Json;

namespace BribeRio.SharedModels.Kontenplan;

public static class KontenplanJson
{
    public const string FunktionErgaenzen = "kontenplan_personenkonten_ergaenzen";
    public const string FunktionSeite = "kontenplan_personen_seite";
    public const string FunktionBebucht = "kontenplan_bebucht";

    public static KontenplanErgaenzung Ergaenzung(string json) =>
        Sicher(() => ErgaenzungRoh(json));

    public static KontenplanPersonenSeite Seite(string json) => Sicher(() => SeiteRoh(json));

    public static IReadOnlySet<string> Bebucht(string json) => Sicher(() => BebuchtRoh(json));

    /// <summary>
    /// Lesefehler verlassen diese Grenze als verstaendliche FormatException.
    /// </summary>
    private static T Sicher<T>(Func<T> lesen)
    {
        // GetProperty on a missing key throws KeyNotFoundException, a Get call on the wrong value
        // kind throws InvalidOperationException, and Ganz throws OverflowException; all three
        // become one FormatException with the cause kept as inner exception.
        try { return lesen(); }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or OverflowException)
        {
            throw new FormatException("Antwort des Kontenplans hat eine unerwartete Form.", ex);
        }
    }

    private static KontenplanErgaenzung ErgaenzungRoh(string json)
    {
        // The using disposes the pooled JsonDocument, so nothing read from it may outlive this
        // method; every value is copied into the record first.
        using var dokument = Lies(json);
        var wurzel = dokument.RootElement;
        if (wurzel.ValueKind != JsonValueKind.Object) throw Fehler();

        return new KontenplanErgaenzung(
            Ganz(wurzel, "debitoren_neu"),
            Ganz(wurzel, "kreditoren_neu"),
            wurzel.GetProperty("voll").GetBoolean());
    }

    private static KontenplanPersonenSeite SeiteRoh(string json)
    {
        using var dokument = Lies(json);
        var wurzel = dokument.RootElement;
        if (wurzel.ValueKind != JsonValueKind.Object ||
            !wurzel.TryGetProperty("zeilen", out var zeilen) ||
            zeilen.ValueKind != JsonValueKind.Array)
            throw Fehler();

        // The array length serves as the list capacity.
        var zeilenListe = new List<KontenplanPersonenzeile>(zeilen.GetArrayLength());
        foreach (var z in zeilen.EnumerateArray())
        {
            // Only the exact lowercase strings are accepted; a missing, null, numeric or
            // differently cased art fails the whole page.
            var art = Text(z, "art") switch
            {
                "debitor" => KontenplanKontoart.Debitor,
                "kreditor" => KontenplanKontoart.Kreditor,
                _ => throw Fehler(),
            };
            zeilenListe.Add(new KontenplanPersonenzeile(
                z.GetProperty("nummer").GetInt64(),
                art,
                z.GetProperty("kontakt_id").GetInt64(),
                Text(z, "name") ?? throw Fehler(),
                Text(z, "kontakt_nr"),
                Text(z, "ort"),
                z.GetProperty("bebucht").GetBoolean()));
        }

        // gesamt comes from the root object, not from the row count.
        return new KontenplanPersonenSeite(
            wurzel.GetProperty("gesamt").GetInt64(),
            zeilenListe);
    }

    private static IReadOnlySet<string> BebuchtRoh(string json)
    {
        using var dokument = Lies(json);
        if (dokument.RootElement.ValueKind != JsonValueKind.Array) throw Fehler();

        var nummern = new HashSet<string>(StringComparer.Ordinal);
        foreach (var wert in dokument.RootElement.EnumerateArray())
        {
            var nummer = wert.GetString();
            // Each entry must be a string of exactly four ASCII digits, such as "1200"; a JSON
            // null fails here, and a number fails inside GetString. Duplicates collapse silently
            // in the set.
            if (nummer is null || nummer.Length != 4 || !nummer.All(char.IsAsciiDigit))
                throw Fehler();
            nummern.Add(nummer);
        }

        return nummern;
    }

    /// <summary>
    /// Argumente fuer <c>kontenplan_personen_seite</c>.
    /// </summary>
    public static Dictionary<string, object?> SeiteArgumente(
        long firma,
        KontenplanKontoart? art,
        string? suche,
        int? jahr,
        bool nurBebucht,
        int offset,
        int limit) => new()
    {
        ["p_firma_id"] = firma,
        ["p_art"] = art switch
        {
            KontenplanKontoart.Debitor => "debitor",
            KontenplanKontoart.Kreditor => "kreditor",
            null => null,
            _ => throw new ArgumentOutOfRangeException(nameof(art)),
        },
        ["p_suche"] = string.IsNullOrWhiteSpace(suche) ? null : suche.Trim(),
        ["p_jahr"] = jahr,
        ["p_nur_bebucht"] = nurBebucht && jahr is not null,
        ["p_offset"] = offset,
        ["p_limit"] = limit,
    };

    private static JsonDocument Lies(string json)
    {
        // Blank input fails before parsing.
        if (string.IsNullOrWhiteSpace(json)) throw Fehler();
        try { return JsonDocument.Parse(json, new JsonDocumentOptions()); }
        catch (JsonException ex) { throw new FormatException("Antwort des Kontenplans nicht lesbar.", ex); }
    }

    /// <summary>
    /// The value is read as long and then narrowed with overflow checking, so 3000000000 throws
    /// instead of wrapping.
    /// </summary>
    private static int Ganz(JsonElement w, string feld) => checked((int)w.GetProperty(feld).GetInt64());

    private static string? Text(JsonElement z, string feld)
    {
        if (!z.TryGetProperty(feld, out var wert) || wert.ValueKind == JsonValueKind.Null) return null;
        // Non-string values come back as raw JSON text, so a kontakt_nr sent as the number 42
        // becomes "42".
        return wert.ValueKind == JsonValueKind.String ? wert.GetString() : wert.GetRawText();
    }

    private static FormatException Fehler() =>
        new("Antwort des Kontenplans hat eine unerwartete Form.");

    /// <summary>
    /// Invariant culture keeps the digits independent of the current thread culture.
    /// </summary>
    public static string Nummer(long nummer) => nummer.ToString(CultureInfo.InvariantCulture);
}
