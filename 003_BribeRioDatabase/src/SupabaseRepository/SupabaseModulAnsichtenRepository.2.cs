/*
 * Loads, inserts, updates and deletes saved module views stored in Supabase. Every method
 * refreshes the session before it queries. Reading swallows any exception and returns an empty
 * list, while the write methods let errors reach the caller. AddAsync fills in the company and
 * owner from the session and copies the server-assigned id and timestamps back onto the object it
 * was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels.Ansichten;
using BribeRio.Database.Analyse.Ki;

namespace BribeRio.Database.SupabaseRepository
{
    public sealed class SupabaseModulAnsichtenRepository : IModulAnsichtenRepository
    {
        private readonly DatabaseSupabase _db;

        public SupabaseModulAnsichtenRepository(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        public async Task<IReadOnlyList<ModulAnsicht>> GetAnsichtenAsync(string modul, CancellationToken ct = default)
        {
            try
            {
                await _db.EnsureSessionValidAsync();
                // The query filters only by module name and sorts the views by name.
                return (await _db.Client.From<ModulAnsicht>()
                    .Where(x => x.Modul == modul)
                    .Order(x => x.Name, Supabase.Postgrest.Constants.Ordering.Ascending)
                    .Get(ct)).Models;
            }
            catch (Exception) { return Array.Empty<ModulAnsicht>(); }
        }

        public async Task<ModulAnsicht> AddAsync(ModulAnsicht a, CancellationToken ct = default)
        {
            await _db.EnsureSessionValidAsync();
            // Falls back to company 0 when no company model is loaded and to Guid.Empty when there
            // is no current user.
            a.FirmaId = _db.FirmenModel?.Id ?? 0;
            a.OwnerUserId = _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;
            var model = (await _db.Client.From<ModulAnsicht>().Insert(a, null, ct)).Models
                .FirstOrDefault();
            // If the insert returns no row, the object comes back with its id and timestamps left
            // unchanged.
            if (model != null)
            {
                a.Id = model.Id;
                a.Erstellt = model.Erstellt;
                a.Geaendert = model.Geaendert;
            }
            return a;
        }

        public async Task UpdateAsync(ModulAnsicht a, CancellationToken ct = default)
        {
            await _db.EnsureSessionValidAsync();
            // The change time is set locally in UTC and sent along with the update.
            a.Geaendert = DateTime.UtcNow;
            // The row is matched only by the view's Id.
            await _db.Client.From<ModulAnsicht>().Where(x => x.Id == a.Id).Update(a, null, ct);
        }

        public async Task DeleteAsync(long id, CancellationToken ct = default)
        {
            await _db.EnsureSessionValidAsync();
            await _db.Client.From<ModulAnsicht>().Where(x => x.Id == id).Delete(null, ct);
        }
    }
}
