using BribeRio.SharedModels.Partner;

namespace BribeRio.Database;

/// <summary>
/// Freigaben einer Partner-Verknuepfung. Fehlt einer Freigabe beim Speichern die Firma, wird die
/// angemeldete Firma eingesetzt.
/// </summary>
public class PartnerFreigabeRepositorySupabase : IPartnerFreigabeRepository
{
    private readonly DatabaseSupabase _db;

    private int FirmaId => _db.FirmenModel?.Id ?? 0;

    public PartnerFreigabeRepositorySupabase(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Both ids must match, so a link from another company returns an empty list.
    /// </summary>
    public async Task<List<PartnerFreigabe>> GetByVerknuepfungAsync(int verknuepfungId, int firmaId)
    {
        await _db.EnsureSessionValidAsync();
        var response = await _db.Client
            .From<PartnerFreigabe>()
            .Where(x => x.VerknuepfungId == verknuepfungId)
            .Where(x => x.FirmaId == firmaId)
            .Get();
        return response.Models;
    }

    /// <summary>
    /// The list is changed in place; only a FirmaId of 0 is filled with the signed-in company, or
    /// with 0 if none is loaded.
    /// </summary>
    public async Task UpsertManyAsync(List<PartnerFreigabe> freigaben)
    {
        await _db.EnsureSessionValidAsync();
        foreach (var freigabe in freigaben)
        {
            freigabe.FirmaId = freigabe.FirmaId == 0 ? FirmaId : freigabe.FirmaId;
        }
        // The whole list goes to the server as one upsert.
        await _db.Client
            .From<PartnerFreigabe>()
            .Upsert(freigaben);
    }
}
