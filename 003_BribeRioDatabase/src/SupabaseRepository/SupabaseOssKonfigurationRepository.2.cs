/*
 * Loads and saves a company's OSS configuration record and its VAT rate rows through the Supabase
 * client, with the company taken from the current database session. Each method that queries first
 * calls EnsureSessionValidAsync. LadeStandAsync combines the single configuration row and the
 * ordered rate rules through OssKonfigurationsMapper. Both save methods do a read-then-write
 * upsert: they look up an existing row, insert if none is found, and otherwise copy its Id and
 * update by that Id.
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
	/// Supabase-Implementierung der OSS-Konfiguration.
	/// </summary>
	public sealed class SupabaseOssKonfigurationRepository : IOssKonfigurationRepository
	{
		private readonly DatabaseSupabase _db;

		public SupabaseOssKonfigurationRepository(DatabaseSupabase db)
		{
			_db = db ?? throw new ArgumentNullException(nameof(db));
		}

		/// <summary>
		/// Falls back to 0 when no company model is loaded, so queries then filter on company id 0.
		/// </summary>
		private int FirmaId => _db.FirmenModel?.Id ?? 0;
		/// <summary>
		/// Serves as the author when callers pass a null user name; with no current user this is
		/// Guid.Empty as a string.
		/// </summary>
		private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

		public async Task<OssKonfiguration> LadeAsync()
		{
			await _db.EnsureSessionValidAsync();

			// Copied into a local so the Where expression captures a plain value instead of
			// reading the property.
			var firmaId = FirmaId;
			var result = await _db.Client
				.From<OssKonfiguration>()
				.Where(x => x.FirmaId == firmaId)
				.Limit(1)
				.Get();

			// Null when the company has no configuration row yet; SpeichereAsync uses this to
			// decide between insert and update.
			return result.Models?.FirstOrDefault();
		}

		public async Task<OssKonfigurationsStand> LadeStandAsync()
		{
			var satz = await LadeAsync();
			var regeln = await LadeSteuersaetzeAsync();
			return OssKonfigurationsMapper.Entpacke(satz, regeln);
		}

		public async Task<OssKonfiguration> SpeichereAsync(OssKonfigurationsStand stand, string benutzer)
		{
			if (stand == null) throw new ArgumentNullException(nameof(stand));

			await _db.EnsureSessionValidAsync();

			// The timestamp is taken in UTC.
			var neu = OssKonfigurationsMapper.Packe(stand, FirmaId, benutzer ?? UserId.ToString(), DateTime.UtcNow);

			var bestehend = await LadeAsync();
			if (bestehend == null)
			{
				var insert = await _db.Client.From<OssKonfiguration>().Insert(neu);
				// Falls back to the packed object when the response carries no model.
				return insert.Models?.FirstOrDefault() ?? neu;
			}

			// Reusing the existing Id makes the update overwrite that row instead of adding a
			// second configuration for the company.
			neu.Id = bestehend.Id;
			var id = neu.Id;
			var update = await _db.Client
				.From<OssKonfiguration>()
				.Where(x => x.Id == id)
				.Update(neu);

			return update.Models?.FirstOrDefault() ?? neu;
		}

		public async Task<IReadOnlyList<VatRateRule>> LadeSteuersaetzeAsync()
		{
			await _db.EnsureSessionValidAsync();

			var firmaId = FirmaId;
			var result = await _db.Client
				.From<OssSteuersatzZeile>()
				.Where(x => x.FirmaId == firmaId)
				.Order("land", Supabase.Postgrest.Constants.Ordering.Ascending)
				.Order("gueltig_ab", Supabase.Postgrest.Constants.Ordering.Descending)
				.Get();

			return (result.Models ?? new List<OssSteuersatzZeile>())
				.Select(z => z.ZuRegel())
				.ToList();
		}

		public async Task<VatRateRule> SpeichereSteuersatzAsync(VatRateRule regel, string benutzer)
		{
			await _db.EnsureSessionValidAsync();

			var zeile = OssSteuersatzZeile.AusRegel(regel, FirmaId);
			zeile.ErstelltVon = benutzer ?? UserId.ToString();

			// These five values form the lookup key, so a rule with the same company, country,
			// category, rate kind and valid-from date replaces the existing row.
			var firmaId = zeile.FirmaId;
			var land = zeile.Land;
			var kat = zeile.VatKategorie;
			var art = zeile.VatSatzart;
			var ab = zeile.GueltigAb;

			var bestehend = (await _db.Client
				.From<OssSteuersatzZeile>()
				.Where(x => x.FirmaId == firmaId && x.Land == land &&
				            x.VatKategorie == kat && x.VatSatzart == art &&
				            x.GueltigAb == ab)
				.Limit(1)
				.Get()).Models?.FirstOrDefault();

			if (bestehend == null)
			{
				var insert = await _db.Client
					.From<OssSteuersatzZeile>()
					.Insert(zeile);
				return (insert.Models?.FirstOrDefault() ?? zeile).ZuRegel();
			}

			zeile.Id = bestehend.Id;
			var id = zeile.Id;
			var update = await _db.Client
				.From<OssSteuersatzZeile>()
				.Where(x => x.Id == id)
				.Update(zeile);

			return (update.Models?.FirstOrDefault() ?? zeile).ZuRegel();
		}

		public async Task<bool> LoescheSteuersatzAsync(long id)
		{
			await _db.EnsureSessionValidAsync();

			var firmaId = FirmaId;
			await _db.Client
				.From<OssSteuersatzZeile>()
				.Where(x => x.FirmaId == firmaId && x.Id == id)
				.Delete();

			// Returns true whether or not a row matched; the company filter limits the delete to
			// the current company's rows.
			return true;
		}
	}
}
