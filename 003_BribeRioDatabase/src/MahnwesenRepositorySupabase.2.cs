/*
 * Reads and writes Mahnung records for the current firm through the Supabase Postgrest client,
 * converting between MahnungModel and MahnungVersandSupabaseModel with ToModel and FromModel.
 * Every method first awaits EnsureSessionValidAsync on the shared DatabaseSupabase and then runs a
 * single query against its Client. Firm and user identity are read from that same object on each
 * call, so they follow whatever firm and user it currently holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using Supabase;

namespace BribeRio.Database
{
    public class MahnwesenRepositorySupabase : IMahnwesenRepository
    {
        private readonly DatabaseSupabase _db;
        /// <summary>
        /// Falls back to 0 when no firm is loaded, so queries then filter on FirmaId 0.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;
        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        public MahnwesenRepositorySupabase(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        // ------------------------------------------------------------------
        // Laden
        // ------------------------------------------------------------------

        public async Task<System.Collections.ObjectModel.ObservableCollection<MahnungModel>> GetMahnungenAsync()
        {
            // The session check runs before each query so the client is not used without a valid
            // session.
            await _db.EnsureSessionValidAsync();

            var result = await _db.Client
                .From<MahnungVersandSupabaseModel>()
                .Where(x => x.FirmaId == FirmaId)
                .Order(x => x.MahnDatum, Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();

            return new System.Collections.ObjectModel.ObservableCollection<MahnungModel>(
                result.Models.Select(m => m.ToModel()).ToList());
        }

        // ------------------------------------------------------------------
        // Hinzufügen
        // ------------------------------------------------------------------

        public async Task<MahnungModel> AddMahnungAsync(MahnungModel m)
        {
            await _db.EnsureSessionValidAsync();

            var entity = MahnungVersandSupabaseModel.FromModel(m);
            // FirmaId and UserId are overwritten from the current context, whatever values m
            // carried.
            entity.FirmaId = FirmaId;
            entity.UserId = UserId;

            var result = await _db.Client
                .From<MahnungVersandSupabaseModel>()
                .Insert(entity);

            // First() throws InvalidOperationException if the insert returns no row.
            var inserted = result.Models.First();
            // The database-assigned Id is copied back into the caller's instance, which is then
            // returned.
            m.Id = inserted.Id;
            m.FirmaId = inserted.FirmaId;
            m.UserId = inserted.UserId;
            return m;
        }

        // ------------------------------------------------------------------
        // Aktualisieren
        // ------------------------------------------------------------------

        public async Task UpdateMahnungAsync(MahnungModel m)
        {
            await _db.EnsureSessionValidAsync();

            var entity = MahnungVersandSupabaseModel.FromModel(m);
            // Only FirmaId is reset here; UserId keeps the value FromModel produced.
            entity.FirmaId = FirmaId;

            await _db.Client
                .From<MahnungVersandSupabaseModel>()
                .Where(x => x.Id == entity.Id)
                .Update(entity);
        }

        // ------------------------------------------------------------------
        // Löschen
        // ------------------------------------------------------------------

        public async Task DeleteMahnungAsync(int id)
        {
            await _db.EnsureSessionValidAsync();

            await _db.Client
                .From<MahnungVersandSupabaseModel>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Delete();
        }

        // ------------------------------------------------------------------
        // Helfer
        // ------------------------------------------------------------------

        public async Task<List<int>> GetBelegeWithMahnungenAsync()
        {
            await _db.EnsureSessionValidAsync();

            var result = await _db.Client
                .From<MahnungVersandSupabaseModel>()
                .Where(x => x.FirmaId == FirmaId)
                .Filter("status", Supabase.Postgrest.Constants.Operator.Equals, "Offen")
                .Get();

            return result.Models
                .Select(m => m.BelegId)
                .Distinct()
                .ToList();
        }
    }
}
