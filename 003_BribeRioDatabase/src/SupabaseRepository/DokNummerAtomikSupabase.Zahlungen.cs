/*
 * Reads and writes the payment state of a set of documents through Supabase RPCs, under optimistic
 * concurrency. LadeAsync fetches a versioned snapshot of documents, payments and links.
 * VersucheBuchenAsync and VersucheAnlegenAsync send that snapshot's document ids and version back
 * along with their changes; a "konflikt" flag in the reply makes them return false or null instead
 * of throwing. Each call first checks the company id, and the two write calls also check the
 * session user, against the live connection. Models are serialized with PostgrestLesen settings,
 * and replies are read back with a serializer that skips JSON nulls.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Tax;
using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Licensing;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Holds no state beyond the shared db connection, so one instance serves both interfaces.
/// </summary>
public sealed class SupabaseDokumentZahlungsAtomik : IDokumentAnlageAtomik, IDokumentZahlungsAtomik
{
    private readonly DatabaseSupabase db;
    public SupabaseDokumentZahlungsAtomik(DatabaseSupabase db) => this.db = db;

    public async Task<DokumentZahlungsStand> LadeAsync(int firmaId, IReadOnlyCollection<int> dokumentIds)
    {
        PruefeFirma(firmaId);
        // Sorting fixes the order, so {7,3} becomes [3,7]. This same array is stored as
        // AusgangsDokumentIds and sent by both write calls, so they name exactly the set the
        // version was read for. Duplicates are kept.
        var ids = dokumentIds.OrderBy(id => id).ToArray();
        var antwort = await db.WithAutoRetryAsync(() => db.Client.Rpc<JObject>("dokument_zahlungsstand",
            new Dictionary<string, object>
            {
                ["p_firma_id"] = firmaId,
                ["p_dokument_ids"] = ids,
            }));
        if (antwort == null) throw new InvalidOperationException("Zahlungsstand ohne Antwort.");
        var json = Leser();
        return new DokumentZahlungsStand
        {
            FirmaId = firmaId,
            AusgangsDokumentIds = ids,
            Version = antwort.Value<string>("version") ?? throw new InvalidOperationException("Zahlungsstand ohne Version."),
            Dokumente = antwort["dokumente"]?.ToObject<List<Dokument>>(json) ?? [],
            Zahlungen = antwort["zahlungen"]?.ToObject<List<ZahlungseingangModel>>(json) ?? [],
            Links = antwort["links"]?.ToObject<List<DokumentLink>>(json) ?? [],
        };
    }

    public async Task<bool> VersucheBuchenAsync(DokumentZahlungsStand stand, Guid userId,
        IReadOnlyList<ZahlungsMutation> zahlungen, IReadOnlyList<Dokument>? dokumente = null)
    {
        PruefeFirma(stand.FirmaId);
        // A missing session, an unparseable user id or a different user all throw before anything
        // is sent.
        if (!Guid.TryParse(db.Session?.User?.Id, out var sessionUser) || sessionUser != userId)
            throw new UnauthorizedAccessException("Benutzer hat sich geändert.");
        foreach (var dokument in dokumente ?? [])
        {
            // Each changed document must already be in the loaded snapshot; SingleOrDefault also
            // throws if the snapshot holds the same ID twice.
            var gespeichert = stand.Dokumente.SingleOrDefault(d => d.ID == dokument.ID);
            if (dokument.FirmaID != stand.FirmaId || gespeichert == null)
                throw new InvalidOperationException("Beleg liegt außerhalb des geschützten Stands.");
            // Only fields other than the calculation and tax snapshots may differ from the stored
            // copy; the guards compare against the loaded version.
            CalculationSnapshotImmutabilityGuard.EnsureUnchanged(
                gespeichert.CalculationSnapshot,
                dokument.CalculationSnapshot);
            DocumentTaxSnapshotImmutabilityGuard.EnsureUnchangedJson(
                gespeichert.SteuerentscheidungSnapshotJson,
                dokument.SteuerentscheidungSnapshotJson);
        }

        // BaueMutationen writes FirmaId and UserId into the caller's payment objects, so they are
        // changed even if the call later reports a conflict.
        var mutationen = BaueMutationen(stand.FirmaId, userId, zahlungen);
        var docs = new JArray(dokumente?.Select(d => Serialisiere(d, d.ID)) ?? []);
        var antwort = await db.WithAutoRetryAsync(() => db.Client.Rpc<JObject>("dokument_zahlungsbuchung",
            new Dictionary<string, object>
            {
                ["p_firma_id"] = stand.FirmaId,
                ["p_user_id"] = userId,
                ["p_dokument_ids"] = stand.AusgangsDokumentIds.ToArray(),
                ["p_version"] = stand.Version,
                ["p_mutationen"] = mutationen,
                ["p_dokumente"] = docs,
            }));
        if (antwort == null) throw new InvalidOperationException("Zahlungsbuchung ohne Antwort.");
        // On a version conflict nothing is booked and no payment ids are assigned.
        if (antwort.Value<bool>("konflikt")) return false;
        var gebucht = (antwort["zahlungen"] as JArray ?? new JArray()).ToObject<List<ZahlungseingangModel>>(Leser()) ?? [];
        // The reply must hold one payment per non-deletion mutation, in order. With three
        // mutations where the middle one is a Loeschung, two come back: the first mutation gets
        // gebucht[0].Id and the third gets gebucht[1].Id.
        if (gebucht.Count != zahlungen.Count(m => m.Art != ZahlungsAenderung.Loeschung))
            throw new InvalidOperationException("Zahlungsbuchung mit unvollständiger Antwort. Bitte erneut laden.");
        var index = 0;
        foreach (var mutation in zahlungen)
            if (mutation.Art != ZahlungsAenderung.Loeschung)
                mutation.Zahlung.Id = gebucht[index++].Id;
        return true;
    }

    private void PruefeFirma(int firmaId)
    {
        if (firmaId != db.GetFirmaIdOrThrow())
            throw new UnauthorizedAccessException("Firma hat sich geändert.");
    }

    /// <summary>
    /// Builds a new serializer on each call from fresh PostgrestLesen settings, so callers never
    /// share mutable settings.
    /// </summary>
    internal static JsonSerializer Leser()
    {
        var settings = PostgrestLesen.Einstellungen();
        settings.NullValueHandling = NullValueHandling.Ignore;
        // A setting on a property overrides the serializer-wide one, so NullwerteLeser forces
        // Ignore on every property as well. A null in the reply then leaves the model's default in
        // place.
        settings.ContractResolver = new NullwerteLeser();
        return JsonSerializer.Create(settings);
    }

    internal static JArray BaueMutationen(int firmaId, Guid userId, IReadOnlyList<ZahlungsMutation> zahlungen)
    {
        var result = new JArray();
        foreach (var mutation in zahlungen)
        {
            var zahlung = mutation.Zahlung;
            zahlung.FirmaId = firmaId;
            zahlung.UserId = userId;
            // The ledger plan is derived after FirmaId and UserId are set, so it carries the
            // current company and user.
            var ledger = BribeRio.SharedModels.Buchhaltung.ZahlungsledgerSpiegelPlan.Aus(zahlung);
            // Deletions, and payments whose plan is not IstSpiegelbar, send "ledger" as null.
            result.Add(new JObject
            {
                ["art"] = (int)mutation.Art,
                ["zahlung"] = Serialisiere(zahlung, zahlung.Id),
                ["ledger"] = mutation.Art != ZahlungsAenderung.Loeschung && ledger.IstSpiegelbar
                    ? new JObject
                    {
                        ["firma_id"] = ledger.FirmaId,
                        ["user_id"] = ledger.UserId,
                        ["buchungsdatum"] = ledger.Buchungsdatum,
                        ["wertstellungsdatum"] = ledger.Wertstellungsdatum,
                        ["betrag"] = ledger.Betrag,
                        ["richtung"] = (int)ledger.Richtung,
                        ["verwendungszweck"] = ledger.Verwendungszweck,
                        ["quelle"] = (int)ledger.Quelle,
                        ["status"] = (int)ledger.Status,
                        ["datums_guete"] = (int)ledger.DatumsGuete,
                        ["dokument_id"] = ledger.DokumentId,
                        ["beleg_id"] = ledger.BelegId,
                        ["typ"] = (int)ledger.Typ,
                        ["geldkonto_id"] = ledger.GeldkontoId,
                    }
                    : null,
            });
        }
        return result;
    }

    public async Task<Dokument?> VersucheAnlegenAsync(DokumentZahlungsStand stand, Guid userId,
        Dokument dokument, int quelleId, string linkTyp, Guid operationId,
        string? planJson = null, string? erwarteterPlanJson = null)
    {
        PruefeFirma(stand.FirmaId);
        if (!Guid.TryParse(db.Session?.User?.Id, out var sessionUser) || sessionUser != userId)
            throw new UnauthorizedAccessException("Benutzer hat sich geändert.");
        // Works on a clone so the caller's document is untouched. ID 0 and the reset references
        // mark it as a new record tied to quelleId.
        var neu = dokument.Clone();
        neu.ID = 0; neu.FirmaID = stand.FirmaId; neu.User_Id = userId; neu.ReferenzDokumentID = quelleId;
        neu.AngelegtAm = DateTime.Now; neu.Aenderungsdatum = DateTime.Now;
        // The document quota check runs before the RPC and counts existing documents through
        // db.Dokumente.
        await BelegKontingentSperre.PruefeAsync(stand.FirmaId, neu,
            (von, bis) => db.Dokumente.ZaehleKontingentBelegeAsync(von, bis));
        var antwort = await db.WithAutoRetryAsync(() => db.Client.Rpc<JObject>("dokument_abschluss_buchen",
            new Dictionary<string, object>
            {
                ["p_firma_id"] = stand.FirmaId,
                ["p_user_id"] = userId,
                ["p_dokument_ids"] = stand.AusgangsDokumentIds.ToArray(),
                ["p_version"] = stand.Version,
                ["p_dokument"] = Serialisiere(neu, 0),
                ["p_quelle_id"] = quelleId,
                ["p_link_typ"] = linkTyp,
                ["p_operation"] = operationId,
                ["p_plan"] = planJson == null ? JValue.CreateNull() : JToken.Parse(planJson),
                ["p_erwarteter_plan"] = erwarteterPlanJson == null ? JValue.CreateNull() : JToken.Parse(erwarteterPlanJson),
            }));
        if (antwort == null) throw new InvalidOperationException("Beleganlage ohne Antwort.");
        // A conflict returns null instead of throwing, so the caller can reload and try again.
        if (antwort.Value<bool>("konflikt")) return null;
        return antwort["dokument"]?.ToObject<Dokument>(Leser())
            ?? throw new InvalidOperationException("Beleganlage ohne gespeicherten Kopf.");
    }

    /// <summary>
    /// The serializer's id field is overwritten with the id passed in. New documents go out with 0,
    /// and other models go out with their own ID.
    /// </summary>
    private static JObject Serialisiere(object model, int id)
    {
        var settings = PostgrestLesen.Einstellungen();
        ((Supabase.Postgrest.PostgrestContractResolver)settings.ContractResolver).SetState(false, true, false);
        var json = JObject.FromObject(model, JsonSerializer.Create(settings));
        json["id"] = id;
        return json;
    }
    /// <summary>
    /// Used only by Leser, so reading skips nulls while Serialisiere keeps its own settings.
    /// </summary>
    private sealed class NullwerteLeser : Supabase.Postgrest.PostgrestContractResolver
    {
        protected override Newtonsoft.Json.Serialization.JsonProperty CreateProperty(
            System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
        {
            var prop = base.CreateProperty(member, memberSerialization);
            prop.NullValueHandling = NullValueHandling.Ignore;
            return prop;
        }
    }
}
