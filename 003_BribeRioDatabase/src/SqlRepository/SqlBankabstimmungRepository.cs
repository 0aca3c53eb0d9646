/*
 * Stores and reads bank reconciliations (rows of bank_abstimmungen) and their imported bank lines
 * (rows of bank_transaktionen) in SQL Server, each scoped to the firm id the provider yields at
 * call time. Every public method opens its own connection from the factory, runs one command or
 * one batch, and disposes the connection before returning. Reconciliations own their lines through
 * abstimmung_id, so deleting a reconciliation removes its lines in the same batch. Lines move
 * between open and matched through several update methods: some overwrite unconditionally, and the
 * WennOffen variants change a line only while it is still open and report whether they did. Reads
 * map rows to models through two shared mapper methods that look columns up by name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Carries no state besides the three injected delegates, so a single instance can serve every
    /// call. Firm and user are fetched anew inside each method rather than captured once.
    /// </summary>
    public sealed class SqlBankabstimmungRepository : IBankabstimmungRepository, IBankUmsatzAblage
    {
        // Tabellennamen ohne Schemaprefix – siehe SqlKreditorRepository-Kommentar:
        // SQL-Default-Schema ist bei euch nicht „dbo", daher dbo.[name] setzen.
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Called once per operation, so a change of the current firm takes effect on the next call
        /// without building a new repository.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        /// <summary>
        /// Both table names are concatenated into the SQL text. Only these constants reach that
        /// text; every caller value travels as a parameter.
        /// </summary>
        private const string TblAbstimmung = "bank_abstimmungen";
        private const string TblTransaktion = "bank_transaktionen";

        /// <summary>
        /// Stores the delegates as given. None of them is invoked until a method runs.
        /// </summary>
        public SqlBankabstimmungRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory;
            _firmaIdProvider = firmaIdProvider;
            _userIdProvider = userIdProvider;
        }

        /// <summary>
        /// The firm id comes straight from its provider. A null user id becomes Guid.Empty, so
        /// inserts always have a user_id value to write.
        /// </summary>
        private (int firmaId, Guid userId) GetCtx() => (_firmaIdProvider(), _userIdProvider() ?? Guid.Empty);

        // ------------------------------------------------------------------
        // Abstimmungen
        // ------------------------------------------------------------------
        public async Task<ObservableCollection<BankAbstimmungModel>> GetAbstimmungenAsync()
        {
            var (firmaId, _) = GetCtx();
            var list = new List<BankAbstimmungModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Newest import first, limited to the current firm's rows.
            cmd.CommandText = @"
SELECT id, kontoname, iban, import_datum, von, bis, anfangssaldo, endsaldo, status, firma_id, user_id
FROM dbo.[" + TblAbstimmung + @"]
WHERE firma_id = @firma_id
ORDER BY import_datum DESC;";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(MapAbstimmung(r));

            // The rows are collected in a plain list and wrapped in an ObservableCollection only
            // after the reader has finished.
            return new ObservableCollection<BankAbstimmungModel>(list);
        }

        public async Task<BankAbstimmungModel> AddAbstimmungAsync(BankAbstimmungModel m)
        {
            var (firmaId, userId) = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
INSERT INTO dbo.[" + TblAbstimmung + @"]
  (kontoname, iban, import_datum, von, bis, anfangssaldo, endsaldo, status, firma_id, user_id)
OUTPUT INSERTED.id
VALUES (@kontoname, @iban, @import_datum, @von, @bis, @anfangssaldo, @endsaldo, @status, @firma_id, @user_id);";
            cmd.Parameters.AddWithValue("@kontoname", m.Kontoname);
            cmd.Parameters.AddWithValue("@iban", m.Iban);
            // An ImportDatum still at default(DateTime) is replaced by the local current time. Any
            // other value is stored unchanged.
            cmd.Parameters.AddWithValue("@import_datum", m.ImportDatum == default ? DateTime.Now : m.ImportDatum);
            cmd.Parameters.AddWithValue("@von", m.Von);
            cmd.Parameters.AddWithValue("@bis", m.Bis);
            cmd.Parameters.AddWithValue("@anfangssaldo", m.Anfangssaldo);
            cmd.Parameters.AddWithValue("@endsaldo", m.Endsaldo);
            // The status is stored as its enum name. MapAbstimmung parses it back and treats a
            // name that no longer parses as Offen.
            cmd.Parameters.AddWithValue("@status", m.Status.ToString());
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@user_id", userId);

            // OUTPUT INSERTED.id makes the insert return the new identity as the scalar. The same
            // model instance is then filled with id, firm and user, and returned.
            m.Id = (int)await cmd.ExecuteScalarAsync();
            m.FirmaId = firmaId;
            m.UserId = userId;
            return m;
        }

        public async Task UpdateAbstimmungStatusAsync(int id, BankAbstimmungStatus status)
        {
            var (firmaId, _) = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // The firma_id condition means an id belonging to another firm updates zero rows. No
            // error is raised in that case.
            cmd.CommandText = "UPDATE dbo.[" + TblAbstimmung + "] SET status = @status WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@status", status.ToString());
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteAbstimmungAsync(int id)
        {
            var (firmaId, _) = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // The lines are removed before their parent row in one batch, so no line is left
            // pointing at a deleted abstimmung_id. Both statements filter by firm.
            cmd.CommandText = @"
DELETE FROM dbo.[" + TblTransaktion + @"] WHERE abstimmung_id = @id AND firma_id = @firma_id;
DELETE FROM dbo.[" + TblAbstimmung + @"] WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            await cmd.ExecuteNonQueryAsync();
        }

        // ------------------------------------------------------------------
        // Transaktionen
        // ------------------------------------------------------------------
        public async Task<ObservableCollection<BankTransaktionModel>> GetTransaktionenAsync(int abstimmungId)
        {
            var (firmaId, _) = GetCtx();
            var list = new List<BankTransaktionModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Ascending by date, restricted to one reconciliation of the current firm.
            cmd.CommandText = @"
SELECT id, abstimmung_id, datum, betrag, verwendungszweck, auftraggeber, iban,
       abgeglichen_mit_beleg_id, abgeglichen, firma_id, user_id
FROM dbo.[" + TblTransaktion + @"]
WHERE abstimmung_id = @abstimmung_id AND firma_id = @firma_id
ORDER BY datum ASC;";
            cmd.Parameters.AddWithValue("@abstimmung_id", abstimmungId);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(MapTransaktion(r));

            return new ObservableCollection<BankTransaktionModel>(list);
        }

        public async Task<IReadOnlyList<BankTransaktionModel>> GetTransaktionenImZeitraumAsync(DateTime von, DateTime bis)
        {
            var (firmaId, _) = GetCtx();
            var list = new List<BankTransaktionModel>();
            // Both bounds are cut to midnight, so whole days are covered. For example, von at
            // 14:00 on day D and bis at 09:00 on day E select from D 00:00 up to, but excluding,
            // E+1 00:00.
            var vonTag = von.Date;
            var bisTag = bis.Date;
            // An inverted range returns an empty list without opening a connection.
            if (bisTag < vonTag)
                return list;

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Spans every reconciliation of the firm. Id breaks ties between lines of the same
            // date, so the order is stable.
            cmd.CommandText = @"
SELECT id, abstimmung_id, datum, betrag, verwendungszweck, auftraggeber, iban,
       abgeglichen_mit_beleg_id, abgeglichen, firma_id, user_id
FROM dbo.[" + TblTransaktion + @"]
WHERE firma_id = @firma_id
  AND datum >= @von
  AND datum < @bis_exklusiv
ORDER BY datum ASC, id ASC;";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            // The type is set to DateTime2 explicitly because AddWithValue would infer SQL
            // DateTime, which cannot hold dates before 1753 or DateTime.MinValue.
            cmd.Parameters.Add("@von", SqlDbType.DateTime2).Value = vonTag;
            // On the last representable day AddDays(1) would throw, so DateTime.MaxValue is used
            // as the upper bound instead.
            cmd.Parameters.Add("@bis_exklusiv", SqlDbType.DateTime2).Value =
                bisTag >= DateTime.MaxValue.Date ? DateTime.MaxValue : bisTag.AddDays(1);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(MapTransaktion(r));

            return list;
        }

        public async Task<BankTransaktionModel?> GetTransaktionAsync(int transaktionId)
        {
            int firmaId = GetCtx().firmaId;
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT id, abstimmung_id, datum, betrag, verwendungszweck, auftraggeber, iban,
       abgeglichen_mit_beleg_id, abgeglichen, firma_id, user_id
FROM dbo.[" + TblTransaktion + @"]
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", transaktionId);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            using var r = await cmd.ExecuteReaderAsync();
            // Returns null both when the id does not exist and when it belongs to another firm.
            return await r.ReadAsync() ? MapTransaktion(r) : null;
        }

        public async Task<IReadOnlyList<int>> GetTransaktionIdsMitBelegAsync(int belegId)
        {
            int firmaId = GetCtx().firmaId;
            var ids = new List<int>();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Only lines flagged abgeglichen = 1 are returned. A line that still holds this beleg
            // id but is flagged open is not listed.
            cmd.CommandText = @"
SELECT id
FROM dbo.[" + TblTransaktion + @"]
WHERE abgeglichen_mit_beleg_id = @beleg_id AND abgeglichen = 1 AND firma_id = @firma_id
ORDER BY id ASC;";
            cmd.Parameters.AddWithValue("@beleg_id", belegId);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            using var r = await cmd.ExecuteReaderAsync();
            // Reads by ordinal 0 because the query selects only id.
            while (await r.ReadAsync())
                ids.Add(r.GetInt32(0));

            return ids;
        }

        /// <summary>
        /// Each item is inserted with its own command on one shared open connection, with no
        /// enclosing transaction. If one insert throws, the earlier rows stay stored and keep their
        /// filled-in ids.
        /// </summary>
        public async Task AddTransaktionenBatchAsync(List<BankTransaktionModel> items)
        {
            var (firmaId, userId) = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            foreach (var t in items)
            {
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
INSERT INTO dbo.[" + TblTransaktion + @"]
  (abstimmung_id, datum, betrag, verwendungszweck, auftraggeber, iban,
   abgeglichen_mit_beleg_id, abgeglichen, firma_id, user_id)
OUTPUT INSERTED.id
VALUES (@abstimmung_id, @datum, @betrag, @verwendungszweck, @auftraggeber, @iban,
        @beleg_id, @abgeglichen, @firma_id, @user_id);";
                cmd.Parameters.AddWithValue("@abstimmung_id", t.AbstimmungId);
                cmd.Parameters.AddWithValue("@datum", t.Datum);
                cmd.Parameters.AddWithValue("@betrag", t.Betrag);
                // Null texts are stored as empty strings, which MapTransaktion also returns for
                // NULL columns.
                cmd.Parameters.AddWithValue("@verwendungszweck", t.Verwendungszweck ?? string.Empty);
                cmd.Parameters.AddWithValue("@auftraggeber", t.Auftraggeber ?? string.Empty);
                cmd.Parameters.AddWithValue("@iban", t.Iban ?? string.Empty);
                // A missing beleg id must be passed as DBNull.Value. A plain null would leave the
                // parameter without a value and the command would fail.
                cmd.Parameters.AddWithValue("@beleg_id", (object?)t.AbgeglichenMitBelegId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@abgeglichen", t.Abgeglichen);
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                cmd.Parameters.AddWithValue("@user_id", userId);
                // The identity returned by OUTPUT INSERTED.id is written back into the caller's
                // model, together with the firm and user used.
                t.Id = (int)await cmd.ExecuteScalarAsync();
                t.FirmaId = firmaId;
                t.UserId = userId;
            }
        }

        /// <summary>
        /// Sets the match with no condition on the current state. An existing match to another
        /// beleg is overwritten, unlike AbgleichenWennOffenAsync.
        /// </summary>
        public async Task AbgleichenAsync(int transaktionId, int belegId)
        {
            var (firmaId, _) = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
UPDATE dbo.[" + TblTransaktion + @"]
SET abgeglichen_mit_beleg_id = @beleg_id, abgeglichen = 1
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@beleg_id", belegId);
            cmd.Parameters.AddWithValue("@id", transaktionId);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Atomar: setzt den Beleg-Abgleich NUR, falls die Transaktion zum
        /// Aufruf noch nicht abgeglichen ist. Verhindert, dass zwei parallele Abgleiche
        /// den als „offen" gelesenen Eintrag doppelt buchen. Liefert false, wenn kein Eintrag
        /// mehr unabgeglichen geändert wurde (bereits abgeglichen oder nicht gefunden).
        /// </summary>
        public async Task<bool> AbgleichenWennOffenAsync(int transaktionId, int belegId)
        {
            var (firmaId, _) = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // The open check sits in the UPDATE's WHERE clause, so reading the state and changing
            // it happen in one statement. ISNULL treats a NULL flag as open.
            cmd.CommandText = @"
UPDATE dbo.[" + TblTransaktion + @"]
SET abgeglichen_mit_beleg_id = @beleg_id, abgeglichen = 1
WHERE id = @id AND firma_id = @firma_id AND ISNULL(abgeglichen, 0) = 0;
SELECT @@ROWCOUNT;";
            cmd.Parameters.AddWithValue("@beleg_id", belegId);
            cmd.Parameters.AddWithValue("@id", transaktionId);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            // The UPDATE yields no result set, so the scalar is the value of SELECT @@ROWCOUNT.
            // For example, a line already matched gives 0, so the method returns false; an open
            // line gives 1 and returns true.
            var result = await cmd.ExecuteScalarAsync();
            return result is not null && result != DBNull.Value
                && Convert.ToInt32(result, System.Globalization.CultureInfo.InvariantCulture) > 0;
        }

        /// <summary>
        /// Atomar: Bankeauszug-Zeile als verbucht markieren, OHNE Beleg
        /// (Privat/Einlage/Auslage). Nur wenn sie zum Aufruf noch offen ist.
        /// </summary>
        public async Task<bool> AbgleichenOhneBelegWennOffenAsync(int transaktionId)
        {
            var (firmaId, _) = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Same pattern as AbgleichenWennOffenAsync, but the line is marked done with
            // abgeglichen_mit_beleg_id set to NULL.
            cmd.CommandText = @"
UPDATE dbo.[" + TblTransaktion + @"]
SET abgeglichen_mit_beleg_id = NULL, abgeglichen = 1
WHERE id = @id AND firma_id = @firma_id AND ISNULL(abgeglichen, 0) = 0;
SELECT @@ROWCOUNT;";
            cmd.Parameters.AddWithValue("@id", transaktionId);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            var result = await cmd.ExecuteScalarAsync();
            return result is not null && result != DBNull.Value
                && Convert.ToInt32(result, System.Globalization.CultureInfo.InvariantCulture) > 0;
        }

        /// <summary>
        /// Hebt den Abgleich einer einzelnen Transaktion auf (zum Rückgängig-Machen eines
        /// Massen-Abgleichs); der Abgleich ist jederzeit nachholbar.
        /// </summary>
        public async Task LoescheAbgleichAsync(int transaktionId)
        {
            var (firmaId, _) = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Clears both the flag and the beleg link regardless of the current state. Calling it
            // on a line that is already open leaves the row as it was.
            cmd.CommandText = @"
UPDATE dbo.[" + TblTransaktion + @"]
SET abgeglichen_mit_beleg_id = NULL, abgeglichen = 0
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", transaktionId);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task ErledigenOhneBelegAsync(int transaktionId)
        {
            var (firmaId, _) = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Unconditional counterpart of AbgleichenOhneBelegWennOffenAsync. It also removes an
            // existing beleg link from a line that was already matched.
            cmd.CommandText = @"
UPDATE dbo.[" + TblTransaktion + @"]
SET abgeglichen_mit_beleg_id = NULL, abgeglichen = 1
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", transaktionId);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            await cmd.ExecuteNonQueryAsync();
        }

        // ------------------------------------------------------------------
        // Mappings
        // ------------------------------------------------------------------
        private static BankAbstimmungModel MapAbstimmung(SqlDataReader r) => new()
        {
            Id = r.GetInt32(r.GetOrdinal("id")),
            Kontoname = r.IsDBNull(r.GetOrdinal("kontoname")) ? string.Empty : r.GetString(r.GetOrdinal("kontoname")),
            Iban = r.IsDBNull(r.GetOrdinal("iban")) ? string.Empty : r.GetString(r.GetOrdinal("iban")),
            ImportDatum = r.GetDateTime(r.GetOrdinal("import_datum")),
            Von = r.GetDateTime(r.GetOrdinal("von")),
            Bis = r.GetDateTime(r.GetOrdinal("bis")),
            Anfangssaldo = r.GetDecimal(r.GetOrdinal("anfangssaldo")),
            Endsaldo = r.GetDecimal(r.GetOrdinal("endsaldo")),
            Status = Enum.TryParse<BankAbstimmungStatus>(r.GetString(r.GetOrdinal("status")), out var s) ? s : BankAbstimmungStatus.Offen,
            FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
            UserId = r.GetGuid(r.GetOrdinal("user_id")),
        };

        /// <summary>
        /// Columns are found by name, so every SELECT feeding this mapper must return all eleven
        /// names. Text columns map NULL to an empty string and the beleg id maps NULL to null. The
        /// abgeglichen, firma_id and user_id columns are read without a NULL check, so a NULL in
        /// any of them makes the read throw.
        /// </summary>
        private static BankTransaktionModel MapTransaktion(SqlDataReader r) => new()
        {
            Id = r.GetInt32(r.GetOrdinal("id")),
            AbstimmungId = r.GetInt32(r.GetOrdinal("abstimmung_id")),
            Datum = r.GetDateTime(r.GetOrdinal("datum")),
            Betrag = r.GetDecimal(r.GetOrdinal("betrag")),
            Verwendungszweck = r.IsDBNull(r.GetOrdinal("verwendungszweck")) ? string.Empty : r.GetString(r.GetOrdinal("verwendungszweck")),
            Auftraggeber = r.IsDBNull(r.GetOrdinal("auftraggeber")) ? string.Empty : r.GetString(r.GetOrdinal("auftraggeber")),
            Iban = r.IsDBNull(r.GetOrdinal("iban")) ? string.Empty : r.GetString(r.GetOrdinal("iban")),
            AbgeglichenMitBelegId = r.IsDBNull(r.GetOrdinal("abgeglichen_mit_beleg_id")) ? (int?)null : r.GetInt32(r.GetOrdinal("abgeglichen_mit_beleg_id")),
            Abgeglichen = r.GetBoolean(r.GetOrdinal("abgeglichen")),
            FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
            UserId = r.GetGuid(r.GetOrdinal("user_id")),
        };
    }
}
