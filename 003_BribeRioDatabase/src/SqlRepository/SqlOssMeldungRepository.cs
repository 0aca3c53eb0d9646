/*
 * Stores an OSS return header and its lines in two SQL Server tables. Every read, insert and
 * update is scoped to the company id taken from the provider. Reads return the newest header of a
 * period, all headers of a year, or the lines of one header in a fixed order. AddMeldungAsync
 * first checks through GetMeldungAsync that the period has no header yet, then inserts the header
 * and its lines in one transaction and writes the generated ids back onto the passed objects.
 * SetzeStatusAsync and ErsetzeEntwurfAsync update a row only when it still has the status that was
 * read, and SetzeStatusAsync also requires the same calculation hash. If anything other than
 * exactly one row changes, both throw OssMeldungKonfliktException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using BribeRio.SharedModels.Tax;
using Microsoft.Data.SqlClient;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// OSS-Meldung und ihre Zeilen in SQL Server.
    ///
    /// Zwei Tabellen, Kopf/Zeilen-Muster: die Zeilen liegen in
    /// <c>oss_meldungszeilen</c> mit Rueckverweis auf die Meldung, der SqlModelMapper
    /// bildet die gelesenen Spalten auf die Modelle ab.
    ///
    /// Fuer einen Zeitraum wird nie still eine zweite Meldung angelegt: existiert dort
    /// schon ein Meldungsstand, bricht das Anlegen ab. Ein Entwurf wird ueber
    /// <see cref="ErsetzeEntwurfAsync"/> neu aufgebaut. Statuswechsel greifen nur auf dem
    /// gelesenen Stand mit unveraenderter Pruefsumme, sonst `OssMeldungKonfliktException`.
    /// </summary>
    public sealed class SqlOssMeldungRepository : IOssMeldungRepository
    {
        /// <summary>
        /// Table names are placed inside square brackets in the SQL text; all values go in as
        /// parameters.
        /// </summary>
        private const string TblKopf = "oss_meldungen";
        private const string TblZeile = "oss_meldungszeilen";

        /// <summary>
        /// The three providers are called again on every operation, so a change of company or user
        /// applies to the next call without building a new repository.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;
        /// <summary>
        /// One builder instance serves every insert plan made by this repository, for both the
        /// header and line tables.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        public SqlOssMeldungRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory
                ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider
                ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider
                ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Builds the context that FillParams and the insert plans receive. A missing user id or
        /// Guid.Empty throws before any connection is opened, so writes need a logged-in user while
        /// the read methods do not.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext Ctx()
        {
            var userId = _userIdProvider();
            if (userId == null || userId.Value == Guid.Empty)
                throw new InvalidOperationException(
                    "Kein UserId im Kontext gesetzt. Nach dem Login muss " +
                    "Db.CurrentBenutzerFirma gesetzt sein.");
            return new SqlAutoCommandBuilder.SqlRepoContext(_firmaIdProvider(), userId.Value);
        }

        /// <summary>
        /// If several headers exist for the same year and quarter, ORDER BY id DESC with TOP 1
        /// returns the one with the highest id. It returns null when the period has no row.
        /// </summary>
        public async Task<OssReturn> GetMeldungAsync(int jahr, int quartal)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText =
                $"SELECT TOP 1 * FROM dbo.[{TblKopf}] " +
                "WHERE firma_id=@firma_id AND jahr=@jahr AND quartal=@quartal " +
                "ORDER BY id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@jahr", jahr);
            cmd.Parameters.AddWithValue("@quartal", quartal);
            await using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<OssReturn>(r) : null;
        }

        /// <summary>
        /// Rows come back sorted by quarter. The result is an empty list, not null, when the year
        /// has no headers.
        /// </summary>
        public async Task<IReadOnlyList<OssReturn>> GetMeldungenAsync(int jahr)
        {
            var liste = new List<OssReturn>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText =
                $"SELECT * FROM dbo.[{TblKopf}] " +
                "WHERE firma_id=@firma_id AND jahr=@jahr ORDER BY quartal;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@jahr", jahr);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) liste.Add(SqlModelMapper.Map<OssReturn>(r));
            return liste;
        }

        /// <summary>
        /// The sort order is country of consumption, record type, country of dispatch and VAT rate.
        /// The id comes last, so lines that match on every other key still keep a stable order.
        /// Lines are filtered by company as well as by header id.
        /// </summary>
        public async Task<IReadOnlyList<OssReturnLine>> GetZeilenAsync(long meldungId)
        {
            var liste = new List<OssReturnLine>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText =
                $"SELECT * FROM dbo.[{TblZeile}] " +
                "WHERE firma_id=@firma_id AND meldung_id=@meldung_id " +
                "ORDER BY verbrauchsland_bop, satzart, abgangsland_bop, vat_satz, id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@meldung_id", meldungId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) liste.Add(SqlModelMapper.Map<OssReturnLine>(r));
            return liste;
        }

        /// <summary>
        /// Inserts a new header and its lines. The company id is taken from the context and
        /// overwrites whatever the caller put on the objects.
        /// </summary>
        public async Task<OssReturn> AddMeldungAsync(
            OssReturn meldung, IReadOnlyList<OssReturnLine> zeilen)
        {
            if (meldung == null) throw new ArgumentNullException(nameof(meldung));
            // The store validation runs before the user context and before any database access, so
            // invalid input fails without opening a connection.
            OssMeldungSpeicherPruefung.Pruefe(meldung);
            var ctx = Ctx();
            meldung.FirmaId = ctx.firma_id;

            // Fuer den Zeitraum gibt es schon einen Meldungsstand: Eine zweite Meldung
            // fuer dieselbe Stelle wird nicht angelegt.
            var vorhanden = await GetMeldungAsync(meldung.Jahr, meldung.Quartal);
            // This check runs on its own connection before the transaction starts. The message
            // includes the id and status of the existing row so the caller can find it.
            if (vorhanden != null)
                throw new InvalidOperationException(
                    $"Fuer {meldung.Jahr}/Q{meldung.Quartal} existiert bereits ein Meldungsstand " +
                    $"(Id {vorhanden.Id}, Status {vorhanden.Status}). Zwei Staende fuer denselben " +
                    "Zeitraum sind nicht zulaessig.");

            await using var con = _connectionFactory();
            await con.OpenAsync();
            // BeginTransactionAsync returns a DbTransaction. The cast is needed because
            // SqlCommand.Transaction expects a SqlTransaction.
            await using var tx = (SqlTransaction)await con.BeginTransactionAsync();

            try
            {
                // --- Kopf ---
                var planKopf = await _builder.BuildInsertAsync<OssReturn>(
                    con, TblKopf, tx, null);

                await using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = planKopf.Sql;
                    planKopf.FillParams(cmd, meldung, ctx);
                    // ExecuteScalar yields the first column of the first row the plan's SQL
                    // returns. The id is copied onto the object only when that value is neither
                    // null nor DBNull; otherwise meldung.Id keeps its previous value.
                    object result = await cmd.ExecuteScalarAsync();
                    if (result != null && result != DBNull.Value)
                        meldung.Id = Convert.ToInt64(result);
                }

                // --- Zeilen ---
                if (zeilen != null && zeilen.Count > 0)
                {
                    var zeilenPlan = await _builder.BuildInsertAsync<OssReturnLine>(
                        con, TblZeile, tx, null);

                    foreach (var zeile in zeilen)
                    {
                        // Null entries in the list are skipped and do not stop the rest of the
                        // list from being inserted.
                        if (zeile == null) continue;
                        zeile.FirmaId = ctx.firma_id;
                        // Each line needs the header id written just above. That id is only known
                        // after the header insert returns a value.
                        zeile.MeldungId = meldung.Id;
                        await using var cmd = con.CreateCommand();
                        cmd.Transaction = tx;
                        cmd.CommandText = zeilenPlan.Sql;
                        zeilenPlan.FillParams(cmd, zeile, ctx);

                        object result = await cmd.ExecuteScalarAsync();
                        if (result != null && result != DBNull.Value)
                            zeile.Id = Convert.ToInt64(result);
                    }
                }

                // The commit comes after the last line insert, so the header and all of its lines
                // become visible together or not at all.
                await tx.CommitAsync();
                return meldung;
            }
            catch
            {
                // Any exception from a header or line insert rolls the whole transaction back and
                // is rethrown unchanged. The ids already written onto the passed objects are not
                // reset.
                await tx.RollbackAsync();
                throw;
            }
        }

        public async Task<OssReturn> SetzeStatusAsync(
            OssReturn meldung, OssReturnStatus nach, string benutzer, DateTime? zeitpunktUtc = null)
        {
            if (meldung == null) throw new ArgumentNullException(nameof(meldung));

            // The old status is captured before Wechsle changes the object, because it is needed
            // for the WHERE clause. A blank status counts as "Entwurf", the same default used for
            // @status below.
            var vorher = string.IsNullOrWhiteSpace(meldung.Status)
                ? "Entwurf" : meldung.Status;
            var jetzt = zeitpunktUtc ?? DateTime.UtcNow;
            // The workflow changes the passed object in memory before the UPDATE runs. If the
            // update then throws a conflict, the caller's object already holds the new status and
            // stamps.
            OssMeldungsWorkflow.Wechsle(meldung, nach, benutzer, jetzt);

            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();

            // Status, Zeitpunkte und Benutzer aller Schritte schreiben; Uebermittlung
            // und Zahlung bringen zusaetzlich ihre eigenen Spalten mit.
            var extra = nach == OssReturnStatus.Uebermittelt
                ? ",\r\n    uebermittlungsreferenz = @uebermittlungsreferenz"
                : nach == OssReturnStatus.Bezahlt
                    ? ",\r\n    zahlung_betrag  = @zahlung_betrag,  zahlung_datum    = @zahlung_datum," +
                      "\r\n    zahlungsreferenz = @zahlungsreferenz, bank_transaktion_id = @bank_transaktion_id"
                    : string.Empty;

            // The UPDATE writes all five timestamp/user pairs on every status change, so a null on
            // the object clears that column. For example, nach = Bezahlt adds the four payment
            // columns from extra, nach = Uebermittelt adds only the submission reference, and
            // every other target status adds nothing.
            cmd.CommandText =
                $"UPDATE dbo.[{TblKopf}] SET\r\n" +
                "    status          = @status,\r\n" +
                "    geprueft_am     = @geprueft_am,     geprueft_von     = @geprueft_von,\r\n" +
                "    freigegeben_am  = @freigegeben_am,  freigegeben_von  = @freigegeben_von,\r\n" +
                "    exportiert_am   = @exportiert_am,   exportiert_von   = @exportiert_von,\r\n" +
                "    uebermittelt_am = @uebermittelt_am, uebermittelt_von = @uebermittelt_von,\r\n" +
                "    bezahlt_am      = @bezahlt_am,      bezahlt_von      = @bezahlt_von,\r\n" +
                "    export_hash     = @export_hash,     csv_version      = @csv_version" + extra + "\r\n" +
                // nur von diesem Stand aus, mit unveraenderter Pruefsumme.
                "WHERE id = @id AND firma_id = @firma_id AND status = @status_vorher\r\n" +
                "  AND ((@hash_vorher IS NULL AND berechnung_hash IS NULL) OR berechnung_hash = @hash_vorher);";

            cmd.Parameters.AddWithValue("@export_hash", (object)meldung.ExportHash ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@csv_version", (object)meldung.CsvVersion ?? DBNull.Value);
            // Each parameter added here must match the columns placed into extra above. If the two
            // drift apart, a parameter is missing or unused and the statement fails.
            if (nach == OssReturnStatus.Uebermittelt)
                cmd.Parameters.AddWithValue(
                    "@uebermittlungsreferenz",
                    (object)meldung.Uebermittlungsreferenz ?? DBNull.Value);
            else if (nach == OssReturnStatus.Bezahlt)
            {
                // Der Betrag geht als Decimal(18,2) in die Datenbank.
                var zb = cmd.CreateParameter();
                zb.ParameterName = "@zahlung_betrag"; zb.DbType = DbType.Decimal;
                zb.Precision = 18; zb.Scale = 2;
                // A missing payment amount is stored as NULL; otherwise the value goes in with
                // scale 2.
                zb.Value = (object)meldung.ZahlungBetrag ?? DBNull.Value;
                cmd.Parameters.Add(zb);
                Datum(cmd, "@zahlung_datum", meldung.ZahlungDatum);
                cmd.Parameters.AddWithValue("@zahlungsreferenz", (object)meldung.Zahlungsreferenz ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@bank_transaktion_id", (object)meldung.BankTransaktionId ?? DBNull.Value);
            }

            cmd.Parameters.AddWithValue("@status", meldung.Status ?? "Entwurf");
            // The prefix builds the parameter names. For example, "geprueft" gives @geprueft_am
            // and @geprueft_von, which match the SET list.
            ZeitUndBenutzer(cmd, "geprueft", meldung.GepruefeAm, meldung.GepruefeVon);
            ZeitUndBenutzer(cmd, "freigegeben", meldung.FreigegebenAm, meldung.FreigegebenVon);
            ZeitUndBenutzer(cmd, "exportiert", meldung.ExportiertAm, meldung.ExportiertVon);
            ZeitUndBenutzer(cmd, "uebermittelt", meldung.UebermitteltAm, meldung.UebermitteltVon);
            ZeitUndBenutzer(cmd, "bezahlt", meldung.BezahltAm, meldung.BezahltVon);
            cmd.Parameters.AddWithValue("@id", meldung.Id);
            // The company comes from the provider, not from meldung.FirmaId. A row belonging to
            // another company therefore never matches and shows up as a conflict.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@status_vorher", vorher);
            // The parameter gets a fixed NVarChar(128) type so it still has a defined type when
            // its value is DBNull and is only used in the IS NULL and equality tests.
            cmd.Parameters.Add(new SqlParameter("@hash_vorher", SqlDbType.NVarChar, 128)
            {
                Value = (object)meldung.BerechnungHash ?? DBNull.Value
            });

            int betroffen = await cmd.ExecuteNonQueryAsync();
            // Zero rows means the id, company, old status or hash no longer match the row in the
            // database. The caller is told to reload before trying again.
            if (betroffen != 1)
                throw new OssMeldungKonfliktException(
                    $"Die Meldung {meldung.Jahr}/Q{meldung.Quartal} steht in der Datenbank nicht mehr auf dem gelesenen " +
                    $"Stand (Status {vorher}, Pruefsumme). Ein anderer Arbeitsplatz oder ein Neuaufbau hat sie inzwischen " +
                    "geaendert; bitte neu laden.");
            return meldung;
        }

        /// <summary>
        /// Rebuilds an existing draft in place. The row keeps the id of vorhanden, while all
        /// calculated values and the lines come from neu.
        /// </summary>
        public async Task<OssReturn> ErsetzeEntwurfAsync(
            OssReturn vorhanden, OssReturn neu, IReadOnlyList<OssReturnLine> zeilen)
        {
            if (vorhanden == null) throw new ArgumentNullException(nameof(vorhanden));
            if (neu == null) throw new ArgumentNullException(nameof(neu));

            // Ersetzbar ist nur ein Entwurf; die Identitaet der Meldung bleibt erhalten.
            var vorher = OssMeldungsEntwurf.PruefeErsetzbar(vorhanden, neu);
            OssMeldungSpeicherPruefung.Pruefe(neu);
            var ctx = Ctx();

            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var tx = (SqlTransaction)await con.BeginTransactionAsync();
            try
            {
                // Derselbe Status steht im WHERE: Ein Stand, der inzwischen schon
                // geprueft ist, darf nicht stillschweigend neu aufgebaut werden.
                await using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        $"UPDATE dbo.[{TblKopf}] SET\r\n" +
                        "    status                        = @status,\r\n" +
                        "    registrierung_id              = @registrierung_id,\r\n" +
                        "    transaktionen_anzahl          = @transaktionen_anzahl,\r\n" +
                        "    ausgeschlossene_transaktionen = @ausgeschlossene_transaktionen,\r\n" +
                        "    bemessungsgrundlage_eur       = @bemessungsgrundlage_eur,\r\n" +
                        "    steuerbetrag_eur              = @steuerbetrag_eur,\r\n" +
                        "    ist_nullmeldung               = @ist_nullmeldung,\r\n" +
                        "    abgabefrist                   = @abgabefrist,\r\n" +
                        "    zahlungsfrist                 = @zahlungsfrist,\r\n" +
                        "    regel_version                 = @regel_version,\r\n" +
                        "    berechnung_hash               = @berechnung_hash,\r\n" +
                        "    erstellt_am                   = @erstellt_am,\r\n" +
                        "    erstellt_von                  = @erstellt_von,\r\n" +
                        // Steuerfall geaendert => frueher freigegebener Stand muss neu
                        // geprueft werden: die Stempel verfallen.
                        "    geprueft_am     = NULL, geprueft_von     = NULL,\r\n" +
                        "    freigegeben_am  = NULL, freigegeben_von  = NULL,\r\n" +
                        "    exportiert_am   = NULL, exportiert_von   = NULL,\r\n" +
                        "    export_hash     = NULL, csv_version      = NULL\r\n" +
                        "WHERE id = @id AND firma_id = @firma_id AND status = @status_vorher;";

                    // The rebuilt row is always set back to "Entwurf", whatever status it had when
                    // it was read.
                    cmd.Parameters.AddWithValue("@status", "Entwurf");
                    cmd.Parameters.AddWithValue("@registrierung_id", (object)neu.RegistrierungId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@transaktionen_anzahl", neu.TransaktionenAnzahl);
                    cmd.Parameters.AddWithValue("@ausgeschlossene_transaktionen", neu.AusgeschlosseneTransaktionen);
                    cmd.Parameters.AddWithValue("@bemessungsgrundlage_eur", neu.BemessungsgrundlageEur);
                    cmd.Parameters.AddWithValue("@steuerbetrag_eur", neu.SteuerbetragEur);
                    cmd.Parameters.AddWithValue("@ist_nullmeldung", neu.IstNullmeldung);
                    Datum(cmd, "@abgabefrist", neu.Abgabefrist);
                    Datum(cmd, "@zahlungsfrist", neu.Zahlungsfrist);
                    cmd.Parameters.AddWithValue("@regel_version", (object)neu.RegelVersion ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@berechnung_hash", (object)neu.BerechnungHash ?? DBNull.Value);
                    Datum(cmd, "@erstellt_am", neu.ErstelltAm);
                    cmd.Parameters.AddWithValue("@erstellt_von", (object)neu.ErstelltVon ?? DBNull.Value);
                    // The row is located by the id of the existing header, and any id carried by
                    // neu plays no part in the update.
                    cmd.Parameters.AddWithValue("@id", vorhanden.Id);
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    cmd.Parameters.AddWithValue("@status_vorher", vorher);

                    // The header update runs first. Zero rows throws inside the try, so the catch
                    // rolls back and the old lines are never deleted.
                    if (await cmd.ExecuteNonQueryAsync() != 1)
                        throw new OssMeldungKonfliktException(
                            $"Die Meldung {vorhanden.Jahr}/Q{vorhanden.Quartal} steht in der Datenbank nicht " +
                            $"mehr im Status {vorher}. Sie wurde nicht neu aufgebaut; bitte neu laden.");
                }

                // Alte Zeilen weg, neue rein: der Steuerfall ist eine Einheit.
                await using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        $"DELETE FROM dbo.[{TblZeile}] WHERE meldung_id=@meldung_id AND firma_id=@firma_id;";
                    cmd.Parameters.AddWithValue("@meldung_id", vorhanden.Id);
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    await cmd.ExecuteNonQueryAsync();
                }

                if (zeilen != null && zeilen.Count > 0)
                {
                    var zeilenPlan = await _builder.BuildInsertAsync<OssReturnLine>(
                        con, TblZeile, tx, null);

                    foreach (var zeile in zeilen)
                    {
                        // As on insert, null lines are skipped. An empty or null list leaves the
                        // draft with no lines after the delete.
                        if (zeile == null) continue;
                        zeile.FirmaId = ctx.firma_id;
                        // New lines point to the existing header id so they attach to the row that
                        // was just updated.
                        zeile.MeldungId = vorhanden.Id;
                        await using var cmd = con.CreateCommand();
                        cmd.Transaction = tx;
                        cmd.CommandText = zeilenPlan.Sql;
                        zeilenPlan.FillParams(cmd, zeile, ctx);

                        object result = await cmd.ExecuteScalarAsync();
                        if (result != null && result != DBNull.Value)
                            zeile.Id = Convert.ToInt64(result);
                    }
                }

                await tx.CommitAsync();
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }

            // The saved result is built only after a successful commit. A conflict or any other
            // failure leaves the method through the rethrow in the catch block instead.
            return OssMeldungsEntwurf.AlsGespeichert(vorhanden, neu);
        }

        /// <summary>
        /// Adds a nullable date as a DateTime2 parameter and writes DBNull when the value is null.
        /// It is used for the deadlines, the creation time and the payment date.
        /// </summary>
        private static void Datum(DbCommand cmd, string name, DateTime? wert)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            p.DbType = DbType.DateTime2;
            p.Value = (object)wert ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        /// <summary>
        /// Adds the two parameters for one workflow step: prefix + "_am" as DateTime2 and prefix +
        /// "_von" for the user. Null values become DBNull.
        /// </summary>
        private static void ZeitUndBenutzer(
            DbCommand cmd, string praefix, DateTime? zeit, string benutzer)
        {
            var pZeit = cmd.CreateParameter();
            pZeit.ParameterName = "@" + praefix + "_am";
            pZeit.DbType = DbType.DateTime2;
            pZeit.Value = (object)zeit ?? DBNull.Value;
            cmd.Parameters.Add(pZeit);

            var pWer = cmd.CreateParameter();
            pWer.ParameterName = "@" + praefix + "_von";
            // No DbType is set for the user parameter, so the provider infers the type from the
            // value.
            pWer.Value = (object)benutzer ?? DBNull.Value;
            cmd.Parameters.Add(pWer);
        }
    }
}
