/*
 * Loads and saves a document's editing state through two server RPC functions, each call wrapped
 * in the database's automatic retry. The company id and user are captured once at the start. They
 * are checked again inside every retry attempt against the current company, company-user link and
 * session user, so a switch during the call throws instead of writing. Saving serializes head and
 * lines into one payload string. The last payload and its request id are kept per BelegModel
 * instance in a weak table, so an unchanged repeat sends the same p_request_id. Both calls turn
 * the returned JSON into model plus version through Lese.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager;
using Supabase.Postgrest;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>Bearbeitungsstand eines Belegs laden und atomar auf dem Server speichern.</summary>
public sealed class SupabaseBelegBearbeitungAtomarRepository
  : IBelegBearbeitungAtomarRepository
{
    private DatabaseSupabase datenbank;
    public SupabaseBelegBearbeitungAtomarRepository(DatabaseSupabase   db)
    => this.datenbank = db ;

    /// <summary>
    /// Benutzer validates the context once before the retry wrapper runs; PruefeKontext then
    /// repeats the check in front of each attempt, so a retry after a company or user switch throws
    /// rather than reading the new company's document.
    /// </summary>
    public async Task<BelegBearbeitungsStand> LadenAsync(
        int belegId) {
        int firma = this.datenbank.FirmenModel.Id;
        var user  = this.Benutzer(firma);
        return Lese(
            await this.datenbank.WithAutoRetryAsync(()
            => { this.PruefeKontext(firma, user);
                 return this.datenbank.Client.Rpc<JObject>(
                     "beleg_bearbeitungsstand", new Dictionary<string,object> {
                     ["p_firma_id"] = firma, ["p_beleg_id"] = belegId   }); }));
    }

    /// <summary>Identische Wiederholung eines netzbedingt nicht zurückgelesenen Speicherauftrags.</summary>
    private sealed record Speicherauftrag(
        DatabaseSupabase Datenbank, int Firma, Guid Benutzer,
        string Payload, Guid RequestId);
    /// <summary>
    /// Keys are held weakly, so an entry disappears once its BelegModel instance is collected;
    /// lock(Auftraege) makes the lookup, removal and add below one step for concurrent saves.
    /// </summary>
    private static readonly ConditionalWeakTable<BelegModel,Speicherauftrag> Auftraege = new();

    public async Task<BelegBearbeitungsStand> SpeichernAsync(
        BelegModel beleg, string erwarteteVersion) {
        int firma = this.datenbank.FirmenModel.Id;
        var user  = this.Benutzer(firma);
        // A document that belongs to another company is rejected before anything is serialized or
        // sent.
        if (firma<=0 || beleg.FirmaId != firma)
            throw new InvalidOperationException("Die Belegfirma hat sich geändert.");
        /// Eigene Serializer-Einstellungen für Kopf und Zeilen des Auftrags.
        var serializerSettings = PostgrestLesen.Einstellungen();
        ((Supabase.Postgrest.PostgrestContractResolver)serializerSettings.ContractResolver).SetState(
            false, true, false);
        // The same serializer is used for the head and for every line, so both parts of the
        // payload follow identical settings.
        var serializer = JsonSerializer.Create(serializerSettings);
        /// Zeit und Kalender wie beim Direktzugriff auf die Spaltentypen zuschneiden.
        var head = JObject.FromObject(EingangbuchKalendertage.FuerSchreiben(beleg), serializer);
        // The id is written explicitly after serialization, so the key always appears in the JSON
        // whatever the serializer settings emitted for it.
        head["id"] = beleg.Id;
        var lines = new JArray();
        foreach (var line in beleg.EntryLines) {
            var json = JObject.FromObject(line, serializer);
            json["id"] = line.Id;
            lines.Add(json);
        }
        /// Ein neues Dokument unterscheidet sich nur durch p_request_id.
        /// Deshalb den kompletten Auftragsinhalt exakt vergleichen: eine Wiederholung
        /// ist idempotent, während eine geänderte Eingabe einen neuen Auftrag bildet.
        var payload = new JObject {
            ["id"] = beleg.Id, ["version"] = erwarteteVersion,
            ["head"] = head, ["lines"] = lines
        }.ToString(Formatting.None);
        Guid clientRequestId;
        lock (Auftraege) {
            // Reuse needs the same database instance, company, user and byte-identical payload
            // string; any difference yields a fresh request id.
            if (Auftraege.TryGetValue(beleg, out var vorhandener) &&
                ReferenceEquals(vorhandener.Datenbank, datenbank) &&
                vorhandener.Firma == firma && vorhandener.Benutzer == user &&
                vorhandener.Payload == payload)
                    clientRequestId = vorhandener.RequestId;
            else {
                // Example: a new document (Id 0) is saved, the reply is lost, then a line is
                // edited and saved again; the stored entry no longer matches and Id is still 0, so
                // this throws instead of sending a second request for a new document.
                if (vorhandener != null && beleg.Id == 0)
                    throw new InvalidOperationException(
                        "Der frühere Speicherauftrag ist noch zuzuordnen. "
                        + "Bitte unverändert wiederholen oder den Beleg neu laden.");
                clientRequestId = Guid.NewGuid();
                Auftraege.Remove(beleg);   // ConditionalWeakTable.Add scheitert sonst an einem vorhandenen Eintrag.
                Auftraege.Add(beleg, new Speicherauftrag(datenbank, firma, user, payload, clientRequestId));
            }
        }
        // Head and lines go as JSON objects, not as the payload string; that string only serves
        // the comparison above.
        var args = new Dictionary<string,object> {
            ["p_firma_id"] = firma, ["p_beleg_id"] = beleg.Id,
            ["p_version"] = erwarteteVersion,
            ["p_head"] = head, ["p_lines"] = lines,
            ["p_request_id"] = clientRequestId, ["p_user_id"] = user };
        return Lese(
            await this.datenbank.WithAutoRetryAsync(()
            => { this.PruefeKontext(firma, user);
                 return this.datenbank.Client.Rpc<JObject>(
                     "beleg_bearbeitung_speichern", args); }));
    }

    /// <summary>
    /// A missing company-user link yields Guid.Empty, which PruefeKontext rejects, so callers never
    /// get an empty user id back.
    /// </summary>
    private Guid Benutzer(int firma) {
        var benutzer = this.datenbank.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;
        this.PruefeKontext(firma, benutzer);
        return benutzer;
    }

    /// Ein Wechsel von Firma oder Benutzer während eines laufenden Aufrufs darf
    /// nicht in die neue Firma oder unter der geänderten Berechtigung schreiben.
    private void PruefeKontext(int firma, Guid benutzer) {
        // Every condition must hold: positive company id equal to the current company, a non-empty
        // user equal to the company-user link, and a session user id that parses as a GUID and
        // equals that same user.
        if (firma <= 0 || this.datenbank.FirmenModel?.Id != firma ||
            benutzer == Guid.Empty ||
            this.datenbank.CurrentBenutzerFirma?.User_Id != benutzer ||
            !Guid.TryParse(
                this.datenbank.Session?.User?.Id, out var sitzung) ||
            sitzung != benutzer)
            throw new UnauthorizedAccessException(
                "Firma oder Benutzer wurde während der Belegbearbeitung geändert.");
    }

    /// <summary>
    /// The reply must contain "head" and "lines", or reading it throws; "version" may come back
    /// null if the key is absent.
    /// </summary>
    private static BelegBearbeitungsStand Lese(JObject json) {
        var serializer = SupabaseDokumentZahlungsAtomik.Leser();
        var beleg = json["head"]!.ToObject<BelegModel>(serializer)!;
        beleg.EntryLines = json["lines"]!
            .ToObject<ObservableCollection<BelegEntryLine>>(serializer)!;
        return new BelegBearbeitungsStand(beleg, json.Value<string>("version"));
    }
}
