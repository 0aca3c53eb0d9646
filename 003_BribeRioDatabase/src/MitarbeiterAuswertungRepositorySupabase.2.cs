/*
 * Reads and writes an employee's pay entries, cost entries, notes and pay audit log through the
 * Supabase client of a shared DatabaseSupabase, and derives monthly costs, a yearly cost history
 * and a cost ranking from them. Every query filters on the current company id, and every insert
 * stamps that id onto the new row. Deletes are soft: they flip a flag on the row instead of
 * removing it. The derived figures build on one another: personnel costs come from the active pay
 * entries, material costs from cost entries, and attendance from the monthly balances that
 * `_db.Hr` returns.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.HrAuswertung;
using BribeRio.SharedModels.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    public class MitarbeiterAuswertungRepositorySupabase : IMitarbeiterAuswertungRepository
    {
        /// <summary>
        /// Shared database wrapper; it supplies the Postgrest client, the current company model and
        /// the `Hr` balance queries.
        /// </summary>
        private readonly DatabaseSupabase _db;

        public MitarbeiterAuswertungRepositorySupabase(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Company id used to scope every query and insert; it is 0 when no company model is
        /// loaded, so queries then match only rows stored with company id 0.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;

        // =====================================================================
        //  Verguetungen
        // =====================================================================

        public async Task<List<MitarbeiterVerguetung>> GetVerguetungenAsync(int mitarbeiterId)
        {
            // Returns every pay entry of the employee, newest validity start first, including
            // entries that DeleteVerguetungAsync has deactivated.
            var rows = await _db.Client
                .From<MitarbeiterVerguetung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.GueltigAb, Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();

            return rows.Models;
        }

        public async Task<List<MitarbeiterVerguetung>> GetAktiveVerguetungenAsync(int mitarbeiterId, DateTime stichtag)
        {
            // Only rows with IstAktiv set come from the server, sorted by Typ; the date check runs
            // in memory afterwards.
            var all = await _db.Client
                .From<MitarbeiterVerguetung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Where(x => x.IstAktiv == true)
                .Order(x => x.Typ, Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();

            // Both bounds are inclusive and a null GueltigBis means open-ended, so an entry valid
            // from 1 March with no end counts for a reference date of 15 March but not 28
            // February.
            return all.Models
                .Where(v => v.GueltigAb <= stichtag && (v.GueltigBis == null || v.GueltigBis >= stichtag))
                .ToList();
        }

        public async Task<MitarbeiterVerguetung> AddVerguetungAsync(MitarbeiterVerguetung v)
        {
            // The caller's company value is overwritten, so new rows always belong to the current
            // company.
            v.Firma_Id = FirmaId;
            v.ErstelltAm = DateTime.UtcNow;
            v.GeaendertAm = DateTime.UtcNow;
            var result = await _db.Client.From<MitarbeiterVerguetung>().Insert(v);
            // The row as stored by the server is returned, with any server-assigned values.
            return result.Models[0];
        }

        public async Task<MitarbeiterVerguetung> UpdateVerguetungAsync(MitarbeiterVerguetung v)
        {
            v.GeaendertAm = DateTime.UtcNow;
            // Firma_Id is not touched here, so the row keeps whatever company id the passed object
            // carries.
            var result = await _db.Client.From<MitarbeiterVerguetung>().Update(v);
            return result.Models[0];
        }

        public async Task DeleteVerguetungAsync(int id)
        {
            // The lookup also filters on company, so an id that belongs to another company is
            // silently ignored.
            var existing = await _db.Client.From<MitarbeiterVerguetung>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();

            // Soft delete: the entry stays in the table but drops out of
            // GetAktiveVerguetungenAsync and thus out of all personnel cost figures. Nothing
            // happens if no row matches.
            if (existing.Models.Count > 0)
            {
                var item = existing.Models[0];
                item.IstAktiv = false;
                item.GeaendertAm = DateTime.UtcNow;
                await _db.Client.From<MitarbeiterVerguetung>().Update(item);
            }
        }

        // =====================================================================
        //  Kosten-Eintraege
        // =====================================================================

        public async Task<List<MitarbeiterKostenEintrag>> GetKostenAsync(int mitarbeiterId, DateTime von, DateTime bis)
        {
            // Loads all non-deleted cost entries of the employee and narrows them to the range in
            // memory.
            var all = await _db.Client
                .From<MitarbeiterKostenEintrag>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Where(x => x.IstGeloescht == false)
                .Order(x => x.Datum, Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();

            // Comparison on .Date makes both ends inclusive for whole days, so an entry
            // timestamped late on the `bis` day still counts.
            return all.Models
                .Where(k => k.Datum.Date >= von.Date && k.Datum.Date <= bis.Date)
                .ToList();
        }

        public async Task<List<MitarbeiterKostenEintrag>> GetKostenByMonatAsync(int mitarbeiterId, int jahr, int monat)
        {
            // A month outside 1 to 12 makes the DateTime constructor throw
            // ArgumentOutOfRangeException.
            var von = new DateTime(jahr, monat, 1);
            // Last day of the month, e.g. February 2024 gives 2024-02-01 to 2024-02-29.
            var bis = von.AddMonths(1).AddDays(-1);
            return await GetKostenAsync(mitarbeiterId, von, bis);
        }

        public async Task<List<MitarbeiterKostenEintrag>> GetAlleKostenByMonatAsync(int jahr, int monat)
        {
            var von = new DateTime(jahr, monat, 1);
            var bis = von.AddMonths(1).AddDays(-1);

            // Same month window as GetKostenByMonatAsync, but for all employees of the company at
            // once.
            var all = await _db.Client
                .From<MitarbeiterKostenEintrag>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.IstGeloescht == false)
                .Order(x => x.Datum, Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();

            return all.Models
                .Where(k => k.Datum.Date >= von.Date && k.Datum.Date <= bis.Date)
                .ToList();
        }

        public async Task<MitarbeiterKostenEintrag> AddKostenEintragAsync(MitarbeiterKostenEintrag k)
        {
            k.Firma_Id = FirmaId;
            k.ErstelltAm = DateTime.UtcNow;
            k.GeaendertAm = DateTime.UtcNow;
            var result = await _db.Client.From<MitarbeiterKostenEintrag>().Insert(k);
            return result.Models[0];
        }

        public async Task<MitarbeiterKostenEintrag> UpdateKostenEintragAsync(MitarbeiterKostenEintrag k)
        {
            k.GeaendertAm = DateTime.UtcNow;
            var result = await _db.Client.From<MitarbeiterKostenEintrag>().Update(k);
            return result.Models[0];
        }

        /// <summary>
        /// Soft delete through IstGeloescht, which the cost queries exclude; no-op when the id is
        /// missing or foreign.
        /// </summary>
        public async Task DeleteKostenEintragAsync(int id)
        {
            var existing = await _db.Client.From<MitarbeiterKostenEintrag>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();

            if (existing.Models.Count > 0)
            {
                var item = existing.Models[0];
                item.IstGeloescht = true;
                item.GeaendertAm = DateTime.UtcNow;
                await _db.Client.From<MitarbeiterKostenEintrag>().Update(item);
            }
        }

        // =====================================================================
        //  Notizen
        // =====================================================================

        public async Task<List<MitarbeiterNotiz>> GetNotizenAsync(int mitarbeiterId)
        {
            // Non-deleted notes of the employee, newest first by creation time.
            var all = await _db.Client
                .From<MitarbeiterNotiz>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Where(x => x.IstGeloescht == false)
                .Order(x => x.ErstelltAm, Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();

            return all.Models;
        }

        public async Task<MitarbeiterNotiz> AddNotizAsync(MitarbeiterNotiz n)
        {
            n.Firma_Id = FirmaId;
            n.ErstelltAm = DateTime.UtcNow;
            n.GeaendertAm = DateTime.UtcNow;
            var result = await _db.Client.From<MitarbeiterNotiz>().Insert(n);
            return result.Models[0];
        }

        public async Task<MitarbeiterNotiz> UpdateNotizAsync(MitarbeiterNotiz n)
        {
            n.GeaendertAm = DateTime.UtcNow;
            var result = await _db.Client.From<MitarbeiterNotiz>().Update(n);
            return result.Models[0];
        }

        /// <summary>
        /// Soft delete through IstGeloescht, which GetNotizenAsync filters out; no-op when the id
        /// is missing or foreign.
        /// </summary>
        public async Task DeleteNotizAsync(int id)
        {
            var existing = await _db.Client.From<MitarbeiterNotiz>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();

            if (existing.Models.Count > 0)
            {
                var item = existing.Models[0];
                item.IstGeloescht = true;
                item.GeaendertAm = DateTime.UtcNow;
                await _db.Client.From<MitarbeiterNotiz>().Update(item);
            }
        }

        // =====================================================================
        //  Audit-Log
        // =====================================================================

        public async Task<List<VerguetungAuditLog>> GetAuditLogAsync(int mitarbeiterId)
        {
            // Audit entries are returned newest change first and are never filtered by any
            // deletion flag.
            var result = await _db.Client
                .From<VerguetungAuditLog>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.GeaendertAm, Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();

            return result.Models;
        }

        public async Task AddAuditLogAsync(VerguetungAuditLog log)
        {
            log.Firma_Id = FirmaId;
            // The change time is always set to the current UTC time, replacing any value the
            // caller provided.
            log.GeaendertAm = DateTime.UtcNow;
            await _db.Client.From<VerguetungAuditLog>().Insert(log);
        }

        // =====================================================================
        //  Berechnete Werte
        // =====================================================================

        public async Task<decimal> GetMonatlichePersonalkostenAsync(int mitarbeiterId, int jahr, int monat)
        {
            // The 15th stands for the whole month: only pay entries valid on that day count
            // towards the month.
            var stichtag = new DateTime(jahr, monat, 15); // Mitte des Monats
            var aktive = await GetAktiveVerguetungenAsync(mitarbeiterId, stichtag);

            decimal gesamt = 0m;
            foreach (var v in aktive)
            {
                switch (v.Intervall)
                {
                    case VerguetungsIntervall.Monatlich:
                        gesamt += v.Betrag;
                        break;
                    // Yearly amounts are spread evenly and rounded per entry, e.g. 30000 gives
                    // 2500.00 and 10000 gives 833.33.
                    case VerguetungsIntervall.Jaehrlich:
                        gesamt += Math.Round(v.Betrag / 12m, 2);
                        break;
                    // A one-off amount is added in full once, in the first month whose 15th lies
                    // inside its validity range.
                    case VerguetungsIntervall.Einmalig:
                        // For a reference date of 15 March, an entry starting 20 February (after
                        // 15 February) is counted in March, while one starting 10 February was
                        // already counted in February.
                        if (v.GueltigAb > stichtag.AddMonths(-1))
                            gesamt += v.Betrag;
                        break;
                    // An hourly rate counts with the actual hours of the month's balance; without
                    // a balance it adds 0.
                    case VerguetungsIntervall.ProStunde:
                        // Each hourly entry loads the month's balance separately. For example, a
                        // rate of 20 and 9630 actual minutes give 20 × 9630 / 60 = 3210.00.
                        gesamt += Math.Round(v.Betrag * (decimal)(
                            (await _db.Hr.GetMonatssaldoAsync(mitarbeiterId, jahr, monat))?.IstMinuten ?? 0) / 60m, 2);
                        break;
                }
            }
            return gesamt;
        }

        public async Task<decimal> GetMonatlicheSachkostenAsync(int mitarbeiterId, int jahr, int monat)
        {
            // Material costs are the plain sum of the month's non-deleted cost entries; an empty
            // month gives 0.
            var kosten = await GetKostenByMonatAsync(mitarbeiterId, jahr, monat);
            return kosten.Sum(k => k.Betrag);
        }

        public async Task<Dictionary<string, decimal>> GetSachkostenNachKategorieAsync(int mitarbeiterId, int jahr, int? monat = null)
        {
            // Without a month the range is the whole year, 1 January to 31 December, both
            // inclusive.
            DateTime von = monat.HasValue ? new DateTime(jahr, monat.Value, 1) : new DateTime(jahr, 1, 1);
            DateTime bis = monat.HasValue ? von.AddMonths(1).AddDays(-1) : new DateTime(jahr, 12, 31);

            var kosten = await GetKostenAsync(mitarbeiterId, von, bis);
            // Keys are the string form of Kategorie; categories with no entries in the range are
            // absent rather than 0.
            return kosten
                .GroupBy(k => k.Kategorie.ToString())
                .ToDictionary(g => g.Key, g => g.Sum(k => k.Betrag));
        }

        public async Task<List<MonatsKostenZeile>> GetKostenverlaufAsync(int mitarbeiterId, int jahr)
        {
            var ergebnis = new List<MonatsKostenZeile>();
            // Cost entries and balances are fetched once for the year and then split by month in
            // the loop.
            var jahresKosten = await GetKostenAsync(mitarbeiterId, new DateTime(jahr, 1, 1), new DateTime(jahr, 12, 31));
            var salden = await _db.Hr.GetMonatssaldenAsync(mitarbeiterId, jahr);

            for (int monat = 1; monat <= 12; monat++)
            {
                var monatsKosten = jahresKosten.Where(k => k.Datum.Month == monat).Sum(k => k.Betrag);
                // Personnel costs still run one computation per month, each loading the active pay
                // entries again.
                var personalkosten = await GetMonatlichePersonalkostenAsync(mitarbeiterId, jahr, monat);
                var saldo = salden.FirstOrDefault(s => s.Monat == monat);

                double anwesenheitsQuote = 0;
                // Months without a balance, or with zero target minutes, report an attendance rate
                // of 0 instead of dividing by zero.
                if (saldo != null && saldo.SollMinuten > 0)
                {
                    anwesenheitsQuote = Math.Round((saldo.IstMinuten / saldo.SollMinuten) * 100, 1);
                }

                // Always twelve rows, January to December, including months with no data.
                ergebnis.Add(new MonatsKostenZeile
                {
                    Jahr = jahr,
                    Monat = monat,
                    Personalkosten = personalkosten,
                    Sachkosten = monatsKosten,
                    AnwesenheitsQuote = anwesenheitsQuote,
                    UeberstundenMinuten = saldo != null ? saldo.UeberstundenKumuliert : 0,
                    Krankheitstage = saldo != null ? saldo.Krankheitstage : 0
                });
            }

            return ergebnis;
        }

        public async Task<List<MitarbeiterRanglisteItem>> GetRanglisteAsync(int jahr, int? monat = null, string abteilung = null)
        {
            // 1. Aktive Mitarbeiter laden
            var maData = await _db.Client
                .From<Mitarbeiter>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => (int)x.Status == 0)
                .Order(x => x.Nachname, Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();

            var mitarbeiter = maData.Models.AsEnumerable();
            // An empty or whitespace department means no department filter; otherwise the match is
            // an exact string comparison.
            if (!string.IsNullOrWhiteSpace(abteilung))
                mitarbeiter = mitarbeiter.Where(m => m.Abteilung == abteilung);

            // 2. Alle Sachkosten im Zeitraum laden (Batch statt N+1)
            DateTime von = monat.HasValue ? new DateTime(jahr, monat.Value, 1) : new DateTime(jahr, 1, 1);
            DateTime bis = monat.HasValue ? von.AddMonths(1).AddDays(-1) : new DateTime(jahr, 12, 31);

            // All non-deleted cost entries of the company are loaded in one query, and the period
            // filter is applied in memory.
            var alleKosten = await _db.Client
                .From<MitarbeiterKostenEintrag>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.IstGeloescht == false)
                .Get();

            var kostenImZeitraum = alleKosten.Models.Where(k => k.Datum.Date >= von.Date && k.Datum.Date <= bis.Date).ToList();

            // 3. Alle Saldo-Daten in einem Batch laden statt N+1 Abfragen
            // Nutze GetAllMonatssaldenAsync() statt mehrfachem GetMonatssaldenAsync()
            List<HrMonatssaldo> salden;
            // For a single month one balance query covers all employees; for a whole year twelve
            // queries are combined.
            if (monat.HasValue)
            {
                salden = await _db.Hr.GetAllMonatssaldenAsync(jahr, monat.Value);
            }
            else
            {
                salden = new List<HrMonatssaldo>();
                for (int m = 1; m <= 12; m++)
                {
                    var monatsSalden = await _db.Hr.GetAllMonatssaldenAsync(jahr, m);
                    salden.AddRange(monatsSalden);
                }
            }

            // 4. Kosten und Anwesenheit pro Mitarbeiter berechnen
            var ranglisteListe = new List<MitarbeiterRanglisteItem>();

            foreach (var ma in mitarbeiter)
            {
                var sachkosten = kostenImZeitraum.Where(k => k.MitarbeiterId == ma.Id).Sum(k => k.Betrag);
                
                // Personnel costs are computed per employee and per month, so a yearly ranking
                // runs twelve personnel cost computations per employee.
                var personalkosten = 0m;
                if (monat.HasValue)
                {
                    personalkosten = await GetMonatlichePersonalkostenAsync(ma.Id, jahr, monat.Value);
                }
                else
                {
                    // Über alle Monate summieren
                    for (int m = 1; m <= 12; m++)
                    {
                        personalkosten += await GetMonatlichePersonalkostenAsync(ma.Id, jahr, m);
                    }
                }

                var ma_salden = salden.Where(s => s.MitarbeiterId == ma.Id).ToList();
                // Minutes are summed over all months in the period before dividing, so the rate is
                // weighted by target minutes, e.g. 9000 actual of 10000 target gives 90.0.
                double sollMin = ma_salden.Sum(s => s.SollMinuten);
                double istMin = ma_salden.Sum(s => s.IstMinuten);
                // Employees without balances, or with zero target minutes, get a rate of 0.
                double quote = sollMin > 0 ? Math.Round((istMin / sollMin) * 100, 1) : 0;

                ranglisteListe.Add(new MitarbeiterRanglisteItem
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

            // Nach Gesamtkosten absteigend sortieren und Rang vergeben
            ranglisteListe = ranglisteListe.OrderByDescending(x => x.GesamtKosten).ToList();
            // Ranks are consecutive from 1, with no shared ranks for equal totals; because the
            // sort keeps ties in their previous order, equal totals stay in surname order.
            for (int i = 0; i < ranglisteListe.Count; i++)
                ranglisteListe[i].Rang = i + 1;

            return ranglisteListe;
        }
    }
}
