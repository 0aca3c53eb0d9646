/*
 * Stores work states of the DFV form calculator per company, with optimistic concurrency through
 * SpeicherVersion. Every public method first requires a selected company with a positive id. Reads
 * page through all rows of that company. AddAsync inserts a copy starting at version 0.
 * UpdateAsync writes only if id, company, year and the expected version still match, then moves
 * the caller's object to the new version.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using Supabase.Postgrest;
using Supabase.Postgrest.Exceptions;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>Cloud-Arbeitsstand für den DFV-Formularrechner.</summary>
public sealed class SupabaseDfvFormularRepository : IDfvFormularRepository
{
    private readonly DatabaseSupabase _db;
    public SupabaseDfvFormularRepository(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }
    private int Firma()
    {
        // `is not > 0` is also true when FirmenModel is null, so no selection and an id of 0 or
        // less both throw.
        if (_db.FirmenModel?.Id is not > 0) throw new InvalidOperationException("Bitte zuerst eine Firma auswählen.");
        return _db.FirmenModel.Id;
    }

    public async Task<List<DfvFormularDatensatz>> GetListAsync()
    {
        var firma = Firma();
        await _db.EnsureSessionValidAsync();
        var result = new List<DfvFormularDatensatz>();
        var start = 0;
        // Pages of 500 are ordered by year, then id, both descending, so the order is fixed across
        // pages. A page shorter than 500 ends the loop, and an exact multiple of 500 costs one
        // extra empty request.
        while (true)
        {
            var page = await _db.Client.From<DfvFormularDatensatz>()
                .Where(x => x.FirmaId == firma)
                .Order(x => x.Jahr, Constants.Ordering.Descending)
                .Order(x => x.Id, Constants.Ordering.Descending)
                .Range(start, start + 499).Get();
            result.AddRange(page.Models);
            if (page.Models.Count < 500) return result;
            start += 500;
        }
    }
    public async Task<DfvFormularDatensatz> AddAsync(DfvFormularDatensatz stand)
    {
        ArgumentNullException.ThrowIfNull(stand);
        var firma = Firma();
        // A record of another company is rejected before any network call.
        if (stand.FirmaId != firma)
            throw new InvalidOperationException("Der Dauerfrist-Arbeitsstand gehört zu einer anderen Firma.");
        var user = _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;
        await _db.EnsureSessionValidAsync();
        // The caller's object is not changed; Id and SpeicherVersion are reset on the copy, so the
        // values passed in are not sent.
        var entity = Kopie(stand, firma, user);
        entity.Id = 0;
        entity.SpeicherVersion = 0;
        entity.GeaendertAm = DateTime.UtcNow;
        var response = await _db.Client.From<DfvFormularDatensatz>().Insert(entity);
        // Anything other than exactly one returned row is treated as a failed save.
        if (response.Models.Count != 1)
            throw new InvalidOperationException("Der Dauerfrist-Arbeitsstand konnte nicht eindeutig gespeichert werden.");
        return response.Models[0];
    }

    public async Task UpdateAsync(DfvFormularDatensatz stand)
    {
        ArgumentNullException.ThrowIfNull(stand);
        var firma = Firma();
        if (stand.FirmaId != firma)
            throw new InvalidOperationException("Der Dauerfrist-Arbeitsstand gehört zu einer anderen Firma.");
        var user = _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;
        // Captured before the await, so the filter and the increment use the version the caller
        // loaded.
        var erwartet = stand.SpeicherVersion;
        await _db.EnsureSessionValidAsync();
        var entity = Kopie(stand, firma, user);
        // Example: the caller holds version 3, so the filter needs version 3 and the write stores
        // 4. If another save already wrote 4, no row matches and DBConcurrencyException follows.
        entity.SpeicherVersion = checked(erwartet + 1);
        entity.GeaendertAm = DateTime.UtcNow;
        var response = await _db.Client.From<DfvFormularDatensatz>()
            .Where(x => x.Id == stand.Id)
            .Where(x => x.FirmaId == firma)
            .Where(x => x.Jahr == stand.Jahr)
            .Where(x => x.SpeicherVersion == erwartet)
            .Update(entity);
        if (response.Models.Count != 1)
            throw new DBConcurrencyException("Der Dauerfrist-Arbeitsstand wurde inzwischen geändert. Ihre Eingaben bleiben geöffnet; bitte die neue Fassung vergleichen.");
        // The caller's object gets the new version only after a confirmed single-row update, so a
        // failed save can be retried with the old version.
        stand.SpeicherVersion = response.Models[0].SpeicherVersion;
        stand.GeaendertAm = entity.GeaendertAm;
    }
    /// <summary>
    /// The company and user always come from the session, never from the passed record.
    /// </summary>
    private static DfvFormularDatensatz Kopie(DfvFormularDatensatz s, int firma, Guid user) => new()
    {
        Id = s.Id, FirmaId = firma, Jahr = s.Jahr, ErstelltAm = s.ErstelltAm,
        GeaendertAm = s.GeaendertAm, UserId = user,
        FormularStandJson = s.FormularStandJson, SpeicherVersion = s.SpeicherVersion
    };
}
