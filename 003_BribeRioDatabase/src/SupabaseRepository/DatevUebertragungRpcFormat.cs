/*
 * Builds the JSON arguments for three Supabase RPC calls of a DATEV transfer and turns their raw
 * responses into shared models, without any network access. BaueAuftrag and BaueEreignis produce
 * JObjects, which AlsText serializes for the call. LiesAnlage, LiesEreignisId and LiesStaende read
 * the response text, and all of them parse it through Parse, which keeps timestamps as strings so
 * that ZeitAus can convert them itself. A response that cannot be mapped throws an
 * InvalidOperationException prefixed with the RPC name; it is never replaced by a default value.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels.Buchhaltung.Datev;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Die reine Antwort-Form der DATEV-Übertragung gegen Supabase: baut die Argumente der Aufrufe und
/// liest deren Antworten. Reine Funktionen, ohne Netz zu testen.
/// </summary>
public static class DatevUebertragungRpcFormat
{
    /// <summary>
    /// The RPC names also serve as the prefix of every error message, so a failure can be traced
    /// back to its call.
    /// </summary>
    public const string RpcAnlegen = "datev_uebertragung_anlegen";
    public const string RpcEreignis = "datev_uebertragung_ereignis";
    public const string RpcStaende = "datev_uebertragung_staende";

    /// <summary>
    /// Der Zweckdatensatz des Übertragungsversuchs. Die Art läuft als Text.
    /// </summary>
    public static JObject BaueAuftrag(DatevUebertragungsAuftrag auftrag, int firmaId)
    {
        ArgumentNullException.ThrowIfNull(auftrag);
        // The type is sent as text via WertDerArt. grund is written as an explicit JSON null, so
        // the key is always present, and benutzer_name falls back to an empty string instead of
        // null.
        return new JObject
        {
            ["firma_id"] = firmaId,
            ["anfrage_id"] = auftrag.AnfrageId.ToString("D", CultureInfo.InvariantCulture),
            ["stapel_id"] = auftrag.StapelId,
            ["art"] = DatevUebertragungPruefung.WertDerArt(auftrag.Art),
            ["grund"] = auftrag.Grund is null ? JValue.CreateNull() : auftrag.Grund,
            ["datenbestand"] = auftrag.Datenbestand,
            ["umgebung"] = auftrag.Umgebung,
            ["belegbilder_anzahl"] = auftrag.BelegbilderAnzahl,
            ["benutzer_name"] = auftrag.BenutzerName ?? string.Empty,
        };
    }

    public static JObject BaueEreignis(DatevUebertragungsEreignis ereignis, int firmaId)
    {
        ArgumentNullException.ThrowIfNull(ereignis);
        // Absent optional values are sent as an explicit JSON null rather than left out, so every
        // key is always present; Text does the same for strings.
        return new JObject
        {
            ["firma_id"] = firmaId,
            ["versuch_id"] = ereignis.VersuchId,
            ["art"] = ereignis.Art,
            ["ergebnis"] = ereignis.Ergebnis,
            ["beleg_id"] = ereignis.BelegId is { } b ? b : JValue.CreateNull(),
            ["dokument_guid"] = ereignis.DokumentGuid is { } g
                ? g.ToString("D", CultureInfo.InvariantCulture) : JValue.CreateNull(),
            ["job_id"] = Text(ereignis.JobId),
            ["job_adresse"] = Text(ereignis.JobAdresse),
            ["http_status"] = ereignis.HttpStatus is { } h ? h : JValue.CreateNull(),
            ["fehler_code"] = Text(ereignis.FehlerCode),
            ["hilfe_adresse"] = Text(ereignis.HilfeAdresse),
            ["detail"] = Text(ereignis.Detail),
        };
    }

    /// <summary>Was als JSON zum Aufruf geht.</summary>
    public static string AlsText(JObject wert) => wert.ToString(Formatting.None);

    /// <summary>
    /// Die Antwort ist genau das Gesetz: ein Versuch mit seiner Nummer, oder ein Protokoll mit
    /// Ablehnung. Eine zweideutige Antwort wird verworfen, nie geraten.
    /// </summary>
    public static DatevUebertragungsAnlage LiesAnlage(string antwort)
    {
        if (string.IsNullOrWhiteSpace(antwort))
            throw new InvalidOperationException($"{RpcAnlegen}: leere Antwort.");
        if (Parse(antwort) is not JObject o)
            throw new InvalidOperationException($"{RpcAnlegen}: Antwort ist kein Objekt: {antwort}");

        var versuch = o["versuch_id"];
        var ablehnung = o["ablehnung"];
        // A key that is present but holds JSON null counts as absent, so
        // {"versuch_id":null,"ablehnung":"x"} is read as a rejection.
        bool dav = versuch is not null && versuch.Type != JTokenType.Null;
        bool dagegen = ablehnung is not null && ablehnung.Type != JTokenType.Null;
        // Exactly one of the two fields must be set; a response with both or with neither reaches
        // the throw at the end.
        if (dav && !dagegen)
            return DatevUebertragungsAnlage.Angelegt(versuch!.Value<int>());
        if (dagegen && !dav)
        {
            var gruende = ablehnung!.Value<string>();
            // The rejection text must match an entry in Ablehnungen exactly, with an ordinal and
            // case-sensitive comparison, otherwise the response is refused.
            if (gruende is null || !DatevUebertragungPruefung.Ablehnungen.Contains(gruende, StringComparer.Ordinal))
                throw new InvalidOperationException($"{RpcAnlegen}: unbekannte Ablehnung '{gruende}'.");
            return DatevUebertragungsAnlage.Abgelehnt(gruende);
        }
        throw new InvalidOperationException($"{RpcAnlegen}: Antwort weder Versuch noch Ablehnung: {antwort}");
    }

    /// <summary>Die Nummer des Protokollsatzes kommt als JSON-Zahl oder bigint-Text.</summary>
    public static long LiesEreignisId(string antwort)
    {
        if (string.IsNullOrWhiteSpace(antwort))
            throw new InvalidOperationException($"{RpcEreignis}: leere Antwort.");
        var wert = Parse(antwort);
        // Both a JSON number and numeric text such as "42" are converted through Value<long>; any
        // other token type falls through to the throw below.
        switch (wert.Type)
        {
            case JTokenType.Integer:
            case JTokenType.String:
                var id = wert.Value<long>();
                // Ids at or below zero are rejected, so a response of 0 or "0" throws rather than
                // returning an unusable id.
                if (id <= 0L)
                    throw new InvalidOperationException($"{RpcEreignis}: ungültige Ereignis-Id {id}.");
                return id;
        }
        throw new InvalidOperationException($"{RpcEreignis}: Antwort ohne Ereignis-Id: {antwort}");
    }

    /// <summary>
    /// Der Datenbestand je Export-Stapel — vom Endpunkt, ohne Unterdrückung. Leere Antwort: noch kein Stapel.
    /// </summary>
    public static IReadOnlyList<DatevUebertragungsStand> LiesStaende(string antwort)
    {
        // An empty text and a JSON null both mean that no batch exists yet and yield an empty list
        // rather than an error.
        if (string.IsNullOrWhiteSpace(antwort))
            return Array.Empty<DatevUebertragungsStand>();
        var wert = Parse(antwort);
        if (wert.Type == JTokenType.Null)
            return Array.Empty<DatevUebertragungsStand>();
        if (wert is not JArray liste)
            throw new InvalidOperationException($"{RpcStaende}: Antwort ist keine Liste.");
        // A single entry that is not an object makes the whole list fail; no entries are skipped.
        return liste.Select(t => t is JObject o
            ? Stand(o)
            : throw new InvalidOperationException($"{RpcStaende}: Eintrag ist kein Objekt.")).ToList();
    }

    /// <summary>
    /// Fields read through Pflicht, as well as erstellt_am, are required and throw when missing.
    /// The other text fields become null or an empty string. JemalsErfolgreich is true only for a
    /// genuine JSON boolean true, so the string "true" yields false.
    /// </summary>
    private static DatevUebertragungsStand Stand(JObject o) => new()
    {
        StapelId = Pflicht(o, "stapel_id").Value<int>(),
        VersuchId = Pflicht(o, "versuch_id").Value<int>(),
        Art = DatevUebertragungPruefung.ArtAusWert(TextAus(o, "art")),
        Datenbestand = TextAus(o, "datenbestand") ?? string.Empty,
        Umgebung = TextAus(o, "umgebung") ?? string.Empty,
        ErstelltAmUtc = ZeitAus(o, "erstellt_am")
            ?? throw new InvalidOperationException($"{RpcStaende}: erstellt_am fehlt."),
        ErstelltVonName = TextAus(o, "erstellt_von_name") ?? string.Empty,
        VersucheAnzahl = Pflicht(o, "versuche_anzahl").Value<int>(),
        BelegbilderAnzahl = Pflicht(o, "belegbilder_anzahl").Value<int>(),
        LetzteArt = TextAus(o, "letzte_art"),
        LetztesErgebnis = TextAus(o, "letztes_ergebnis"),
        LetztesEreignisUtc = ZeitAus(o, "letztes_ereignis_am"),
        JobId = TextAus(o, "job_id"),
        JobAdresse = TextAus(o, "job_adresse"),
        FehlerCode = TextAus(o, "fehler_code"),
        HilfeAdresse = TextAus(o, "hilfe_adresse"),
        Detail = TextAus(o, "detail"),
        JemalsErfolgreich = o["jemals_erfolgreich"] is { Type: JTokenType.Boolean } jemals && jemals.Value<bool>(),
    };

    /// <summary>
    /// The error names RpcStaende, because Stand is the only caller.
    /// </summary>
    private static JToken Pflicht(JObject o, string feld)
    {
        var token = o[feld];
        return token is null || token.Type == JTokenType.Null
            ? throw new InvalidOperationException($"{RpcStaende}: {feld} fehlt.")
            : token;
    }

    private static string? TextAus(JObject o, string feld)
    {
        var token = o[feld];
        return token is null || token.Type == JTokenType.Null ? null : token.Value<string>();
    }

    private static DateTime? ZeitAus(JObject o, string feld)
    {
        var text = TextAus(o, feld);
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // With an offset of +02:00, a time of 01:30 becomes 23:30 UTC of the previous day. Text
        // that does not parse as a timestamp throws instead of becoming null.
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var wert)
            ? wert.UtcDateTime
            : throw new InvalidOperationException($"{RpcStaende}: {feld} '{text}' ist kein Zeitstempel.");
    }

    /// <summary>
    /// Only null becomes a JSON null; an empty string stays an empty JSON string.
    /// </summary>
    private static JToken Text(string? text) => text is null ? JValue.CreateNull() : text;

    /// <summary>
    /// Keine Datumsumwandlung: Ein Zeitstempel, den JSON.NET zu einem lokalen DateTime macht, kippt mit
    /// der Sommerzeit. Zeitstempel kommen als Text und bleiben als Text.
    /// </summary>
    private static JToken Parse(string text)
    {
        // Disposing the reader also closes the StringReader that it wraps.
        using var leser = new JsonTextReader(new StringReader(text))
        {
            DateParseHandling = DateParseHandling.None,
        };
        return JToken.ReadFrom(leser);
    }
}
