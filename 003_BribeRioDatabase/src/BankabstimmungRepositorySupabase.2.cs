/*
 * Reads and writes bank reconciliations and their imported transactions in Supabase, always
 * filtered by or stamped with the firm of the current session. Each method first makes sure the
 * session is valid, then queries through the shared client of the injected database object. Status
 * changes and matching load the row under the firm filter first and return silently when it is not
 * found, so an id belonging to another firm changes nothing. Deleting removes a reconciliation's
 * transactions before the reconciliation itself.
 */
using BribeRio.SharedModels;
using Supabase.Postgrest;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    public class BankabstimmungRepositorySupabase : IBankabstimmungRepository
    {
        private readonly DatabaseSupabase _db;

        /// <summary>
        /// Falls back to 0 when no firm is loaded, so queries then match only rows with firm id 0;
        /// UserId likewise falls back to an empty Guid.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;
        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        public BankabstimmungRepositorySupabase(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        public async Task<ObservableCollection<BankAbstimmungModel>> GetAbstimmungenAsync()
        {
            await _db.EnsureSessionValidAsync();
            // Sorted by import date descending, so the latest import comes first.
            var result = await _db.Client.From<BankAbstimmungModel>()
                .Where(x => x.FirmaId == FirmaId)
                .Order(x => x.ImportDatum, Constants.Ordering.Descending)
                .Get();
            return new ObservableCollection<BankAbstimmungModel>(result.Models);
        }

        public async Task<BankAbstimmungModel> AddAbstimmungAsync(BankAbstimmungModel m)
        {
            await _db.EnsureSessionValidAsync();
            m.FirmaId = FirmaId;
            m.UserId = UserId;
            // A default date means the caller set none, so the current local time is used.
            if (m.ImportDatum == default) m.ImportDatum = DateTime.Now;
            var result = await _db.Client.From<BankAbstimmungModel>().Insert(m);
            // First throws when the insert returns no row; the generated id is written back onto
            // the caller's instance, and that instance is returned instead of the server copy.
            var inserted = result.Models.First();
            m.Id = inserted.Id;
            return m;
        }

        public async Task UpdateAbstimmungStatusAsync(int id, BankAbstimmungStatus status)
        {
            await _db.EnsureSessionValidAsync();
            // Loading with the firm filter before updating ensures only rows of the current firm
            // are changed, because the update itself filters by id alone.
            var list = await _db.Client.From<BankAbstimmungModel>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId).Get();
            var m = list.Models.FirstOrDefault();
            if (m == null) return;
            m.Status = status;
            await _db.Client.From<BankAbstimmungModel>().Where(x => x.Id == id).Update(m);
        }

        public async Task DeleteAbstimmungAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            // Transaktionen der Abstimmung zuerst löschen
            await _db.Client.From<BankTransaktionModel>()
                .Where(x => x.AbstimmungId == id && x.FirmaId == FirmaId)
                .Delete();
            await _db.Client.From<BankAbstimmungModel>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Delete();
        }

        public async Task<ObservableCollection<BankTransaktionModel>> GetTransaktionenAsync(int abstimmungId)
        {
            await _db.EnsureSessionValidAsync();
            var result = await _db.Client.From<BankTransaktionModel>()
                .Where(x => x.AbstimmungId == abstimmungId && x.FirmaId == FirmaId)
                .Order(x => x.Datum, Constants.Ordering.Ascending)
                .Get();
            return new ObservableCollection<BankTransaktionModel>(result.Models);
        }

        public async Task AddTransaktionenBatchAsync(List<BankTransaktionModel> items)
        {
            await _db.EnsureSessionValidAsync();
            foreach (var x in items)
            {
                x.FirmaId = FirmaId;
                x.UserId = UserId;
            }
            // IDs je Datensatz übernehmen.
            var result = await _db.Client.From<BankTransaktionModel>().Insert(items);
            // Ids are matched by position, which relies on the insert returning rows in input
            // order; the loop stops at the shorter of the two lists.
            for (int i = 0; i < result.Models.Count && i < items.Count; i++)
                items[i].Id = result.Models[i].Id;
        }

        public async Task AbgleichenAsync(int transaktionId, int belegId)
        {
            await _db.EnsureSessionValidAsync();
            var list = await _db.Client.From<BankTransaktionModel>()
                .Where(x => x.Id == transaktionId && x.FirmaId == FirmaId).Get();
            var m = list.Models.FirstOrDefault();
            if (m == null) return;
            // The receipt id and the matched flag are always set together here and are cleared
            // together in LoescheAbgleichAsync.
            m.AbgeglichenMitBelegId = belegId;
            m.Abgeglichen = true;
            await _db.Client.From<BankTransaktionModel>().Where(x => x.Id == transaktionId).Update(m);
        }

        public async Task LoescheAbgleichAsync(int transaktionId)
        {
            await _db.EnsureSessionValidAsync();
            var list = await _db.Client.From<BankTransaktionModel>()
                .Where(x => x.Id == transaktionId && x.FirmaId == FirmaId).Get();
            var m = list.Models.FirstOrDefault();
            if (m == null) return;
            m.AbgeglichenMitBelegId = null;
            m.Abgeglichen = false;
            await _db.Client.From<BankTransaktionModel>().Where(x => x.Id == transaktionId).Update(m);
        }
    }
}
