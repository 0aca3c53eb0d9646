/*
 * Rebuilds the statistics position rows for every document of one company, page by page in Id
 * order. First it takes an exclusive application lock on a connection held open for the whole run.
 * If another session already holds the lock, it returns at once with BereitsAktiv set. Each page
 * is loaded on its own short-lived connection. Each document is projected into rows and handed to
 * the repository, and the outcome is tallied in one result object that is returned at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Statistik;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Einmaliger, chargenweiser OLTP-Backfill für eine Firma.
    /// Geht Dokumente in Id-Reihenfolge durch und schreibt für jedes umsatzrelevante Dokument via
    /// ReplaceForDokumentAsync die Positionszeilen.
    /// Schützt gegen parallele Ausführung über einen dedizierten Verbindungsaufbau + sp_getapplock,
    /// gehalten für die gesamte Laufzeit.
    /// </summary>
    public sealed class StatistikBackfillService : IStatistikBackfillService
    {
        /// <summary>
        /// Used both as the FETCH size and as the offset step, so the two always stay in step.
        /// </summary>
        private const int SeitenGroesse = 500;
        /// <summary>
        /// Every caller uses this same fixed name, so the lock excludes runs for all companies, not
        /// just the same firmaId.
        /// </summary>
        private const string BackfillLockResource = "BribeRio_StatistikBackfill";
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly IStatistikPositionRepository _statistikRepo;

        public StatistikBackfillService(Func<SqlConnection> connectionFactory, IStatistikPositionRepository statistikRepo)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _statistikRepo = statistikRepo ?? throw new ArgumentNullException(nameof(statistikRepo));
        }

        public async Task<StatistikBackfillErgebnis> BackfillAsync(int firmaId, IProgress<StatistikBackfillFortschritt>? progress = null, CancellationToken ct = default)
        {
            var ergebnis = new StatistikBackfillErgebnis();
            // This connection stays open until the method returns. The session-owned lock is tied
            // to it, so the page and count queries must use other connections.
            await using var lockCon = _connectionFactory();
            await lockCon.OpenAsync(ct);
            if (!await TryAcquireLockAsync(lockCon, ct))
            {
                ergebnis.BereitsAktiv = true;
                ergebnis.Fehlermeldungen.Add("Statistik-Backfill läuft bereits (anderer Client/Prozess) — übersprungen.");
                return ergebnis;
            }

            // Counted once before paging, so documents added or removed later are not reflected.
            // The count only feeds progress reports.
            int gesamt = await ZaehleDokumenteAsync(firmaId, ct);
            int offset = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var seite = await LadeSeiteAsync(firmaId, offset, ct);
                // The loop ends only on an empty page. For 1200 documents it queries offsets 0,
                // 500, 1000 and 1500, and the last query returns nothing.
                if (seite.Count == 0) break;

                foreach (var dok in seite)
                {
                    ct.ThrowIfCancellationRequested();
                    ergebnis.DokumenteGesamt++;
                    try
                    {
                        // An empty projection counts as skipped, and the repository is not called
                        // for that document.
                        var zeilen = StatistikPositionProjektion.Projiziere(dok, false, false);
                        if (zeilen.Count == 0)
                        {
                            ergebnis.Uebersprungen++;
                            continue;
                        }
                        await _statistikRepo.ReplaceForDokumentAsync(firmaId, dok.ID, zeilen, ct);
                        ergebnis.Umsatzrelevant++;
                        ergebnis.ZeilenGeschrieben += zeilen.Count;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        ergebnis.Fehler++;
                        // Fehler counts every failure, but at most 50 messages are kept so the
                        // list stays bounded.
                        if (ergebnis.Fehlermeldungen.Count < 50)
                        {
                            ergebnis.Fehlermeldungen.Add($"Dokument {dok.ID} (Nr {dok.Nr}): {ex.Message}");
                        }
                    }
                }

                // Progress is reported once per page, after its documents. With 1200 documents it
                // reports 500, 1000 and then 1200 of 1200.
                progress?.Report(new StatistikBackfillFortschritt
                {
                    Verarbeitet = ergebnis.DokumenteGesamt,
                    Gesamt = gesamt,
                    AktuellerSchritt = $"{ergebnis.DokumenteGesamt}/{gesamt} Belege verarbeitet"
                });

                offset += SeitenGroesse;
            }

            return ergebnis;
        }

        /// <summary>
        /// With LockTimeout 0 the call does not wait. A held lock gives a negative return code, so
        /// this returns false.
        /// </summary>
        private static async Task<bool> TryAcquireLockAsync(SqlConnection con, CancellationToken ct)
        {
            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                DECLARE @res int;
                EXEC @res = sp_getapplock @Resource = @resource, @LockMode = N'Exclusive',
                     @LockOwner = N'Session', @LockTimeout = 0;
                SELECT @res;
                """;
            cmd.Parameters.AddWithValue("@resource", BackfillLockResource);
            var o = await cmd.ExecuteScalarAsync(ct);
            // A null scalar maps to -999, which is treated as not acquired.
            int result = o is int i ? i : Convert.ToInt32(o ?? -999);
            return result >= 0; // >=0: 0 = erfolgreich erworben, 1 = synchron gewartet & erworben
        }

        /// <summary>
        /// Counts all documents of the company, whether or not they later prove relevant. It runs
        /// on its own connection.
        /// </summary>
        private async Task<int> ZaehleDokumenteAsync(int firmaId, CancellationToken ct)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM dbo.Dokumente WHERE firma_id = @fid;";
            cmd.Parameters.AddWithValue("@fid", firmaId);
            var o = await cmd.ExecuteScalarAsync(ct);
            return o is int i ? i : Convert.ToInt32(o ?? 0);
        }

        /// <summary>
        /// Reads one page of at most SeitenGroesse documents, ordered by Id so that consecutive
        /// offsets do not overlap while the table is unchanged.
        /// </summary>
        private async Task<List<Dokument>> LadeSeiteAsync(int firmaId, int offset, CancellationToken ct)
        {
            var liste = new List<Dokument>();
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                SELECT Id, Nr, firma_id, DokumentTyp, DokumentStatus, Datum,
                       LeistungsdatumVon, KundeId, User_Id, Netto, PositionenJson
                FROM dbo.Dokumente
                WHERE firma_id = @fid
                ORDER BY Id
                OFFSET @off ROWS FETCH NEXT @size ROWS ONLY;
                """;
            cmd.Parameters.AddWithValue("@fid", firmaId);
            cmd.Parameters.AddWithValue("@off", offset);
            cmd.Parameters.AddWithValue("@size", SeitenGroesse);

            using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // NULL columns become defaults: 0, an empty string, DateTime.MinValue or
                // Guid.Empty. A missing firma_id falls back to the requested firmaId.
                liste.Add(new Dokument
                {
                    ID = r.GetInt32(0),
                    Nr = r.IsDBNull(1) ? 0 : r.GetInt32(1),
                    FirmaID = r.IsDBNull(2) ? firmaId : r.GetInt32(2),
                    DokumentTyp = r.IsDBNull(3) ? "" : r.GetString(3),
                    DokumentStatus = r.IsDBNull(4) ? "" : r.GetString(4),
                    Datum = r.IsDBNull(5) ? DateTime.MinValue : r.GetDateTime(5),
                    LeistungsdatumVon = r.IsDBNull(6) ? null : r.GetDateTime(6),
                    KundeId = r.IsDBNull(7) ? 0 : r.GetInt32(7),
                    User_Id = r.IsDBNull(8) ? Guid.Empty : r.GetGuid(8),
                    Netto = r.IsDBNull(9) ? 0m : r.GetDecimal(9),
                    Positionen = DeserialisierePositionen(r.IsDBNull(10) ? null : r.GetString(10))
                });
            }
            return liste;
        }

        /// <summary>
        /// Blank text, a null deserialization result and invalid JSON all yield an empty list. A
        /// broken PositionenJson therefore never throws or counts as a Fehler.
        /// </summary>
        private static List<DokumentPositionSnapshot> DeserialisierePositionen(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new List<DokumentPositionSnapshot>();
            try
            {
                return JsonConvert.DeserializeObject<List<DokumentPositionSnapshot>>(json!) ?? new List<DokumentPositionSnapshot>();
            }
            catch
            {
                return new List<DokumentPositionSnapshot>();
            }
        }
    }
}
