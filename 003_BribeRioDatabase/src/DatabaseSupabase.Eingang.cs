/*
 * Reads and changes the incoming-goods data of the selected company through a Supabase Postgrest
 * client. Reads query tables directly, and each query carries a company filter. Writes go to named
 * database functions, and most of them read the stored row back afterwards. Methods get the
 * company id from the shared DatabaseSupabase instance through FirmaId, which throws if no company
 * is selected. Each write builds a common parameter set from the checked mutation context and adds
 * its own keys. Most writes then pass through RufeEinzelRpcAsync, which requires exactly one
 * result row and turns known database error texts into domain exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Exceptions;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Responses;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Eingang;

namespace BribeRio.Database;

/// <summary>Supabase-Repository für den Eingang und seine versionierten RPC-Zielzustände.</summary>
public sealed class EingangRepositorySupabase : IEingangRepository
{
    /// <summary>
    /// Supplies both the Postgrest client and the selected company. FirmaId reads the company again
    /// on every call, so switching the company takes effect on the next call without building a new
    /// repository.
    /// </summary>
    private readonly DatabaseSupabase _db;

    /// <summary>
    /// A null database throws here, so every later member can use _db without its own null check.
    /// </summary>
    public EingangRepositorySupabase(DatabaseSupabase db)
        => _db = db ?? throw new ArgumentNullException(nameof(db));

    /// <summary>
    /// Formats a timestamp with the round-trip "O" pattern under the invariant culture, so string
    /// filters keep full precision. For values of kind Utc the text ends with the Z suffix; the
    /// value's kind is written as it is, not converted.
    /// </summary>
    private static string Iso(DateTime wert)
        => wert.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// For each requested repair id, collects its expectations, the positions tied to it directly
    /// or through one of those expectations, and a flag for handover history. Four table reads run
    /// one after another, and the grouping happens in memory. Example: ids 5 and 7, expectation 11
    /// on repair 5, position A with reparatur_id 5 and position B with eingangserwartung_id 11.
    /// Repair 5 gets both A and B; repair 7 gets empty lists, and its flag is false unless a
    /// history row names 7.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, WerkstattfreigabeDaten>> GetWerkstattfreigabeDatenAsync(
        IReadOnlyCollection<int> reparaturIds,
        CancellationToken ct = default)
    {
        int[] ids = EingangRepositoryVertrag.PruefeWerkstattfreigabeIds(reparaturIds);
        // When the contract check leaves no ids, an empty map is returned before the company is
        // read or any request is sent.
        if (ids.Length == 0)
            return new Dictionary<int, WerkstattfreigabeDaten>();

        ct.ThrowIfCancellationRequested();
        int firma = FirmaId;
        // The In filter takes a list of objects, so the ids are boxed once here and reused by both
        // queries keyed by repair id.
        var idFilter = ids.Select(id => (object)id).ToList();
        var erwartungResponse = await _db.Client.From<Eingangserwartung>()
            .Where(x => x.FirmaId == firma)
            .Filter("reparatur_id", Operator.In, idFilter)
            .Get();
        IReadOnlyList<Eingangserwartung> erwartungen =
            EingangZeitNormalisierung.Normalisiere(erwartungResponse.Models);

        ct.ThrowIfCancellationRequested();
        var direktPositionResponse = await _db.Client.From<Eingangsposition>()
            .Where(x => x.FirmaId == firma)
            .Filter("reparatur_id", Operator.In, idFilter)
            .Get();
        var direktePositionen = direktPositionResponse.Models;

        ct.ThrowIfCancellationRequested();
        // A position can point at an expectation without carrying the repair id itself, so a
        // second position query by expectation id is needed. That query is skipped when there are
        // no expectation ids, and the list then stays empty.
        List<object> erwartungIds = erwartungen
            .Select(erwartung => (object)erwartung.Id)
            .Distinct()
            .ToList();
        var erwartungsPositionen = new List<Eingangsposition>();
        if (erwartungIds.Count > 0)
        {
            var erwartungspositionResponse = await _db.Client.From<Eingangsposition>()
                .Where(x => x.FirmaId == firma)
                .Filter("eingangserwartung_id", Operator.In, erwartungIds)
                .Get();
            erwartungsPositionen = erwartungspositionResponse.Models;
        }

        ct.ThrowIfCancellationRequested();
        // Only handover events recorded on the repair itself are read. Their object ids later set
        // the last constructor argument of each result.
        var historienResponse = await _db.Client.From<EingangHistorie>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.ObjektTyp == EingangHistorieObjektTyp.Reparatur)
            .Where(x => x.Ereignis == EingangHistorieEreignis.AnWerkstattUebergeben)
            .Filter("objekt_id", Operator.In, idFilter)
            .Get();
        var historienEintraege = historienResponse.Models;

        ct.ThrowIfCancellationRequested();
        // A position that both carries the repair id and points at one of its expectations comes
        // back from both queries. Grouping by Id keeps the first copy, so the position is counted
        // once.
        Eingangsposition[] allePositionen = direktePositionen
            .Concat(erwartungsPositionen)
            .GroupBy(position => position.Id)
            .Select(gruppe => gruppe.First())
            .ToArray();
        // Expectations are keyed by their nullable repair id, so rows without a value are skipped
        // before grouping.
        var erwartungenProReparatur = erwartungen
            .Where(erwartung => erwartung.ReparaturId.HasValue)
            .GroupBy(erwartung => erwartung.ReparaturId!.Value)
            .ToDictionary(gruppe => gruppe.Key, gruppe => (IReadOnlyList<Eingangserwartung>)gruppe.ToList());
        var legacyIds = historienEintraege
            .Select(historie => historie.ObjektId)
            .ToHashSet();

        // Builds an entry for every id in ids, including ids with no stored data; ToDictionary
        // throws if the same id appears twice.
        return ids.ToDictionary(
            reparaturId => reparaturId,
            reparaturId =>
            {
                IReadOnlyList<Eingangserwartung> reparaturErwartungen =
                    erwartungenProReparatur.TryGetValue(reparaturId, out var gruppe)
                        ? gruppe
                        : Array.Empty<Eingangserwartung>();
                var erwartungIdSet = reparaturErwartungen
                    .Select(erwartung => erwartung.Id)
                    .ToHashSet();
                // A position belongs to this repair if its own repair id matches or if it points
                // at one of this repair's expectations. The scan over all positions runs once for
                // each requested id.
                var positionen = allePositionen.Where(position =>
                        position.ReparaturId == reparaturId
                        || (position.EingangserwartungId.HasValue
                            && erwartungIdSet.Contains(position.EingangserwartungId.Value)))
                    .ToList();
                return new WerkstattfreigabeDaten(
                    reparaturId,
                    reparaturErwartungen,
                    positionen,
                    legacyIds.Contains(reparaturId));
            });
    }

    /// <summary>
    /// Returns service requests of the selected company for one work list, newest change first and
    /// capped at filter.Limit. Some lists read their date bounds with the null-forgiving operator,
    /// so a required date that is null throws InvalidOperationException when Value is read.
    /// </summary>
    public async Task<IReadOnlyList<Serviceanfrage>> GetServiceanfragenAsync(
        ServiceanfrageFilter filter,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        filter.Validiere();
        ct.ThrowIfCancellationRequested();
        int firma = FirmaId;

        IPostgrestTable<Serviceanfrage> query = _db.Client.From<Serviceanfrage>()
            .Where(x => x.FirmaId == firma);
        // Status codes shared by the open list and the date-based lists; each list that uses them
        // adds its own date condition.
        var offen = new List<object> { 0, 10, 20, 30, 40, 45 };

        switch (filter.Arbeitsvorrat)
        {
            case ServiceanfrageListenart.Offen:
                query = query.Filter("status", Operator.In, offen);
                break;
            case ServiceanfrageListenart.HeuteFaellig:
                // Due today is a half-open interval: on or after the start of today and strictly
                // before the start of tomorrow. A request due exactly at the start of tomorrow
                // therefore belongs to the next day.
                query = query.Filter("status", Operator.In, offen)
                    .Filter("faellig_am_utc", Operator.GreaterThanOrEqual, Iso(filter.HeuteVonUtc!.Value))
                    .Filter("faellig_am_utc", Operator.LessThan, Iso(filter.MorgenVonUtc!.Value));
                break;
            case ServiceanfrageListenart.Ueberfaellig:
                // Overdue means due strictly before the start of today, which keeps this list
                // apart from the due-today list.
                query = query.Filter("status", Operator.In, offen)
                    .Filter("faellig_am_utc", Operator.LessThan, Iso(filter.HeuteVonUtc!.Value));
                break;
            case ServiceanfrageListenart.WiedervorlageFaellig:
                // The follow-up bound is inclusive, so a follow-up set to exactly the current
                // instant is already listed.
                query = query.Filter("status", Operator.In, offen)
                    .Filter("wiedervorlage_am_utc", Operator.LessThanOrEqual, Iso(filter.JetztUtc!.Value));
                break;
            case ServiceanfrageListenart.ZweiteErinnerungFaellig:
                // Uses a smaller set of status codes than the open lists and compares the last
                // change strictly against the exclusive cutoff.
                query = query.Filter("status", Operator.In, new List<object> { 30, 40, 45 })
                    .Filter("geaendert_am_utc", Operator.LessThan, Iso(filter.ZweiteErinnerungStichtagExklusivUtc!.Value));
                break;
            case ServiceanfrageListenart.WartetAufEinsendung:
                query = query.Where(x => x.Status == ServiceanfrageStatus.WartetAufEinsendung);
                break;
            case ServiceanfrageListenart.WartetAufKunde:
                query = query.Where(x => x.Status == ServiceanfrageStatus.WartetAufKunde);
                break;
            case ServiceanfrageListenart.AbschlussVorgeschlagen:
                // A request qualifies as recently closed only if all of these hold: its status is
                // one of the three listed codes, it was last changed before the cutoff, automatic
                // closing is not blocked, its priority is not critical, and it has no fixed
                // appointment.
                query = query.Filter("status", Operator.In, new List<object> { 30, 40, 45 })
                    .Filter("geaendert_am_utc", Operator.LessThan, Iso(filter.AbschlussStichtagExklusivUtc!.Value))
                    .Where(x => !x.AutomatischesSchliessenGesperrt)
                    .Filter("prioritaet", Operator.NotEqual, (int)BribeRio.SharedModels.Enums.ReparaturPrioritaet.Kritisch)
                    .Filter("fester_termin_am_utc", Operator.Is, "null");
                break;
            case ServiceanfrageListenart.Historie:
                // The history codes share no value with the open codes, so no request appears both
                // here and in the open lists.
                query = query.Filter("status", Operator.In, new List<object> { 50, 60, 70, 90 });
                break;
            default:
                // An enum value without a case, such as one cast from an unknown number, throws
                // rather than returning an unfiltered list.
                throw new ArgumentOutOfRangeException(nameof(filter), "Unbekannter Serviceanfrage-Arbeitsvorrat.");
        }

        // Id descending breaks ties between equal change times, so the row order, and with it the
        // rows that survive the limit, does not vary between calls.
        var response = await query
            .Order(x => x.GeaendertAmUtc, Ordering.Descending, NullPosition.First)
            .Order(x => x.Id, Ordering.Descending, NullPosition.First)
            .Limit(filter.Limit)
            .Get();
        // Cancellation is also checked after the request, so a cancelled caller gets
        // OperationCanceledException instead of the fetched rows.
        ct.ThrowIfCancellationRequested();
        return response.Models;
    }

    /// <summary>
    /// Creates a service request through the database function, then reads it again by the returned
    /// id under the company filter, so the caller gets the stored row. An anfrage whose FirmaId is
    /// 0 passes the company check. The company sent is the one in the mutation context, and the
    /// creating employee is sent as null.
    /// </summary>
    public async Task<Serviceanfrage> AddServiceanfrageAsync(
        Serviceanfrage anfrage,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(anfrage);
        int firma = FirmaId;
        PruefeFirma(anfrage.FirmaId, firma, nameof(anfrage));
        PruefeServiceanfrageUtc(anfrage);
        // Null is passed as the object id because no id exists before creation. The checked
        // context supplies the common p_ parameters.
        var payload = Mutationsparameter(EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.ServiceanfrageErstellen,
            EingangHistorieObjektTyp.Serviceanfrage, null));
        payload["p_payload"] = ServiceanfragePayload(anfrage);
        payload["p_erstellt_von_mitarbeiter_id"] = null;

        var result = await RufeEinzelRpcAsync<Serviceanfrage>("eingang_serviceanfrage_create", payload, ct);
        return await LadeServiceanfrageAsync(result.Id, firma, ct);
    }

    /// <summary>
    /// Changes a service request under optimistic locking: expectedVersion goes out as the expected
    /// row version. If the database reports a stale version with one of the texts
    /// IstConcurrencyFehler knows, the caller gets EingangConcurrencyException. The same id goes to
    /// the mutation check and to the function.
    /// </summary>
    public async Task<Serviceanfrage> UpdateServiceanfrageAsync(
        Serviceanfrage anfrage,
        long expectedVersion,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(anfrage);
        int firma = FirmaId;
        PruefeFirma(anfrage.FirmaId, firma, nameof(anfrage));
        PruefeIdUndVersion(anfrage.Id, expectedVersion);
        PruefeServiceanfrageUtc(anfrage);
        var payload = Mutationsparameter(EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.ServiceanfrageAendern,
            EingangHistorieObjektTyp.Serviceanfrage,
            anfrage.Id));
        payload["p_serviceanfrage_id"] = anfrage.Id;
        payload["p_erwartete_row_version"] = expectedVersion;
        payload["p_payload"] = ServiceanfragePayload(anfrage);
        payload["p_erstellt_von_mitarbeiter_id"] = null;

        var result = await RufeEinzelRpcAsync<Serviceanfrage>("eingang_serviceanfrage_update", payload, ct);
        return await LadeServiceanfrageAsync(result.Id, firma, ct);
    }

    /// <summary>
    /// Returns one page of expectations of the selected company. It supports optional equality
    /// filters, an active-only status set and a free-text search. Rows are ordered by expected
    /// arrival, validity end, last change and id, with nulls first in each key.
    /// </summary>
    public async Task<IReadOnlyList<Eingangserwartung>> GetEingangserwartungenAsync(
        EingangserwartungFilter filter,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        filter.Validiere();
        ct.ThrowIfCancellationRequested();
        int firma = FirmaId;

        IPostgrestTable<Eingangserwartung> query = _db.Client.From<Eingangserwartung>()
            .Where(x => x.FirmaId == firma);
        // When both Status and NurAktiv are set, both filters apply together, so a status outside
        // the active set yields no rows.
        if (filter.Status.HasValue)
            query = query.Filter("status", Operator.Equals, (int)filter.Status.Value);
        if (filter.ReparaturId.HasValue)
            query = query.Filter("reparatur_id", Operator.Equals, filter.ReparaturId.Value);
        if (filter.KundeId.HasValue)
            query = query.Filter("kunde_id", Operator.Equals, filter.KundeId.Value);
        if (!string.IsNullOrWhiteSpace(filter.Sendungsnummer))
            query = query.Filter("sendungsnummer", Operator.Equals, filter.Sendungsnummer.Trim());
        if (filter.NurAktiv)
            query = query.Filter("status", Operator.In, new List<object>
            {
                (int)EingangserwartungStatus.Angekuendigt,
                (int)EingangserwartungStatus.Unterwegs,
                (int)EingangserwartungStatus.TeilweiseEingetroffen
            });
        if (!string.IsNullOrWhiteSpace(filter.Suchtext))
        {
            // The trimmed text is wrapped in % on both sides and matched case-insensitively
            // against eight text columns, where a match in any one is enough. A % or _ typed by
            // the user also acts as an ILIKE wildcard.
            string pattern = $"%{filter.Suchtext.Trim()}%";
            query = query.Or(new List<IPostgrestQueryFilter>
            {
                new QueryFilter("rma_nummer", Operator.ILike, pattern),
                new QueryFilter("referenz_nummer", Operator.ILike, pattern),
                new QueryFilter("sendungsnummer", Operator.ILike, pattern),
                new QueryFilter("erwartete_bezeichnung", Operator.ILike, pattern),
                new QueryFilter("erwartete_seriennummern", Operator.ILike, pattern),
                new QueryFilter("erwartetes_zubehoer", Operator.ILike, pattern),
                new QueryFilter("absender", Operator.ILike, pattern),
                new QueryFilter("versanddienstleister", Operator.ILike, pattern)
            });
        }

        // Range is inclusive on both ends, so Offset 20 with Limit 10 asks for rows 20 to 29. Id
        // as the last sort key keeps page borders fixed when the earlier keys tie.
        var response = await query
            .Order(x => x.VoraussichtlicherEingangAmUtc, Ordering.Ascending, NullPosition.First)
            .Order(x => x.GueltigBisAmUtc, Ordering.Ascending, NullPosition.First)
            .Order(x => x.GeaendertAmUtc, Ordering.Ascending, NullPosition.First)
            .Order(x => x.Id, Ordering.Ascending, NullPosition.First)
            .Range(filter.Offset, filter.Offset + filter.Limit - 1)
            .Get();
        ct.ThrowIfCancellationRequested();
        return EingangZeitNormalisierung.Normalisiere(response.Models);
    }

    /// <summary>
    /// Creates an expectation after checking its company and three timestamps for UTC. It then
    /// reads the row again by id, so the returned object is the stored row after time
    /// normalisation.
    /// </summary>
    public async Task<Eingangserwartung> AddEingangserwartungAsync(
        Eingangserwartung erwartung,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(erwartung);
        int firma = FirmaId;
        PruefeFirma(erwartung.FirmaId, firma, nameof(erwartung));
        PruefeUtc(erwartung.VersandtAmUtc, nameof(erwartung.VersandtAmUtc));
        PruefeUtc(erwartung.VoraussichtlicherEingangAmUtc, nameof(erwartung.VoraussichtlicherEingangAmUtc));
        PruefeUtc(erwartung.GueltigBisAmUtc, nameof(erwartung.GueltigBisAmUtc));
        var payload = Mutationsparameter(EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.EingangserwartungErstellen,
            EingangHistorieObjektTyp.Eingangserwartung, null));
        payload["p_payload"] = ErwartungAddPayload(erwartung);
        payload["p_erstellt_von_mitarbeiter_id"] = null;

        var result = await RufeEinzelRpcAsync<Eingangserwartung>("eingang_erwartung_create", payload, ct);
        return await LadeErwartungAsync(result.Id, firma, ct);
    }

    /// <summary>
    /// Changes an expectation only while the Status on the passed object allows planning changes;
    /// any other state throws before anything is sent. The update payload leaves out the arrived
    /// quantity, so this path never writes it.
    /// </summary>
    public async Task<Eingangserwartung> UpdateEingangserwartungAsync(
        Eingangserwartung erwartung,
        long expectedVersion,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(erwartung);
        int firma = FirmaId;
        PruefeFirma(erwartung.FirmaId, firma, nameof(erwartung));
        PruefeIdUndVersion(erwartung.Id, expectedVersion);
        PruefeErwartungUtc(erwartung);
        PruefeErwartungUpdateStatus(erwartung.Status);
        var payload = Mutationsparameter(EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.EingangserwartungAendern,
            EingangHistorieObjektTyp.Eingangserwartung,
            erwartung.Id));
        payload["p_eingangserwartung_id"] = erwartung.Id;
        payload["p_erwartete_row_version"] = expectedVersion;
        payload["p_payload"] = ErwartungUpdatePayload(erwartung);
        payload["p_erstellt_von_mitarbeiter_id"] = null;

        var result = await RufeEinzelRpcAsync<Eingangserwartung>("eingang_erwartung_update", payload, ct);
        return await LadeErwartungAsync(result.Id, firma, ct);
    }

    /// <summary>
    /// Loads one receipt with its positions, the expectations those positions reference, its
    /// attachments and its history, all under the selected company. A non-positive id, or an id
    /// that does not match exactly one row, gives null instead of an exception. Up to seven queries
    /// run one after another; the optional ones are skipped when there are no positions or no
    /// referenced expectations.
    /// </summary>
    public async Task<EingangAggregate?> GetEingangAsync(int eingangId, CancellationToken ct = default)
    {
        if (eingangId <= 0)
            return null;
        ct.ThrowIfCancellationRequested();
        int firma = FirmaId;

        var vorgangResponse = await _db.Client.From<Eingangsvorgang>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.Id == eingangId)
            .Get();
        if (vorgangResponse.Models.Count != 1)
            return null;

        var positionResponse = await _db.Client.From<Eingangsposition>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.EingangsvorgangId == eingangId)
            .Order(x => x.PositionsNr, Ordering.Ascending, NullPosition.First)
            .Get();
        var positionen = positionResponse.Models;
        var erwartungen = new List<Eingangserwartung>();
        // Several positions can point at the same expectation, so the ids are made distinct before
        // they go into the In filter.
        List<object> erwartungIds = positionen
            .Where(x => x.EingangserwartungId.HasValue)
            .Select(x => (object)x.EingangserwartungId!.Value)
            .Distinct()
            .ToList();
        if (erwartungIds.Count > 0)
        {
            var erwartungResponse = await _db.Client.From<Eingangserwartung>()
                .Where(x => x.FirmaId == firma)
                .Filter("id", Operator.In, erwartungIds)
                .Get();
            erwartungen = erwartungResponse.Models;
            EingangZeitNormalisierung.Normalisiere(erwartungen);
        }

        // Attachments belong either to the receipt or to one of its positions, so both sets are
        // read and merged.
        var anhangResponse = await _db.Client.From<Eingangsanhang>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.EingangsvorgangId == eingangId)
            .Get();
        var anhaenge = anhangResponse.Models.ToList();
        List<object> positionIds = positionen.Select(x => (object)x.Id).ToList();
        if (positionIds.Count > 0)
        {
            var positionAnhangResponse = await _db.Client.From<Eingangsanhang>()
                .Where(x => x.FirmaId == firma)
                .Filter("eingangsposition_id", Operator.In, positionIds)
                .Get();
            anhaenge.AddRange(positionAnhangResponse.Models);
        }

        // History is stored per object type, so entries for the receipt and entries for its
        // positions come from two separate queries.
        var historieResponse = await _db.Client.From<EingangHistorie>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.ObjektTyp == EingangHistorieObjektTyp.Eingangsvorgang)
            .Where(x => x.ObjektId == eingangId)
            .Get();
        var historie = historieResponse.Models.ToList();
        if (positionIds.Count > 0)
        {
            var positionHistorieResponse = await _db.Client.From<EingangHistorie>()
                .Where(x => x.FirmaId == firma)
                .Where(x => x.ObjektTyp == EingangHistorieObjektTyp.Eingangsposition)
                .Filter("objekt_id", Operator.In, positionIds)
                .Get();
            historie.AddRange(positionHistorieResponse.Models);
        }

        ct.ThrowIfCancellationRequested();
        // The merged attachments and history are sorted here because they come from separate
        // queries; Id breaks ties between equal timestamps.
        return new EingangAggregate
        {
            Vorgang = vorgangResponse.Models[0],
            Erwartungen = erwartungen,
            Positionen = positionen,
            Anhaenge = anhaenge.OrderBy(x => x.HinzugefuegtAmUtc).ThenBy(x => x.Id).ToList(),
            Historie = historie.OrderBy(x => x.ErstelltAmUtc).ThenBy(x => x.Id).ToList()
        };
    }

    /// <summary>
    /// Lists receipts through the eingang_list database function instead of a table query. Every
    /// filter is passed as a named parameter, with null for values that are not set. Blank text
    /// filters become null and other text is trimmed. The upper date bound comes from the filter's
    /// own HoleInklusiveBisUtcFuerMikrosekunden.
    /// </summary>
    public async Task<IReadOnlyList<Eingangsvorgang>> GetEingaengeAsync(
        EingangFilter filter,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        filter.Validiere();
        ct.ThrowIfCancellationRequested();

        int firma = FirmaId;
        var parameter = new Dictionary<string, object?>
        {
            ["p_firma_id"] = firma,
            ["p_status"] = filter.Status.HasValue ? (int)filter.Status.Value : null,
            ["p_reparatur_id"] = filter.ReparaturId,
            ["p_kunde_id"] = filter.KundeId,
            ["p_sendungsnummer"] = string.IsNullOrWhiteSpace(filter.Sendungsnummer) ? null : filter.Sendungsnummer.Trim(),
            ["p_von_utc"] = filter.VonUtc,
            ["p_bis_utc"] = filter.HoleInklusiveBisUtcFuerMikrosekunden(),
            ["p_nur_aktiv"] = filter.NurAktiv,
            ["p_suchtext"] = string.IsNullOrWhiteSpace(filter.Suchtext) ? null : filter.Suchtext.Trim(),
            ["p_offset"] = filter.Offset,
            ["p_limit"] = filter.Limit
        };

        BaseResponse response = await _db.Client.Rpc("eingang_list", parameter);
        ct.ThrowIfCancellationRequested();
        // A missing response body is read as an empty JSON array, so the result is an empty list
        // rather than an error.
        string json = response?.Content ?? "[]";
        var models = JsonConvert.DeserializeObject<List<Eingangsvorgang>>(json, RpcJsonSettings)
                     ?? new List<Eingangsvorgang>();
        // Every returned row must carry the selected company. A single row from another company
        // makes the whole call throw instead of returning a filtered list.
        if (models.Any(x => x.FirmaId != firma))
            throw new InvalidOperationException("Die Eingangsliste enthielt einen fremden Mandanten.");
        return models;
    }

    /// <summary>
    /// Creates a receipt together with all its positions in one database function call, then loads
    /// the full aggregate by the returned id. The request id and payload hash from the mutation
    /// context travel in the common parameters. If the aggregate cannot be read back for the
    /// selected company, InvalidOperationException is thrown.
    /// </summary>
    public async Task<EingangAggregate> CreateEingangIdempotentAsync(
        EingangAnlageRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Vorgang);
        ArgumentNullException.ThrowIfNull(request.Positionen);
        int firma = FirmaId;
        PruefeFirma(request.Vorgang.FirmaId, firma, nameof(request));
        PruefeUtc(request.Vorgang.EingangAmUtc, nameof(request.Vorgang.EingangAmUtc));
        // Checks every position before any call: the company matches or is unset, position numbers
        // are positive and distinct, and the quantity is positive.
        PruefePositionen(request.Positionen, firma);

        var payload = Mutationsparameter(EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.EingangErfassen,
            EingangHistorieObjektTyp.Eingangsvorgang, null));
        payload["p_payload"] = EingangPayload(request.Vorgang);
        payload["p_positionen"] = request.Positionen.Select(PositionPayload).ToArray();
        // Here the creating employee is the one who accepted the receipt, while most other writes
        // send null or a separate request field.
        payload["p_erstellt_von_mitarbeiter_id"] = request.Vorgang.AngenommenVonMitarbeiterId;

        var result = await RufeEinzelRpcAsync<Eingangsvorgang>("eingang_create_idempotent", payload, ct);
        return await GetEingangAsync(result.Id, ct)
            ?? throw new InvalidOperationException("Der angelegte Eingang konnte nicht tenantbezogen geladen werden.");
    }

    /// <summary>
    /// Changes the receipt header under optimistic locking, then reads back only the header row,
    /// not its positions.
    /// </summary>
    public async Task<Eingangsvorgang> UpdateEingangAsync(
        Eingangsvorgang eingang,
        long expectedVersion,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(eingang);
        int firma = FirmaId;
        PruefeFirma(eingang.FirmaId, firma, nameof(eingang));
        PruefeIdUndVersion(eingang.Id, expectedVersion);
        var payload = Mutationsparameter(EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.EingangAendern,
            EingangHistorieObjektTyp.Eingangsvorgang,
            eingang.Id));
        payload["p_eingangsvorgang_id"] = eingang.Id;
        payload["p_erwartete_row_version"] = expectedVersion;
        payload["p_payload"] = EingangPayload(eingang);
        payload["p_erstellt_von_mitarbeiter_id"] = null;

        var result = await RufeEinzelRpcAsync<Eingangsvorgang>("eingang_update", payload, ct);
        return await LadeEingangsvorgangAsync(result.Id, firma, ct);
    }

    /// <summary>
    /// Changes the header and several positions in one call. Each position entry carries its own
    /// expected row version next to the receipt's version. The whole aggregate is reloaded
    /// afterwards, and the request is checked first by its own Validiere.
    /// </summary>
    public async Task<EingangAggregate> NachbearbeiteEingangAsync(
        EingangNachbearbeitungRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Validiere();
        int firma = FirmaId;

        var payload = Mutationsparameter(EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.EingangNachbearbeiten,
            EingangHistorieObjektTyp.Eingangsvorgang,
            request.EingangsvorgangId));
        payload["p_eingangsvorgang_id"] = request.EingangsvorgangId;
        payload["p_erwartete_row_version"] = request.ErwarteteRowVersion;
        payload["p_payload"] = NachbearbeitungKopfPayload(request.Kopf);
        payload["p_positionen"] = request.Positionen.Select(NachbearbeitungPositionPayload).ToArray();
        payload["p_zeitpunkt_utc"] = request.ZeitpunktUtc;
        payload["p_erstellt_von_mitarbeiter_id"] = MitarbeiterParameter(request.ErstelltVonMitarbeiterId);

        var result = await RufeEinzelRpcAsync<Eingangsvorgang>("eingang_nachbearbeiten", payload, ct);
        return await GetEingangAsync(result.Id, ct)
            ?? throw new InvalidOperationException("Der nachbearbeitete Eingang konnte nicht tenantbezogen geladen werden.");
    }

    /// <summary>
    /// Cancels a receipt. A reason that is null, empty or whitespace throws ArgumentException
    /// before the company is read, and the reason sent is trimmed.
    /// </summary>
    public async Task<Eingangsvorgang> StorniereEingangAsync(
        EingangStornoRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.Grund))
            throw new ArgumentException("Fuer den Storno ist eine Begruendung erforderlich.", nameof(request));
        int firma = FirmaId;
        PruefeIdUndVersion(request.EingangsvorgangId, request.ErwarteteRowVersion);
        var payload = Mutationsparameter(EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.EingangStornieren,
            EingangHistorieObjektTyp.Eingangsvorgang,
            request.EingangsvorgangId));
        payload["p_eingangsvorgang_id"] = request.EingangsvorgangId;
        payload["p_erwartete_row_version"] = request.ErwarteteRowVersion;
        payload["p_grund"] = request.Grund.Trim();
        payload["p_erstellt_von_mitarbeiter_id"] = MitarbeiterParameter(request.ErstelltVonMitarbeiterId);

        var result = await RufeEinzelRpcAsync<Eingangsvorgang>("eingang_stornieren", payload, ct);
        return await LadeEingangsvorgangAsync(result.Id, firma, ct);
    }

    /// <summary>
    /// Reactivates a receipt under optimistic locking and returns the header as stored afterwards.
    /// </summary>
    public async Task<Eingangsvorgang> ReaktiviereEingangAsync(
        EingangReaktivierungRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        int firma = FirmaId;
        PruefeIdUndVersion(request.EingangsvorgangId, request.ErwarteteRowVersion);
        var payload = Mutationsparameter(EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.EingangReaktivieren,
            EingangHistorieObjektTyp.Eingangsvorgang,
            request.EingangsvorgangId));
        payload["p_eingangsvorgang_id"] = request.EingangsvorgangId;
        payload["p_erwartete_row_version"] = request.ErwarteteRowVersion;
        payload["p_erstellt_von_mitarbeiter_id"] = MitarbeiterParameter(request.ErstelltVonMitarbeiterId);

        var result = await RufeEinzelRpcAsync<Eingangsvorgang>("eingang_reaktivieren", payload, ct);
        return await LadeEingangsvorgangAsync(result.Id, firma, ct);
    }

    /// <summary>
    /// Deletes a receipt. RufeEinzelRpcAsync still requires exactly one result row, so a call that
    /// returns no row throws even though this method returns no value.
    /// </summary>
    public async Task LoescheEingangAsync(
        EingangLoeschRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        int firma = FirmaId;
        PruefeIdUndVersion(request.EingangsvorgangId, request.ErwarteteRowVersion);
        var payload = Mutationsparameter(EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.EingangLoeschen,
            EingangHistorieObjektTyp.Eingangsvorgang,
            request.EingangsvorgangId));
        payload["p_eingangsvorgang_id"] = request.EingangsvorgangId;
        payload["p_erwartete_row_version"] = request.ErwarteteRowVersion;
        payload["p_erstellt_von_mitarbeiter_id"] = MitarbeiterParameter(request.ErstelltVonMitarbeiterId);

        await RufeEinzelRpcAsync<IdErgebnis>("eingang_loeschen", payload, ct);
    }

    /// <summary>
    /// Turns an optional employee id into a boxed int or null for the parameter dictionary.
    /// </summary>
    private static object? MitarbeiterParameter(int? mitarbeiterId)
        => mitarbeiterId.HasValue ? mitarbeiterId.Value : null;

    /// <summary>
    /// Assigns a position to a repair; both the position id and the repair id must be positive. A
    /// null target location is sent as an empty string.
    /// </summary>
    public async Task<Eingangsposition> OrdnePositionServiceZuAsync(
        EingangPositionServiceZuordnungRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        PruefeIdUndVersion(request.EingangspositionId, request.ErwarteteRowVersion);
        if (request.ReparaturId <= 0)
            throw new ArgumentOutOfRangeException(nameof(request.ReparaturId));
        int firma = FirmaId;
        var payload = Mutationsparameter(EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.PositionServiceZuordnen,
            EingangHistorieObjektTyp.Eingangsposition,
            request.EingangspositionId));
        payload["p_eingangsposition_id"] = request.EingangspositionId;
        payload["p_erwartete_row_version"] = request.ErwarteteRowVersion;
        payload["p_reparatur_id"] = request.ReparaturId;
        payload["p_zielort"] = request.Zielort?.Trim() ?? string.Empty;
        payload["p_erstellt_von_mitarbeiter_id"] = request.ErstelltVonMitarbeiterId;

        var result = await RufeEinzelRpcAsync<Eingangsposition>("eingang_position_service_zuordnen", payload, ct);
        return await LadePositionAsync(result.Id, firma, ct);
    }

    /// <summary>
    /// Records the condition of a position at a UTC time. The condition class and the clarification
    /// reason are sent as their integer enum codes.
    /// </summary>
    public async Task<Eingangsposition> SetzeZustandAsync(
        EingangPositionZustandRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        PruefeIdUndVersion(request.EingangspositionId, request.ErwarteteRowVersion);
        PruefeUtc(request.ZeitpunktUtc, nameof(request.ZeitpunktUtc));
        int firma = FirmaId;
        var payload = Mutationsparameter(EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.PositionZustandSetzen,
            EingangHistorieObjektTyp.Eingangsposition,
            request.EingangspositionId));
        payload["p_eingangsposition_id"] = request.EingangspositionId;
        payload["p_erwartete_row_version"] = request.ErwarteteRowVersion;
        payload["p_zustandsklasse"] = (int)request.Zustandsklasse;
        payload["p_wie_erwartet"] = request.WieErwartet;
        payload["p_zustand"] = request.Zustand?.Trim() ?? string.Empty;
        payload["p_zeitpunkt_utc"] = request.ZeitpunktUtc;
        payload["p_erstellt_von_mitarbeiter_id"] = request.ErstelltVonMitarbeiterId;
        payload["p_klaergrund"] = (int)request.Klaergrund;

        var result = await RufeEinzelRpcAsync<Eingangsposition>("eingang_position_zustand_setzen", payload, ct);
        return await LadePositionAsync(result.Id, firma, ct);
    }

    /// <summary>
    /// Marks a position ready for the workshop at a UTC time, then reads the position again.
    /// </summary>
    public async Task<Eingangsposition> SetzeWerkstattbereitAsync(
        EingangWerkstattbereitRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        PruefeIdUndVersion(request.EingangspositionId, request.ErwarteteRowVersion);
        PruefeUtc(request.ZeitpunktUtc, nameof(request.ZeitpunktUtc));
        int firma = FirmaId;
        var payload = Mutationsparameter(EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.WerkstattBereitsetzen,
            EingangHistorieObjektTyp.Eingangsposition,
            request.EingangspositionId));
        payload["p_eingangsposition_id"] = request.EingangspositionId;
        payload["p_erwartete_row_version"] = request.ErwarteteRowVersion;
        payload["p_zeitpunkt_utc"] = request.ZeitpunktUtc;
        payload["p_erstellt_von_mitarbeiter_id"] = request.ErstelltVonMitarbeiterId;

        var result = await RufeEinzelRpcAsync<Eingangsposition>("eingang_werkstatt_bereit_setzen", payload, ct);
        return await LadePositionAsync(result.Id, firma, ct);
    }

    /// <summary>
    /// Hands a position over to the workshop. IstConcurrencyFehler treats database messages
    /// containing "nicht werkstattbereit" or "nicht freigegeben" as conflicts, so a position in the
    /// wrong state surfaces as EingangConcurrencyException.
    /// </summary>
    public async Task<Eingangsposition> UebergibAnWerkstattAsync(
        EingangWerkstattUebergabeRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        PruefeIdUndVersion(request.EingangspositionId, request.ErwarteteRowVersion);
        PruefeUtc(request.ZeitpunktUtc, nameof(request.ZeitpunktUtc));
        int firma = FirmaId;
        var payload = Mutationsparameter(EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.AnWerkstattUebergeben,
            EingangHistorieObjektTyp.Eingangsposition,
            request.EingangspositionId));
        payload["p_eingangsposition_id"] = request.EingangspositionId;
        payload["p_erwartete_row_version"] = request.ErwarteteRowVersion;
        payload["p_zeitpunkt_utc"] = request.ZeitpunktUtc;
        payload["p_zielort"] = request.Zielort?.Trim() ?? string.Empty;
        payload["p_erstellt_von_mitarbeiter_id"] = request.ErstelltVonMitarbeiterId;

        var result = await RufeEinzelRpcAsync<Eingangsposition>("eingang_an_werkstatt_uebergeben", payload, ct);
        return await LadePositionAsync(result.Id, firma, ct);
    }

    /// <summary>
    /// Reads every position of the selected company in pages of 500, ordered by id. The loop stops
    /// only on an empty page. With 1,200 rows it asks for 0-499, 500-999 and 1000-1499 (200 rows),
    /// then 1200-1699, which is empty: four requests in all.
    /// </summary>
    public async Task<IReadOnlyList<Eingangsposition>> GetAllePositionenAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        int firma = FirmaId;
        var alle = new List<Eingangsposition>();
        const int seitenlaenge = 500;
        int von = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var response = await _db.Client.From<Eingangsposition>()
                .Where(x => x.FirmaId == firma)
                .Order(x => x.Id, Ordering.Ascending, NullPosition.First)
                .Range(von, von + seitenlaenge - 1)
                .Get();
            int anzahl = response.Models.Count;
            if (anzahl == 0)
                break;
            alle.AddRange(response.Models);
            // The offset grows by the number of rows received, not by the page size, so it stays
            // correct if the server returns fewer than 500 rows per page.
            von += anzahl;
        }
        return alle;
    }

    /// <summary>
    /// Ermittelt nur Positionen mit Klärgrund oder Zustand ungleich
    /// "wie erwartet". Beide Filter laufen in PostgreSQL; jede Abfrage wird
    /// seitenweise nach Id gelesen und im Client zusammengeführt.
    /// </summary>
    public async Task<IReadOnlyList<Eingangsposition>> GetAbweichungPositionenAsync(
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        int firma = FirmaId;

        List<Eingangsposition> mitGrund = await LadeAbweichungsSeitenAsync(
            () => _db.Client.From<Eingangsposition>()
                .Where(x => x.FirmaId == firma)
                .Where(x => x.Klaergrund != EingangKlaergrund.Keiner),
            ct);
        List<Eingangsposition> nichtErwartet = await LadeAbweichungsSeitenAsync(
            () => _db.Client.From<Eingangsposition>()
                .Where(x => x.FirmaId == firma)
                .Where(x => x.ZustandWieErwartet == false),
            ct);

        // A position with both a clarification reason and an unexpected condition is read by both
        // queries. Grouping by Id keeps one copy before the sort by receipt, position number and
        // id.
        return mitGrund.Concat(nichtErwartet)
            .GroupBy(position => position.Id)
            .Select(gruppe => gruppe.First())
            .OrderBy(position => position.EingangsvorgangId)
            .ThenBy(position => position.PositionsNr)
            .ThenBy(position => position.Id)
            .ToList();
    }

    /// <summary>
    /// Shared paging loop for the deviation queries. The factory is called once per page, so
    /// ordering and range are applied to a new query builder each time.
    /// </summary>
    private static async Task<List<Eingangsposition>> LadeAbweichungsSeitenAsync(
        Func<IPostgrestTable<Eingangsposition>> abfrage,
        CancellationToken ct)
    {
        const int seitenlaenge = 500;
        var alle = new List<Eingangsposition>();
        int von = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var response = await abfrage()
                .Order(x => x.Id, Ordering.Ascending, NullPosition.First)
                .Range(von, von + seitenlaenge - 1)
                .Get();
            int anzahl = response.Models.Count;
            if (anzahl == 0)
                break;
            alle.AddRange(response.Models);
            von += anzahl;
        }
        return alle;
    }

    /// <summary>
    /// Returns the positions created from one source document, ordered by receipt and position
    /// number, in a single request without paging. A non-positive id returns an empty list without
    /// reading the company.
    /// </summary>
    public async Task<IReadOnlyList<Eingangsposition>> GetPositionenZuQuelleAsync(
        int quelleDokumentId,
        CancellationToken ct = default)
    {
        if (quelleDokumentId <= 0) return Array.Empty<Eingangsposition>();
        ct.ThrowIfCancellationRequested();
        int firma = FirmaId;
        var response = await _db.Client.From<Eingangsposition>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.QuelleDokumentId == quelleDokumentId)
            .Order(x => x.EingangsvorgangId, Ordering.Ascending, NullPosition.First)
            .Order(x => x.PositionsNr, Ordering.Ascending, NullPosition.First)
            .Get();
        ct.ThrowIfCancellationRequested();
        return response.Models;
    }

    /// <summary>
    /// Lists the attachments of one owner, oldest first. A non-positive owner id returns an empty
    /// list before the owner type is checked; an unknown owner type throws.
    /// </summary>
    public async Task<IReadOnlyList<Eingangsanhang>> GetAnhaengeAsync(
        EingangAnhangOwnerTyp ownerTyp,
        int ownerId,
        CancellationToken ct = default)
    {
        if (ownerId <= 0) return Array.Empty<Eingangsanhang>();
        ct.ThrowIfCancellationRequested();
        int firma = FirmaId;
        IPostgrestTable<Eingangsanhang> query = _db.Client.From<Eingangsanhang>()
            .Where(x => x.FirmaId == firma);
        query = ownerTyp switch
        {
            EingangAnhangOwnerTyp.Eingangsvorgang => query.Where(x => x.EingangsvorgangId == ownerId),
            EingangAnhangOwnerTyp.Eingangsposition => query.Where(x => x.EingangspositionId == ownerId),
            _ => throw new ArgumentOutOfRangeException(nameof(ownerTyp))
        };
        var response = await query.Order(x => x.HinzugefuegtAmUtc, Ordering.Ascending, NullPosition.First).Get();
        ct.ThrowIfCancellationRequested();
        return response.Models;
    }

    /// <summary>
    /// Adds an attachment after checking its company and that exactly one owner is set, then reads
    /// it back. A null file name, storage name or content type is sent as an empty string.
    /// </summary>
    public async Task<Eingangsanhang> AddAnhangAsync(
        Eingangsanhang anhang,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(anhang);
        int firma = FirmaId;
        PruefeFirma(anhang.FirmaId, firma, nameof(anhang));
        if (!anhang.HatGenauEinenOwner)
            throw new ArgumentException("Ein Eingangsanhang benötigt genau einen Owner.", nameof(anhang));
        var payload = Mutationsparameter(EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.AnhangHinzufuegen,
            EingangHistorieObjektTyp.Eingangsanhang, null));
        payload["p_eingangsvorgang_id"] = anhang.EingangsvorgangId;
        payload["p_eingangsposition_id"] = anhang.EingangspositionId;
        payload["p_typ"] = (int)anhang.Typ;
        payload["p_original_dateiname"] = anhang.OriginalDateiname ?? string.Empty;
        payload["p_speicher_name"] = anhang.SpeicherName ?? string.Empty;
        payload["p_content_type"] = anhang.ContentType ?? string.Empty;
        payload["p_dateigroesse_bytes"] = anhang.DateigroesseBytes;
        payload["p_erstellt_von_mitarbeiter_id"] = anhang.HinzugefuegtVonMitarbeiterId;

        var result = await RufeEinzelRpcAsync<Eingangsanhang>("eingang_anhang_add", payload, ct);
        return await LadeAnhangAsync(result.Id, firma, ct);
    }

    /// <summary>
    /// Deletes an attachment by calling the database function directly. The response is not parsed,
    /// no single-row check runs, and a PostgrestException reaches the caller untranslated.
    /// </summary>
    public async Task DeleteAnhangAsync(
        int anhangId,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        if (anhangId <= 0)
            throw new ArgumentOutOfRangeException(nameof(anhangId));
        int firma = FirmaId;
        var payload = Mutationsparameter(EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.AnhangLoeschen,
            EingangHistorieObjektTyp.Eingangsanhang,
            anhangId));
        payload["p_eingangsanhang_id"] = anhangId;
        payload["p_erstellt_von_mitarbeiter_id"] = null;
        ct.ThrowIfCancellationRequested();
        await _db.Client.Rpc("eingang_anhang_delete", payload);
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Returns the history entries of one object, oldest first. An undefined object type throws
    /// before the id check, so it throws even for id 0; a non-positive id then returns an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<EingangHistorie>> GetHistorieAsync(
        EingangHistorieObjektTyp objektTyp,
        int objektId,
        CancellationToken ct = default)
    {
        if (!Enum.IsDefined(typeof(EingangHistorieObjektTyp), objektTyp))
            throw new ArgumentOutOfRangeException(nameof(objektTyp));
        if (objektId <= 0)
            return Array.Empty<EingangHistorie>();
        ct.ThrowIfCancellationRequested();
        int firma = FirmaId;
        var response = await _db.Client.From<EingangHistorie>()
            .Where(x => x.FirmaId == firma)
            .Filter("objekt_typ", Operator.Equals, (int)objektTyp)
            .Where(x => x.ObjektId == objektId)
            .Order(x => x.ErstelltAmUtc, Ordering.Ascending, NullPosition.First)
            .Get();
        ct.ThrowIfCancellationRequested();
        return response.Models;
    }

    /// <summary>
    /// Company id of the current selection. A missing company model, or an id of zero or less,
    /// throws InvalidOperationException, so any method that reaches this read fails when no company
    /// is selected.
    /// </summary>
    private int FirmaId
        => _db.FirmenModel?.Id is > 0 and var id
            ? id
            : throw new InvalidOperationException("Es ist keine aktive Firma ausgewählt.");

    /// <summary>
    /// Calls one database function and requires exactly one row back; zero or several rows throw
    /// InvalidOperationException naming the function. The token is checked before and after the
    /// call. A PostgrestException whose message matches IstConcurrencyFehler becomes
    /// EingangConcurrencyException; that filter runs first, so a message matching both kinds counts
    /// as a conflict. Otherwise a business lock recognised by DatenbankFehlertext becomes
    /// EingangRegelException with a readable text and key. Any other exception passes through
    /// unchanged.
    /// </summary>
    private async Task<T> RufeEinzelRpcAsync<T>(
        string rpc,
        Dictionary<string, object?> parameter,
        CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            BaseResponse response = await _db.Client.Rpc(rpc, parameter);
            ct.ThrowIfCancellationRequested();
            string json = response?.Content ?? "[]";
            var results = JsonConvert.DeserializeObject<List<T>>(json, RpcJsonSettings) ?? new List<T>();
            if (results.Count != 1)
                throw new InvalidOperationException($"{rpc} lieferte keinen eindeutigen Datensatz.");
            return results[0];
        }
        catch (PostgrestException ex) when (IstConcurrencyFehler(ex.Message))
        {
            throw new EingangConcurrencyException(
                "Der Eingangsvorgang wurde zwischenzeitlich geändert oder befindet sich nicht mehr im erwarteten Zustand.",
                ex);
        }
        catch (PostgrestException ex) when (DatenbankFehlertext.IstFachlicheSperre(ex.Message))
        {
            throw new EingangRegelException(DatenbankFehlertext.Lesbar(ex.Message), ex)
            {
                TextSchluessel = DatenbankFehlertext.SchluesselFuer(ex.Message)
            };
        }
    }

    /// <summary>
    /// Common parameters of every write, taken from the context returned by PruefeMutation. Callers
    /// then add their own keys to this dictionary.
    /// </summary>
    private static Dictionary<string, object?> Mutationsparameter(EingangMutationskontext mutation)
        => new()
        {
            ["p_firma_id"] = mutation.FirmaId,
            ["p_request_id"] = mutation.RequestId,
            ["p_payload_hash"] = mutation.PayloadHash,
            ["p_operation_typ"] = (int)mutation.OperationTyp
        };

    /// <summary>
    /// Reads a row again by id and company after a write; GenauEinDatensatz throws if it is
    /// missing.
    /// </summary>
    private async Task<Serviceanfrage> LadeServiceanfrageAsync(int id, int firma, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var response = await _db.Client.From<Serviceanfrage>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.Id == id)
            .Get();
        return GenauEinDatensatz(response.Models, "Serviceanfrage");
    }

    /// <summary>
    /// The same read-back for expectations, with the loaded row passed through the time
    /// normalisation that list reads also use.
    /// </summary>
    private async Task<Eingangserwartung> LadeErwartungAsync(int id, int firma, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var response = await _db.Client.From<Eingangserwartung>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.Id == id)
            .Get();
        return EingangZeitNormalisierung.Normalisiere(GenauEinDatensatz(response.Models, "Eingangserwartung"));
    }

    private async Task<Eingangsvorgang> LadeEingangsvorgangAsync(int id, int firma, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var response = await _db.Client.From<Eingangsvorgang>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.Id == id)
            .Get();
        return GenauEinDatensatz(response.Models, "Eingangsvorgang");
    }

    private async Task<Eingangsposition> LadePositionAsync(int id, int firma, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var response = await _db.Client.From<Eingangsposition>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.Id == id)
            .Get();
        return GenauEinDatensatz(response.Models, "Eingangsposition");
    }

    private async Task<Eingangsanhang> LadeAnhangAsync(int id, int firma, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var response = await _db.Client.From<Eingangsanhang>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.Id == id)
            .Get();
        return GenauEinDatensatz(response.Models, "Eingangsanhang");
    }

    /// <summary>
    /// Throws unless exactly one row is present; the message is the same for a missing row and for
    /// duplicates.
    /// </summary>
    private static T GenauEinDatensatz<T>(IReadOnlyCollection<T> rows, string objekt)
    {
        if (rows.Count != 1)
            throw new InvalidOperationException($"{objekt} konnte nicht tenantbezogen geladen werden.");
        return rows.First();
    }

    /// <summary>
    /// A model company of 0 counts as unset and passes; any other value must equal the selected
    /// company.
    /// </summary>
    private static void PruefeFirma(int modelFirma, int aktiveFirma, string parameterName)
    {
        if (modelFirma != 0 && modelFirma != aktiveFirma)
            throw new InvalidOperationException($"{parameterName} gehört nicht zur aktiven Firma.");
    }

    /// <summary>
    /// Both the id and the expected row version must be positive; 0 is rejected just like negative
    /// values.
    /// </summary>
    private static void PruefeIdUndVersion(int id, long expectedVersion)
    {
        if (id <= 0) throw new ArgumentOutOfRangeException(nameof(id));
        if (expectedVersion <= 0) throw new ArgumentOutOfRangeException(nameof(expectedVersion));
    }

    /// <summary>
    /// Delegates to EingangRepositoryVertrag.PruefeUtc, passing the parameter name for its
    /// exception.
    /// </summary>
    private static void PruefeUtc(DateTime? zeitpunkt, string parameterName)
    {
        EingangRepositoryVertrag.PruefeUtc(zeitpunkt, parameterName);
    }

    /// <summary>
    /// Checks the three optional timestamps of a service request before they are sent.
    /// </summary>
    private static void PruefeServiceanfrageUtc(Serviceanfrage anfrage)
    {
        PruefeUtc(anfrage.FaelligAmUtc, nameof(anfrage.FaelligAmUtc));
        PruefeUtc(anfrage.FesterTerminAmUtc, nameof(anfrage.FesterTerminAmUtc));
        PruefeUtc(anfrage.WiedervorlageAmUtc, nameof(anfrage.WiedervorlageAmUtc));
    }

    private static void PruefeErwartungUtc(Eingangserwartung erwartung)
    {
        PruefeUtc(erwartung.VersandtAmUtc, nameof(erwartung.VersandtAmUtc));
        PruefeUtc(erwartung.VoraussichtlicherEingangAmUtc, nameof(erwartung.VoraussichtlicherEingangAmUtc));
        PruefeUtc(erwartung.GueltigBisAmUtc, nameof(erwartung.GueltigBisAmUtc));
    }

    /// <summary>
    /// Only Angekuendigt and Unterwegs pass. TeilweiseEingetroffen, for example, throws
    /// InvalidOperationException.
    /// </summary>
    private static void PruefeErwartungUpdateStatus(EingangserwartungStatus status)
    {
        if (status != EingangserwartungStatus.Angekuendigt
            && status != EingangserwartungStatus.Unterwegs)
            throw new InvalidOperationException(
                "Nur angekündigte oder unterwegs befindliche Erwartungen dürfen planerisch geändert werden.");
    }

    /// <summary>
    /// Example: position numbers 1, 2, 2 fail on the second 2 because HashSet.Add returns false. A
    /// null entry throws ArgumentNullException, and an empty list passes.
    /// </summary>
    private static void PruefePositionen(
        IReadOnlyList<Eingangsposition> positionen,
        int firma)
    {
        var positionsnummern = new HashSet<int>();
        foreach (Eingangsposition position in positionen)
        {
            ArgumentNullException.ThrowIfNull(position);
            PruefeFirma(position.FirmaId, firma, nameof(positionen));
            if (position.PositionsNr <= 0 || !positionsnummern.Add(position.PositionsNr))
                throw new ArgumentException("Positionsnummern müssen positiv und eindeutig sein.", nameof(positionen));
            if (position.Menge <= 0)
                throw new ArgumentException("Eingangspositionen benötigen eine positive Menge.", nameof(positionen));
        }
    }

    /// <summary>
    /// Matches four message fragments as substrings, ignoring case. A null message gives false
    /// because each null-conditional result compared to true is false.
    /// </summary>
    private static bool IstConcurrencyFehler(string? message)
        => message?.Contains("Row-Version", StringComparison.OrdinalIgnoreCase) == true
           || message?.Contains("veraltet", StringComparison.OrdinalIgnoreCase) == true
           || message?.Contains("nicht werkstattbereit", StringComparison.OrdinalIgnoreCase) == true
           || message?.Contains("nicht freigegeben", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Maps a service request to the snake_case keys of the function payload. Enums are sent as
    /// integer codes and optional values as null.
    /// </summary>
    private static Dictionary<string, object?> ServiceanfragePayload(Serviceanfrage value)
        => new()
        {
            ["kunde_id"] = value.KundeId,
            ["ansprechpartner_id"] = value.AnsprechpartnerId,
            ["maschine_id"] = value.MaschineId,
            ["reparatur_id"] = value.ReparaturId,
            ["quelle_dokument_id"] = value.QuelleDokumentId,
            ["quelle_dokument_position_id"] = value.QuelleDokumentPositionId,
            ["betreff"] = value.Betreff,
            ["beschreibung"] = value.Beschreibung,
            ["naechster_schritt"] = value.NaechsterSchritt,
            ["status"] = (int)value.Status,
            ["prioritaet"] = (int)value.Prioritaet,
            ["verantwortlicher_mitarbeiter_id"] = value.VerantwortlicherMitarbeiterId,
            ["verantwortliche_abteilung_id"] = value.VerantwortlicheAbteilungId,
            ["faellig_am_utc"] = value.FaelligAmUtc,
            ["fester_termin_am_utc"] = value.FesterTerminAmUtc,
            ["wartegrund"] = value.Wartegrund,
            ["wartegrund_code"] = (int)value.WartegrundCode,
            ["wiedervorlage_am_utc"] = value.WiedervorlageAmUtc,
            ["abschlussgrund"] = value.Abschlussgrund,
            ["abschlussgrund_code"] = (int)value.AbschlussgrundCode,
            ["automatisches_schliessen_gesperrt"] = value.AutomatischesSchliessenGesperrt
        };

    /// <summary>
    /// Creation payload for an expectation. It includes eingetroffene_menge, which the update
    /// payload below leaves out.
    /// </summary>
    private static Dictionary<string, object?> ErwartungAddPayload(Eingangserwartung value)
        => new()
        {
            ["serviceanfrage_id"] = value.ServiceanfrageId,
            ["reparatur_id"] = value.ReparaturId,
            ["kunde_id"] = value.KundeId,
            ["produkt_id"] = value.ProduktId,
            ["maschine_id"] = value.MaschineId,
            ["quelle_typ"] = (int)value.QuelleTyp,
            ["quelle_dokument_id"] = value.QuelleDokumentId,
            ["quelle_dokument_position_id"] = value.QuelleDokumentPositionId,
            ["rma_nummer"] = value.RmaNummer,
            ["referenz_nummer"] = value.ReferenzNummer,
            ["erwartete_bezeichnung"] = value.ErwarteteBezeichnung,
            ["einheit"] = value.Einheit,
            ["erwartete_seriennummern"] = value.ErwarteteSeriennummern,
            ["erwartetes_zubehoer"] = value.ErwartetesZubehoer,
            ["absender"] = value.Absender,
            ["versanddienstleister"] = value.Versanddienstleister,
            ["sendungsnummer"] = value.Sendungsnummer,
            ["versandt_am_utc"] = value.VersandtAmUtc,
            ["voraussichtlicher_eingang_am_utc"] = value.VoraussichtlicherEingangAmUtc,
            ["gueltig_bis_am_utc"] = value.GueltigBisAmUtc,
            ["erwartete_packstuecke"] = value.ErwartetePackstuecke,
            ["erwartete_menge"] = value.ErwarteteMenge,
            ["eingetroffene_menge"] = value.EingetroffeneMenge,
            ["status"] = (int)value.Status
        };

    private static Dictionary<string, object?> ErwartungUpdatePayload(Eingangserwartung value)
        => new()
        {
            ["serviceanfrage_id"] = value.ServiceanfrageId,
            ["reparatur_id"] = value.ReparaturId,
            ["kunde_id"] = value.KundeId,
            ["produkt_id"] = value.ProduktId,
            ["maschine_id"] = value.MaschineId,
            ["quelle_typ"] = (int)value.QuelleTyp,
            ["quelle_dokument_id"] = value.QuelleDokumentId,
            ["quelle_dokument_position_id"] = value.QuelleDokumentPositionId,
            ["rma_nummer"] = value.RmaNummer,
            ["referenz_nummer"] = value.ReferenzNummer,
            ["erwartete_bezeichnung"] = value.ErwarteteBezeichnung,
            ["einheit"] = value.Einheit,
            ["erwartete_seriennummern"] = value.ErwarteteSeriennummern,
            ["erwartetes_zubehoer"] = value.ErwartetesZubehoer,
            ["absender"] = value.Absender,
            ["versanddienstleister"] = value.Versanddienstleister,
            ["sendungsnummer"] = value.Sendungsnummer,
            ["versandt_am_utc"] = value.VersandtAmUtc,
            ["voraussichtlicher_eingang_am_utc"] = value.VoraussichtlicherEingangAmUtc,
            ["gueltig_bis_am_utc"] = value.GueltigBisAmUtc,
            ["erwartete_packstuecke"] = value.ErwartetePackstuecke,
            ["erwartete_menge"] = value.ErwarteteMenge,
            ["status"] = (int)value.Status
        };

    /// <summary>
    /// Receipt header payload: a null note becomes an empty string, and a blank MB number becomes
    /// null through LeerZuNull.
    /// </summary>
    private static Dictionary<string, object?> EingangPayload(Eingangsvorgang value)
        => new()
        {
            ["eingang_am_utc"] = value.EingangAmUtc,
            ["angenommen_von_mitarbeiter_id"] = value.AngenommenVonMitarbeiterId,
            ["absender"] = value.Absender,
            ["versanddienstleister"] = value.Versanddienstleister,
            ["sendungsnummer"] = value.Sendungsnummer,
            ["tatsaechliche_packstuecke"] = value.TatsaechlichePackstuecke,
            ["verpackungszustand"] = value.Verpackungszustand,
            ["eingangsort"] = value.Eingangsort,
            ["aktueller_ablageort"] = value.AktuellerAblageort,
            ["status"] = (int)value.Status,
            ["kunde_id"] = value.KundeId,
            ["ansprechpartner_id"] = value.AnsprechpartnerId,
            ["notiz"] = value.Notiz ?? string.Empty,
            ["mb_nummer"] = LeerZuNull(value.MbNummer)
        };

    /// <summary>
    /// Header payload for post-editing. Text fields are trimmed and null becomes an empty string,
    /// while EingangPayload sends most texts as given.
    /// </summary>
    private static Dictionary<string, object?> NachbearbeitungKopfPayload(EingangNachbearbeitungKopf value)
        => new()
        {
            ["eingang_am_utc"] = value.EingangAmUtc,
            ["angenommen_von_mitarbeiter_id"] = value.AngenommenVonMitarbeiterId,
            ["absender"] = value.Absender?.Trim() ?? string.Empty,
            ["versanddienstleister"] = value.Versanddienstleister?.Trim() ?? string.Empty,
            ["sendungsnummer"] = value.Sendungsnummer?.Trim() ?? string.Empty,
            ["tatsaechliche_packstuecke"] = value.TatsaechlichePackstuecke,
            ["verpackungszustand"] = value.Verpackungszustand?.Trim() ?? string.Empty,
            ["eingangsort"] = value.Eingangsort?.Trim() ?? string.Empty,
            ["aktueller_ablageort"] = value.AktuellerAblageort?.Trim() ?? string.Empty,
            ["notiz"] = value.Notiz ?? string.Empty
        };

    /// <summary>
    /// Per-position payload for post-editing; each entry carries its own expected row version next
    /// to the edited fields.
    /// </summary>
    private static Dictionary<string, object?> NachbearbeitungPositionPayload(
        EingangNachbearbeitungPosition value)
        => new()
        {
            ["eingangsposition_id"] = value.EingangspositionId,
            ["erwartete_row_version"] = value.ErwarteteRowVersion,
            ["bezeichnung"] = value.Bezeichnung?.Trim() ?? string.Empty,
            ["menge"] = value.Menge,
            ["einheit"] = value.Einheit?.Trim() ?? string.Empty,
            ["seriennummer"] = value.Seriennummer?.Trim() ?? string.Empty,
            ["chargennummer"] = value.Chargennummer?.Trim() ?? string.Empty,
            ["inventarnummer"] = value.Inventarnummer?.Trim() ?? string.Empty,
            ["eigentumsart"] = (int)value.Eigentumsart,
            ["zustandsklasse"] = (int)value.Zustandsklasse,
            ["zustand_wie_erwartet"] = value.ZustandWieErwartet,
            ["zustand"] = value.Zustand?.Trim() ?? string.Empty,
            ["zubehoer"] = value.Zubehoer?.Trim() ?? string.Empty,
            ["zielort"] = value.Zielort?.Trim() ?? string.Empty,
            ["notiz"] = value.Notiz ?? string.Empty
        };

    /// <summary>
    /// Example: "  " gives null and " 123 " gives "123".
    /// </summary>
    private static string? LeerZuNull(string? wert)
        => string.IsNullOrWhiteSpace(wert) ? null : wert.Trim();

    /// <summary>
    /// Position payload for receipt creation, with no id or row version. Text fields are sent as
    /// given, null included, except the error description, note and requested-handling text, which
    /// fall back to empty strings.
    /// </summary>
    private static Dictionary<string, object?> PositionPayload(Eingangsposition value)
        => new()
        {
            ["eingangserwartung_id"] = value.EingangserwartungId,
            ["positions_nr"] = value.PositionsNr,
            ["reparatur_id"] = value.ReparaturId,
            ["quelle_dokument_id"] = value.QuelleDokumentId,
            ["quelle_dokument_position_id"] = value.QuelleDokumentPositionId,
            ["retoure_id"] = value.RetoureId,
            ["produkt_id"] = value.ProduktId,
            ["bezeichnung"] = value.Bezeichnung,
            ["menge"] = value.Menge,
            ["einheit"] = value.Einheit,
            ["seriennummer"] = value.Seriennummer,
            ["chargennummer"] = value.Chargennummer,
            ["inventarnummer"] = value.Inventarnummer,
            ["eigentumsart"] = (int)value.Eigentumsart,
            ["zustand"] = value.Zustand,
            ["zubehoer"] = value.Zubehoer,
            ["disposition"] = (int)value.Disposition,
            ["klaergrund"] = (int)value.Klaergrund,
            ["zielort"] = value.Zielort,
            ["zielabteilung_id"] = value.ZielabteilungId,
            ["fehlerbeschreibung"] = value.Fehlerbeschreibung ?? string.Empty,
            ["notiz"] = value.Notiz ?? string.Empty,
            ["gewuenschte_bearbeitung"] = (int)value.GewuenschteBearbeitung,
            ["gewuenschte_bearbeitung_text"] = value.GewuenschteBearbeitungText ?? string.Empty,
            ["zustandsklasse"] = (int)value.Zustandsklasse,
            ["zustand_wie_erwartet"] = value.ZustandWieErwartet
        };

    /// <summary>
    /// Shared settings for function results. Snake_case JSON names map to the C# properties, so
    /// eingang_am_utc fills EingangAmUtc, and parsed times are converted to kind Utc.
    /// </summary>
    private static readonly JsonSerializerSettings RpcJsonSettings = new()
    {
        ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            NamingStrategy = new Newtonsoft.Json.Serialization.SnakeCaseNamingStrategy()
        },
        DateTimeZoneHandling = DateTimeZoneHandling.Utc
    };

    /// <summary>
    /// Minimal result shape for a function whose row is only checked, not used; id is its only
    /// mapped field.
    /// </summary>
    private sealed class IdErgebnis
    {
        [JsonProperty("id")]
        public int Id { get; set; }
    }
}
