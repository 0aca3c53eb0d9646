/*
 * Stores OSS returns (a header row per year and quarter) and their detail lines in Supabase, with
 * every query scoped to the company id taken from the shared connection. Each public method first
 * refreshes the session on that connection and only then builds its query. AddMeldungAsync reuses
 * GetMeldungAsync to refuse a second header for the same period, and then writes the lines under
 * the new header id. SetzeStatusAsync applies a status transition to the in-memory object first
 * and then persists only the columns that belong to the target status.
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
    /// Supabase-Persistenz fuer die OSS-Meldungen. Ab hier wird
    /// aus einem fluechtigen Lauf-Puffer ein dauerhafter, nachvollziehbarer
    /// Vorgang.
    /// <para>
    /// Bewusst mandantenweit (je <c>FirmaId</c>), damit das Archiv der
    /// Meldungen den ganzen Betrieb abdeckt; je Meldung haengen die
    /// gespeicherten Zeilen.
    /// </para>
    /// </summary>
    public sealed class SupabaseOssMeldungRepository : IOssMeldungRepository
    {
        private readonly DatabaseSupabase _db;

        /// <summary>Legt die Zusammenstellung an.</summary>
        /// <param name="db">Verbindung - Mandant kommt von dort.</param>
        public SupabaseOssMeldungRepository(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Falls back to 0 when no company model is loaded, so queries then filter on company id 0.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;

        /// <inheritdoc />
        public async Task<OssReturn?> GetMeldungAsync(int jahr, int quartal)
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            // Descending by id with a limit of 1 returns the header with the highest id if several
            // exist for the period, and null if none do.
            var response = await _db.Client.From<OssReturn>()
                .Where(x => x.FirmaId == firmaId
                         && x.Jahr == jahr
                         && x.Quartal == quartal)
                .Order("id", Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(1)
                .Get();
            return response.Models?.FirstOrDefault();
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<OssReturn>> GetMeldungenAsync(int jahr)
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            var response = await _db.Client.From<OssReturn>()
                .Where(x => x.FirmaId == firmaId && x.Jahr == jahr)
                .Order("quartal", Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            // An empty list rather than null when the response has no models, so callers can
            // always enumerate.
            return response.Models ?? new List<OssReturn>();
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<OssReturnLine>> GetZeilenAsync(long meldungId)
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            // Sorted first by consumption country and then by record type.
            var response = await _db.Client.From<OssReturnLine>()
                .Where(x => x.FirmaId == firmaId && x.MeldungId == meldungId)
                .Order("verbrauchsland_bop", Supabase.Postgrest.Constants.Ordering.Ascending)
                .Order("satzart", Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return response.Models ?? new List<OssReturnLine>();
        }

        /// <inheritdoc />
        public async Task<OssReturn> AddMeldungAsync(
            OssReturn meldung, IReadOnlyList<OssReturnLine>? zeilen)
        {
            if (meldung is null) throw new ArgumentNullException(nameof(meldung));

            // Vorschriften der Vorgangstabelle selbst pruefen.
            OssMeldungSpeicherPruefung.Pruefe(meldung);

            await _db.EnsureSessionValidAsync();
            // The company id is overwritten from the connection, so any value the caller set is
            // ignored.
            meldung.FirmaId = FirmaId;

            // Ein Zeitraum, ein Stand: existiert zu Jahr/Quartal schon einer,
            // entsteht kein zweiter Vorgang.
            OssReturn? vorhanden = await GetMeldungAsync(meldung.Jahr, meldung.Quartal);
            // The lookup is by company, year and quarter, so the same quarter in another year or
            // company does not block the insert.
            if (vorhanden != null)
            {
                throw new InvalidOperationException(
                    $"Fuer {meldung.Jahr}/Q{meldung.Quartal} existiert bereits ein Meldungsstand " +
                    $"(Id {vorhanden.Id}, Status {vorhanden.Status}). Zwei Staende fuer denselben " +
                    "Zeitraum sind nicht zulaessig.");
            }

            var response = await _db.Client.From<OssReturn>().Insert(meldung);
            // If the insert returns no model, the caller's object is used, and its Id is what the
            // lines are then linked to.
            OssReturn gespeichert = response.Models?.FirstOrDefault() ?? meldung;

            if (zeilen != null && zeilen.Count > 0)
            {
                try
                {
                    foreach (OssReturnLine zeile in zeilen)
                    {
                        // Null entries are skipped here and filtered out again before the insert,
                        // so they never reach the database.
                        if (zeile == null) continue;
                        zeile.FirmaId = gespeichert.FirmaId;
                        zeile.MeldungId = gespeichert.Id;
                    }
                    // All lines go out in a single insert call after each one has been stamped
                    // with the header's company and id.
                    await _db.Client.From<OssReturnLine>()
                        .Insert(zeilen.Where(z => z != null).ToList());
                }
                catch
                {
                    // Kopf ohne Zeilen ist ein totes Schloss:
                    // den Kopf bewusst wieder entfernen, dann den Fehler
                    // melden.
                    long kopfId = gespeichert.Id;
                    // The header is deleted by id alone; a failure of that delete is swallowed so
                    // the bare throw below reports the line-insert error and not the cleanup
                    // error.
                    try
                    {
                        await _db.Client.From<OssReturn>()
                            .Where(x => x.Id == kopfId)
                            .Delete();
                    }
                    catch (Exception)
                    {
                        // Fehler des Ursprungsschritts behalten.
                    }
                    throw;
                }
            }

            return gespeichert;
        }

        /// <inheritdoc />
        public async Task<OssReturn> SetzeStatusAsync(
            OssReturn meldung, OssReturnStatus nach,
            string? benutzer, DateTime? zeitpunktUtc = null)
        {
            if (meldung is null) throw new ArgumentNullException(nameof(meldung));

            // One timestamp is used for the whole transition, either the caller's value or the
            // current UTC time.
            DateTime stempel = zeitpunktUtc ?? DateTime.UtcNow;
            // Runs before the session check and before any database call, so the object is changed
            // in memory even if the update later fails.
            OssMeldungsWorkflow.Wechsle(meldung, nach, benutzer, stempel);
            await _db.EnsureSessionValidAsync();

            long id = meldung.Id;
            int firmaId = FirmaId;
            // A null status after the transition is written as "Entwurf".
            string status = meldung.Status ?? "Entwurf";
            // The update matches on both company and id, so a header of another company is not
            // touched.
            var query = _db.Client.From<OssReturn>()
                .Where(x => x.FirmaId == firmaId && x.Id == id)
                .Set(x => x.Status, status);
            // Only the date and user columns of the target status are written; any other target
            // status updates the status column alone.
            switch (nach)
            {
                case OssReturnStatus.Geprueft:
                    query = query.Set(x => x.GepruefeAm, meldung.GepruefeAm)
                                 .Set(x => x.GepruefeVon, meldung.GepruefeVon);
                    break;
                case OssReturnStatus.Freigegeben:
                    query = query.Set(x => x.FreigegebenAm, meldung.FreigegebenAm)
                                 .Set(x => x.FreigegebenVon, meldung.FreigegebenVon);
                    break;
                case OssReturnStatus.Exportiert:
                    query = query.Set(x => x.ExportiertAm, meldung.ExportiertAm)
                                 .Set(x => x.ExportiertVon, meldung.ExportiertVon);
                    break;
                case OssReturnStatus.Uebermittelt:
                    query = query.Set(x => x.UebermitteltAm, meldung.UebermitteltAm)
                                 .Set(x => x.UebermitteltVon, meldung.UebermitteltVon);
                    break;
                case OssReturnStatus.Bezahlt:
                    query = query.Set(x => x.BezahltAm, meldung.BezahltAm)
                                 .Set(x => x.BezahltVon, meldung.BezahltVon);
                    break;
            }

            var response = await query.Update();
            // If the update returns no row, for example because none matched, the locally changed
            // object is returned instead.
            return response.Models?.FirstOrDefault() ?? meldung;
        }
    }
}
