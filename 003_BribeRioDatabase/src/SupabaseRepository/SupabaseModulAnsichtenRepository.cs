/*
 * Reads and writes saved module views through the Supabase client held by a DatabaseSupabase
 * instance. Every method first awaits EnsureSessionValidAsync(false) and then sends one query
 * against the ModulAnsicht table. Inserts take their company and owner from the session state of
 * that shared instance, while reads filter only by module name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.Database.Analyse.Ki;
using BribeRio.SharedModels.Ansichten;

namespace BribeRio.Database.SupabaseRepository
{
    /// <summary>Cloud-Repository fuer Modulansichten.</summary>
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
                await _db.EnsureSessionValidAsync(false);

                var r = await _db.Client.From<ModulAnsicht>()
                    .Where(x => x.Modul == modul)
                    .Order(x => x.Name, Supabase.Postgrest.Constants.Ordering.Ascending)
                    .Get(ct);

                return r.Models;
            }
            catch (Exception)
            {
                // Any failure, including cancellation through ct, yields an empty list, so callers
                // see the same result as for a module that has no views.
                return Array.Empty<ModulAnsicht>();
            }
        }

        public async Task<ModulAnsicht> AddAsync(ModulAnsicht a, CancellationToken ct = default)
        {
            await _db.EnsureSessionValidAsync(false);

            // Without a loaded company the view is stored with FirmaId 0, and without a current
            // user it is stored with an empty Guid as owner.
            a.FirmaId = _db.FirmenModel?.Id ?? 0;
            a.OwnerUserId = _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

            var r = await _db.Client.From<ModulAnsicht>().Insert(a, cancellationToken: ct);
            // The caller's object is returned, not the inserted row: only the server-assigned Id
            // and timestamps are copied back, and if the insert returns no row they keep their
            // previous values.
            var e = r.Models.FirstOrDefault();
            if (e != null)
            {
                a.Id = e.Id;
                a.Erstellt = e.Erstellt;
                a.Geaendert = e.Geaendert;
            }
            return a;
        }

        public async Task UpdateAsync(ModulAnsicht a, CancellationToken ct = default)
        {
            await _db.EnsureSessionValidAsync(false);
            // The change time is set locally in UTC before sending, so the stored value comes from
            // this machine's clock.
            a.Geaendert = DateTime.UtcNow;

            await _db.Client.From<ModulAnsicht>()
                .Where(x => x.Id == a.Id)
                .Update(a, cancellationToken: ct);
        }

        public async Task DeleteAsync(long id, CancellationToken ct = default)
        {
            await _db.EnsureSessionValidAsync(false);

            await _db.Client.From<ModulAnsicht>()
                .Where(x => x.Id == id)
                .Delete(cancellationToken: ct);
        }
    }
}
