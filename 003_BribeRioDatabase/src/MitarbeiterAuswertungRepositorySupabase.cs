/*
 * Reads and writes an employee's compensation entries, cost entries, notes and compensation audit
 * log through the Supabase Postgrest client held by DatabaseSupabase, and derives monthly and
 * yearly cost figures from them. Every query and insert is scoped to the id of the database's
 * current firm model, read again on each access. Deletes are soft: compensation entries are
 * deactivated, while cost entries and notes are flagged as deleted and hidden by their read
 * methods. Date ranges are mostly filtered in memory after the server query. The aggregate methods
 * combine these reads with the HR month balances from _db.Hr.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.HrAuswertung;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database
{
    public class MitarbeiterAuswertungRepositorySupabase : IMitarbeiterAuswertungRepository
    {
        private readonly DatabaseSupabase _db;

        public MitarbeiterAuswertungRepositorySupabase(DatabaseSupabase db)
        {
            // A null database is rejected at construction, so later members can dereference _db
            // without checks.
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Evaluated on every use, so a change of the current firm takes effect immediately; with
        /// no firm model loaded, 0 is used in both filters and inserts.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;

        // ═════════════ Vergütung ═════════════

        public async Task<List<MitarbeiterVerguetung>> GetVerguetungenAsync(int mitarbeiterId)
        {
            // Returns all entries of the employee, inactive ones included, newest GueltigAb first.
            var response = await _db.Client.From<MitarbeiterVerguetung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.GueltigAb, Ordering.Descending)
                .Get();
            return response.Models;
        }

        public async Task<List<MitarbeiterVerguetung>> GetAktiveVerguetungenAsync(int mitarbeiterId, DateTime stichtag)
        {
            // Only the active flag is filtered on the server; the validity window is checked in
            // memory below.
            var alle = await _db.Client.From<MitarbeiterVerguetung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Where(x => x.IstAktiv == true)
                .Order(x => x.Typ, Ordering.Ascending)
                .Get();

            // Both bounds are inclusive and a null GueltigBis means open-ended, so an entry valid
            // from the 1st with no end counts for any later stichtag.
            return alle.Models
                .Where(v => v.GueltigAb <= stichtag && (v.GueltigBis == null || v.GueltigBis >= stichtag))
                .ToList();
        }

        public async Task<MitarbeiterVerguetung> AddVerguetungAsync(MitarbeiterVerguetung v)
        {
            // Firm id and both timestamps overwrite whatever the caller set, so inserted rows
            // always belong to the current firm.
            v.Firma_Id = FirmaId;
            v.ErstelltAm = DateTime.UtcNow;
            v.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<MitarbeiterVerguetung>().Insert(v);
            return response.Models[0];
        }

        public async Task<MitarbeiterVerguetung> UpdateVerguetungAsync(MitarbeiterVerguetung v)
        {
            // Only GeaendertAm is refreshed; Firma_Id and ErstelltAm are sent as the caller's
            // object holds them.
            v.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<MitarbeiterVerguetung>().Update(v);
            return response.Models[0];
        }

        public async Task DeleteVerguetungAsync(int id)
        {
            // Soft-Delete
            var response = await _db.Client.From<MitarbeiterVerguetung>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            // An unknown id, or one belonging to another firm, is silently ignored.
            if (response.Models.Count > 0)
            {
                var v = response.Models[0];
                // Deactivation hides the entry from GetAktiveVerguetungenAsync and thus from all
                // cost calculations, but GetVerguetungenAsync still lists it.
                v.IstAktiv = false;
                v.GeaendertAm = DateTime.UtcNow;
                await _db.Client.From<MitarbeiterVerguetung>().Update(v);
            }
        }

        // ═════════════ Kosten ═════════════

        public async Task<List<MitarbeiterKostenEintrag>> GetKostenAsync(int mitarbeiterId, DateTime von, DateTime bis)
        {
            var response = await _db.Client.From<MitarbeiterKostenEintrag>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Where(x => x.IstGeloescht == false)
                .Order(x => x.Datum, Ordering.Descending)
                .Get();

            // Comparing .Date ignores the time of day, and both bounds are inclusive; Where keeps
            // the server's Datum-descending order.
            return response.Models
                .Where(k => k.Datum.Date >= von.Date && k.Datum.Date <= bis.Date)
                .ToList();
        }

        public async Task<List<MitarbeiterKostenEintrag>> GetKostenByMonatAsync(int mitarbeiterId, int jahr, int monat)
        {
            // Builds the calendar month; for example, 2024 and 2 give 1 to 29 February. A month
            // outside 1–12 makes the DateTime constructor throw.
            var von = new DateTime(jahr, monat, 1);
            var bis = von.AddMonths(1).AddDays(-1);
            return await GetKostenAsync(mitarbeiterId, von, bis);
        }

        public async Task<List<MitarbeiterKostenEintrag>> GetAlleKostenByMonatAsync(int jahr, int monat)
        {
            var von = new DateTime(jahr, monat, 1);
            var bis = von.AddMonths(1).AddDays(-1);

            // Same month window as GetKostenByMonatAsync, but across all employees of the firm.
            var response = await _db.Client.From<MitarbeiterKostenEintrag>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.IstGeloescht == false)
                .Order(x => x.Datum, Ordering.Descending)
                .Get();

            return response.Models
                .Where(k => k.Datum.Date >= von.Date && k.Datum.Date <= bis.Date)
                .ToList();
        }

        public async Task<MitarbeiterKostenEintrag> AddKostenEintragAsync(MitarbeiterKostenEintrag k)
        {
            k.Firma_Id = FirmaId;
            k.ErstelltAm = DateTime.UtcNow;
            k.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<MitarbeiterKostenEintrag>().Insert(k);
            return response.Models[0];
        }

        public async Task<MitarbeiterKostenEintrag> UpdateKostenEintragAsync(MitarbeiterKostenEintrag k)
        {
            k.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<MitarbeiterKostenEintrag>().Update(k);
            return response.Models[0];
        }

        public async Task DeleteKostenEintragAsync(int id)
        {
            var response = await _db.Client.From<MitarbeiterKostenEintrag>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            if (response.Models.Count > 0)
            {
                var k = response.Models[0];
                // Flagging instead of removing keeps the row, while every cost read filters on
                // IstGeloescht == false.
                k.IstGeloescht = true;
                k.GeaendertAm = DateTime.UtcNow;
                await _db.Client.From<MitarbeiterKostenEintrag>().Update(k);
            }
        }

        // ═════════════ Notizen ═════════════

        public async Task<List<MitarbeiterNotiz>> GetNotizenAsync(int mitarbeiterId)
        {
            var response = await _db.Client.From<MitarbeiterNotiz>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Where(x => x.IstGeloescht == false)
                .Order(x => x.ErstelltAm, Ordering.Descending)
                .Get();
            return response.Models;
        }

        public async Task<MitarbeiterNotiz> AddNotizAsync(MitarbeiterNotiz n)
        {
            n.Firma_Id = FirmaId;
            n.ErstelltAm = DateTime.UtcNow;
            n.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<MitarbeiterNotiz>().Insert(n);
            return response.Models[0];
        }

        public async Task<MitarbeiterNotiz> UpdateNotizAsync(MitarbeiterNotiz n)
        {
            n.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<MitarbeiterNotiz>().Update(n);
            return response.Models[0];
        }

        public async Task DeleteNotizAsync(int id)
        {
            var response = await _db.Client.From<MitarbeiterNotiz>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            if (response.Models.Count > 0)
            {
                var n = response.Models[0];
                // Flagged notes drop out of GetNotizenAsync, which filters on IstGeloescht ==
                // false.
                n.IstGeloescht = true;
                n.GeaendertAm = DateTime.UtcNow;
                await _db.Client.From<MitarbeiterNotiz>().Update(n);
            }
        }

        // ═════════════ Audit-Log ═════════════

        public async Task<List<VerguetungAuditLog>> GetAuditLogAsync(int mitarbeiterId)
        {
            // Returns the employee's log entries newest first; entries are only ever added here,
            // never changed or removed.
            var response = await _db.Client.From<VerguetungAuditLog>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.GeaendertAm, Ordering.Descending)
                .Get();
            return response.Models;
        }

        public async Task AddAuditLogAsync(VerguetungAuditLog log)
        {
            log.Firma_Id = FirmaId;
            // The timestamp is always set here, overriding any value the caller supplied.
            log.GeaendertAm = DateTime.UtcNow;
            await _db.Client.From<VerguetungAuditLog>().Insert(log);
        }

        // ═════════════ Aggregat-Berechnungen ═════════════

        public async Task<decimal> GetMonatlichePersonalkostenAsync(int mitarbeiterId, int jahr, int monat)
        {
            // The 15th is the single reference day, so a compensation entry counts for the whole
            // month only if it is valid on that day.
            var stichtag = new DateTime(jahr, monat, 15);
            var verguetungen = await GetAktiveVerguetungenAsync(mitarbeiterId, stichtag);

            decimal personalkosten = 0;
            foreach (var v in verguetungen)
            {
                // Each entry is converted to a monthly amount and rounded on its own before
                // summing: 54000 yearly adds 4500.00, and an hourly rate of 20 with 9600 actual
                // minutes adds 20 × 9600 / 60 = 3200.00. Intervals not listed add 0.
                personalkosten += v.Intervall switch
                {
                    VerguetungsIntervall.Monatlich => v.Betrag,
                    VerguetungsIntervall.Jaehrlich => Math.Round(v.Betrag / 12m, 2),
                    // An hourly rate counts with the actual hours of the month's balance; without a
                    // balance it adds 0.
                    VerguetungsIntervall.ProStunde => Math.Round(v.Betrag * (decimal)(
                        (await _db.Hr.GetMonatssaldoAsync(mitarbeiterId, jahr, monat))?.IstMinuten ?? 0) / 60m, 2),
                    _ => 0m
                };
            }
            // Returns 0 when no compensation is valid on the reference day.
            return personalkosten;
        }

        public async Task<decimal> GetMonatlicheSachkostenAsync(int mitarbeiterId, int jahr, int monat)
        {
            var kosten = await GetKostenByMonatAsync(mitarbeiterId, jahr, monat);
            // An empty month sums to 0.
            return kosten.Sum(k => k.Betrag);
        }

        public async Task<Dictionary<string, decimal>> GetSachkostenNachKategorieAsync(
            int mitarbeiterId, int jahr, int? monat = null)
        {
            // Without a month the whole calendar year, 1 January to 31 December, is used.
            var von = monat.HasValue ? new DateTime(jahr, monat.Value, 1) : new DateTime(jahr, 1, 1);
            var bis = monat.HasValue ? von.AddMonths(1).AddDays(-1) : new DateTime(jahr, 12, 31);

            var alle = await GetKostenAsync(mitarbeiterId, von, bis);
            // Keys are the category's string form, and categories with no entries in the period
            // are absent rather than 0.
            return alle.GroupBy(k => k.Kategorie.ToString())
                       .ToDictionary(g => g.Key, g => g.Sum(k => k.Betrag));
        }

        public async Task<List<MonatsKostenZeile>> GetKostenverlaufAsync(int mitarbeiterId, int jahr)
        {
            var result = new List<MonatsKostenZeile>();
            // Cost entries and month balances are each loaded once for the year and then split by
            // month.
            var jahresKosten = await GetKostenAsync(mitarbeiterId, new DateTime(jahr, 1, 1), new DateTime(jahr, 12, 31));
            var salden = await _db.Hr.GetMonatssaldenAsync(mitarbeiterId, jahr);

            for (int monat = 1; monat <= 12; monat++)
            {
                // Entries are already limited to the year, so the month number alone assigns them.
                var sachkosten = jahresKosten.Where(k => k.Datum.Month == monat).Sum(k => k.Betrag);
                // Each month runs its own compensation query, plus a balance query per hourly
                // entry.
                var personalkosten = await GetMonatlichePersonalkostenAsync(mitarbeiterId, jahr, monat);

                var saldo = salden.FirstOrDefault(s => s.Monat == monat);
                double quote = 0;
                // Without a balance or with zero target minutes the attendance quote stays 0.
                if (saldo != null && saldo.SollMinuten > 0)
                {
                    quote = Math.Round(saldo.IstMinuten / saldo.SollMinuten * 100.0, 1);
                }

                // A row is added for all 12 months, including those with no costs or balance.
                result.Add(new MonatsKostenZeile
                {
                    Jahr = jahr,
                    Monat = monat,
                    Personalkosten = personalkosten,
                    Sachkosten = sachkosten,
                    AnwesenheitsQuote = quote,
                    UeberstundenMinuten = saldo?.UeberstundenKumuliert ?? 0,
                    Krankheitstage = saldo?.Krankheitstage ?? 0
                });
            }
            return result;
        }

        /// <summary>
        /// The ranking covers active employees only, ordered by surname before the final sort by
        /// cost.
        /// </summary>
        public async Task<List<MitarbeiterRanglisteItem>> GetRanglisteAsync(int jahr, int? monat = null, string? abteilung = null)
        {
            // Alle Mitarbeiter laden
            var alleMitarbeiterResponse = await _db.Client.From<Mitarbeiter>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Status == MitarbeiterStatus.Aktiv)
                .Order(x => x.Nachname, Ordering.Ascending)
                .Get();

            // A null or blank department means no filter; otherwise the match is exact and applied
            // lazily during the loop below.
            var mitarbeiter = alleMitarbeiterResponse.Models.AsEnumerable();
            if (!string.IsNullOrWhiteSpace(abteilung))
                mitarbeiter = mitarbeiter.Where(m => m.Abteilung == abteilung);

            // Alle Kosten im Zeitraum (einmal für ganze Firma)
            var von = monat.HasValue ? new DateTime(jahr, monat.Value, 1) : new DateTime(jahr, 1, 1);
            var bis = monat.HasValue ? von.AddMonths(1).AddDays(-1) : new DateTime(jahr, 12, 31);

            // All non-deleted costs of the firm are fetched in one query and filtered to the
            // period in memory, rather than once per employee.
            var alleKostenResponse = await _db.Client.From<MitarbeiterKostenEintrag>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.IstGeloescht == false)
                .Get();

            var kostenImZeitraum = alleKostenResponse.Models
                .Where(k => k.Datum.Date >= von.Date && k.Datum.Date <= bis.Date)
                .ToList();

            // Alle Monatssalden für diese Firma im Zeitraum
            List<HrMonatssaldo> salden;
            if (monat.HasValue)
                salden = await _db.Hr.GetAllMonatssaldenAsync(jahr, monat.Value);
            else
            {
                // For a whole year the firm-wide balances are collected with one call per month.
                salden = new List<HrMonatssaldo>();
                for (int m = 1; m <= 12; m++)
                    salden.AddRange(await _db.Hr.GetAllMonatssaldenAsync(jahr, m));
            }

            var list = new List<MitarbeiterRanglisteItem>();
            foreach (var ma in mitarbeiter)
            {
                // Employees without costs in the period get 0.
                var sachkosten = kostenImZeitraum
                    .Where(k => k.MitarbeiterId == ma.Id)
                    .Sum(k => k.Betrag);

                decimal personalkosten = 0;
                if (monat.HasValue)
                {
                    // For a single month, personnel costs use that month's reference day.
                    personalkosten = await GetMonatlichePersonalkostenAsync(ma.Id, jahr, monat.Value);
                }
                else
                {
                    // For a whole year the twelve monthly results are added, so compensation
                    // changes within the year show up month by month.
                    for (int m = 1; m <= 12; m++)
                        personalkosten += await GetMonatlichePersonalkostenAsync(ma.Id, jahr, m);
                }

                var mitSalden = salden.Where(s => s.MitarbeiterId == ma.Id).ToList();
                double soll = mitSalden.Sum(s => s.SollMinuten);
                double ist = mitSalden.Sum(s => s.IstMinuten);
                // Target and actual minutes are summed across the period before dividing: 9120
                // actual of 9600 target gives 95.0; with no target minutes the quote is 0.
                double quote = soll > 0 ? Math.Round(ist / soll * 100.0, 1) : 0;

                list.Add(new MitarbeiterRanglisteItem
                {
                    MitarbeiterId = ma.Id,
                    MitarbeiterName = ma.VollerName,
                    Abteilung = ma.Abteilung,
                    Personalkosten = personalkosten,
                    Sachkosten = sachkosten,
                    GesamtKosten = personalkosten + sachkosten,
                    AnwesenheitsQuote = quote
                });
            }

            // OrderByDescending is stable, so equal totals keep their surname order.
            list = list.OrderByDescending(x => x.GesamtKosten).ToList();
            // Ranks start at 1 and are consecutive; equal totals still get different ranks.
            for (int i = 0; i < list.Count; i++)
                list[i].Rang = i + 1;

            return list;
        }
    }
}
