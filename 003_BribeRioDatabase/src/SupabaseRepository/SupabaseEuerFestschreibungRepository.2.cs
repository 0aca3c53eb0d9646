/*
 * Writes and reads fixed statements (a header plus lines) for the company in the current session.
 * AnlegenAsync inserts the header first to obtain its generated id, then inserts line copies bound
 * to that id and company. Its failures come back as text in the result object instead of being
 * thrown. Reads page through LadeAlleAsync ordered by id, trim the fingerprints and sort by id, so
 * the last header of a year is the one with the highest id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels.Tax.Euer;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database.SupabaseRepository
{
    public sealed class SupabaseEuerFestschreibungRepository : IEuerFestschreibungRepository
    {
        private readonly DatabaseSupabase _db;

        /// <summary>
        /// Falls back to 0 without a company in the session; AnlegenAsync rejects that value, while
        /// the reads then filter on company 0.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;

        /// <summary>
        /// Page size for LadeAlleAsync; a page shorter than this ends the loading.
        /// </summary>
        private const int Seite = 500;

        public SupabaseEuerFestschreibungRepository(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        public async Task<EuerFestschreibungSchreibErgebnis> AnlegenAsync(EuerFestschreibung kopf,
            IEnumerable<EuerFestschreibungZeile> zeilen)
        {
            // A missing header or company is reported through Fehler rather than by an exception.
            if (kopf == null) return new EuerFestschreibungSchreibErgebnis { Fehler = "Kein Kopf uebergeben." };
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            if (firmaId <= 0) return new EuerFestschreibungSchreibErgebnis { Fehler = "Keine Firma in der Sitzung gewaehlt." };
            // A null line collection counts as empty, and null entries are dropped.
            var liste = (zeilen ?? Enumerable.Empty<EuerFestschreibungZeile>()).Where(z => z != null).ToList();

            // Erst der Kopf, dann die Zeilen zu seiner Id. Schlaegt das Anlegen der
            // Zeilen fehl, ist das Ergebnis UNVOLLSTAENDIG.
            int neueId;
            try
            {
                // KopfKopie leaves out the Id, so the database assigns a new one.
                var kopfAngelegt = await _db.Client.From<EuerFestschreibung>()
                    .Insert(KopfKopie(kopf, firmaId));
                var liste0 = kopfAngelegt?.Models;
                // An insert that returns no row leaves neueId at 0, which is reported as an error
                // below.
                neueId = liste0 != null && liste0.Count > 0 ? liste0[0].Id : 0;
            }
            catch (Exception ex)
            {
                return new EuerFestschreibungSchreibErgebnis { Fehler = ex.Message };
            }
            if (neueId <= 0)
                return new EuerFestschreibungSchreibErgebnis
                    { Fehler = "Der Kopf der Feststellung konnte nicht angelegt werden." };

            try
            {
                // Without lines, success is just the new header id.
                if (liste.Count == 0)
                    return new EuerFestschreibungSchreibErgebnis { Id = neueId };

                // Only these fields are copied; every line is bound to the current company and the
                // new header, and null texts become empty strings.
                var kopien = liste.Select(z => new EuerFestschreibungZeile
                {
                    FirmaId = firmaId,
                    FestschreibungId = neueId,
                    Traeger = z.Traeger ?? string.Empty,
                    TraegerId = z.TraegerId,
                    InhaltFingerabdruck = z.InhaltFingerabdruck ?? string.Empty
                }).ToList();
                var zeilenAngelegt = await _db.Client.From<EuerFestschreibungZeile>()
                    .Insert(kopien);
                // The returned rows are counted: for example, 10 lines sent and 8 returned gives
                // GeschriebeneZeilen 8 and ZeilenUnvollstaendig true.
                int geschrieben = zeilenAngelegt?.Models?.Count ?? 0;
                return new EuerFestschreibungSchreibErgebnis
                {
                    Id = neueId,
                    GeschriebeneZeilen = geschrieben,
                    ZeilenUnvollstaendig = geschrieben != kopien.Count
                };
            }
            catch (Exception ex)
            {
                // The header already exists at this point, so its Id is still returned together
                // with the incomplete flag.
                return new EuerFestschreibungSchreibErgebnis
                {
                    Id = neueId,
                    ZeilenUnvollstaendig = true,
                    Fehler = ex.Message
                };
            }
        }

        public async Task<List<EuerFestschreibung>> GetFuerJahrAsync(int wirtschaftsjahr)
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            try
            {
                // A failure while loading is passed on to the caller.
                var alle = await LadeAlleAsync<EuerFestschreibung>(q => q
                    .Filter("firma_id", Operator.Equals, firmaId)
                    .Filter("wirtschaftsjahr", Operator.Equals, wirtschaftsjahr));
                // Null fingerprints become empty and surrounding whitespace is removed.
                foreach (var k in alle)
                    k.RegelstandFingerabdruck = (k.RegelstandFingerabdruck ?? string.Empty).Trim();
                return alle.OrderBy(k => k.Id).ToList();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// "Youngest" relies on GetFuerJahrAsync sorting by ascending Id, so it is the header with
        /// the highest Id.
        /// </summary>
        public async Task<EuerFestschreibung> GetGeltendeAsync(int wirtschaftsjahr)
        {
            // Returns null when the year has no statement.
            var alle = await GetFuerJahrAsync(wirtschaftsjahr);
            // Die JUENGSTE Festschreibung des Jahres ist die geltende.
            return alle.LastOrDefault();
        }

        public async Task<List<EuerFestschreibungZeile>> GetZeilenAsync(int festschreibungId)
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            try
            {
                var alle = await LadeAlleAsync<EuerFestschreibungZeile>(q => q
                    .Filter("firma_id", Operator.Equals, firmaId)
                    .Filter("festschreibung_id", Operator.Equals, festschreibungId));
                foreach (var z in alle)
                    z.InhaltFingerabdruck = (z.InhaltFingerabdruck ?? string.Empty).Trim();
                return alle.OrderBy(z => z.Id).ToList();
            }
            catch (Exception)
            {
                // Any failure yields an empty list, which looks the same as a statement without
                // lines.
                return new List<EuerFestschreibungZeile>();
            }
        }

        public Task<EuerNurEinfuegenBefund> NurEinfuegenGesichertAsync()
        {
            // Always returns this fixed value without querying the database.
            return Task.FromResult(EuerNurEinfuegenBefund.MigrationGesichertRegelstand31);
        }

        /// <summary>
        /// Kopie des KOPFS fuer die Schreibung in diese Firma -- OHNE die Id.
        /// </summary>
        private static EuerFestschreibung KopfKopie(EuerFestschreibung k, int firmaId) => new EuerFestschreibung
        {
            FirmaId = firmaId,
            Wirtschaftsjahr = k.Wirtschaftsjahr,
            ZeitraumVon = k.ZeitraumVon.Date,
            ZeitraumBis = k.ZeitraumBis.Date,
            WjBeginnMonat = k.WjBeginnMonat,
            WjBeginnHerkunft = k.WjBeginnHerkunft ?? "fest_verdrahtet",
            UmsatzsteuerstatusId = k.UmsatzsteuerstatusId,
            WirtschaftsjahrId = k.WirtschaftsjahrId,
            RegelVersion = k.RegelVersion ?? string.Empty,
            RegelstandFingerabdruck = k.RegelstandFingerabdruck ?? string.Empty,
            Anlass = k.Anlass,
            ErsetztFestschreibungId = k.ErsetztFestschreibungId,
            ErstelltVon = k.ErstelltVon ?? string.Empty
        };

        /// <summary>
        /// LIMIT/OFFSET-Paginierung in Seiten zu 500 Zeilen, bis eine Seite
        /// weniger Zeilen liefert.
        /// </summary>
        private async Task<List<T>> LadeAlleAsync<T>(
            Func<Supabase.Postgrest.Interfaces.IPostgrestTable<T>,
                 Supabase.Postgrest.Interfaces.IPostgrestTable<T>> aufbau)
            where T : Supabase.Postgrest.Models.BaseModel, new()
        {
            // Example: 1234 matching rows are loaded as rows 0–499, 500–999 and 1000–1499; the
            // last page holds 234 rows and ends the loop. With exactly 1000 rows, a third, empty
            // page is fetched and stops it.
            var alle = new List<T>();
            int ab = 0;
            while (true)
            {
                // The filters are rebuilt on a fresh query for each page, and ordering by id keeps
                // the offsets stable between pages.
                var seite = await aufbau(_db.Client.From<T>())
                    .Order("id", Ordering.Ascending)
                    .Range(ab, ab + Seite - 1).Get();
                int anzahl = seite.Models.Count;
                if (anzahl == 0) break;
                alle.AddRange(seite.Models);
                // The offset advances by the rows actually received, and Range is inclusive, hence
                // the minus one.
                ab += anzahl;
                if (anzahl < Seite) break;
            }
            return alle;
        }
    }
}
