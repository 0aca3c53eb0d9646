/*
 * Writes and reads a header record and its lines in two SQL Server tables, always filtered by the
 * company id from the provider function. AnlegenAsync inserts the header, takes its
 * database-assigned id from OUTPUT INSERTED.id and inserts every line under that id, all inside
 * one transaction. The read methods filter by the same company id and sort by id, and
 * GetGeltendeAsync picks the last header of a year from that sorted list. Each public method first
 * checks, directly or through GetFuerJahrAsync, that the tables exist, and returns an error text,
 * an empty result or NichtAnwendbar instead of querying absent tables. Every call opens its own
 * connection from the factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Tax.Euer;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Die gesicherte Euer-Feststellung des Datenbank-Langzeitspeichers.
    ///
    /// Adapter der Schnittstelle IEuerFestschreibungRepository
    /// gegenueber der FESTEN Datengrundlage euer_festschreibung +
    /// euer_festschreibung_zeile (Migration 231). Code darf die Felder
    /// nicht umbenennen - NICHTS wird angelegt/geloescht, Migrationen laufen
    /// hier nicht.
    /// </summary>
    public sealed class SqlEuerFestschreibungRepository : IEuerFestschreibungRepository
    {
        /// <summary>
        /// Only the existence checks use these constants; the SQL statements below spell the table
        /// names out, so changing a constant alone does not redirect the queries.
        /// </summary>
        private const string TblKopf  = "euer_festschreibung";
        // Zeilen, einzeln unter ihrem Kopf zu erkennen.
        private const string TblZeile = "euer_festschreibung_zeile";

        /// <summary>
        /// The column order here is the ordinal order LiesKopf reads (0 = id ... 14 =
        /// erstellt_von), so reordering or inserting a column means changing both together.
        /// </summary>
        private const string SpaltenKopf =
@"
    id, firma_id, wirtschaftsjahr, zeitraum_von, zeitraum_bis,
    wj_beginn_monat, wj_beginn_herkunft,
    umsatzsteuerstatus_id, wirtschaftsjahr_id,
    regel_version, regelstand_fingerabdruck,
    anlass, ersetzt_festschreibung_id, erstellt_am, erstellt_von";

        /// <summary>
        /// Ordinals 0 to 5 of this list are read by LiesZeile; keep the two in step.
        /// </summary>
        private const string SpaltenZeile =
@"
    id, firma_id, festschreibung_id, traeger, traeger_id, inhalt_fingerabdruck";

        /// <summary>
        /// Called once per operation; each connection lives only inside a using block, so the
        /// repository never holds an open connection between calls.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Evaluated per operation. AnlegenAsync calls it once and reuses the value, so header and
        /// lines always carry the same company id.
        /// </summary>
        private readonly Func<int>           _firmaIdProvider;

        public SqlEuerFestschreibungRepository(Func<SqlConnection> connectionFactory,
                                               Func<int>           firmaIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider   = firmaIdProvider   ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        }

        // ---------------------------------------------------------------
        // 1) Festschreiben: EIN Kopf, dazu xN Zeilen.
        // Kopf UND Zeilen in EINER Transaktion. Scheitert einer der
        // beiden, kommt nichts auf die Platte - sonst entstuende ein
        // Kopf neben einem unvollstaendigen Inhalt.
        // ---------------------------------------------------------------
        public async Task<EuerFestschreibungSchreibErgebnis> AnlegenAsync(
            EuerFestschreibung kopf, IEnumerable<EuerFestschreibungZeile> zeilen)
        {
            // A missing header is reported through Fehler instead of an exception, and no
            // connection is opened.
            if (kopf == null)
            {
                return new EuerFestschreibungSchreibErgebnis { Fehler = "Kein Kopf uebergeben." };
            }

            // A null sequence counts as empty and null entries are dropped; the list's Count is
            // the expected number of lines. Example: three entries with one null give Count 2.
            var liste = (zeilen ?? Enumerable.Empty<EuerFestschreibungZeile>()).Where(z => z != null).ToList();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Klartextfehler statt des nackten SQL-Fehlers, wenn die
            // Migration 231 noch nicht gelaufen ist (dann gibt es die
            // Tabellen nicht).
            if (!await TabelleVorhandenAsync(con, TblKopf)
             || !await TabelleVorhandenAsync(con, TblZeile))
            {
                return new EuerFestschreibungSchreibErgebnis
                {
                    Fehler = "Migration 231 ist auf dieser Datenbank noch nicht gelaufen."
                };
            }

            // The transaction starts only after the table checks. The cast is needed because
            // BeginTransactionAsync returns a DbTransaction, while SqlCommand.Transaction takes a
            // SqlTransaction.
            using var tx = (SqlTransaction)await con.BeginTransactionAsync();
            try
            {
                // Read inside try, so an exception from the provider is also rolled back and
                // returned as Fehler.
                int firmaId = _firmaIdProvider();

                // Der Kopf mit der vergebenen ID zurueck (OUTPUT INSERTED.id),
                // per Code in die Zeilen.
                int neueId;
                using (var cmd = con.CreateCommand())
                {
                    // SqlClient rejects a command on a connection with a pending local transaction
                    // unless the command is bound to it.
                    cmd.Transaction = tx;
                    cmd.CommandText =
@"
INSERT INTO dbo.[euer_festschreibung]
    (firma_id, wirtschaftsjahr, zeitraum_von, zeitraum_bis,
     wj_beginn_monat, wj_beginn_herkunft,
     umsatzsteuerstatus_id, wirtschaftsjahr_id,
     regel_version, regelstand_fingerabdruck,
     anlass, ersetzt_festschreibung_id, erstellt_von)
OUTPUT INSERTED.id
VALUES
    (@firma_id, @wirtschaftsjahr, @von, @bis,
     @wj_monat, @wj_herkunft,
     @ust_id, @wj_id,
     @regel_version, @fingerabdruck,
     @anlass, @ersetzt, @erstellt_von);";

                    cmd.Parameters.AddWithValue("@firma_id",       firmaId);
                    cmd.Parameters.AddWithValue("@wirtschaftsjahr", kopf.Wirtschaftsjahr);
                    // .Date drops the time of day, so only the calendar day is stored.
                    cmd.Parameters.AddWithValue("@von",             kopf.ZeitraumVon.Date);
                    cmd.Parameters.AddWithValue("@bis",             kopf.ZeitraumBis.Date);
                    cmd.Parameters.AddWithValue("@wj_monat",        kopf.WjBeginnMonat);
                    // The same fallback text that LiesKopf uses for a NULL column, so a missing
                    // origin reads back the same either way.
                    cmd.Parameters.AddWithValue("@wj_herkunft",     kopf.WjBeginnHerkunft ?? "fest_verdrahtet");
                    // Die Bezugsgroessen: Null ist LEGITIM (nicht
                    // abgelegt statt erfunden).
                    cmd.Parameters.AddWithValue("@ust_id",          kopf.UmsatzsteuerstatusId.HasValue ? (object)kopf.UmsatzsteuerstatusId.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@wj_id",           kopf.WirtschaftsjahrId.HasValue    ? (object)kopf.WirtschaftsjahrId.Value    : DBNull.Value);
                    // RegelVersion, the fingerprint and ErstelltVon go in as empty strings when
                    // null, while Anlass and the nullable ids go in as NULL.
                    cmd.Parameters.AddWithValue("@regel_version",   kopf.RegelVersion ?? string.Empty);
                    cmd.Parameters.AddWithValue("@fingerabdruck",   kopf.RegelstandFingerabdruck ?? string.Empty);
                    // The cast to object lets ?? combine a string with DBNull.Value.
                    cmd.Parameters.AddWithValue("@anlass",          (object)kopf.Anlass ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ersetzt",         kopf.ErsetztFestschreibungId.HasValue ? (object)kopf.ErsetztFestschreibungId.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@erstellt_von",    kopf.ErstelltVon ?? string.Empty);

                    // The OUTPUT clause makes the new id the first column of the only row, which
                    // ExecuteScalarAsync returns.
                    object erg = await cmd.ExecuteScalarAsync();
                    // No value maps to 0, which the check below treats as a failed insert.
                    neueId = erg == null || erg == DBNull.Value ? 0 : Convert.ToInt32(erg);
                }

                // Ids are positive here; 0 or less rolls back and returns an error without writing
                // any lines.
                if (neueId <= 0)
                {
                    await tx.RollbackAsync();
                    return new EuerFestschreibungSchreibErgebnis
                    {
                        Fehler = "Der Kopf der Feststellung konnte nicht angelegt werden."
                    };
                }

                // The result carries the header id before any line is written; GeschriebeneZeilen
                // starts at 0.
                var ergebnis = new EuerFestschreibungSchreibErgebnis { Id = neueId };

                // One INSERT per line inside the same transaction; if any of them throws, the
                // catch rolls back the header as well.
                foreach (var z in liste)
                {
                    using var cmd = con.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText =
@"
INSERT INTO dbo.[euer_festschreibung_zeile]
    (firma_id, festschreibung_id, traeger, traeger_id, inhalt_fingerabdruck)
VALUES
    (@firma_id, @kopf, @traeger, @traeger_id, @abdruck);";

                    cmd.Parameters.AddWithValue("@firma_id",   firmaId);
                    cmd.Parameters.AddWithValue("@kopf",       neueId);
                    cmd.Parameters.AddWithValue("@traeger",    z.Traeger ?? string.Empty);
                    cmd.Parameters.AddWithValue("@traeger_id", z.TraegerId);
                    cmd.Parameters.AddWithValue("@abdruck",    z.InhaltFingerabdruck ?? string.Empty);

                    // Adds the affected-row count the server reports for each insert.
                    ergebnis.GeschriebeneZeilen += await cmd.ExecuteNonQueryAsync();
                }

                // Commit comes before the completeness flag is computed, so a flagged result has
                // already been saved.
                await tx.CommitAsync();

                // Compares reported rows with expected lines. Example: 2 lines expected, 2
                // reported gives false; 1 reported gives true.
                ergebnis.ZeilenUnvollstaendig = ergebnis.GeschriebeneZeilen != liste.Count;
                return ergebnis;
            }
            catch (Exception ex)
            {
                // Rollback can itself throw, for example after a failed commit or a broken
                // connection; swallowing that keeps the original ex.Message as the reported error.
                try
                {
                    await tx.RollbackAsync();
                }
                catch
                {
                }

                return new EuerFestschreibungSchreibErgebnis { Fehler = ex.Message };
            }
        }

        // ---------------------------------------------------------------
        // 2) Lesen.
        // ---------------------------------------------------------------
        public async Task<List<EuerFestschreibung>> GetFuerJahrAsync(int wirtschaftsjahr)
        {
            // Stays empty when the table does not exist, so callers see "no records" instead of an
            // SQL error.
            var ergebnis = new List<EuerFestschreibung>();

            using var con = _connectionFactory();
            await con.OpenAsync();
            if (!await TabelleVorhandenAsync(con, TblKopf))
            {
                return ergebnis;
            }

            using var cmd = con.CreateCommand();
            cmd.CommandText =
@"
SELECT " + SpaltenKopf + @"
FROM dbo.[euer_festschreibung]
WHERE firma_id = @firma_id AND wirtschaftsjahr = @jahr
ORDER BY id;";
            // Only headers of the current company are returned, even for a year that other
            // companies share.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@jahr",     wirtschaftsjahr);

            // Each row is mapped by ordinal through LiesKopf, in ascending id order.
            using (var r = await cmd.ExecuteReaderAsync())
            {
                while (await r.ReadAsync())
                {
                    ergebnis.Add(LiesKopf(r));
                }
            }

            return ergebnis;
        }

        /// <summary>
        /// Relies on GetFuerJahrAsync sorting by ascending id: the last element has the highest id,
        /// which is the most recently inserted. Example: ids 4 and 9 give 9; no headers give null.
        /// </summary>
        public async Task<EuerFestschreibung> GetGeltendeAsync(int wirtschaftsjahr)
        {
            var alle = await GetFuerJahrAsync(wirtschaftsjahr);

            // Die GELTENDE ist die zuletzt angelegte.
            return alle.LastOrDefault();
        }

        /// <summary>
        /// Also filtered by company, so a header id belonging to another company yields an empty
        /// list.
        /// </summary>
        public async Task<List<EuerFestschreibungZeile>> GetZeilenAsync(int festschreibungId)
        {
            var ergebnis = new List<EuerFestschreibungZeile>();

            using var con = _connectionFactory();
            await con.OpenAsync();
            if (!await TabelleVorhandenAsync(con, TblZeile))
            {
                return ergebnis;
            }

            using var cmd = con.CreateCommand();
            cmd.CommandText =
@"
SELECT " + SpaltenZeile + @"
FROM dbo.[euer_festschreibung_zeile]
WHERE firma_id = @firma_id AND festschreibung_id = @kopf
ORDER BY id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@kopf",     festschreibungId);

            using (var r = await cmd.ExecuteReaderAsync())
            {
                while (await r.ReadAsync())
                {
                    ergebnis.Add(LiesZeile(r));
                }
            }

            return ergebnis;
        }

        // ---------------------------------------------------------------
        // 3) Pruefung vor dem Nur-Einfuegen.
        // ---------------------------------------------------------------
        public async Task<EuerNurEinfuegenBefund> NurEinfuegenGesichertAsync()
        {
            // Any exception, including failure to open the connection, turns into Fehlerhaft in
            // the catch below.
            try
            {
                using var con = _connectionFactory();
                await con.OpenAsync();

                // Sind die Tabellen auf dieser Datenbank noch nicht da, ist
                // die Pruefung nicht anwendbar - die Migration laeuft zuerst.
                if (!await TabelleVorhandenAsync(con, TblKopf)
                 || !await TabelleVorhandenAsync(con, TblZeile))
                {
                    return EuerNurEinfuegenBefund.NichtAnwendbar;
                }

                using var cmd = con.CreateCommand();
                // DISTINCT parent_id counts tables, not triggers: two INSTEAD OF triggers on the
                // header table still count as 1. Disabled triggers and triggers of other kinds are
                // not counted.
                cmd.CommandText =
@"
SELECT COUNT(DISTINCT parent_id) FROM sys.triggers
WHERE parent_id IN (OBJECT_ID(N'dbo.euer_festschreibung'), OBJECT_ID(N'dbo.euer_festschreibung_zeile'))
  AND is_instead_of_trigger = 1
  AND is_disabled = 0;";

                // Example: an active trigger only on the header table gives 1, so the result is
                // Unvollstaendig; one on each table gives 2 and Gesichert.
                object erg = await cmd.ExecuteScalarAsync();
                // COUNT always yields a row. The null check only keeps an unexpected empty
                // result at 0.
                int trigger = erg == null || erg == DBNull.Value ? 0 : Convert.ToInt32(erg);

                // Je mindestens ein aktiver INSTEAD-OF-Trigger auf Kopf und auf Zeile.
                return trigger >= 2 ? EuerNurEinfuegenBefund.Gesichert
                                    : EuerNurEinfuegenBefund.Unvollstaendig;
            }
            catch
            {
                // Die Pruefung ist nicht beantwortbar: im Zweifel NICHT
                // als gesichert ausweisen.
                return EuerNurEinfuegenBefund.Fehlerhaft;
            }
        }

        // ---------------------------------------------------------------
        // Hilfen
        // ---------------------------------------------------------------
        private static EuerFestschreibung LiesKopf(System.Data.IDataRecord r)
        {
            // NULL columns get fallbacks: 0 for ids and the year, default DateTime for dates, 1
            // for the start month and null for the nullable ids and Anlass. Of the text columns,
            // only the fingerprint is trimmed.
            return new EuerFestschreibung
            {
                Id                        = r.IsDBNull(0)  ? 0 : Convert.ToInt32(r.GetValue(0)),
                FirmaId                   = r.IsDBNull(1)  ? 0 : Convert.ToInt32(r.GetValue(1)),
                Wirtschaftsjahr           = r.IsDBNull(2)  ? 0 : Convert.ToInt32(r.GetValue(2)),
                ZeitraumVon               = r.IsDBNull(3)  ? default : Convert.ToDateTime(r.GetValue(3)),
                ZeitraumBis               = r.IsDBNull(4)  ? default : Convert.ToDateTime(r.GetValue(4)),
                WjBeginnMonat             = r.IsDBNull(5)  ? 1 : Convert.ToInt32(r.GetValue(5)),
                WjBeginnHerkunft          = r.IsDBNull(6)  ? "fest_verdrahtet" : (Convert.ToString(r.GetValue(6)) ?? "fest_verdrahtet"),
                UmsatzsteuerstatusId      = r.IsDBNull(7)  ? default(int?) : Convert.ToInt32(r.GetValue(7)),
                WirtschaftsjahrId         = r.IsDBNull(8)  ? default(int?) : Convert.ToInt32(r.GetValue(8)),
                RegelVersion              = r.IsDBNull(9)  ? string.Empty : (Convert.ToString(r.GetValue(9)) ?? string.Empty),
                RegelstandFingerabdruck   = r.IsDBNull(10) ? string.Empty : (Convert.ToString(r.GetValue(10)) ?? string.Empty).Trim(),
                Anlass                    = r.IsDBNull(11) ? null : Convert.ToString(r.GetValue(11)),
                ErsetztFestschreibungId   = r.IsDBNull(12) ? default(int?) : Convert.ToInt32(r.GetValue(12)),
                ErstelltAm                = r.IsDBNull(13) ? default : Convert.ToDateTime(r.GetValue(13)),
                ErstelltVon               = r.IsDBNull(14) ? string.Empty : (Convert.ToString(r.GetValue(14)) ?? string.Empty)
            };
        }

        /// <summary>
        /// Id is read as a long, while the other ids are read as ints; the fingerprint is trimmed
        /// like the header's.
        /// </summary>
        private static EuerFestschreibungZeile LiesZeile(System.Data.IDataRecord r)
        {
            return new EuerFestschreibungZeile
            {
                Id                   = r.IsDBNull(0) ? 0L : Convert.ToInt64(r.GetValue(0)),
                FirmaId              = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)),
                FestschreibungId     = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2)),
                Traeger              = r.IsDBNull(3) ? string.Empty : (Convert.ToString(r.GetValue(3)) ?? string.Empty),
                TraegerId            = r.IsDBNull(4) ? 0 : Convert.ToInt32(r.GetValue(4)),
                InhaltFingerabdruck  = r.IsDBNull(5) ? string.Empty : (Convert.ToString(r.GetValue(5)) ?? string.Empty).Trim()
            };
        }

        /// <summary>
        /// OBJECT_ID returns NULL for an unknown name; the name gets the dbo. prefix, so only
        /// tables in that schema count.
        /// </summary>
        private static async Task<bool> TabelleVorhandenAsync(SqlConnection con, string name)
        {
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(@n) IS NULL THEN 0 ELSE 1 END;";
            cmd.Parameters.AddWithValue("@n", "dbo." + name);
            object erg = await cmd.ExecuteScalarAsync();

            // The CASE yields an int 0 or 1; any other result, including null, counts as not
            // present.
            return erg is int i && i == 1;
        }
    }
}
