/*
 * Keeps the yearly VAT form working state of the current company in a Supabase table, with paged
 * listing, insert, and a guarded update. Every public method first resolves the company from the
 * current company model and fails before any network call if none is set. Insert and update both
 * write a copy built by Kopie, which takes the company and user from the current context rather
 * than from the caller's object. The update uses SpeicherVersion as an optimistic lock: it changes
 * a row only while the stored version still equals the caller's version, and then writes the new
 * version back into the caller's object.
 */
using System.Data;
using BribeRio.SharedModels;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Exceptions;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>Supabase/PostgreSQL-Speicher des arbeitsvollständigen UStG19-Jahresstands.</summary>
public sealed class SupabaseUStJahrFormularRepository : IUStJahrFormularRepository
{
    private readonly DatabaseSupabase _db;

    public SupabaseUStJahrFormularRepository(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    private int Firma()
    {
        // The pattern is true for a null model and for an ID of zero or below.
        if (_db.FirmenModel?.Id is not > 0)
        {
            throw new InvalidOperationException("Bitte zuerst eine Firma auswählen.");
        }

        return _db.FirmenModel.Id;
    }

    public async Task<List<UStJahrFormularDatensatz>> GetListAsync()
    {
        var firma = Firma();
        await _db.EnsureSessionValidAsync();
        var result = new List<UStJahrFormularDatensatz>();
        var start = 0;
        // Fetches pages of 500, ordered by year and then ID, both descending, until a page comes
        // back short. With exactly 1000 rows, two full pages are followed by a third request that
        // returns 0 rows and ends the loop.
        while (true)
        {
            var response = await _db.Client
                .From<UStJahrFormularDatensatz>()
                .Where(x => x.FirmaId == firma)
                .Order(x => x.Jahr, Ordering.Descending)
                .Order(x => x.Id, Ordering.Descending)
                .Range(start, start + 499)
                .Get();
            result.AddRange(response.Models);
            if (response.Models.Count < 500)
            {
                return result;
            }
            start += 500;
        }
    }

    public async Task<UStJahrFormularDatensatz> AddAsync(UStJahrFormularDatensatz stand)
    {
        ArgumentNullException.ThrowIfNull(stand);
        var firma = Firma();
        // With no current user, Guid.Empty is stored as the user.
        var user = _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;
        await _db.EnsureSessionValidAsync();
        var entity = Kopie(stand, firma, user);
        // ID and version are reset, so any values on the caller's object are ignored. The caller's
        // object itself stays unchanged, and the inserted row comes back as a new object.
        entity.Id = 0;
        entity.SpeicherVersion = 0;
        entity.GeaendertAm = DateTime.UtcNow;
        var response = await _db.Client
            .From<UStJahrFormularDatensatz>()
            .Insert(entity);
        if (response.Models.Count != 1)
        {
            throw new InvalidOperationException("Der Jahresarbeitsstand konnte nicht eindeutig gespeichert werden.");
        }
        return response.Models[0];
    }

    public async Task UpdateAsync(UStJahrFormularDatensatz stand)
    {
        ArgumentNullException.ThrowIfNull(stand);
        var firma = Firma();
        // The stored row must already belong to the current company; the copy could not move it to
        // another one anyway.
        if (stand.FirmaId != firma)
        {
            throw new InvalidOperationException("Der Jahresarbeitsstand gehört zu einer anderen Firma.");
        }
        var user = _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;
        // The expected version is taken before the copy so that it can serve as the match
        // condition.
        var erwartet = stand.SpeicherVersion;
        await _db.EnsureSessionValidAsync();
        var entity = Kopie(stand, firma, user);
        // An overflow throws instead of wrapping to a negative version.
        entity.SpeicherVersion = checked(erwartet + 1);
        entity.GeaendertAm = DateTime.UtcNow;
        // All four conditions must match. If the stand carries version 3 but the row already holds
        // 4, no row is updated and the count check throws DBConcurrencyException.
        var response = await _db.Client
            .From<UStJahrFormularDatensatz>()
            .Where(x => x.Id == stand.Id)
            .Where(x => x.FirmaId == firma)
            .Where(x => x.Jahr == stand.Jahr)
            .Where(x => x.SpeicherVersion == erwartet)
            .Update(entity);
        if (response.Models.Count != 1)
        {
            throw new DBConcurrencyException(
                "Der Jahresarbeitsstand wurde inzwischen geändert. Ihre Eingaben bleiben geöffnet; bitte die neue Fassung vergleichen.");
        }
        // The new version is written back, e.g. 3 becomes 4, so the next save from the same object
        // matches the stored row.
        stand.SpeicherVersion = response.Models[0].SpeicherVersion;
        stand.GeaendertAm = entity.GeaendertAm;
    }

    /// <summary>
    /// ErstelltAm and the JSON state come from the caller; FirmaId and UserId come from the current
    /// context.
    /// </summary>
    private static UStJahrFormularDatensatz Kopie(UStJahrFormularDatensatz s, int firma, Guid user)
    {
        return new UStJahrFormularDatensatz
        {
            Id = s.Id,
            FirmaId = firma,
            Jahr = s.Jahr,
            ErstelltAm = s.ErstelltAm,
            GeaendertAm = s.GeaendertAm,
            UserId = user,
            FormularStandJson = s.FormularStandJson,
            SpeicherVersion = s.SpeicherVersion,
        };
    }
}
