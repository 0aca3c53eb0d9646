/*
 * Reads and writes purchase orders of the current firma_id on SQL Server: order headers in
 * dbo.EinkaufBestellungen, their positions in dbo.EinkaufBestellPositionen, per-firm custom fields
 * with their per-order values, order number generation and a per-product purchase history. Each
 * public method gets a fresh connection from the injected factory, opens it, runs its commands and
 * disposes it, so no connection or transaction outlives a call. Every hand-written statement
 * filters on or writes firma_id, taken from the provider at the time of the call. Header and
 * position inserts and updates use statements built by SqlAutoCommandBuilder, reads map rows with
 * SqlModelMapper, and the custom-field code reads its columns explicitly. Writes that span several
 * statements (an order with its positions, replacing field values) run in one local transaction
 * that is rolled back on any exception.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SQL-Implementierung des <see cref="IEinkaufBestellungRepository"/>.
    /// Kopf (dbo.EinkaufBestellungen) und Positionen (dbo.EinkaufBestellPositionen) liegen in
    /// zwei Tabellen. Beim Anlegen einer kompletten
    /// Bestellung (Kopf + Positionen) wird die Transaktion verwendet, damit bei einem Fehler
    /// in irgendeiner Position nichts persistiert wird.
    ///
    /// Mehrfirmenfähig: alle Abfragen berücksichtigen den firma_id-Mandanten.
    /// </summary>
    public class SqlEinkaufBestellungRepository : IEinkaufBestellungRepository
    {
        /// <summary>
        /// Called once per operation; every method disposes the connection it receives and calls
        /// OpenAsync on it right away, so the factory has to hand out a new, unopened connection
        /// each time.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Evaluated on every query rather than cached, so a change of the current firm takes
        /// effect with the next call; SaveFeldWerteAsync and GenerateBestellNrAsync read it once
        /// and reuse that value within the call.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// May return null; GetCtx then falls back to Guid.Empty, and the Guid's string form is
        /// what the write methods store in ErstelltVon and GeaendertVon.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;
        /// <summary>
        /// One builder instance shared by every insert and update path of this repository.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new();

        public SqlEinkaufBestellungRepository(Func<SqlConnection> connectionFactory,
                                              Func<int> firmaIdProvider,
                                              Func<Guid?> userIdProvider)
        {
            // All three delegates are required; a null fails here with ArgumentNullException
            // instead of later at the first query.
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Snapshot of firm and user for one write; both providers are evaluated at the moment of
        /// the call, and the result feeds the builder's FillParams as well as the FirmaId and audit
        /// fields set on the models.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
            => new(_firmaIdProvider(), _userIdProvider() ?? Guid.Empty);

        // ----------------------------------------------------------------- READ

        public async Task<List<EinkaufBestellung>> GetBestellungenAsync(EinkaufBestellStatus? status = null)
        {
            var result = new List<EinkaufBestellung>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // A null status makes "@status IS NULL" true, so every status of the firm is returned;
            // otherwise the enum's int value is compared with Status. Newest ErstelltAm comes
            // first, with Id DESC as tie-break for rows created at the same moment.
            cmd.CommandText = @"
SELECT * FROM dbo.EinkaufBestellungen
WHERE firma_id = @firma_id
  AND (@status IS NULL OR Status = @status)
ORDER BY ErstelltAm DESC, Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            // The nullable int is boxed so that ?? can swap null for DBNull.Value, because ADO.NET
            // treats a parameter whose Value is null as not supplied.
            cmd.Parameters.AddWithValue("@status", (object?)(status.HasValue ? (int)status.Value : (int?)null) ?? DBNull.Value);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) result.Add(SqlModelMapper.Map<EinkaufBestellung>(r));
            return result;
        }

        public async Task<List<EinkaufBestellung>> GetBestellungenByLieferantAsync(int lieferantId)
        {
            var result = new List<EinkaufBestellung>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // Same ordering as GetBestellungenAsync, restricted to one LieferantId inside the
            // current firm; an unknown id simply yields an empty list.
            cmd.CommandText = @"
SELECT * FROM dbo.EinkaufBestellungen
WHERE firma_id = @firma_id AND LieferantId = @lid
ORDER BY ErstelltAm DESC, Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@lid", lieferantId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) result.Add(SqlModelMapper.Map<EinkaufBestellung>(r));
            return result;
        }

        /// <summary>
        /// Lieferantenübergreifende Lieferungsdaten-Suche (siehe
        /// <see cref="IEinkaufBestellungRepository.FindeBestellungenMitNummernAsync"/>).
        /// Trefferfläche der drei Suchen ist bewusst genau deren Spalten; ohne Wert werden
        /// keinerlei Zeilen geladen.
        /// </summary>
        public async Task<List<EinkaufBestellung>> FindeBestellungenMitNummernAsync(
            string sendungsnummer, string lieferantBestellNr, string rechnungsNr)
        {
            // Null inputs become empty strings and surrounding whitespace is removed, matching the
            // LTRIM(RTRIM()) applied to the columns in the search statements.
            var sn = (sendungsnummer ?? "").Trim();
            var lb = (lieferantBestellNr ?? "").Trim();
            var rn = (rechnungsNr ?? "").Trim();

            var result = new List<EinkaufBestellung>();
            // With all three terms empty the method returns the empty list before any connection
            // is opened.
            if (sn.Length == 0 && lb.Length == 0 && rn.Length == 0) return result;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // Mehrfach-Treffer (selbe Nummer auf mehreren Bestellungen/Positionen) je
            // Bestellung nur einmal anzeigen.
            var gesehen = new HashSet<int>();

            // The searches run one after another on the same open connection in the fixed order
            // Sendungsnummer, LieferantBestellNr, RechnungsNr, appending to one list, and an order
            // keeps the place of its first hit. Example: Sendungsnummer matches Ids 9 and 4,
            // RechnungsNr matches 4 and 2, giving 9, 4, 2.
            if (sn.Length > 0)
                await LadeAsync(con, SucheNachSendungsnummer, sn, result, gesehen);
            if (lb.Length > 0)
                await LadeAsync(con, SucheNachLieferantBestellNr, lb, result, gesehen);
            if (rn.Length > 0)
                await LadeAsync(con, SucheNachRechnungsNr, rn, result, gesehen);
            return result;
        }

        /// <summary>Getrimmter Vergleich der jeweiligen Spalte, unabhängig von Groß-/Kleinschreibung.</summary>
        private const string SucheNachSendungsnummer = @"
SELECT TOP 50 * FROM dbo.EinkaufBestellungen
WHERE firma_id = @firma_id
  AND LTRIM(RTRIM(Sendungsnummer)) COLLATE Latin1_General_CI_AS = @wert
ORDER BY Id DESC;";

        /// <summary>
        /// Each of the three search statements returns at most 50 rows, highest Id first, so the
        /// combined result holds at most 150 orders.
        /// </summary>
        private const string SucheNachLieferantBestellNr = @"
SELECT TOP 50 * FROM dbo.EinkaufBestellungen
WHERE firma_id = @firma_id
  AND LTRIM(RTRIM(LieferantBestellNr)) COLLATE Latin1_General_CI_AS = @wert
ORDER BY Id DESC;";

        /// <summary>
        /// Runs last, so its hits only add orders that neither of the other two searches returned.
        /// </summary>
        private const string SucheNachRechnungsNr = @"
SELECT TOP 50 * FROM dbo.EinkaufBestellungen
WHERE firma_id = @firma_id
  AND LTRIM(RTRIM(RechnungsNr)) COLLATE Latin1_General_CI_AS = @wert
ORDER BY Id DESC;";

        /// <summary>
        /// Runs one search statement on a connection owned and opened by the caller and appends the
        /// mapped headers to ziel; gesehen is shared across all calls of one
        /// FindeBestellungenMitNummernAsync so duplicates between searches are dropped.
        /// </summary>
        private async Task LadeAsync(SqlConnection con, string abfrage, string wert,
                                     List<EinkaufBestellung> ziel, HashSet<int> gesehen)
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText = abfrage;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@wert", wert);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var b = SqlModelMapper.Map<EinkaufBestellung>(r);
                // HashSet.Add returns false for an Id already present, so each order is appended
                // only the first time it appears.
                if (gesehen.Add(b.Id)) ziel.Add(b);
            }
        }

        /// <summary>Lädt eine einzelne Bestellung inkl. <b>ALLER</b> Positionen.</summary>
        public async Task<EinkaufBestellung?> GetBestellungByIdAsync(int id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();
            EinkaufBestellung? kopf = null;
            // The header reader lives in its own block so it is closed before
            // GetPositionenInternalAsync runs a second command on the same connection; SqlClient
            // refuses a second command while a reader is open unless MARS is enabled.
            await using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.EinkaufBestellungen
WHERE Id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync()) kopf = SqlModelMapper.Map<EinkaufBestellung>(r);
            }
            // An Id that does not exist, or that belongs to another firm, yields null and no
            // positions query is run.
            if (kopf == null) return null;
            // Positionen is replaced by a new collection holding the loaded rows, not merged with
            // what the object held before.
            kopf.Positionen = new System.Collections.ObjectModel.ObservableCollection<EinkaufBestellPosition>(
                await GetPositionenInternalAsync(con, id));
            return kopf;
        }

        /// <summary>Positionen einer Bestellung.</summary>
        public async Task<List<EinkaufBestellPosition>> GetPositionenAsync(int bestellungId)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();
            // Opens its own connection and reuses the shared position query, so content and order
            // match the positions loaded by GetBestellungByIdAsync.
            return await GetPositionenInternalAsync(con, bestellungId);
        }

        /// <summary>Produktweiter Bestellpositions-Feed (siehe
        /// <see cref="IEinkaufBestellungRepository.GetAllePositionenAsync"/>).</summary>
        public async Task<List<EinkaufBestellPosition>> GetAllePositionenAsync()
        {
            var result = new List<EinkaufBestellPosition>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // All positions of the current firm across every order, grouped by BestellungId and
            // inside an order by Position then Id; there is no row limit, so the list grows with
            // the firm's whole position table.
            cmd.CommandText = @"
SELECT * FROM dbo.EinkaufBestellPositionen
WHERE firma_id = @firma_id
ORDER BY BestellungId, Position, Id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) result.Add(SqlModelMapper.Map<EinkaufBestellPosition>(r));
            return result;
        }

        private async Task<List<EinkaufBestellPosition>> GetPositionenInternalAsync(SqlConnection con, int bestellungId)
        {
            var result = new List<EinkaufBestellPosition>();
            await using var cmd = con.CreateCommand();
            // Filters on firma_id as well as BestellungId, so a matching id of another firm's
            // order returns nothing; Id breaks ties between equal Position values.
            cmd.CommandText = @"
SELECT * FROM dbo.EinkaufBestellPositionen
WHERE BestellungId = @bid AND firma_id = @firma_id
ORDER BY Position, Id;";
            cmd.Parameters.AddWithValue("@bid", bestellungId);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) result.Add(SqlModelMapper.Map<EinkaufBestellPosition>(r));
            return result;
        }

        // ---------------------------------------------------------------- WRITE

        public async Task<EinkaufBestellung> AddBestellungAsync(EinkaufBestellung kopf,
                                                               List<EinkaufBestellPosition> positionen)
        {
            if (kopf == null) throw new ArgumentNullException(nameof(kopf));
            // Both timestamps receive the same local DateTime.Now value, overwriting whatever the
            // caller set.
            kopf.ErstelltAm = kopf.GeaendertAm = DateTime.Now;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx = GetCtx();
            // The audit name is the user Guid as text; ErstelltVon is kept when the caller already
            // filled it, GeaendertVon is always overwritten.
            var userDisplay = ctx.UserId.ToString();
            if (string.IsNullOrWhiteSpace(kopf.ErstelltVon)) kopf.ErstelltVon = userDisplay;
            kopf.GeaendertVon = userDisplay;

            // The transaction is handed to the builder and set on each command, because SqlClient
            // rejects commands on a connection with a pending local transaction unless they carry
            // that transaction.
            await using var tx = con.BeginTransaction();
            try
            {
                // Kopf einfügen (INSERT + SCOPE_IDENTITY)
                var plan = await _builder.BuildInsertAsync<EinkaufBestellung>(con, "EinkaufBestellungen", tx);
                await using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = plan.Sql;
                    plan.FillParams(cmd, kopf, ctx);
                    var id = await cmd.ExecuteScalarAsync();
                    // The scalar returned by the insert is the new identity; Convert.ToInt32 turns
                    // it into the header Id that every position then references.
                    kopf.Id = Convert.ToInt32(id);
                    // FirmaId on the in-memory header is set from the same ctx that filled the
                    // parameters, so the returned object reflects the firm it was saved under.
                    kopf.FirmaId = ctx.firma_id;
                }

                // Positionen einfügen
                if (positionen != null && positionen.Count > 0)
                {
                    // The position plan is built only when there is at least one position; a null
                    // or empty list stores a header without positions and leaves kopf.Positionen
                    // untouched.
                    var posPlan = await _builder.BuildInsertAsync<EinkaufBestellPosition>(con, "EinkaufBestellPositionen", tx);
                    int pos = 0;
                    foreach (var p in positionen)
                    {
                        p.BestellungId = kopf.Id;
                        p.FirmaId = ctx.firma_id;
                        // Position numbers are reassigned from 0 upward in list order, overwriting
                        // the caller's values; three positions become 0, 1 and 2.
                        p.Position = pos++;
                        await using var posCmd = con.CreateCommand();
                        posCmd.Transaction = tx;
                        posCmd.CommandText = posPlan.Sql;
                        posPlan.FillParams(posCmd, p, ctx);
                        var id = await posCmd.ExecuteScalarAsync();
                        p.Id = Convert.ToInt32(id);
                    }
                    // The caller's own position objects go into the collection, now carrying their
                    // database Ids.
                    kopf.Positionen = new System.Collections.ObjectModel.ObservableCollection<EinkaufBestellPosition>(positionen);
                }

                // Commit happens only after the header and every position were inserted; a failure
                // on any position also rolls back the header.
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                // Id is reset to 0 so the returned state does not look like a stored header; the
                // original exception is then rethrown unchanged.
                kopf.Id = 0;
                throw;
            }
            return kopf;
        }

        public async Task UpdateBestellungAsync(EinkaufBestellung kopf)
        {
            if (kopf == null) throw new ArgumentNullException(nameof(kopf));
            // Only GeaendertAm and GeaendertVon are refreshed here; ErstelltAm and ErstelltVon are
            // not touched.
            kopf.GeaendertAm = DateTime.Now;

            await using var con = _connectionFactory();
            await con.OpenAsync();
            var ctx = GetCtx();
            kopf.GeaendertVon = ctx.UserId.ToString();

            // Runs as a single statement without a transaction; kopf.Id is passed to FillParams as
            // the key of the row to update.
            var plan = await _builder.BuildUpdateAsync<EinkaufBestellung>(con, "EinkaufBestellungen");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kopf, ctx, kopf.Id);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task UpdatePositionAsync(EinkaufBestellPosition position)
        {
            if (position == null) throw new ArgumentNullException(nameof(position));
            await using var con = _connectionFactory();
            await con.OpenAsync();
            var ctx = GetCtx();

            // Unlike UpdateBestellungAsync, no timestamp or user field on the position is changed
            // before saving.
            var plan = await _builder.BuildUpdateAsync<EinkaufBestellPosition>(con, "EinkaufBestellPositionen");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, position, ctx, position.Id);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<EinkaufBestellPosition> AddPositionAsync(EinkaufBestellPosition position)
        {
            if (position == null) throw new ArgumentNullException(nameof(position));
            // The position must reference a header Id greater than zero; Position is not assigned
            // here, so the caller's value is stored as is.
            if (position.BestellungId <= 0) throw new ArgumentException("BestellungId muss gesetzt sein.", nameof(position));

            await using var con = _connectionFactory();
            await con.OpenAsync();
            var ctx = GetCtx();
            // FirmaId always comes from the current context, overriding any value already on the
            // object.
            position.FirmaId = ctx.firma_id;

            var plan = await _builder.BuildInsertAsync<EinkaufBestellPosition>(con, "EinkaufBestellPositionen");
            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, position, ctx);
            // Same identity handling as in AddBestellungAsync, but outside any transaction.
            var id = await cmd.ExecuteScalarAsync();
            position.Id = Convert.ToInt32(id);
            return position;
        }

        public async Task DeletePositionAsync(int id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // Matching on both Id and firma_id means an id of another firm deletes nothing; zero
            // affected rows raise no error.
            cmd.CommandText = "DELETE FROM dbo.EinkaufBestellPositionen WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>CASCADE löscht die Positionen automatisch mit.</summary>
        public async Task DeleteBestellungAsync(int id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // Same firm guard as DeletePositionAsync, so another firm's order is left alone.
            cmd.CommandText = "DELETE FROM dbo.EinkaufBestellungen WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ----------------------------------------------- INDIVIDUELLE FELDER

        public async Task<List<EinkaufFeld>> GetFelderAsync()
        {
            var liste = new List<EinkaufFeld>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // The columns are read by position below, so this SELECT list must stay in step with
            // the reader indexes 0 to 6. Fields come sorted by Reihenfolge, then Feldname.
            cmd.CommandText = @"
SELECT Id, firma_id, Feldname, Feldtyp, Reihenfolge, IstPflicht, ErstelltAm
  FROM dbo.EinkaufFelder
 WHERE firma_id = @firma_id
 ORDER BY Reihenfolge, Feldname;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // None of these reads checks for NULL, so each selected column needs a value; a
                // NULL would throw when read.
                liste.Add(new EinkaufFeld
                {
                    Id = reader.GetInt32(0),
                    FirmaId = reader.GetInt32(1),
                    Feldname = reader.GetString(2),
                    Feldtyp = reader.GetInt32(3),
                    Reihenfolge = reader.GetInt32(4),
                    IstPflicht = reader.GetBoolean(5),
                    ErstelltAm = reader.GetDateTime(6)
                });
            }
            return liste;
        }

        public async Task<EinkaufFeld> AddFeldAsync(EinkaufFeld feld)
        {
            ArgumentNullException.ThrowIfNull(feld);
            // The firm is always taken from the provider, so the field is saved for the current
            // firm whatever FirmaId it carried.
            feld.FirmaId = _firmaIdProvider();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // ErstelltAm is set by the server in UTC and is not copied back into feld; OUTPUT
            // INSERTED.Id delivers the new key as the scalar result.
            cmd.CommandText = @"
INSERT INTO dbo.EinkaufFelder (firma_id, Feldname, Feldtyp, Reihenfolge, IstPflicht, ErstelltAm)
OUTPUT INSERTED.Id
VALUES (@firma_id, @feldname, @feldtyp, @reihenfolge, @pflicht, SYSUTCDATETIME());";
            cmd.Parameters.AddWithValue("@firma_id", feld.FirmaId);
            // A null Feldname is stored as an empty string.
            cmd.Parameters.AddWithValue("@feldname", feld.Feldname ?? "");
            cmd.Parameters.AddWithValue("@feldtyp", feld.Feldtyp);
            cmd.Parameters.AddWithValue("@reihenfolge", feld.Reihenfolge);
            cmd.Parameters.AddWithValue("@pflicht", feld.IstPflicht);
            var res = await cmd.ExecuteScalarAsync();
            feld.Id = Convert.ToInt32(res);
            return feld;
        }

        public async Task UpdateFeldAsync(EinkaufFeld feld)
        {
            ArgumentNullException.ThrowIfNull(feld);
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // The firm in the WHERE comes from the provider, not from feld.FirmaId, and ErstelltAm
            // stays as stored; an Id outside the current firm updates nothing.
            cmd.CommandText = @"
UPDATE dbo.EinkaufFelder
   SET Feldname = @feldname, Feldtyp = @feldtyp,
       Reihenfolge = @reihenfolge, IstPflicht = @pflicht
 WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", feld.Id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@feldname", feld.Feldname ?? "");
            cmd.Parameters.AddWithValue("@feldtyp", feld.Feldtyp);
            cmd.Parameters.AddWithValue("@reihenfolge", feld.Reihenfolge);
            cmd.Parameters.AddWithValue("@pflicht", feld.IstPflicht);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteFeldAsync(int id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // One batch removes the field's values before the field itself, so no value row is
            // left pointing at a deleted field; both statements use the same @id and firm.
            cmd.CommandText = @"
DELETE FROM dbo.EinkaufFeldWerte WHERE FeldId = @id AND firma_id = @firma_id;
DELETE FROM dbo.EinkaufFelder    WHERE Id     = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<List<EinkaufFeldWert>> GetFeldWerteAsync(int bestellungId)
        {
            var liste = new List<EinkaufFeldWert>();
            // An order without a positive Id has no stored values, so the empty list returns
            // without opening a connection.
            if (bestellungId <= 0) return liste;
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT Id, firma_id, BestellungId, FeldId, Wert
  FROM dbo.EinkaufFeldWerte
 WHERE BestellungId = @bestellung_id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@bestellung_id", bestellungId);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // A NULL Wert is returned as an empty string.
                liste.Add(new EinkaufFeldWert
                {
                    Id = reader.GetInt32(0),
                    FirmaId = reader.GetInt32(1),
                    BestellungId = reader.GetInt32(2),
                    FeldId = reader.GetInt32(3),
                    Wert = reader.IsDBNull(4) ? string.Empty : reader.GetString(4)
                });
            }
            return liste;
        }

        public async Task SaveFeldWerteAsync(int bestellungId, List<EinkaufFeldWert> werte)
        {
            // Returns silently for an order without a positive Id.
            if (bestellungId <= 0) return;
            // Read once so the delete and every insert use the same firm.
            var firma = _firmaIdProvider();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var tx = con.BeginTransaction();
            try
            {
                // Alle alten Werte dieses BestellungId+Firma löschen
                await using (var loeschen = con.CreateCommand())
                {
                    // Replace-all: every existing value of the order is deleted before the new
                    // ones are inserted, all in one transaction, so a failure leaves the old
                    // values in place.
                    loeschen.Transaction = tx;
                    loeschen.CommandText = "DELETE FROM dbo.EinkaufFeldWerte WHERE BestellungId = @bestellung_id AND firma_id = @firma_id;";
                    loeschen.Parameters.AddWithValue("@bestellung_id", bestellungId);
                    loeschen.Parameters.AddWithValue("@firma_id", firma);
                    await loeschen.ExecuteNonQueryAsync();
                }

                // Frische Werte einfügen
                foreach (var w in werte ?? new List<EinkaufFeldWert>())
                {
                    // Blank values are skipped, so clearing a field removes its row instead of
                    // storing whitespace, and a null list only deletes. Example: three entries,
                    // one with Wert "  ", insert two rows.
                    if (string.IsNullOrWhiteSpace(w.Wert)) continue;
                    await using var einfuegen = con.CreateCommand();
                    einfuegen.Transaction = tx;
                    einfuegen.CommandText = @"
INSERT INTO dbo.EinkaufFeldWerte (firma_id, BestellungId, FeldId, Wert)
VALUES (@firma_id, @bestellung_id, @feld_id, @wert);";
                    einfuegen.Parameters.AddWithValue("@firma_id", firma);
                    einfuegen.Parameters.AddWithValue("@bestellung_id", bestellungId);
                    einfuegen.Parameters.AddWithValue("@feld_id", w.FeldId);
                    einfuegen.Parameters.AddWithValue("@wert", w.Wert);
                    await einfuegen.ExecuteNonQueryAsync();
                }

                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }

        public async Task<string> GenerateBestellNrAsync()
        {
            // The year comes from the local date; numbers are the prefix plus four digits, and the
            // sequence restarts for each year and firm.
            var jahr = DateTime.Today.Year;
            var praefix = $"EK-{jahr}-";
            var firmaId = _firmaIdProvider();
            // Höchste bereits vergebene Nummer dieses Jahres/Firmas — als genau
            // 4-stellige Zahl am Ende. LEN(BestellNr) begrenzt auf das reguläre Vergabemuster;
            // handgepflegte Freitext-Nummern mit gleichem Präfix würden sonst
            // den Maximalwert verfälschen.
            await using var con = _connectionFactory();
            await con.OpenAsync();
            int hoechste = 0;
            await using (var cmd = con.CreateCommand())
            {
                // LIKE with four underscores plus the length check admits exactly four characters
                // after the prefix, and NOT LIKE '%[^0-9]%' keeps only all-digit endings before
                // the cast. Example: existing numbers ending 0007 and 0012 give 12.
                cmd.CommandText = @"
SELECT MAX(CAST(RIGHT(BestellNr, 4) AS INT))
  FROM dbo.EinkaufBestellungen
 WHERE firma_id = @firma_id
   AND BestellNr LIKE @praefix + '____'
   AND LEN(BestellNr) = LEN(@praefix) + 4
   AND RIGHT(BestellNr, 4) NOT LIKE '%[^0-9]%';";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                cmd.Parameters.AddWithValue("@praefix", praefix);
                var maxObj = await cmd.ExecuteScalarAsync();
                // No matching number yields NULL, so hoechste stays 0 and the first number handed
                // out ends in 0001.
                if (maxObj != null && maxObj != DBNull.Value)
                    hoechste = Convert.ToInt32(maxObj);
            }
            int lfd = hoechste + 1;
            // Up to 999 candidates, hoechste+1 through hoechste+999, are checked one by one for an
            // exact BestellNr match; the first unused one is returned.
            while (lfd < hoechste + 1000)
            {
                // D4 pads with leading zeros, so 13 becomes 0013.
                var kandidat = $"{praefix}{lfd:D4}";
                await using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT COUNT(*) FROM dbo.EinkaufBestellungen
 WHERE firma_id = @firma_id AND BestellNr = @nr;";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                cmd.Parameters.AddWithValue("@nr", kandidat);
                if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 0)
                    return kandidat;
                lfd++;
            }
            // Reached only when all 999 candidates are already taken.
            throw new InvalidOperationException(
                "Der Bestellnummernkreis " + praefix + " ist erschöpft.");
        }

        /// <summary>Sämtliche Einkäufe eines Produkts über alle Lieferanten.</summary>
        public async Task<List<ProduktEinkaufZeile>> GetEinkaeufeByProduktAsync(int produktId)
        {
            var liste = new List<ProduktEinkaufZeile>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // The join also matches firma_id, so a position is only combined with a header of the
            // same firm, and cancelled orders are excluded. Rows are sorted by Bestelldatum, or
            // ErstelltAm where Bestelldatum is NULL, newest first.
            cmd.CommandText = @"
SELECT p.BestellungId, p.Menge, p.GelieferteMenge, p.EkPreisNetto, p.MwstSatz,
       b.BestellNr, b.LieferantId, b.LieferantName, b.Bestelldatum, b.ErstelltAm, b.Notiz, b.BelegUrl, b.Status
FROM dbo.EinkaufBestellPositionen p
INNER JOIN dbo.EinkaufBestellungen b ON b.Id = p.BestellungId AND b.firma_id = p.firma_id
WHERE p.firma_id = @firma_id AND p.ProduktId = @pid AND b.Status <> @storniert
ORDER BY COALESCE(b.Bestelldatum, b.ErstelltAm) DESC, p.Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@pid", produktId);
            cmd.Parameters.AddWithValue("@storniert", (int)EinkaufBestellStatus.Storniert);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Columns are looked up by name, so the SELECT order can change without breaking
                // this mapping; NULL text becomes an empty string, and Datum follows the same
                // fallback as the ORDER BY: Bestelldatum, then ErstelltAm, then null.
                liste.Add(new ProduktEinkaufZeile
                {
                    BestellungId = r.GetInt32(r.GetOrdinal("BestellungId")),
                    Menge = r.GetDecimal(r.GetOrdinal("Menge")),
                    GelieferteMenge = r.GetDecimal(r.GetOrdinal("GelieferteMenge")),
                    EkPreisNetto = r.GetDecimal(r.GetOrdinal("EkPreisNetto")),
                    MwstSatz = r.GetDecimal(r.GetOrdinal("MwstSatz")),
                    BestellNr = r.IsDBNull(r.GetOrdinal("BestellNr")) ? "" : r.GetString(r.GetOrdinal("BestellNr")),
                    LieferantId = r.GetInt32(r.GetOrdinal("LieferantId")),
                    LieferantName = r.IsDBNull(r.GetOrdinal("LieferantName")) ? "" : r.GetString(r.GetOrdinal("LieferantName")),
                    Datum = r.IsDBNull(r.GetOrdinal("Bestelldatum"))
                        ? (r.IsDBNull(r.GetOrdinal("ErstelltAm")) ? (DateTime?)null : r.GetDateTime(r.GetOrdinal("ErstelltAm")))
                        : r.GetDateTime(r.GetOrdinal("Bestelldatum")),
                    Notiz = r.IsDBNull(r.GetOrdinal("Notiz")) ? "" : r.GetString(r.GetOrdinal("Notiz")),
                    BelegUrl = r.IsDBNull(r.GetOrdinal("BelegUrl")) ? "" : r.GetString(r.GetOrdinal("BelegUrl")),
                    Status = r.GetInt32(r.GetOrdinal("Status"))
                });
            }
            return liste;
        }
    }
}
