/*
 * Reads and writes UStVAModel records in a Supabase table, scoped to the firm currently selected
 * on the shared DatabaseSupabase. Each method first awaits EnsureSessionValidAsync and then
 * converts between UStVAModel and UStVASupabaseModel through FromModel and ToModel.
 */
using Supabase.Postgrest.Constants;
using BribeRio.SharedModels;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
namespace BribeRio.Database;

public class UStVARepositorySupabase : IUStVARepository
{
    private readonly DatabaseSupabase _db;

    /// <summary>
    /// Falls back to 0 when no firm model is loaded, so queries then filter on FirmaId 0.
    /// </summary>
    private int FirmaId => _db.FirmenModel?.Id ?? 0;

    /// <summary>
    /// Guid.Empty when there is no current user-firm link.
    /// </summary>
    private Guid UserId =>
        _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

    public UStVARepositorySupabase(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public async Task<ObservableCollection<UStVAModel>> GetUStVAListAsync()
    {
        await _db.EnsureSessionValidAsync();

        // Newest first: sorted by Jahr descending, and rows with the same Jahr by Periode
        // descending.
        var response = await _db.Client
            .From<UStVASupabaseModel>()
            .Where(x => x.FirmaId == FirmaId)
            .Order(x => x.Jahr, Ordering.Descending)
            .Order(x => x.Periode, Ordering.Descending)
            .Get();

        return new ObservableCollection<UStVAModel>(
            response.Models
                .Select(m => m.ToModel())
                .ToList());
    }

    public async Task<UStVAModel?> AddUStVAAsync(UStVAModel m)
    {
        await _db.EnsureSessionValidAsync();

        var entity = UStVASupabaseModel.FromModel(m);
        // Firm and user come from the session and override whatever the caller set on the model.
        entity.FirmaId = FirmaId;
        entity.UserId = UserId;

        var inserted = await _db.Client
            .From<UStVASupabaseModel>()
            .Insert(entity);

        // First() throws if the insert returns no rows.
        var saved = inserted.Models.First();

        // Copies the server-assigned values back onto the caller's own object, which is then
        // returned.
        m.Id = saved.Id;
        m.FirmaId = saved.FirmaId;
        m.UserId = saved.UserId;

        return m;
    }

    public async Task UpdateUStVAAsync(UStVAModel m)
    {
        await _db.EnsureSessionValidAsync();

        var entity = UStVASupabaseModel.FromModel(m);
        // The row is matched by Id alone, and UserId keeps the value FromModel gave it.
        entity.FirmaId = FirmaId;

        await _db.Client
            .From<UStVASupabaseModel>()
            .Where(x => x.Id == entity.Id)
            .Update(entity);
    }

    public async Task DeleteUStVAAsync(int id)
    {
        await _db.EnsureSessionValidAsync();

        // Matching on both id and the current firm leaves rows of other firms with the same id
        // untouched.
        await _db.Client
            .From<UStVASupabaseModel>()
            .Where(x => x.Id == id && x.FirmaId == FirmaId)
            .Delete();
    }
}
