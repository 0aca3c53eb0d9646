/*
 * Turns JSON text from the service into access and event rows, and maps its error bodies to domain
 * codes. Zugaenge and Ereignisse both split an array via Zeilen and read each field through the
 * helpers Text, Zahl, Wahr and Zeit. These helpers yield null, 0 or false instead of throwing when
 * a field is missing or of the wrong kind. Zugaenge also derives each access state from the stored
 * state and the invitation expiry, relative to the given time.
 */
using System.Globalization;
using System.Text.Json;
using BribeRio.SharedModels.Steuerberater;

namespace BribeRio.Database.Steuerberater;

/// <summary>Reine Zeilen- und Fehlerübersetzung des Steuerberater-Datenzugriffs; PostgREST- und
/// RPC-Antworten kommen als JSON, sind dadurch ohne Datenbank prüfbar.</summary>
public static class SteuerberaterZeilen
{
    /// <summary>
    /// Column list for the access rows; Zugaenge reads these same names.
    /// </summary>
    public const string ZugangSpalten =
        "id,email,name,kanzlei,stand,freigabe_zahlungen,freigabe_bank,freigabe_auswertungen,freigabe_datev," +
        "eingeladen_am,einladung_laeuft_ab,angenommen_am,beendet_am,version";

    public const string EreignisSpalten = "id,mandat_id,art,akteur,zeitpunkt,details";

    public const int EreignisseJeSeite = 50;
    /// <summary>Obergrenze je Abfrage.</summary>
    public const int ZugaengeHoechstens = 500;

    public static IReadOnlyList<SteuerberaterZugangZeile> Zugaenge(string json, DateTimeOffset jetzt)
    {
        var liste = new List<SteuerberaterZugangZeile>();
        foreach (var z in Zeilen(json))
        {
            SteuerberaterZugangsstand stand;
            // Rows whose state SteuerberaterRegeln.Stand rejects with ArgumentOutOfRangeException
            // are dropped instead of failing the whole list; a missing state is passed as empty
            // text.
            try { stand = SteuerberaterRegeln.Stand(Text(z, "stand") ?? "", Zeit(z, "einladung_laeuft_ab"), jetzt); }
            catch (ArgumentOutOfRangeException) { continue; }
            // A blank firm name is stored as null.
            var kanzlei = Text(z, "kanzlei");
            // A missing invitation time falls back to DateTimeOffset.MinValue, and a missing id or
            // version becomes 0.
            liste.Add(new SteuerberaterZugangZeile(Zahl(z, "id"), Text(z, "email") ?? "", Text(z, "name") ?? "",
                string.IsNullOrWhiteSpace(kanzlei) ? null : kanzlei, stand,
                new SteuerberaterFreigaben(
                    Wahr(z, "freigabe_zahlungen"), Wahr(z, "freigabe_bank"),
                    Wahr(z, "freigabe_auswertungen"), Wahr(z, "freigabe_datev")),
                Zeit(z, "eingeladen_am") ?? DateTimeOffset.MinValue,
                Zeit(z, "einladung_laeuft_ab"), Zeit(z, "angenommen_am"), Zeit(z, "beendet_am"),
                (int)Zahl(z, "version")));
        }
        return liste;
    }

    public static IReadOnlyList<SteuerberaterEreignisZeile> Ereignisse(string json) =>
        Zeilen(json).Select(e =>
        {
            // mandat_id is kept only when it is a JSON number; a string or null gives null.
            var mandat = e.TryGetProperty("mandat_id", out var m) && m.ValueKind == JsonValueKind.Number
                ? m.GetInt64() : (long?)null;
            // An actor that is absent or not a GUID becomes null.
            var akteur = Guid.TryParse(Text(e, "akteur"), out var a) ? a : (Guid?)null;
            // details is passed on as raw JSON only when it is an object; anything else becomes
            // {}.
            return new SteuerberaterEreignisZeile(
                Zahl(e, "id"), mandat, Text(e, "art") ?? "", akteur,
                Zeit(e, "zeitpunkt") ?? DateTimeOffset.MinValue,
                e.TryGetProperty("details", out var details) && details.ValueKind == JsonValueKind.Object
                    ? details.GetRawText() : "{}");
        }).ToList();

    /// <summary>Sqlstate und Fehlertext einer PostgREST-Antwort zu einem fachlichen Code.</summary>
    public static string Code(string rumpf)
    {
        string? sqlstate = null, nachricht = null;
        try
        {
            // A null body is parsed as empty text, which throws JsonException and so ends as
            // unbekannt, like any other unparseable or non-object body.
            using var doc = JsonDocument.Parse(rumpf ?? "");
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                sqlstate = Text(doc.RootElement, "code");
                nachricht = Text(doc.RootElement, "message");
            }
        }
        catch (JsonException) { }
        // For instance, a body with code 40001 maps to konflikt, one with code 22023 to
        // eingabe_ungueltig, and one with no code to unbekannt.
        return sqlstate switch
        {
            // Ein benannter Code zählt nur bei P0001 und nur, wenn er zu den fachlichen Codes gehört.
            "P0001" when nachricht is not null
                && SteuerberaterRegeln.FachlicheCodes.Contains(nachricht) => nachricht,
            "22023" => "eingabe_ungueltig",
            "PT409" or "40001" => "konflikt",
            "42501" => "nicht_admin",
            _ => "unbekannt",
        };
    }

    private static IEnumerable<JsonElement> Zeilen(string json)
    {
        // Blank input yields no rows; text that is not valid JSON throws JsonException to the
        // caller.
        if (string.IsNullOrWhiteSpace(json)) return [];
        using var doc = JsonDocument.Parse(json);
        // Elements are cloned because the document is disposed on return; a root that is not an
        // array yields no rows.
        return doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().Select(z => z.Clone()).ToList()
            : [];
    }

    /// <summary>
    /// Strings come back unquoted and JSON null gives null; any other kind returns its raw JSON,
    /// e.g. the number 42 gives "42".
    /// </summary>
    private static string? Text(JsonElement z, string name) =>
        !z.TryGetProperty(name, out var e) ? null : e.ValueKind switch
        {
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => e.GetRawText(),
        };

    /// <summary>
    /// Only a JSON number within Int64 counts; the string "42", a fraction or a missing field gives
    /// 0.
    /// </summary>
    private static long Zahl(JsonElement z, string name) =>
        z.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var i) ? i : 0;

    /// <summary>
    /// Only JSON true counts; the string "true" gives false.
    /// </summary>
    private static bool Wahr(JsonElement z, string name) =>
        z.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.True;

    private static DateTimeOffset? Zeit(JsonElement z, string name)
    {
        var roh = Text(z, name);
        // A timestamp without an offset is read as UTC, every parsed value is returned in UTC, and
        // unparsable text gives null.
        return !string.IsNullOrEmpty(roh)
            && DateTimeOffset.TryParse(roh, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
            ? t.ToUniversalTime() : null;
    }
}
