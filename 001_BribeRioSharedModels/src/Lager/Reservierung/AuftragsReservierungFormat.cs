/*
 * Turns four kinds of stock-request objects into JSON for the database and reads the database's
 * JSON answers back into result objects. The Baue methods each build a JObject from a request, and
 * AlsText flattens it into a compact string for the RPC parameter. An answer string goes to the
 * matching Lies method, which first passes it through Objekt and then reads fields with the
 * private readers Liste, Text, Zahl, Ganzzahl, GanzzahlOderNull and Wahr. Those readers return
 * defaults for missing fields instead of throwing. All members are static and share no state, so
 * calls can come in any order.
 */
namespace BribeRio.SharedModels.Lager.Reservierung;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Baut die Aufträge an die Datenbank für Lagerreservierung, Verkaufsbuchung, Korrektur-Rückgabe und
/// Bestellausgleich und liest deren Antworten.
/// </summary>
public static class AuftragsReservierungFormat
{
    /// <summary>Der Abgleich ist gelungen.</summary>
    public const string StatusOk = "ok";

    /// <summary>Nichts zu ändern: Tag und Menge sind seit dem letzten Mal unverändert.</summary>
    public const string StatusUnveraendert = "unveraendert";

    /// <summary>Es ist weniger auf offenen Bestellungen als Reservierung vorhanden: <c>ungedeckt</c> je Position.</summary>
    public const string StatusFehlbestand = "fehlbestand";

    /// <summary>Die Migration fehlt: kein sinnvoller Abgleich möglich.</summary>
    public const string StatusMigrationFehlt = "migration_fehlt";

    /// <summary>
    /// Baut den Auftrag, den der Beleg nach dem Speichern absendet.
    /// </summary>
    public static JObject BaueAbgleich(ReservierungsAbgleichAuftrag a)
    {
        // Only the request itself must be non-null; a null Positionen list just produces an empty
        // "positionen" array.
        ArgumentNullException.ThrowIfNull(a);

        var positionen = new JArray();
        foreach (var p in a.Positionen ?? [])
        {
            // Only a positive default storage location is sent; null, 0 or a negative id all
            // become JSON null.
            positionen.Add(new JObject
            {
                ["schluessel"] = p.Schluessel,
                ["index"] = p.Index,
                ["produkt_id"] = p.ProduktId,
                ["menge_beleg"] = p.MengeBeleg,
                ["menge"] = p.Menge,
                ["lagerort_id"] = p.LagerortVorgabeId.HasValue && p.LagerortVorgabeId.Value > 0 ? p.LagerortVorgabeId.Value : JValue.CreateNull(),
                ["geliefert_start"] = p.GeliefertStart
            });
        }
        // An active document always sends an empty inaktiv_grund, so a leftover reason is not
        // passed on. A Guid.Empty user counts as no user and becomes null. Guids use the "D"
        // format, which is hyphenated and has no braces.
        return new JObject
        {
            ["firma_id"] = a.FirmaId,
            ["beleg_typ"] = a.BelegTyp,
            ["beleg_nummer"] = a.BelegNummer,
            ["beleg_id"] = a.BelegId.HasValue ? a.BelegId.Value : JValue.CreateNull(),
            ["beleg_datum"] = a.BelegDatumUtc.HasValue ? Zeit(a.BelegDatumUtc.Value) : JValue.CreateNull(),
            ["aktiv"] = a.Aktiv,
            ["inaktiv_grund"] = a.Aktiv ? "" : a.InaktivGrund ?? "",
            ["vorgang_id"] = a.VorgangId.ToString("D"),
            ["ursache"] = a.Ursache ?? "",
            ["benutzer_id"] = a.BenutzerId.HasValue && a.BenutzerId.Value != Guid.Empty
                ? a.BenutzerId.Value.ToString("D")
                : JValue.CreateNull(),
            ["benutzer_name"] = a.BenutzerName ?? "",
            ["positionen"] = positionen
        };
    }

    /// <summary>
    /// Baut den Auftrag, den eine Verkaufsrechnung nach dem Speichern absendet
    /// (siehe <see cref="VerkaufsBuchungsAuftrag"/>).
    /// </summary>
    public static JObject BaueVerkauf(VerkaufsBuchungsAuftrag a)
    {
        ArgumentNullException.ThrowIfNull(a);

        var zeilen = new JArray();
        // A null Zeilen list gives an empty "zeilen" array. A blank or whitespace-only source key
        // becomes null; any other key is trimmed.
        foreach (var z in a.Zeilen ?? [])
        {
            zeilen.Add(new JObject
            {
                ["produkt_id"] = z.ProduktId,
                ["lager_menge"] = z.LagerMenge,
                // Ohne Quelle: kein Schlüssel (Nullwert).
                ["quell_schluessel"] = string.IsNullOrWhiteSpace(z.QuellSchluessel)
                    ? JValue.CreateNull()
                    : (JToken)z.QuellSchluessel.Trim()
            });
        }
        // Any Modus other than Storno or Loeschen becomes "buchen", and that includes undefined
        // enum values. Blank earlier references are dropped and the rest are trimmed. An unset
        // DatumUtc (default DateTime) is replaced by the current UTC time, so "datum" is always
        // filled.
        return new JObject
        {
            ["firma_id"] = a.FirmaId,
            ["beleg_typ"] = a.BelegTyp,
            ["beleg_nummer"] = a.BelegNummer,
            ["modus"] = a.Modus switch
            {
                VerkaufsBuchungsModus.Storno => "storno",
                VerkaufsBuchungsModus.Loeschen => "loeschen",
                _ => "buchen"
            },
            ["referenz"] = a.Referenz,
            ["rueckgabe_referenz"] = a.RueckgabeReferenz ?? "",
            ["referenzen_bisher"] = new JArray(
                (a.ReferenzenBisher ?? Array.Empty<string>())
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => (object)r.Trim())),
            ["datum"] = Zeit(a.DatumUtc == default ? DateTime.UtcNow : a.DatumUtc),
            ["vorgang_id"] = a.VorgangId.ToString("D"),
            ["ursache"] = a.Ursache ?? "",
            ["benutzer_id"] = a.BenutzerId.HasValue && a.BenutzerId.Value != Guid.Empty
                ? a.BenutzerId.Value.ToString("D")
                : JValue.CreateNull(),
            ["benutzer_name"] = a.BenutzerName ?? "",
            ["zeilen"] = zeilen
        };
    }

    /// <summary>
    /// Baut die Korrektur-Rückgabe (siehe <see cref="KorrekturRueckgabeLagerbuchung"/>):
    /// der <see cref="BaueVerkauf">Verkaufs</see>-Auftrag ohne Zeilen
    /// plus die Rückgabemengen und die Aufhebungsreferenzen.
    /// </summary>
    public static JObject BaueKorrekturRueckgabe(
        VerkaufsBuchungsAuftrag a,
        int rechnungNr,
        IReadOnlyDictionary<int, int> rueckgabe)
    {
        ArgumentNullException.ThrowIfNull(a);

        // Reuses the full sale request so both requests share the same header fields.
        var auftrag = BaueVerkauf(a);
        // Replaces the sale lines with an empty array, so this request never books any lines, even
        // when a.Zeilen is filled.
        auftrag["zeilen"] = new JArray();
        // Only entries whose product id and quantity are both positive are kept, sorted by product
        // id; for example {7:2, 3:0, 5:1} becomes [{5,1},{7,2}]. The invoice number is written as
        // an invariant-culture string, and the cancellation references come unchanged from
        // KorrekturRueckgabeLagerbuchung.AufhebungsReferenzen.
        auftrag["rueckgabe"] = new JObject
        {
            ["rechnung_nummer"] = rechnungNr.ToString(CultureInfo.InvariantCulture),
            ["mengen"] = new JArray((rueckgabe ?? new Dictionary<int, int>())
                .Where(r => r.Key > 0 && r.Value > 0)
                .OrderBy(r => r.Key)
                .Select(r => (object)new JObject { ["produkt_id"] = r.Key, ["menge"] = r.Value })),
            ["aufhebungs_referenzen"] = new JArray(
                KorrekturRueckgabeLagerbuchung.AufhebungsReferenzen(rechnungNr).Cast<object>())
        };
        return auftrag;
    }

    /// <summary>
    /// Baut den Auftrag, mit dem eine Rechnung einen später verkauften Bestellteil an den Bestellkunden
    /// überträgt (<see cref="ReservierungsAusgleichAuftrag"/> → <c>lager_bestellausgleich</c>), mit
    /// <c>bezug_typ</c>/<c>bezug_nummer</c> des Ausgangsbelegs.
    /// </summary>
    public static JObject BaueAusgleich(ReservierungsAusgleichAuftrag a)
    {
        ArgumentNullException.ThrowIfNull(a);

        // Non-positive ids are dropped, and Distinct keeps the first occurrence of each id in
        // order; for example [4, 0, 4, 9] becomes [4, 9].
        var produktIds = new JArray((a.ProduktIds ?? Array.Empty<int>())
            .Where(p => p > 0).Distinct().Select(p => (object)p));
        return new JObject
        {
            ["firma_id"] = a.FirmaId,
            ["produkt_ids"] = produktIds,
            ["vorgang_id"] = a.VorgangId.ToString("D"),
            ["ursache"] = a.Ursache ?? "",
            ["bezug_typ"] = a.BezugTyp ?? "",
            ["bezug_nummer"] = a.BezugNummer ?? "",
            ["benutzer_id"] = a.BenutzerId.HasValue && a.BenutzerId.Value != Guid.Empty
                ? a.BenutzerId.Value.ToString("D")
                : JValue.CreateNull(),
            ["benutzer_name"] = a.BenutzerName ?? ""
        };
    }

    /// <summary>Auftragstext für den Transport (RPC-Parameter).</summary>
    public static string AlsText(JObject auftrag) => auftrag.ToString(Formatting.None);

    /// <summary>
    /// Liest die Antwort. Versteht den JSON-String-Umschlag genauso wie das Objekt.
    /// </summary>
    public static ReservierungsAbgleichErgebnis LiesAbgleich(string antwort)
    {
        // Objekt throws on an empty or non-object answer. Everything after that tolerates missing
        // fields: lists become empty, numbers become 0 and texts become "".
        var obj = Objekt(antwort);
        // Each position's nested "zuteilungen" array is read the same way. A missing or
        // non-numeric lagerort_vorgabe_id stays null instead of 0, so "no default" stays distinct
        // from location 0.
        return new ReservierungsAbgleichErgebnis
        {
            Status = Text(obj, "status"),
            Positionen = Liste(obj, "positionen").Select(p => new ReservierungsPositionsStand(
                Text(p, "schluessel"),
                Ganzzahl(p, "produkt_id"),
                Ganzzahl(p, "index"),
                Zahl(p, "menge_beleg"),
                Zahl(p, "bestellt"),
                Zahl(p, "geliefert"),
                Zahl(p, "offen"),
                Zahl(p, "reserviert"),
                Zahl(p, "ungedeckt"),
                Wahr(p, "aktiv"),
                Text(p, "inaktiv_grund"),
                GanzzahlOderNull(p, "lagerort_vorgabe_id"),
                Liste(p, "zuteilungen").Select(z => new ReservierungsZuteilungsStand(
                    Ganzzahl(z, "lagerort_id"), Zahl(z, "menge"))).ToList())).ToList(),
            Uebergangen = Liste(obj, "uebergangen").Select(u => new ReservierungsUebergangen(
                Text(u, "schluessel"), Text(u, "grund"))).ToList()
        };
    }

    /// <summary>
    /// Liest die Antwort eines Verkaufsbuchens. Gleiche Antwortform wie <see cref="LiesAbgleich"/>
    /// (String-Umschlag versteht <see cref="Objekt"/>).
    /// </summary>
    public static VerkaufsBuchungsErgebnis LiesVerkauf(string antwort)
    {
        var obj = Objekt(antwort);
        // Ids and quantities here go through Ganzzahl, so a fractional menge such as 2.7 is
        // truncated to 2. The before and after stock counts are null when the database omits them.
        return new VerkaufsBuchungsErgebnis
        {
            Status = Text(obj, "status"),
            Buchungen = Liste(obj, "buchungen").Select(b => new VerkaufsBuchung(
                Ganzzahl(b, "produkt_id"),
                Ganzzahl(b, "lagerort_id"),
                Ganzzahl(b, "menge"),
                GanzzahlOderNull(b, "bestand_vorher"),
                GanzzahlOderNull(b, "bestand_nachher"))).ToList(),
            Fehlmengen = Liste(obj, "fehlmengen").Select(f => new VerkaufsFehlmenge(
                Ganzzahl(f, "produkt_id"),
                Ganzzahl(f, "benoetigt"),
                Ganzzahl(f, "verfuegbar"))).ToList(),
            OhneBestand = Liste(obj, "ohne_bestand").Select(o => Ganzzahl(o, "produkt_id")).ToList(),
            Lieferungen = Liste(obj, "lieferungen").Select(l => new VerkaufsLieferung(
                Text(l, "schluessel"), Zahl(l, "menge"))).ToList()
        };
    }

    /// <summary>
    /// Liest die Antwort eines Bestellteil-Übertrags (<see cref="BaueAusgleich"/> →
    /// <c>lager_bestellausgleich</c>). Gleiche Umschlagform wie <see cref="LiesVerkauf"/>.
    /// </summary>
    public static ReservierungsAusgleichErgebnis LiesAusgleich(string antwort)
    {
        var obj = Objekt(antwort);
        // Missing "produkte" or "aenderungen" counts read as 0. The fourth constructor argument is
        // always passed as false here.
        return new ReservierungsAusgleichErgebnis(
            Text(obj, "status"),
            Ganzzahl(obj, "produkte"),
            Ganzzahl(obj, "aenderungen"),
            false);
    }

    // ---------------------------------------------------------------- intern

    /// <summary>
    /// Zeit für den Transport als UTC mit Millisekunden; eine Zeit ohne Angabe der Art gilt als lokal.
    /// </summary>
    private static string Zeit(DateTime t)
    {
        // Unspecified kinds are marked as local and converted with the machine's time zone, so the
        // same value can give a different UTC result on machines in other time zones.
        var utc = t.Kind switch
        {
            DateTimeKind.Utc => t,
            DateTimeKind.Local => t.ToUniversalTime(),
            _ => DateTime.SpecifyKind(t, DateTimeKind.Local).ToUniversalTime()
        };
        // The invariant culture and the literal 'Z' give a fixed layout with exactly three
        // millisecond digits, whatever the thread culture is.
        return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    private static JObject Objekt(string antwort)
    {
        // A null, empty or whitespace answer is treated as a database failure, not as an empty
        // result.
        if (string.IsNullOrWhiteSpace(antwort))
            throw new InvalidOperationException("Lagerreservierung: die Datenbank hat keine Antwort geliefert.");
        // Malformed JSON makes JToken.Parse throw its own reader exception before any of the
        // checks below run.
        var doc = JToken.Parse(antwort);
        // Handles an answer that arrives JSON-encoded as a string: its content is parsed once
        // more. Only one level of such wrapping is undone.
        if (doc.Type == JTokenType.String)
            doc = JToken.Parse(((string)doc) ?? "{}");
        // An array, number or other non-object at the top level is rejected, and the raw answer is
        // included in the message.
        return doc as JObject
            ?? throw new InvalidOperationException("Lagerreservierung: unerwartete Antwort der Datenbank: " + antwort);
    }

    private static IEnumerable<JObject> Liste(JObject obj, string name)
    {
        // A missing field or a non-array value reads as empty. Elements that are not objects are
        // skipped without error.
        var l = obj[name] as JArray;
        return l == null ? [] : l.OfType<JObject>();
    }

    private static string Text(JObject obj, string name)
    {
        // A missing field or JSON null gives "". Numbers and booleans are turned into text with
        // the invariant culture, so 1.5 becomes "1.5" and true becomes "True".
        var v = obj[name] as JValue;
        return v == null || v.Type == JTokenType.Null ? "" : Convert.ToString(v.Value, CultureInfo.InvariantCulture) ?? "";
    }

    private static decimal Zahl(JObject obj, string name)
    {
        // Accepts integer, float and string tokens; missing, null and boolean values give 0. A
        // float parsed by JToken.Parse arrives as a double and is handed to
        // DezimalWandlung.AusDouble. Other values go through Convert.ToDecimal, which throws on a
        // string that is not a number.
        var v = obj[name] as JValue;
        return v != null && v.Type is JTokenType.Integer or JTokenType.Float or JTokenType.String
            ? (v.Value is double dVal
                ? BribeRio.SharedModels.Helper.DezimalWandlung.AusDouble(dVal)
                : Convert.ToDecimal(v.Value, CultureInfo.InvariantCulture))
            : 0;
    }

    /// <summary>
    /// The decimal-to-int cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2. A value
    /// outside the int range throws OverflowException.
    /// </summary>
    private static int Ganzzahl(JObject obj, string name) => (int)Zahl(obj, name);

    /// <summary>Eine ganze Zahl oder null, wenn der Wert fehlt oder keine Zahl trägt.</summary>
    private static int? GanzzahlOderNull(JObject obj, string name)
    {
        // Uses the same token check as Zahl, so missing, null and boolean values give null rather
        // than 0, while numeric values are truncated like Ganzzahl.
        var v = obj[name] as JValue;
        return v != null && v.Type is JTokenType.Integer or JTokenType.Float or JTokenType.String
            ? Ganzzahl(obj, name)
            : null;
    }

    private static bool Wahr(JObject obj, string name)
    {
        // Booleans are taken as they are and any non-zero integer counts as true. Of strings, only
        // "true" in any letter case or "1" counts as true. Floats such as 1.0, missing fields and
        // all other values give false.
        var v = obj[name] as JValue;
        return v != null && v.Type switch
        {
            JTokenType.Boolean => (bool)v.Value!,
            JTokenType.Integer => Convert.ToInt64(v.Value, CultureInfo.InvariantCulture) != 0,
            JTokenType.String => string.Equals((string)v.Value!, "true", StringComparison.OrdinalIgnoreCase)
                || (string)v.Value! == "1",
            _ => false
        };
    }
}
