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
    /// The list is changed in place: a FirmaId of 0 is filled with the signed-in company, or with
    /// 0 if none is loaded, and an entry that matches a stored row takes its Id.
    /// </summary>
    public async Task UpsertManyAsync(List<PartnerFreigabe> freigaben)
    {
        await _db.EnsureSessionValidAsync();
        foreach (var freigabe in freigaben)
        {
            freigabe.FirmaId = freigabe.FirmaId == 0 ? FirmaId : freigabe.FirmaId;
            // The triple of link, company and product identifies a row: a match is overwritten,
            // otherwise a new row is inserted and the database assigns its id.
            var vorhanden = await _db.Client
                .From<PartnerFreigabe>()
                .Where(x => x.VerknuepfungId == freigabe.VerknuepfungId && x.FirmaId == freigabe.FirmaId && x.ProduktId == freigabe.ProduktId)
                .Get();
            if (vorhanden.Models.Count == 0)
            {
                await _db.Client.From<PartnerFreigabe>().Insert(freigabe);
                continue;
            }
            freigabe.Id = vorhanden.Models[0].Id;
            await _db.Client.From<PartnerFreigabe>().Update(freigabe);
        }
    }
}
