/*
 * Loads and saves the OSS settings and VAT rate rules of the current company through the Supabase
 * client. The settings are one row per company, found by FirmaId and converted to and from
 * OssKonfigurationsStand by OssKonfigurationsMapper. The four-eyes flag is written in a separate
 * update only when it changes. Rate rules are stored as OssSteuersatzZeile rows keyed by company,
 * country, category, rate type and effective date, so saving a rule with an existing key updates
 * that row, and removing a rule deletes every row with its key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.SharedModels.Tax;
using BribeRio.Database.SqlRepository;

namespace BribeRio.Database.SupabaseRepository
{
    public sealed class SupabaseOssKonfigurationRepository : IOssKonfigurationRepository
    {
        private readonly DatabaseSupabase _db;

        public SupabaseOssKonfigurationRepository(DatabaseSupabase db)
            => _db = db ?? throw new ArgumentNullException(nameof(db));

        private int FirmaId => _db.FirmenModel?.Id ?? 0;
        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        /// <inheritdoc />
        public async Task<OssKonfiguration?> LadeAsync()
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            var r = await _db.Client.From<OssKonfiguration>()
                .Where(x => x.FirmaId == firmaId).Limit(1).Get();
            // Returns null when the company has no settings row yet; with no company loaded, the
            // lookup uses FirmaId 0.
            return r.Models?.FirstOrDefault();
        }

        /// <inheritdoc />
        public async Task<OssKonfigurationsStand> LadeStandAsync()
        {
            // The two loads run one after the other, and each checks the session again; a missing
            // settings row is passed to the mapper as null.
            var satz = await LadeAsync();
            var regeln = await LadeSteuersaetzeAsync();
            return OssKonfigurationsMapper.Entpacke(satz, regeln);
        }

        /// <inheritdoc />
        public async Task<OssKonfiguration> SpeichereAsync(OssKonfigurationsStand stand, string benutzer)
        {
            if (stand == null) throw new ArgumentNullException(nameof(stand));
            await _db.EnsureSessionValidAsync();
            // A null benutzer is replaced by the current user id as a string.
            var neu = OssKonfigurationsMapper.Packe(stand, FirmaId, benutzer ?? UserId.ToString(), DateTime.UtcNow);
            var bisher = await LadeAsync();
            // With no stored row, the previous flag counts as false, so a new configuration
            // triggers the separate flag write only when it enables the four-eyes rule.
            bool vierAugenBisher = bisher?.VierAugenPflicht ?? false;

            OssKonfiguration gespeichert;
            if (bisher == null)
            {
                var ins = await _db.Client.From<OssKonfiguration>().Insert(neu);
                gespeichert = ins.Models?.FirstOrDefault() ?? neu;
            }
            else
            {
                // The update reuses the stored row's Id, so the existing row is overwritten and no
                // second row is created.
                neu.Id = bisher.Id;
                long id = neu.Id;
                var upd = await _db.Client.From<OssKonfiguration>()
                    .Where(x => x.Id == id)
                    .Update(neu);
                gespeichert = upd.Models?.FirstOrDefault() ?? neu;
            }

            // Das Vier-Augen-Prinzip wird nur bei einer Aenderung geschrieben. Hat die
            // Cloud-Datenbank die Spalte noch nicht, ist das ein eigenstaendiger
            // Teilfehler; die uebrigen OSS-Einstellungen sind dann bereits gespeichert.
            if (stand.VierAugenPflicht != vierAugenBisher)
                await SetzeVierAugenPflichtAsync(gespeichert.Id, stand.VierAugenPflicht);
            // The returned object carries the requested flag even when the separate write was
            // skipped because nothing changed.
            gespeichert.VierAugenPflicht = stand.VierAugenPflicht;
            return gespeichert;
        }

        private async Task SetzeVierAugenPflichtAsync(long id, bool an)
        {
            int firmaId = FirmaId;
            try
            {
                // Filters by both id and company, so only this company's row can be changed.
                await _db.Client.From<OssKonfiguration>()
                    .Where(x => x.Id == id)
                    .Where(x => x.FirmaId == firmaId)
                    .Set(x => x.VierAugenPflicht, an)
                    .Update();
            }
            catch (Exception ex)
            {
                // Any failure is rethrown with the original as inner exception; by then the main
                // insert or update has already completed.
                throw new InvalidOperationException(
                    "Das Vier-Augen-Prinzip konnte nicht gespeichert werden. Die uebrigen " +
                    "OSS-Einstellungen sind gespeichert. Vermutlich fehlt in der Cloud-Datenbank " +
                    "die Spalte oss_konfiguration.vier_augen_pflicht " +
                    "(Migration 281_OssVierAugenPflicht_Supabase.pgsql).", ex);
            }
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<VatRateRule>> LadeSteuersaetzeAsync()
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            // Sorted by country, then newest effective date first within each country, before each
            // row is turned into a VatRateRule.
            var r = await _db.Client.From<OssSteuersatzZeile>()
                .Where(x => x.FirmaId == firmaId)
                .Order("land", Supabase.Postgrest.Constants.Ordering.Ascending)
                .Order("gueltig_ab", Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();
            return (r.Models ?? new List<OssSteuersatzZeile>()).Select(z => z.ZuRegel()).ToList();
        }

        /// <inheritdoc />
        public async Task<VatRateRule> SpeichereSteuersatzAsync(VatRateRule regel, string benutzer)
        {
            await _db.EnsureSessionValidAsync();
            var zeile = OssSteuersatzZeile.AusRegel(regel, FirmaId);
            zeile.ErstelltVon = benutzer ?? UserId.ToString();
            // Fachlicher Schlüssel: ein Stichtag darf nur genau einmal vorkommen.
            int firmaId = zeile.FirmaId;
            string land = zeile.Land;
            string kat = zeile.VatKategorie!;
            string art = zeile.VatSatzart!;
            DateTime ab = zeile.GueltigAb;
            // Looks up a row with the same business key: if one is found it is updated in place
            // under its Id, otherwise a new row is inserted, so saving the same rule twice leaves
            // one row.
            var vorhanden = await _db.Client.From<OssSteuersatzZeile>()
                .Where(x => x.FirmaId == firmaId).Where(x => x.Land == land)
                .Where(x => x.VatKategorie == kat).Where(x => x.VatSatzart == art)
                .Where(x => x.GueltigAb == ab).Limit(1).Get();
            var bisher = vorhanden.Models?.FirstOrDefault();
            if (bisher == null)
            {
                var ins = await _db.Client.From<OssSteuersatzZeile>().Insert(zeile);
                return (ins.Models?.FirstOrDefault() ?? zeile).ZuRegel();
            }
            zeile.Id = bisher.Id;
            long id = zeile.Id;
            var upd = await _db.Client.From<OssSteuersatzZeile>()
                .Where(x => x.Id == id).Update(zeile);
            return (upd.Models?.FirstOrDefault() ?? zeile).ZuRegel();
        }

        /// <inheritdoc />
        public async Task<bool> LoescheSteuersatzAsync(long id)
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            // Der Filter auf firma_id ist Pflicht.
            await _db.Client.From<OssSteuersatzZeile>()
                .Where(x => x.FirmaId == firmaId && x.Id == id)
                .Delete();
            // Returns true whether or not a row matched the id.
            return true;
        }

        /// <inheritdoc />
        public async Task<bool> EntferneSteuersatzAsync(VatRateRule regel)
        {
            if (regel == null) throw new ArgumentNullException(nameof(regel));
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            // The key is rebuilt from the rule: the country is uppercased with invariant culture
            // (null becomes empty), category and rate type are used as their ToString names, and
            // only the date part of EffectiveFrom is kept.
            string land = (regel.Country ?? string.Empty).ToUpperInvariant();
            string kat = regel.VatCategory.ToString();
            string art = regel.RateType.ToString();
            DateTime ab = regel.EffectiveFrom.Date;
            // Das logische Regelobjekt ist an den fachlichen Schlüssel gebunden, nicht
            // an die Zeilen-ID: ein Stichtag bleibt höchstens einmal vorhanden.
            var r = await _db.Client.From<OssSteuersatzZeile>()
                .Where(x => x.FirmaId == firmaId).Where(x => x.Land == land)
                .Where(x => x.VatKategorie == kat).Where(x => x.VatSatzart == art)
                .Get();
            // The date is compared here rather than in the query, using only the date part of each
            // stored GueltigAb, so a rule effective at noon matches a row stored at midnight of
            // the same day.
            var treffer = (r.Models ?? new List<OssSteuersatzZeile>())
                .Where(z => z.GueltigAb.Date == ab).Select(z => z.Id).ToList();
            // Each match is deleted by its own call, which filters by company again.
            foreach (var idO in treffer)
            {
                await LoescheSteuersatzAsync(idO);
            }
            // False means no row had this key, so nothing was deleted.
            return treffer.Count > 0;
        }
    }
}
