using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using BribeRio.SharedModels.Tax.Euer;

namespace BribeRio.Database.SupabaseRepository
{
    /// <summary>
    /// Supabase-Wegstück der EÜR-Festschreibung.
    /// <para>
    /// Gleiche Abfragenform wie 
    /// <see cref="SupabaseEuerFormularRepository"/>: erst <c>EnsureSessionValidAsync</c>
    /// aufrufen, dann die Firma der Sitzung bestimmen, danach abfragen
    /// oder schreiben. Alle Abfragen sind doppelt festgezogen - auf die Bestandsnummer
    /// und auf die Firma der Sitzung.
    /// </para>
    /// <para>
    /// Der Kopf und seine Zeilen werden mit zwei nacheinander gestellten Anfragen
    /// geschrieben; Supabase bietet hier keine gemeinsame Klammer um Anfragen, die
    /// sich gegenseitig bedingen. Die Anzahl der geschriebenen Zeilenstände wird
    /// deshalb mit der vorgesehenen verglichen - weicht sie ab oder scheitert das
    /// Schreiben der Zeilen, wird das nicht verworfen, sondern die Feststellung als
    /// unvollständig gekennzeichnet. Die Festschreibung ist kein
    /// Alles-oder-Nichts-Vorgang.
    /// </para>
    /// </summary>
    public sealed class SupabaseEuerFestschreibungRepository : BribeRio.Database.SqlRepository.IEuerFestschreibungRepository
    {
        /// <summary>Die Grösse, in der Datensätze aus Supabase geholt werden.</summary>
        private const int Seite = 500;

        /// <summary>Die Verbindung zur Datenbank.</summary>
        private readonly DatabaseSupabase _db;

        /// <summary>Erzeugt das Wegstück.</summary>
        public SupabaseEuerFestschreibungRepository(DatabaseSupabase db)
        {
            _db = db ?? throw new System.ArgumentNullException(nameof(db));
        }

        /// <summary>Die Firma der Sitzung; ohne sie wird nichts geholt.</summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;

        // === Anlegen ===

        /// <summary>
        /// Schreibt den Kopf der Feststellung und danach ihre Zeilenstände.
        /// Zwei nacheinander gestellte Anfragen - siehe die Beschreibung
        /// der Klasse. Wurden weniger Zeilenstände geschrieben als übergeben,
        /// wird die Feststellung als unvollständig gekennzeichnet.
        /// </summary>
        public async Task<EuerFestschreibungSchreibErgebnis> AnlegenAsync(EuerFestschreibung kopf,
            IEnumerable<EuerFestschreibungZeile> zeilen)
        {
            if (kopf == null)
            {
                return new EuerFestschreibungSchreibErgebnis { Fehler = "Kein Kopf uebergeben." };
            }

            // The session is refreshed before the company is read, as in every query and write of
            // this class.
            await _db.EnsureSessionValidAsync();

            int firmaId = FirmaId;
            if (firmaId <= 0)
            {
                return new EuerFestschreibungSchreibErgebnis { Fehler = "Keine Firma in der Sitzung gewaehlt." };
            }
            // Null entries are dropped here, so the completeness check counts only real lines.
            // Three passed with one null means two are expected.
            List<EuerFestschreibungZeile> liste = System.Linq.Enumerable.ToList(
                (zeilen ?? System.Linq.Enumerable.Empty<EuerFestschreibungZeile>())
                .Where(z => z != null));

            // Zuerst der Kopf - ohne ihn hätten die Zeilen keinen Anker.
            int neueId;
            try
            {
                // The copy carries no Id, so the database assigns it. The company comes from the
                // session, not from the passed head.
                Supabase.Postgrest.Responses.ModeledResponse<EuerFestschreibung> ergebnis = await _db.Client
                    .From<EuerFestschreibung>().Insert(KopfKopie(kopf, firmaId));
                var anlegte = ergebnis?.Models;
                // An empty response yields Id 0, which the check below treats as a failed head
                // insert.
                neueId = anlegte != null && anlegte.Count > 0 ? anlegte[0].Id : 0;
            }
            catch (System.Exception ex)
            {
                // A failure here means no head was written, so the result carries no Id.
                return new EuerFestschreibungSchreibErgebnis { Fehler = ex.Message };
            }

            if (neueId <= 0)
            {
                return new EuerFestschreibungSchreibErgebnis
                {
                    Fehler = "Der Kopf der Feststellung konnte nicht angelegt werden.",
                };
            }

            try
            {
                // With no lines, nothing more is written. The result carries only the head Id and
                // is not flagged incomplete.
                if (liste.Count == 0)
                {
                    return new EuerFestschreibungSchreibErgebnis { Id = neueId };
                }

                // Kopien nur dieser Feststellung: Firma aus der Sitzung,
                // Nummer aus dem eben angelegten Kopf.
                List<EuerFestschreibungZeile> kopien = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Select(liste,
                        z => new EuerFestschreibungZeile
                        {
                            FirmaId = firmaId,
                            FestschreibungId = neueId,
                            Traeger = z.Traeger ?? string.Empty,
                            TraegerId = z.TraegerId,
                            InhaltFingerabdruck = z.InhaltFingerabdruck ?? string.Empty,
                        }));

                // If this insert throws, the head already exists. The catch below reports its Id,
                // flagged incomplete, instead of removing it.
                Supabase.Postgrest.Responses.ModeledResponse<EuerFestschreibungZeile> zeilenErgebnis =
                    await _db.Client.From<EuerFestschreibungZeile>().Insert(kopien);

                // The written rows are counted from the insert response. A missing response counts
                // as zero written.
                int geschrieben = zeilenErgebnis?.Models?.Count ?? 0;
                // The snapshot is marked incomplete whenever the returned row count differs from
                // the copies sent. For example, 40 sent and 38 returned is incomplete. The head Id
                // is returned either way.
                return new EuerFestschreibungSchreibErgebnis
                {
                    Id = neueId,
                    GeschriebeneZeilen = geschrieben,
                    ZeilenUnvollstaendig = !(geschrieben == kopien.Count),
                };
            }
            catch (System.Exception ex)
            {
                // Der Kopf ist schon angelegt - die Festschreibung bleibt erhalten und wird als
                // unvollständig gekennzeichnet, nicht verworfen.
                return new EuerFestschreibungSchreibErgebnis
                {
                    Id = neueId,
                    ZeilenUnvollstaendig = true,
                    Fehler = ex.Message,
                };
            }
        }

        // === Abfragen ===

        /// <summary>
        /// Alle Feststellungen des Wirtschaftsjahres, nach Nummer.
        /// Scheitert die Abfrage, wird der Fehler an den Aufrufer weitergegeben.
        /// </summary>
        public async Task<List<EuerFestschreibung>> GetFuerJahrAsync(int wirtschaftsjahr)
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;

            try
            {
                List<EuerFestschreibung> alle = await LadeAlleAsync<EuerFestschreibung>(q =>
                    q.Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
                     .Filter("wirtschaftsjahr", Supabase.Postgrest.Constants.Operator.Equals,
                         wirtschaftsjahr));

                // Fingerabdrücke ohne NULL und ohne umgebenden Leerraum weitergeben.
                foreach (EuerFestschreibung k in alle)
                {
                    k.RegelstandFingerabdruck = (k.RegelstandFingerabdruck ?? string.Empty).Trim();
                }

                // Sorted by Id ascending so the last entry has the highest number, which
                // GetGeltendeAsync relies on.
                return System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.OrderBy(alle, k => k.Id));
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Die für das Jahr geltende Feststellung: die späteste,
        /// also die mit der höchsten Nummer.
        /// </summary>
        public async Task<EuerFestschreibung> GetGeltendeAsync(int wirtschaftsjahr)
        {
            List<EuerFestschreibung> alle = await GetFuerJahrAsync(wirtschaftsjahr);
            // Null when the year has no snapshot.
            return System.Linq.Enumerable.LastOrDefault(alle);
        }

        /// <summary>Die Zeilen einer Feststellung, in der Reihenfolge des Schreibens.</summary>
        public async Task<List<EuerFestschreibungZeile>> GetZeilenAsync(int festschreibungId)
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;

            try
            {
                List<EuerFestschreibungZeile> alle = await LadeAlleAsync<EuerFestschreibungZeile>(q =>
                    q.Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
                     .Filter("festschreibung_id", Supabase.Postgrest.Constants.Operator.Equals,
                         festschreibungId));
                foreach (EuerFestschreibungZeile z in alle)
                {
                    z.InhaltFingerabdruck = (z.InhaltFingerabdruck ?? string.Empty).Trim();
                }
                // Sorted by Id ascending, independent of how the pages arrived.
                return System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.OrderBy(alle, z => z.Id));
            }
            catch (System.Exception)
            {
                return new List<EuerFestschreibungZeile>();
            }
        }

        /// <summary>
        /// Der Befund zur Nur-Einfügen-Sicherung; auf diesem Weg fest vorgegeben,
        /// ohne Abfrage an die Datenbank.
        /// </summary>
        public Task<EuerNurEinfuegenBefund> NurEinfuegenGesichertAsync() =>
            System.Threading.Tasks.Task.FromResult(
                EuerNurEinfuegenBefund.Gesichert);

        /// <summary>Kopie des Kopfes für das Schreiben - Firma aus der Sitzung, ohne Nummer.</summary>
        private static EuerFestschreibung KopfKopie(EuerFestschreibung k, int firmaId) =>
            new EuerFestschreibung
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
                ErstelltVon = k.ErstelltVon ?? string.Empty,
            };

        /// <summary>Alle Datensätze eines Firmen-Abfragenaufbaus in Seiten holen.</summary>
        private async Task<List<T>> LadeAlleAsync<T>(
            System.Func<Supabase.Postgrest.Interfaces.IPostgrestTable<T>,
                        Supabase.Postgrest.Interfaces.IPostgrestTable<T>> aufbau)
            where T : Supabase.Postgrest.Models.BaseModel, new()
        {
            var alle = new List<T>();
            int ab = 0;

            while (true)
            {
                // Range is inclusive at both ends. With ab = 0 it requests rows 0 to 499, a full
                // page of 500.
                Supabase.Postgrest.Responses.ModeledResponse<T> seite = await aufbau(_db.Client.From<T>())
                    .Order("id", Supabase.Postgrest.Constants.Ordering.Ascending)
                    .Range(ab, ab + Seite - 1)
                    .Get();
                int gelesen = seite.Models.Count;
                if (gelesen == 0)
                {
                    break;
                }
                alle.AddRange(seite.Models);
                // The offset advances by the rows read, so after a first full page the next
                // request covers 500 to 999.
                ab += gelesen;

                // A short page is the last one. After a full last page, one more request returns
                // nothing and ends at the check above.
                if (gelesen < Seite)
                {
                    break;
                }
            }

            return alle;
        }
    }
}
