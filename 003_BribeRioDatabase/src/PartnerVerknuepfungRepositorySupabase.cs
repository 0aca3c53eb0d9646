/*
 * Reads and writes a company's partner links through the Supabase client, checking the session
 * before each call. Reads filter by company, newest first, or by invitation code; inserts fill in
 * the signed-in company when none is set.
 */
using BribeRio.SharedModels.Partner;

namespace BribeRio.Database;

/// <summary>
/// Die Firmenseite verwaltet hier ihre Partner-Verknuepfungen.
/// </summary>
public class PartnerVerknuepfungRepositorySupabase : IPartnerVerknuepfungRepository
{
    private readonly DatabaseSupabase _db;

    /// <summary>
    /// Falls back to 0 when no company model is loaded, so an insert may still store 0.
    /// </summary>
    private int FirmaId => _db.FirmenModel?.Id ?? 0;

    public PartnerVerknuepfungRepositorySupabase(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public async Task<List<PartnerVerknuepfung>> GetByFirmaIdAsync(int firmaId, CancellationToken ct = default)
    {
        await _db.EnsureSessionValidAsync();
        var response = await _db.Client
            .From<PartnerVerknuepfung>()
            .Where(x => x.FirmaId == firmaId)
            .Order(x => x.ErstelltAm, Supabase.Postgrest.Constants.Ordering.Descending)
            .Get();
        return response.Models;
    }

    public async Task<PartnerVerknuepfung?> GetByEinladungscodeAsync(string einladungscode)
    {
        await _db.EnsureSessionValidAsync();
        var response = await _db.Client
            .From<PartnerVerknuepfung>()
            .Where(x => x.Einladungscode == einladungscode)
            .Get();
        // If several links share a code, the first returned row is taken; no match gives null.
        return response.Models.FirstOrDefault();
    }

    public async Task<PartnerVerknuepfung> InsertAsync(PartnerVerknuepfung verknuepfung)
    {
        await _db.EnsureSessionValidAsync();
        verknuepfung.FirmaId = verknuepfung.FirmaId == 0 ? FirmaId : verknuepfung.FirmaId;
        var response = await _db.Client
            .From<PartnerVerknuepfung>()
            .Insert(verknuepfung);
        // Only the new Id is copied onto the passed object, which is returned instead of the
        // inserted row; First throws if the response holds no model.
        var eingefuegt = response.Models.First();
        verknuepfung.Id = eingefuegt.Id;
        return verknuepfung;
    }

    public async Task UpdateAsync(PartnerVerknuepfung verknuepfung)
    {
        await _db.EnsureSessionValidAsync();
        await _db.Client
            .From<PartnerVerknuepfung>()
            .Update(verknuepfung);
    }
}
