/*
 * Reads and writes OSS transactions and exchange rates through the Supabase client. Transaction
 * queries and inserts are tied to the current company id, but exchange rates are read and stored
 * without a company filter. Most methods validate the session before their request, although
 * AddTransaktionAsync checks the entry first and SetzeStatusAsync returns early on an empty id
 * list. UpsertWechselkursAsync reuses GetWechselkursAsync to find an existing rate for the same
 * currency, year and quarter, then either inserts a new row or updates the found one.
 */
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels.Tax;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database.SupabaseRepository
{
	/// <summary>
	/// Supabase-Implementierung der OSS-Buchungshistorie.
	/// </summary>
	public sealed class SupabaseOssLedgerRepository : IOssLedgerRepository
	{
		private readonly DatabaseSupabase _db;

		public SupabaseOssLedgerRepository(DatabaseSupabase db)
		{
			_db = db ?? throw new ArgumentNullException(nameof(db));
		}

		/// <summary>
		/// Falls back to 0 when no company model is loaded.
		/// </summary>
		private int FirmaId => _db.FirmenModel?.Id ?? 0;

		public async Task<IReadOnlyList<OssTransaction>> GetTransaktionenAsync(int jahr, int quartal)
		{
			await _db.EnsureSessionValidAsync();

			var firmaId = FirmaId;
			var result = await _db.Client
				.From<OssTransaction>()
				.Where(x => x.FirmaId == firmaId && x.OssJahr == jahr && x.OssQuartal == quartal)
				.Order("steuerstichtag", Supabase.Postgrest.Constants.Ordering.Ascending)
				.Get();

			return result.Models ?? new List<OssTransaction>();
		}

		public async Task<IReadOnlyList<OssTransaction>> GetOffeneTransaktionenAsync(int jahr, int quartal)
		{
			await _db.EnsureSessionValidAsync();

			var firmaId = FirmaId;
			// Status is compared as text, so the enum name of Offen is used as the filter value.
			var offen = nameof(OssTransactionStatus.Offen);
			var result = await _db.Client
				.From<OssTransaction>()
				.Where(x => x.FirmaId == firmaId && x.OssJahr == jahr &&
				            x.OssQuartal == quartal && x.Status == offen)
				.Order("steuerstichtag", Supabase.Postgrest.Constants.Ordering.Ascending)
				.Get();

			return result.Models ?? new List<OssTransaction>();
		}

		public async Task<OssTransaction> GetTransaktionAsync(string belegTyp, string belegNummer, int positionNr)
		{
			await _db.EnsureSessionValidAsync();

			var firmaId = FirmaId;
			// A null document type or number becomes an empty string, so the filter compares
			// against "" rather than null.
			var typ = belegTyp ?? string.Empty;
			var nr = belegNummer ?? string.Empty;

			var result = await _db.Client
				.From<OssTransaction>()
				.Where(x => x.FirmaId == firmaId && x.BelegTyp == typ &&
				            x.BelegNummer == nr && x.PositionNr == positionNr)
				.Order("id", Supabase.Postgrest.Constants.Ordering.Descending)
				.Limit(1)
				.Get();

			return result.Models?.FirstOrDefault();
		}

		public async Task<OssTransaction> AddTransaktionAsync(OssTransaction transaktion)
		{
			if (transaktion == null) throw new ArgumentNullException(nameof(transaktion));

			// Validation runs before the session check, so an invalid entry throws without any
			// database call.
			OssLedgerEintragPruefung.Pruefe(transaktion);

			await _db.EnsureSessionValidAsync();

			// Overwrites whatever company id the caller set, so the row always belongs to the
			// current company.
			transaktion.FirmaId = FirmaId;

			var result = await _db.Client
				.From<OssTransaction>()
				.Insert(transaktion);

			return result.Models?.FirstOrDefault() ?? transaktion;
		}

		public async Task<int> SetzeStatusAsync(IReadOnlyList<long> ids, OssTransactionStatus status)
		{
			// A null or empty list returns 0 without validating the session.
			if (ids == null || ids.Count == 0) return 0;

			await _db.EnsureSessionValidAsync();

			var firmaId = FirmaId;
			var neuerStatus = status.ToString();
			var geaendert = 0;

			// One update request per id, and the count adds up the rows returned, so an id that is
			// missing or belongs to another company adds 0; for ids [5, 6] with only 5 matching,
			// the result is 1.
			foreach (var id in ids)
			{
				var result = await _db.Client
					.From<OssTransaction>()
					.Where(x => x.FirmaId == firmaId && x.Id == id)
					.Set(x => x.Status, neuerStatus)
					.Update();

				geaendert += result.Models?.Count ?? 0;
			}

			return geaendert;
		}

		public async Task<OssExchangeRate> GetWechselkursAsync(string waehrung, int jahr, int quartal)
		{
			await _db.EnsureSessionValidAsync();

			// Uppercasing makes "eur" and "EUR" look up the same rate.
			var w = (waehrung ?? string.Empty).ToUpperInvariant();
			var result = await _db.Client
				.From<OssExchangeRate>()
				.Where(x => x.Waehrung == w && x.Jahr == jahr && x.Quartal == quartal)
				.Order("kurs_datum", Supabase.Postgrest.Constants.Ordering.Descending)
				.Limit(1)
				.Get();

			return result.Models?.FirstOrDefault();
		}

		public async Task<IReadOnlyList<OssExchangeRate>> GetWechselkurseAsync(int jahr, int quartal)
		{
			await _db.EnsureSessionValidAsync();

			var result = await _db.Client
				.From<OssExchangeRate>()
				.Where(x => x.Jahr == jahr && x.Quartal == quartal)
				.Order("waehrung", Supabase.Postgrest.Constants.Ordering.Ascending)
				.Get();

			return result.Models ?? new List<OssExchangeRate>();
		}

		public async Task<OssExchangeRate> UpsertWechselkursAsync(OssExchangeRate kurs)
		{
			if (kurs == null) throw new ArgumentNullException(nameof(kurs));

			await _db.EnsureSessionValidAsync();

			// Normalised before the lookup so the stored code and the lookup key agree.
			kurs.Waehrung = (kurs.Waehrung ?? string.Empty).ToUpperInvariant();

			var bestehend = await GetWechselkursAsync(kurs.Waehrung, kurs.Jahr, kurs.Quartal);
			if (bestehend == null)
			{
				var insert = await _db.Client
					.From<OssExchangeRate>()
					.Insert(kurs);
				return insert.Models?.FirstOrDefault() ?? kurs;
			}

			// Taking the found row's Id makes the update replace the newest rate for that quarter
			// instead of adding another row.
			kurs.Id = bestehend.Id;
			var id = kurs.Id;
			var update = await _db.Client
				.From<OssExchangeRate>()
				.Where(x => x.Id == id)
				.Update(kurs);

			return update.Models?.FirstOrDefault() ?? kurs;
		}
	}
}
