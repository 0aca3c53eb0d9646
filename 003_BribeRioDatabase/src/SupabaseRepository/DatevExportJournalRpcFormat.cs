/*
 * Turns a DATEV batch order into the JSON argument object for the Supabase function that creates
 * an export batch, and reads that function's text answers back into results. BaueAuftrag writes
 * dates as yyyy-MM-dd text and the file as Base64, and passes gross amounts and the user name
 * through DatevExportJournalPruefung. LiesAnlage, LiesDatei and LiesWahrheitswert each parse the
 * raw answer with Parse before checking its token type.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels.Buchhaltung.Datev;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Die Form der Aufrufe des DATEV-Exportjournals gegen Supabase: baut den Auftrag und liest die
/// Antworten. Die Spalten folgen dem Journal der SQL-Server-Seite.
/// </summary>
public static class DatevExportJournalRpcFormat
{
    /// <summary>
    /// firmaId travels beside the order as a top-level key. Each voucher becomes one object in the
    /// belege array, and its gross amount first goes through BruttoFuerJournal.
    /// </summary>
    public static JObject BaueAuftrag(DatevStapelAuftrag auftrag, int firmaId)
    {
        // Only the order itself is checked, so a null Belege list or DateiInhalt would still throw
        // a NullReferenceException further down.
        ArgumentNullException.ThrowIfNull(auftrag);
        var inv = CultureInfo.InvariantCulture;
        var belege = new JArray();
        foreach (var b in auftrag.Belege)
        {
            belege.Add(new JObject
            {
                ["beleg_id"] = b.BelegId,
                ["fingerabdruck"] = b.Fingerabdruck,
                ["belegfeld1"] = b.Belegfeld1,
                ["brutto"] = DatevExportJournalPruefung.BruttoFuerJournal(b.Brutto),
                ["zeilen"] = b.Zeilen,
            });
        }
        return new JObject
        {
            ["firma_id"] = firmaId,
            ["anfrage_id"] = auftrag.AnfrageId.ToString("D", inv),
            ["zeitraum_von"] = auftrag.Von.ToString("yyyy-MM-dd", inv),
            ["zeitraum_bis"] = auftrag.Bis.ToString("yyyy-MM-dd", inv),
            ["sachkontenrahmen"] = auftrag.Sachkontenrahmen,
            ["berater_nr"] = auftrag.BeraterNr,
            ["mandant_nr"] = auftrag.MandantNr,
            ["wj_beginn"] = auftrag.WirtschaftsjahrBeginn.ToString("yyyy-MM-dd", inv),
            ["sachkontenlaenge"] = auftrag.Sachkontenlaenge,
            ["festschreibung"] = auftrag.Festschreibung,
            ["datei_encoding"] = auftrag.DateiEncoding,
            ["dateiname"] = auftrag.Dateiname,
            // Der Inhalt geht als Base64-Text; die Byte-Zahl kommt wie im SQL-Journal aus dem Inhalt.
            ["datei_inhalt"] = Convert.ToBase64String(auftrag.DateiInhalt),
            ["datei_sha256"] = auftrag.DateiSha256,
            ["datei_bytes"] = auftrag.DateiInhalt.Length,
            ["zeilen_anzahl"] = auftrag.ZeilenAnzahl,
            ["umsatz_summe"] = auftrag.UmsatzSumme,
            ["regel_version"] = auftrag.RegelVersion,
            ["erstellt_von_name"] = DatevExportJournalPruefung.Anzeigename(auftrag.BenutzerName),
            ["belege"] = belege,
        };
    }

    /// <summary>Angelegt mit <c>stapel_id</c> oder abgelehnt mit <c>konflikte</c>; genau eins von beiden.</summary>
    public static DatevStapelAnlage LiesAnlage(string? antwort)
    {
        // A null or blank answer throws, and so does any JSON that is not an object, such as an
        // array or a bare number. Text that is not JSON at all makes Parse throw Newtonsoft's
        // reader exception instead.
        if (string.IsNullOrWhiteSpace(antwort) || Parse(antwort) is not JObject o)
            throw new InvalidOperationException($"datev_export_stapel_anlegen: Antwort ist kein Objekt: {antwort}");
        var id = o["stapel_id"];
        var konflikte = o["konflikte"] as JArray;
        // A stapel_id of JSON null counts as not created, so {"stapel_id":null,"konflikte":[4]} is
        // read as a conflict.
        bool angelegt = id is not null && id.Type != JTokenType.Null;
        // An empty konflikte array counts as no conflict.
        bool konflikt = konflikte is { Count: > 0 };
        if (angelegt && !konflikt)
            return DatevStapelAnlage.Angelegt(id!.Value<int>());
        if (konflikt && !angelegt)
            return DatevStapelAnlage.Konflikt(konflikte!.Select(k => k.Value<int>()).Distinct().OrderBy(k => k).ToList());
        // This is reached when the answer has both an id and conflicts, or neither of them.
        throw new InvalidOperationException($"datev_export_stapel_anlegen: Antwort weder Stapel noch Konflikt: {antwort}");
    }

    /// <summary>Der Dateiinhalt als bytea-Text (<c>\x</c> und Hex) oder Base64; null ohne Datei.</summary>
    public static byte[]? LiesDatei(string? antwort)
    {
        if (string.IsNullOrWhiteSpace(antwort)) return null;
        var wert = Parse(antwort);
        // A JSON null, number or object gives null rather than throwing.
        if (wert.Type != JTokenType.String) return null;
        var text = wert.Value<string>() ?? string.Empty;
        if (text.Length == 0) return null;
        // A leading \x marks PostgreSQL's hex bytea output, so "\x4142" gives the bytes 0x41 and
        // 0x42. Any other text is decoded as Base64, and malformed text throws a FormatException.
        return text.StartsWith("\\x", StringComparison.Ordinal)
            ? Convert.FromHexString(text.AsSpan(2))
            : Convert.FromBase64String(text);
    }

    /// <summary>Nur ein JSON-true ist wahr.</summary>
    public static bool LiesWahrheitswert(string? antwort) =>
        !string.IsNullOrWhiteSpace(antwort)
        && Parse(antwort) is { Type: JTokenType.Boolean } wert
        && wert.Value<bool>();

    private static JToken Parse(string text)
    {
        // DateParseHandling.None keeps ISO-like text as String tokens, so the String type check in
        // LiesDatei sees the raw text.
        using var leser = new JsonTextReader(new StringReader(text))
        {
            DateParseHandling = DateParseHandling.None,
        };
        return JToken.ReadFrom(leser);
    }
}
