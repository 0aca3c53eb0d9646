/*
 * Stores and reads document automations and their runs through the Supabase Postgrest client,
 * scoping rows to the company id of the shared database object. Both read methods filter by that
 * id and sort by due date. Inserts and updates stamp the id onto the model before sending.
 * TryAddLaufAsync turns a unique-key rejection into false, so a duplicate run is reported instead
 * of thrown.
 */
using Supabase.Postgrest.Exceptions;
using BribeRio.SharedModels;
using Supabase.Postgrest;

namespace BribeRio.Database;

/// <summary>
/// Supabase-Variante der Dokumentenautomatisierung.
/// Lesezugriffe filtern nach der aktiven Firma; <see cref="TryAddLaufAsync"/> meldet
/// <c>false</c>, wenn der Lauf wegen einer Eindeutigkeitsverletzung schon existiert.
/// </summary>
public class DokumentAutomatisierungRepositorySupabase : IDokumentAutomatisierungRepository
{
    private readonly DatabaseSupabase _db;

    public DokumentAutomatisierungRepositorySupabase(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Falls back to 0 when no company is loaded, so queries then match only rows stored with
    /// FirmaId 0.
    /// </summary>
    private int FirmaId => _db.FirmenModel?.Id ?? 0;

    public async Task<List<DokumentAutomatisierung>> GetAutomatisierungenAsync()
    {
        var firmaId = FirmaId;

        var result = await _db.Client
            .From<DokumentAutomatisierung>()
            .Where(x => x.FirmaId == firmaId)
            .Order(x => x.NaechsteFaelligkeit, Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get().ConfigureAwait(false);

        return result.Models;
    }

    public async Task<DokumentAutomatisierung> AddAutomatisierungAsync(DokumentAutomatisierung automatisierung)
    {
        automatisierung.FirmaId = FirmaId;

        var result = await _db.Client
            .From<DokumentAutomatisierung>()
            .Insert(automatisierung).ConfigureAwait(false);

        // Returns the first model of the insert response rather than the object that was passed
        // in.
        return result.Models[0];
    }

    public async Task UpdateAutomatisierungAsync(DokumentAutomatisierung automatisierung)
    {
        var id = automatisierung.Id;
        var firmaId = FirmaId;
        // Overwrites whatever company id the caller set, and the filter below also requires both
        // id and company to match, so an update cannot reach another company's row.
        automatisierung.FirmaId = firmaId;
        await _db.Client
            .From<DokumentAutomatisierung>()
            .Where(x => x.Id == id && x.FirmaId == firmaId)
            .Update(automatisierung).ConfigureAwait(false);
    }

    public async Task DeleteAutomatisierungAsync(int id)
    {
        // Runs of the automation are removed before the automation itself, so no run is left
        // referring to a deleted id; neither delete filters by company.
        await _db.Client
            .From<DokumentAutomatisierungLauf>()
            .Where(x => x.AutomatisierungId == id)
            .Delete().ConfigureAwait(false);

        await _db.Client
            .From<DokumentAutomatisierung>()
            .Where(x => x.Id == id)
            .Delete().ConfigureAwait(false);
    }

    public async Task<List<DokumentAutomatisierungLauf>> GetLaeufeAsync(int? automatisierungId = null)
    {
        var firmaId = FirmaId;

        // With an id, only that automation's runs are returned; without one, all of the company's
        // runs; either way the newest due date comes first.
        if (automatisierungId.HasValue)
        {
            var autoId = automatisierungId.Value;
            var result = await _db.Client
                .From<DokumentAutomatisierungLauf>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.AutomatisierungId == autoId)
                .Order(x => x.FaelligAm, Supabase.Postgrest.Constants.Ordering.Descending)
                .Get().ConfigureAwait(false);
            return result.Models;
        }
        else
        {
            var result = await _db.Client
                .From<DokumentAutomatisierungLauf>()
                .Where(x => x.FirmaId == firmaId)
                .Order(x => x.FaelligAm, Supabase.Postgrest.Constants.Ordering.Descending)
                .Get().ConfigureAwait(false);
            return result.Models;
        }
    }

    public async Task<bool> TryAddLaufAsync(DokumentAutomatisierungLauf lauf)
    {
        lauf.FirmaId = FirmaId;

        try
        {
            await _db.Client
                .From<DokumentAutomatisierungLauf>()
                .Insert(lauf).ConfigureAwait(false);
            return true;
        }
        catch (PostgrestException e) when (DbUniqueViolation.IstPostgrest(e.Message))
        {
            // The message mentions "duplicate key" or the PostgreSQL unique-violation code 23505,
            // so the run already exists; any other exception still propagates.
            return false;
        }
    }
}
