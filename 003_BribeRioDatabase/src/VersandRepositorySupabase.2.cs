/*
 * Reads and writes shipping data through the Supabase Postgrest client held by a DatabaseSupabase
 * instance, scoping most queries and inserts to the firm id taken from that instance's current
 * firm model. Each method builds one or more table queries, awaits them and returns models from
 * the response, and no state is kept here besides the database reference. Batch reads split id
 * lists into groups of 200 for "in" filters and merge the results in memory, while the customer
 * and document lookups fetch wider sets and intersect them client-side. Deleting a shipment
 * removes its dependent rows first, and the preset save methods replace a firm's whole set by
 * deleting and then reinserting.
 */
using System.Collections.ObjectModel;
using BribeRio.SharedModels.Versand;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database;

public class VersandRepositorySupabase : IVersandRepository
{
    /// <summary>
    /// Shared source of the Postgrest client and the current firm. It is read on every call, so a
    /// change of firm on it affects the next query without rebuilding the repository.
    /// </summary>
    private readonly DatabaseSupabase _db;

    /// <summary>
    /// Rejects a null database at construction, so later calls never need to check it.
    /// </summary>
    public VersandRepositorySupabase(DatabaseSupabase db) => _db = db ?? throw new ArgumentNullException(nameof(db));

    /// <summary>
    /// Evaluated on each access. When no firm model is loaded it yields 0, so firm-scoped reads
    /// then match only rows with firm id 0 and inserts are stamped with 0.
    /// </summary>
    private int FirmaId => _db.FirmenModel?.Id ?? 0;

    // ── Shipments ──────────────────────────────────────────────────────────────

    public async Task<ObservableCollection<Shipment>> GetShipmentsAsync()
    {
        // Newest first by creation time. The result is wrapped in an ObservableCollection so bound
        // views can follow later additions and removals.
        var r = await _db.Client.From<Shipment>()
            .Where(x => x.FirmaId == FirmaId)
            .Order(x => x.ErstelltAm, Ordering.Descending)
            .Get();
        return new ObservableCollection<Shipment>(r.Models);
    }

    public async Task<Shipment?> GetShipmentByIdAsync(int id)
    {
        // Filters on both id and firm, so an id that belongs to another firm returns null just
        // like a missing one.
        var r = await _db.Client.From<Shipment>()
            .Where(x => x.Id == id)
            .Where(x => x.FirmaId == FirmaId)
            .Get();
        return r.Models.Count > 0 ? r.Models[0] : null;
    }

    public async Task<List<Shipment>> GetShipmentsByStatusAsync(int status)
    {
        // The status is compared as a raw integer, and the order matches GetShipmentsAsync, newest
        // first.
        var r = await _db.Client.From<Shipment>()
            .Where(x => x.FirmaId == FirmaId)
            .Where(x => x.Status == status)
            .Order(x => x.ErstelltAm, Ordering.Descending)
            .Get();
        return r.Models;
    }

    public async Task<List<Shipment>> GetShipmentsByDokumentIdAsync(int dokumentId)
    {
        // The link table is queried by document only. Firm scoping happens in the second query, so
        // links to shipments of other firms drop out at the in-memory intersection.
        var links = await _db.Client.From<ShipmentDokument>()
            .Where(x => x.DokumentId == dokumentId)
            .Get();
        var shipmentIds = links.Models.Select(d => d.ShipmentId).Distinct().ToList();
        // Returning early skips the shipment query entirely when the document has no links.
        if (shipmentIds.Count == 0) return new List<Shipment>();
        var r = await _db.Client.From<Shipment>()
            .Where(x => x.FirmaId == FirmaId)
            .Get();
        // Intersection in memory: with links to shipments 4 and 9 while the firm has shipments 3,
        // 4 and 7, only shipment 4 is returned.
        return r.Models.Where(s => shipmentIds.Contains(s.Id)).ToList();
    }

    public async Task<List<Shipment>> GetShipmentsByKundeIdAsync(int kundeId, string? kundenNr)
    {
        // Collects the customer's documents within the current firm. Their ids go into a hash set
        // for fast membership tests below.
        var docs = await _db.Client.From<BribeRio.SharedModels.Dokument>()
            .Where(d => d.FirmaID == FirmaId)
            .Where(d => d.KundeId == kundeId)
            .Get();
        var docIds = docs.Models.Select(d => d.ID).ToHashSet();

        // Every link row is loaded and filtered locally against the document ids, rather than
        // through an "in" filter on the server.
        var links = await _db.Client.From<ShipmentDokument>().Get();
        var shipmentIds = links.Models.Where(l => docIds.Contains(l.DokumentId)).Select(l => l.ShipmentId).ToHashSet();

        var r = await _db.Client.From<Shipment>()
            .Where(s => s.FirmaId == FirmaId)
            .Get();
        // A shipment qualifies through a linked customer document or, when kundenNr is non-empty,
        // through a matching ReferenzKundenNr. A null or empty kundenNr turns the second test off.
        // For example, with kundenNr "K1", a shipment with no links but reference "K1" is still
        // returned. The combined set is sorted newest first.
        return r.Models
            .Where(s => shipmentIds.Contains(s.Id) || (!string.IsNullOrEmpty(kundenNr) && s.ReferenzKundenNr == kundenNr))
            .OrderByDescending(s => s.ErstelltAm)
            .ToList();
    }

    public async Task<Shipment> AddShipmentAsync(Shipment shipment)
    {
        // Firm id and both timestamps are overwritten on the passed object before the insert, so
        // caller values for them are ignored. The first model of the response is returned.
        shipment.FirmaId = FirmaId;
        shipment.ErstelltAm = DateTime.UtcNow;
        shipment.GeaendertAm = DateTime.UtcNow;
        var r = await _db.Client.From<Shipment>().Insert(shipment);
        return r.Models[0];
    }

    public async Task<Shipment> UpdateShipmentAsync(Shipment shipment)
    {
        // Only the change timestamp is refreshed here. The firm id and creation time are sent
        // exactly as they are on the object.
        shipment.GeaendertAm = DateTime.UtcNow;
        var r = await _db.Client.From<Shipment>().Update(shipment);
        return r.Models[0];
    }

    public async Task DeleteShipmentAsync(int id)
    {
        // The lookup goes through the firm-scoped getter. An id that is missing or belongs to
        // another firm ends the call silently without deleting anything.
        var shipment = await GetShipmentByIdAsync(id);
        if (shipment == null) return;
        // Any status other than 0 or 10 throws before any row is touched, so a refused delete
        // leaves the shipment and its dependents intact.
        if (shipment.Status is not (0 or 10))
            throw new InvalidOperationException("Nur Sendungen im Status 'Entwurf' oder 'Offen' können gelöscht werden.");

        // Cascade: Pakete, Positionen, Dokument-Links, Statushistorie, Zolldaten werden hier
        // alle gelöscht.
        var pakete = await GetPaketeAsync(id);
        // Each package's positions are deleted before the package, and all dependents before the
        // shipment row itself. Every row goes out as its own request, so a shipment with 3
        // packages of 2 positions each needs 9 requests for this loop alone.
        foreach (var paket in pakete)
        {
            var positionen = await GetPaketPositionenAsync(paket.Id);
            foreach (var pos in positionen)
                await DeletePaketPositionAsync(pos.Id);
            await DeletePaketAsync(paket.Id);
        }

        var shipmentPositionen = await GetShipmentPositionenAsync(id);
        foreach (var pos in shipmentPositionen)
            await DeleteShipmentPositionAsync(pos.Id);

        var dokumente = await GetShipmentDokumenteAsync(id);
        foreach (var dok in dokumente)
            await DeleteShipmentDokumentAsync(dok.Id);

        // At most one customs row is removed, namely the first one returned by GetZolldatenAsync.
        var zoll = await GetZolldatenAsync(id);
        if (zoll != null)
            await _db.Client.From<ShipmentZolldaten>().Where(x => x.Id == zoll.Id).Delete();

        var history = await GetStatusHistorieAsync(id);
        foreach (var eintrag in history)
            await _db.Client.From<ShipmentStatusHistorie>().Where(x => x.Id == eintrag.Id).Delete();

        // The final delete repeats the firm filter alongside the id.
        await _db.Client.From<Shipment>().Where(x => x.Id == id).Where(x => x.FirmaId == FirmaId).Delete();
    }

    // ── ShipmentDokument ───────────────────────────────────────────────────────

    public async Task<List<ShipmentDokument>> GetShipmentDokumenteByShipmentIdsAsync(IReadOnlyCollection<int> shipmentIds)
    {
        // Pattern shared by the three batch readers: null input counts as empty, ids of zero or
        // below and duplicates are dropped, and an empty list returns without any request. For
        // example, [5, 5, -1, 300] becomes [5, 300].
        var result = new List<ShipmentDokument>();
        var ids = (shipmentIds ?? Array.Empty<int>()).Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0) return result;

        // Splits the ids into groups of at most 200 per "in" filter request. For example, 450 ids
        // give three requests of 200, 200 and 50, and their results are appended in request order.
        foreach (var chunk in ids.Chunk(200))
        {
            // Supabase/Postgrest: `x.shipment_id=in.(1,2,3)`
            var idFilters = chunk.Select(id => (object)id).ToList();
            var response = await _db.Client.From<ShipmentDokument>()
                .Filter<List<object>>("shipment_id", Operator.In, idFilters)
                .Get();
            result.AddRange(response.Models);
        }

        return result;
    }

    public async Task<List<ShipmentDokument>> GetShipmentDokumenteAsync(int shipmentId)
    {
        // Selects links by shipment id alone, with no firm filter.
        var r = await _db.Client.From<ShipmentDokument>()
            .Where(x => x.ShipmentId == shipmentId)
            .Get();
        return r.Models;
    }

    public async Task<ShipmentDokument> AddShipmentDokumentAsync(ShipmentDokument link)
    {
        // The link is inserted as given, without any firm stamping, and the first model of the
        // response is returned.
        var r = await _db.Client.From<ShipmentDokument>().Insert(link);
        return r.Models[0];
    }

    public async Task DeleteShipmentDokumentAsync(int id) =>
        await _db.Client.From<ShipmentDokument>().Where(x => x.Id == id).Delete();

    // ── ShipmentPosition ───────────────────────────────────────────────────────

    public async Task<List<ShipmentPosition>> GetShipmentPositionenAsync(int shipmentId)
    {
        // No ordering is requested, so positions come back in whatever order the server returns
        // them.
        var r = await _db.Client.From<ShipmentPosition>()
            .Where(x => x.ShipmentId == shipmentId)
            .Get();
        return r.Models;
    }

    public async Task<ShipmentPosition> AddShipmentPositionAsync(ShipmentPosition position)
    {
        // Inserted as given; the first model of the response is returned.
        var r = await _db.Client.From<ShipmentPosition>().Insert(position);
        return r.Models[0];
    }

    public async Task<ShipmentPosition> UpdateShipmentPositionAsync(ShipmentPosition position)
    {
        // Updated through the object's own key, with no timestamp changes.
        var r = await _db.Client.From<ShipmentPosition>().Update(position);
        return r.Models[0];
    }

    public async Task DeleteShipmentPositionAsync(int id) =>
        await _db.Client.From<ShipmentPosition>().Where(x => x.Id == id).Delete();

    // ── Paket ──────────────────────────────────────────────────────────────────

    public async Task<List<Paket>> GetPaketeByShipmentIdsAsync(IReadOnlyCollection<int> shipmentIds)
    {
        var result = new List<Paket>();
        // Same id cleaning and chunking as the document link batch reader.
        var ids = (shipmentIds ?? Array.Empty<int>()).Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0) return result;

        foreach (var chunk in ids.Chunk(200))
        {
            var idFilters = chunk.Select(id => (object)id).ToList();
            var response = await _db.Client.From<Paket>()
                .Filter<List<object>>("shipment_id", Operator.In, idFilters)
                .Get();
            result.AddRange(response.Models);
        }

        // Results from separate chunks are merged and sorted by shipment, then package number,
        // then id. The final order therefore does not depend on how the ids fell into chunks.
        return result.OrderBy(p => p.ShipmentId).ThenBy(p => p.PaketNr).ThenBy(p => p.Id).ToList();
    }

    public async Task<List<Paket>> GetPaketeAsync(int shipmentId)
    {
        // Ascending package number, the same order within a shipment as the batch reader produces.
        var r = await _db.Client.From<Paket>()
            .Where(x => x.ShipmentId == shipmentId)
            .Order(x => x.PaketNr, Ordering.Ascending)
            .Get();
        return r.Models;
    }

    public async Task<Paket?> GetPaketByTrackingAsync(string trackingNummer)
    {
        // Blank or whitespace-only input returns null without a query.
        if (string.IsNullOrWhiteSpace(trackingNummer)) return null;
        try
        {
            // Surrounding whitespace is trimmed before the exact comparison. Limit(1) keeps a
            // single row when several packages share the number.
            var t = trackingNummer.Trim();
            var r = await _db.Client.From<Paket>()
                .Where(x => x.TrackingNummer == t)
                .Limit(1)
                .Get();
            return r.Models.FirstOrDefault();
        }
        catch
        {
            // Any exception from the query also yields null, so callers see a failed lookup the
            // same way as no match.
            return null;
        }
    }

    public async Task<Paket> AddPaketAsync(Paket paket)
    {
        // Inserted as given, without a firm stamp.
        var r = await _db.Client.From<Paket>().Insert(paket);
        return r.Models[0];
    }

    public async Task<Paket> UpdatePaketAsync(Paket paket)
    {
        // Updated through the object's own key.
        var r = await _db.Client.From<Paket>().Update(paket);
        return r.Models[0];
    }

    public async Task DeletePaketAsync(int id) =>
        await _db.Client.From<Paket>().Where(x => x.Id == id).Delete();

    // ── PaketPosition ──────────────────────────────────────────────────────────

    public async Task<List<PaketPosition>> GetPaketPositionenAsync(int paketId)
    {
        // Positions of one package, in server order.
        var r = await _db.Client.From<PaketPosition>()
            .Where(x => x.PaketId == paketId)
            .Get();
        return r.Models;
    }

    public async Task<PaketPosition> AddPaketPositionAsync(PaketPosition pos)
    {
        // Inserted as given; the first model of the response is returned.
        var r = await _db.Client.From<PaketPosition>().Insert(pos);
        return r.Models[0];
    }

    public async Task DeletePaketPositionAsync(int id) =>
        await _db.Client.From<PaketPosition>().Where(x => x.Id == id).Delete();

    // ── Statushistorie ─────────────────────────────────────────────────────────

    public async Task<List<ShipmentStatusHistorie>> GetStatusHistorieByShipmentIdsAsync(IReadOnlyCollection<int> shipmentIds)
    {
        var result = new List<ShipmentStatusHistorie>();
        // Same id cleaning and chunking as the other batch readers.
        var ids = (shipmentIds ?? Array.Empty<int>()).Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0) return result;

        foreach (var chunk in ids.Chunk(200))
        {
            var idFilters = chunk.Select(id => (object)id).ToList();
            var response = await _db.Client.From<ShipmentStatusHistorie>()
                .Filter<List<object>>("shipment_id", Operator.In, idFilters)
                .Get();
            result.AddRange(response.Models);
        }

        // Sorted by timestamp across all requested shipments, with the id breaking ties, so
        // entries of different shipments interleave chronologically.
        return result.OrderBy(h => h.Zeitstempel).ThenBy(h => h.Id).ToList();
    }

    public async Task<List<ShipmentStatusHistorie>> GetStatusHistorieAsync(int shipmentId)
    {
        // Oldest entry first.
        var r = await _db.Client.From<ShipmentStatusHistorie>()
            .Where(x => x.ShipmentId == shipmentId)
            .Order(x => x.Zeitstempel, Ordering.Ascending)
            .Get();
        return r.Models;
    }

    /// <summary>
    /// Wird für eine NEUE Historien-Zeile aufgerufen. Behält den vom Caller gesetzten
    /// Zeitstempel bei, sofern er UTC ist — sonst "jetzt" in UTC.
    /// </summary>
    public static DateTime ZeitstempelFuerNeueZeile(DateTime zeitstempel) =>
        zeitstempel.Kind == DateTimeKind.Utc ? zeitstempel : DateTime.UtcNow;

    public async Task<ShipmentStatusHistorie> AddStatusHistorieAsync(ShipmentStatusHistorie eintrag)
    {
        // A default DateTime has Kind Unspecified, so an entry whose timestamp was never set gets
        // the current UTC time. A local time is replaced outright, not converted.
        eintrag.Zeitstempel = ZeitstempelFuerNeueZeile(eintrag.Zeitstempel);
        var result = await _db.Client.From<ShipmentStatusHistorie>().Insert(eintrag);
        return result.Models[0];
    }

    public async Task DeleteStatusHistorieByShipmentIdAsync(int shipmentId)
    {
        // Ids of zero or below return at once, without a query.
        if (shipmentId <= 0)
            return;

        // Bei nicht vorhandenen Sendungen wird gar nichts gelöscht.
        var exists = await GetShipmentByIdAsync(shipmentId) != null;
        if (!exists)
            return;

        // All history rows of the shipment go in one filtered delete, unlike the per-row deletes
        // inside DeleteShipmentAsync.
        await _db.Client.From<ShipmentStatusHistorie>()
            .Where(x => x.ShipmentId == shipmentId)
            .Delete();
    }

    // ── Zolldaten ──────────────────────────────────────────────────────────────

    public async Task<ShipmentZolldaten?> GetZolldatenAsync(int shipmentId)
    {
        // Takes the first row when several exist and returns null when there are none.
        var r = await _db.Client.From<ShipmentZolldaten>()
            .Where(x => x.ShipmentId == shipmentId)
            .Get();
        return r.Models.Count > 0 ? r.Models[0] : null;
    }

    public async Task<ShipmentZolldaten> UpsertZolldatenAsync(ShipmentZolldaten daten)
    {
        // Read, then write. An existing row for the shipment lends its Id to the passed object,
        // which is changed in place so the update targets that row. Otherwise a new row is
        // inserted.
        var existing = await GetZolldatenAsync(daten.ShipmentId);
        if (existing != null)
        {
            daten.Id = existing.Id;
            var r2 = await _db.Client.From<ShipmentZolldaten>().Update(daten);
            return r2.Models[0];
        }
        var r = await _db.Client.From<ShipmentZolldaten>().Insert(daten);
        return r.Models[0];
    }

    // ── Carrier ────────────────────────────────────────────────────────────────

    public async Task<List<Carrier>> GetCarriersAsync()
    {
        // Carriers of the current firm, ordered by name.
        var r = await _db.Client.From<Carrier>()
            .Where(x => x.FirmaId == FirmaId)
            .Order(x => x.Name, Ordering.Ascending)
            .Get();
        return r.Models;
    }

    public async Task<Carrier?> GetCarrierByIdAsync(int id)
    {
        var r = await _db.Client.From<Carrier>()
            .Where(x => x.Id == id)
            .Where(x => x.FirmaId == FirmaId)
            .Get();
        return r.Models.Count > 0 ? r.Models[0] : null;
    }

    public async Task<Carrier> AddCarrierAsync(Carrier carrier)
    {
        // The firm id is forced onto the carrier before the insert.
        carrier.FirmaId = FirmaId;
        var r = await _db.Client.From<Carrier>().Insert(carrier);
        return r.Models[0];
    }

    public async Task<Carrier> UpdateCarrierAsync(Carrier carrier)
    {
        // Updated through the object's own key; the firm id is sent as set on the object.
        var r = await _db.Client.From<Carrier>().Update(carrier);
        return r.Models[0];
    }

    /// <summary>
    /// The delete matches only when the id belongs to the current firm.
    /// </summary>
    public async Task DeleteCarrierAsync(int id) =>
        await _db.Client.From<Carrier>()
            .Where(x => x.Id == id)
            .Where(x => x.FirmaId == FirmaId)
            .Delete();

    public async Task<List<VersandServiceModel>> GetVersandServicesAsync(int carrierId)
    {
        // Services are selected by carrier id alone and ordered by SortOrder.
        var r = await _db.Client.From<VersandServiceModel>()
            .Where(x => x.CarrierId == carrierId)
            .Order(x => x.SortOrder, Ordering.Ascending)
            .Get();
        return r.Models;
    }

    public async Task<VersandServiceModel> AddVersandServiceAsync(VersandServiceModel service)
    {
        var r = await _db.Client.From<VersandServiceModel>().Insert(service);
        return r.Models[0];
    }

    public async Task<VersandServiceModel> UpdateVersandServiceAsync(VersandServiceModel service)
    {
        var r = await _db.Client.From<VersandServiceModel>().Update(service);
        return r.Models[0];
    }

    public async Task DeleteVersandServiceAsync(int id) =>
        await _db.Client.From<VersandServiceModel>().Where(x => x.Id == id).Delete();

    // ── AbsenderProfil ─────────────────────────────────────────────────────────

    public async Task<List<AbsenderProfil>> GetAbsenderProfileAsync()
    {
        // Profiles of the current firm, in server order.
        var r = await _db.Client.From<AbsenderProfil>()
            .Where(x => x.FirmaId == FirmaId)
            .Get();
        return r.Models;
    }

    public async Task<AbsenderProfil> AddAbsenderProfilAsync(AbsenderProfil profil)
    {
        // The firm id is forced before the insert.
        profil.FirmaId = FirmaId;
        var r = await _db.Client.From<AbsenderProfil>().Insert(profil);
        return r.Models[0];
    }

    public async Task<AbsenderProfil> UpdateAbsenderProfilAsync(AbsenderProfil profil)
    {
        var r = await _db.Client.From<AbsenderProfil>().Update(profil);
        return r.Models[0];
    }

    public async Task DeleteAbsenderProfilAsync(int id) =>
        await _db.Client.From<AbsenderProfil>()
            .Where(x => x.Id == id)
            .Where(x => x.FirmaId == FirmaId)
            .Delete();

    // ── Verpackungsvorlage ─────────────────────────────────────────────────────

    public async Task<List<Verpackungsvorlage>> GetVerpackungsvorlagenAsync()
    {
        // Templates of the current firm, ordered by SortOrder.
        var r = await _db.Client.From<Verpackungsvorlage>()
            .Where(x => x.FirmaId == FirmaId)
            .Order(x => x.SortOrder, Ordering.Ascending)
            .Get();
        return r.Models;
    }

    public async Task<Verpackungsvorlage> AddVerpackungsvorlageAsync(Verpackungsvorlage vorlage)
    {
        vorlage.FirmaId = FirmaId;
        var r = await _db.Client.From<Verpackungsvorlage>().Insert(vorlage);
        return r.Models[0];
    }

    public async Task<Verpackungsvorlage> UpdateVerpackungsvorlageAsync(Verpackungsvorlage vorlage)
    {
        var r = await _db.Client.From<Verpackungsvorlage>().Update(vorlage);
        return r.Models[0];
    }

    public async Task DeleteVerpackungsvorlageAsync(int id) =>
        await _db.Client.From<Verpackungsvorlage>()
            .Where(x => x.Id == id)
            .Where(x => x.FirmaId == FirmaId)
            .Delete();

    // ── VersandRegel ───────────────────────────────────────────────────────────

    public async Task<List<VersandRegel>> GetVersandRegelnAsync()
    {
        // Ordered by Prioritaet ascending, so lower values come first.
        var r = await _db.Client.From<VersandRegel>()
            .Where(x => x.FirmaId == FirmaId)
            .Order(x => x.Prioritaet, Ordering.Ascending)
            .Get();
        return r.Models;
    }

    public async Task<VersandRegel> AddVersandRegelAsync(VersandRegel regel)
    {
        regel.FirmaId = FirmaId;
        var r = await _db.Client.From<VersandRegel>().Insert(regel);
        return r.Models[0];
    }

    public async Task<VersandRegel> UpdateVersandRegelAsync(VersandRegel regel)
    {
        var r = await _db.Client.From<VersandRegel>().Update(regel);
        return r.Models[0];
    }

    public async Task DeleteVersandRegelAsync(int id) =>
        await _db.Client.From<VersandRegel>()
            .Where(x => x.Id == id)
            .Where(x => x.FirmaId == FirmaId)
            .Delete();

    // ── DruckEinstellung ───────────────────────────────────────────────────────

    public async Task<List<DruckEinstellung>> GetDruckEinstellungenAsync()
    {
        // Print settings of the current firm, ordered by name.
        var r = await _db.Client.From<DruckEinstellung>()
            .Where(x => x.FirmaId == FirmaId)
            .Order(x => x.Name, Ordering.Ascending)
            .Get();
        return r.Models;
    }

    public async Task<DruckEinstellung> AddDruckEinstellungAsync(DruckEinstellung einstellung)
    {
        einstellung.FirmaId = FirmaId;
        var r = await _db.Client.From<DruckEinstellung>().Insert(einstellung);
        return r.Models[0];
    }

    public async Task<DruckEinstellung> UpdateDruckEinstellungAsync(DruckEinstellung einstellung)
    {
        var r = await _db.Client.From<DruckEinstellung>().Update(einstellung);
        return r.Models[0];
    }

    public async Task DeleteDruckEinstellungAsync(int id) =>
        await _db.Client.From<DruckEinstellung>()
            .Where(x => x.Id == id)
            .Where(x => x.FirmaId == FirmaId)
            .Delete();

    // ── Tarif ──────────────────────────────────────────────────────────────────

    public async Task<List<CarrierTarifEintrag>> GetTarifEintraegeAsync(int carrierId)
    {
        // Entries must match both the carrier and the current firm, ordered by SortOrder.
        var r = await _db.Client.From<CarrierTarifEintrag>()
            .Where(x => x.CarrierId == carrierId)
            .Where(x => x.FirmaId == FirmaId)
            .Order(x => x.SortOrder, Ordering.Ascending)
            .Get();
        return r.Models;
    }

    public async Task<CarrierTarifEintrag> AddTarifEintragAsync(CarrierTarifEintrag eintrag)
    {
        eintrag.FirmaId = FirmaId;
        var r = await _db.Client.From<CarrierTarifEintrag>().Insert(eintrag);
        return r.Models[0];
    }

    public async Task<bool> UpdateTarifEintragPreisAsync(int id, decimal preis)
    {
        // Loads the entry within the current firm first, so false means no such entry there and
        // true means the update request completed. Only Preis changes; every other field is sent
        // back exactly as loaded.
        var existing = await _db.Client.From<CarrierTarifEintrag>()
            .Where(x => x.Id == id)
            .Where(x => x.FirmaId == FirmaId)
            .Get();
        if (existing.Models.Count == 0) return false;
        var eintrag = existing.Models[0];
        eintrag.Preis = preis;
        await _db.Client.From<CarrierTarifEintrag>().Update(eintrag);
        return true;
    }

    /// <summary>
    /// Removes every entry of the carrier for the current firm in one request.
    /// </summary>
    public async Task DeleteTarifEintraegeByCarrierAsync(int carrierId) =>
        await _db.Client.From<CarrierTarifEintrag>()
            .Where(x => x.CarrierId == carrierId)
            .Where(x => x.FirmaId == FirmaId)
            .Delete();

    // ── Retour ─────────────────────────────────────────────────────────────────

    public Task<List<RetourShipment>> GetRetourShipmentsAsync(int firmaId) =>
        throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");

    public Task<RetourShipment?> GetRetourShipmentByIdAsync(int id) =>
        throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");

    public Task<List<RetourShipment>> GetRetourShipmentsByOriginalIdAsync(int originalShipmentId) =>
        throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");

    public Task<RetourShipment> AddRetourShipmentAsync(RetourShipment retour) =>
        throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");

    public Task<RetourShipment> UpdateRetourShipmentAsync(RetourShipment retour) =>
        throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");

    public Task DeleteRetourShipmentAsync(int id) =>
        throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");

    public Task<List<RetourPosition>> GetRetourPositionenAsync(int retourShipmentId) =>
        throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");

    public Task<RetourPosition> AddRetourPositionAsync(RetourPosition position) =>
        throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");

    public Task DeleteRetourPositionAsync(int id) =>
        throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");

    // ── Pickup ─────────────────────────────────────────────────────────────────

    public async Task<List<PickupAuftrag>> GetPickupAuftraegeAsync(int firmaId)
    {
        // Filters by the firmaId argument rather than by the FirmaId property used elsewhere in
        // this class, newest first.
        var r = await _db.Client.From<PickupAuftrag>()
            .Where(x => x.FirmaId == firmaId)
            .Order(x => x.ErstelltAm, Ordering.Descending)
            .Get();
        return r.Models;
    }

    public async Task<PickupAuftrag?> GetPickupAuftragByIdAsync(int id)
    {
        // Matches only when the id belongs to the current firm; returns null otherwise.
        var r = await _db.Client.From<PickupAuftrag>()
            .Where(x => x.Id == id)
            .Where(x => x.FirmaId == FirmaId)
            .Get();
        return r.Models.Count > 0 ? r.Models[0] : null;
    }

    public async Task<PickupAuftrag> AddPickupAuftragAsync(PickupAuftrag auftrag)
    {
        auftrag.FirmaId = FirmaId;
        // Sets the creation time on insert. GeaendertAm is left as the caller set it.
        auftrag.ErstelltAm = DateTime.UtcNow;
        var r = await _db.Client.From<PickupAuftrag>().Insert(auftrag);
        return r.Models[0];
    }

    public async Task<PickupAuftrag> UpdatePickupAuftragAsync(PickupAuftrag auftrag)
    {
        // Refreshes the change timestamp before updating through the object's own key.
        auftrag.GeaendertAm = DateTime.UtcNow;
        var r = await _db.Client.From<PickupAuftrag>().Update(auftrag);
        return r.Models[0];
    }

    public async Task DeletePickupAuftragAsync(int id) =>
        await _db.Client.From<PickupAuftrag>()
            .Where(x => x.Id == id)
            .Where(x => x.FirmaId == FirmaId)
            .Delete();

    // ── ShippingPreset ─────────────────────────────────────────────────────────

    public async Task<List<ShippingPresetEntity>> GetShippingPresetsAsync()
    {
        // Descending on the flag puts default presets first, since true sorts after false. Within
        // each group the presets are ordered by name.
        var r = await _db.Client.From<ShippingPresetEntity>()
            .Where(x => x.FirmaId == FirmaId)
            .Order(x => x.IsDefault, Ordering.Descending)
            .Order(x => x.Name, Ordering.Ascending)
            .Get();
        return r.Models;
    }

    public async Task SaveShippingPresetsAsync(List<ShippingPresetEntity> presets)
    {
        // A null list counts as empty, and the delete below then clears all of the firm's presets
        // while nothing is inserted.
        presets ??= new List<ShippingPresetEntity>();
        // The default goes to the first preset flagged IsDefault, or to the first preset when none
        // is flagged. All others are cleared unless they share its non-empty Id. For example, flags [false,
        // true, true] on distinct Ids become [false, true, false].
        if (presets.Count > 0)
        {
            var defaults = presets.Where(p => p.IsDefault).ToList();
            var liefertUebrig = defaults.Count == 0 ? presets[0] : defaults[0];
            foreach (var p in presets)
                p.IsDefault = ReferenceEquals(p, liefertUebrig) || (liefertUebrig.Id != System.Guid.Empty && p.Id == liefertUebrig.Id);
        }

        // Deletes every preset of the firm before the insert, so the list passed in becomes the
        // complete set and any row left out of it is gone afterwards.
        await _db.Client.From<ShippingPresetEntity>()
            .Where(x => x.FirmaId == FirmaId)
            .Delete();

        if (presets.Count == 0) return;

        var now = DateTime.UtcNow;
        foreach (var p in presets)
        {
            // New presets get fresh Guids here. This runs after the default normalization above,
            // so an Id assigned at this point played no part in choosing the default.
            if (p.Id == Guid.Empty) p.Id = Guid.NewGuid();
            p.FirmaId = FirmaId;
            // The creation time is kept when present and set to now otherwise. The change time is
            // always now, and it is the same value for the whole batch.
            p.Erstelldatum ??= now;
            p.Aenderungsdatum = now;
            p.Name ??= "";
            p.ShippingService ??= "";
        }
        // All presets are inserted in a single request.
        await _db.Client.From<ShippingPresetEntity>().Insert(presets);
    }

    // ── SkontoPreset ───────────────────────────────────────────────────────────

    public async Task<List<SkontoPresetEntity>> GetSkontoPresetsAsync()
    {
        // Default first, then lower percent, then fewer days.
        var r = await _db.Client.From<SkontoPresetEntity>()
            .Where(x => x.FirmaId == FirmaId)
            .Order(x => x.IsDefault, Ordering.Descending)
            .Order(x => x.Percent, Ordering.Ascending)
            .Order(x => x.Days, Ordering.Ascending)
            .Get();
        return r.Models;
    }

    public async Task SaveSkontoPresetsAsync(List<SkontoPresetEntity> presets)
    {
        presets ??= new List<SkontoPresetEntity>();
        // Same default normalization as SaveShippingPresetsAsync: the first flagged preset, or the
        // first preset when none is flagged, plus any preset sharing its non-empty Id.
        if (presets.Count > 0)
        {
            var defaults = presets.Where(p => p.IsDefault).ToList();
            var liefertUebrig = defaults.Count == 0 ? presets[0] : defaults[0];
            foreach (var p in presets)
                p.IsDefault = ReferenceEquals(p, liefertUebrig) || (liefertUebrig.Id != System.Guid.Empty && p.Id == liefertUebrig.Id);
        }

        // Replace-all: the firm's rows are deleted before the normalized list is inserted.
        await _db.Client.From<SkontoPresetEntity>()
            .Where(x => x.FirmaId == FirmaId)
            .Delete();

        if (presets.Count == 0) return;

        var now = DateTime.UtcNow;
        foreach (var p in presets)
        {
            if (p.Id == Guid.Empty) p.Id = Guid.NewGuid();
            p.FirmaId = FirmaId;
            p.Erstelldatum ??= now;
            p.Aenderungsdatum = now;
            p.Name ??= "";
            // Negative percent or days are clamped to 0, so Percent -2 becomes 0. Positive values
            // are not capped.
            if (p.Percent < 0) p.Percent = 0;
            if (p.Days < 0) p.Days = 0;
        }
        await _db.Client.From<SkontoPresetEntity>().Insert(presets);
    }

    // ── RabattStaffel ──────────────────────────────────────────────────────────

    public async Task<List<RabattStaffelEntity>> GetRabattStaffelnAsync()
    {
        // Tiers of the current firm, ordered by name.
        var r = await _db.Client.From<RabattStaffelEntity>()
            .Where(x => x.FirmaId == FirmaId)
            .Order(x => x.Name, Ordering.Ascending)
            .Get();
        return r.Models;
    }

    public async Task SaveRabattStaffelnAsync(List<RabattStaffelEntity> staffeln)
    {
        // There is no default-flag handling here. A null list counts as empty and clears all of
        // the firm's rows.
        staffeln ??= new List<RabattStaffelEntity>();
        await _db.Client.From<RabattStaffelEntity>()
            .Where(x => x.FirmaId == FirmaId)
            .Delete();

        if (staffeln.Count == 0) return;

        var now = DateTime.UtcNow;
        foreach (var s in staffeln)
        {
            if (s.Id == Guid.Empty) s.Id = Guid.NewGuid();
            s.FirmaId = FirmaId;
            s.Name ??= "";
            s.Einheit ??= "";
            // Missing tier data becomes "[]", an empty JSON array, so inserted rows carry no null
            // in that field.
            s.StufenJson ??= "[]";
            s.Erstelldatum ??= now;
            s.Aenderungsdatum = now;
        }
        await _db.Client.From<RabattStaffelEntity>().Insert(staffeln);
    }
}
