/*
 * Stores and loads rows of dbo.Lieferanten and its satellite tables in SQL Server: contacts, bank
 * details, product links, documents, ratings, positions, Beschaffungsprofile and keywords,
 * categories and their assignments. Each method opens its own connection from the injected factory
 * and disposes it when done. Reads and deletes use hand-written SQL that filters by a firma_id,
 * taken from the tenant provider or from an explicit argument. Inserts and updates get their SQL
 * and parameters from SqlAutoCommandBuilder, together with a context from GetCtx that carries the
 * firma id and a non-empty user id. SqlModelMapper.Map turns rows into models, except in the
 * Beschaffung search, which reads its aggregate columns by hand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Implements ILieferantenRepository. Write methods need a user id from the provider, while
    /// read and delete methods only need the firma id. A caller without a user id can therefore
    /// still query and delete, but any Add, Update or Save throws from GetCtx.
    /// </summary>
    public class SqlLieferantenRepository : ILieferantenRepository
    {
        /// <summary>
        /// Called once per operation to obtain a connection. Every method wraps the result in
        /// using, so the factory must return a new instance each time rather than one a previous
        /// call has already disposed.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Only consulted through GetCtx, so only inserts and updates depend on it.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;
        /// <summary>
        /// A single builder instance serves every insert and update plan. The plans are requested
        /// against the already opened connection of the current call.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        /// <summary>
        /// All three delegates are mandatory, so a null one fails construction at once rather than
        /// at the first query.
        /// </summary>
        public SqlLieferantenRepository(
            Func<SqlConnection> connectionFactory,
            Func<int>             firmaIdProvider,
            Func<Guid?>           userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider   = firmaIdProvider   ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider    = userIdProvider    ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Bundles the current firma id and user id for the builder's FillParams. Callers invoke it
        /// after OpenAsync, so a missing user aborts the call with the connection already open; its
        /// using declaration then disposes it.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var userId  = _userIdProvider();
            // Both null and Guid.Empty are rejected, so FillParams never receives an empty user id
            // from here.
            if (!userId.HasValue || userId.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId gesetzt.");
            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }

        // ===== LIEFERANTEN =====

        public async Task<ObservableCollection<Lieferant>> GetLieferantenAsync()
        {
            // Loads every Lieferanten row of the current firma, sorted by Name then Firmaname, and
            // wraps the list in an ObservableCollection. The other list methods return a plain
            // List instead.
            var list = new List<Lieferant>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.Lieferanten
WHERE firma_id = @firma_id
ORDER BY Name, Firmaname;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            // The reader is declared after the command and the connection, so it is disposed first
            // when the method leaves. Rows are mapped one by one while the connection is still
            // open.
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Lieferant>(r));

            // The collection is built after all rows are read, and the reader, command and
            // connection are disposed before the awaiting caller receives it.
            return new ObservableCollection<Lieferant>(list);
        }

        /// <summary>
        /// Returns null both when the id does not exist and when it belongs to another firma,
        /// because firma_id is part of the WHERE clause.
        /// </summary>
        public async Task<Lieferant> GetLieferantByIdAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.Lieferanten
WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id",       id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<Lieferant>(r);

            return null;
        }

        /// <summary>
        /// Builds an INSERT plan for the Lieferanten table and takes the scalar that the plan's SQL
        /// returns as the new Id. FirmaId on the returned object is set from the context
        /// afterwards, not read back from the database.
        /// </summary>
        public async Task<Lieferant> AddLieferantAsync(Lieferant lieferant)
        {
            if (lieferant == null) throw new ArgumentNullException(nameof(lieferant));
            // Both stamps use local time from DateTime.Now. They are two separate calls, so they
            // can differ by a few ticks.
            lieferant.ErstelltAm  = DateTime.Now;
            lieferant.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // ctx is passed to FillParams and reused below, so the returned FirmaId is the same
            // value that was handed to the plan.
            var ctx  = GetCtx();
            var plan = await _builder.BuildInsertAsync<Lieferant>(con, "Lieferanten");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, lieferant, ctx);

            var result    = await cmd.ExecuteScalarAsync();
            // Convert.ToInt32 expects the generated SQL to yield the new key as its scalar result;
            // a DBNull result would throw InvalidCastException here.
            lieferant.Id      = Convert.ToInt32(result);
            lieferant.FirmaId = ctx.firma_id;

            return lieferant;
        }

        /// <summary>
        /// Updates by Id within the current firma. GeaendertAm is refreshed, while ErstelltAm is
        /// not touched in this method.
        /// </summary>
        public async Task<Lieferant> UpdateLieferantAsync(Lieferant lieferant)
        {
            if (lieferant == null) throw new ArgumentNullException(nameof(lieferant));
            lieferant.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx  = GetCtx();
            // The names "id" and "firma_id" are handed to the builder along with the table name.
            // The record's key value is supplied separately to FillParams below.
            var plan = await _builder.BuildUpdateAsync<Lieferant>(con, "Lieferanten", "id", "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            // Lieferant.Id is read through .Value, so an object whose Id is null throws
            // InvalidOperationException before any command is executed.
            plan.FillParams(cmd, lieferant, ctx, lieferant.Id.Value);

            // The affected row count is discarded. An Id that matches no row in this firma
            // completes without error, and the object is returned unchanged apart from
            // GeaendertAm.
            await cmd.ExecuteNonQueryAsync();
            return lieferant;
        }

        /// <summary>
        /// Deletes by Id, limited to the current firma. An unknown id, or one owned by another
        /// firma, deletes nothing and raises no error.
        /// </summary>
        public async Task DeleteLieferantAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.Lieferanten WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id",       id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Counts only the current firma's rows. The scalar COUNT result is converted to int for
        /// the caller.
        /// </summary>
        public async Task<int> GetLieferantenCountAsync()
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM dbo.Lieferanten WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        /// <summary>
        /// Returns one page of the current firma's Lieferanten, optionally narrowed by a free-text
        /// term and by IsAktiv. The ordering matches GetLieferantenAsync, so pages line up with the
        /// full list.
        /// </summary>
        public async Task<List<Lieferant>> GetPagedLieferantenAsync(
            int page, int pageSize, string search = null, bool? isAktiv = null)
        {
            // Out-of-range inputs are corrected rather than rejected: page 0 or -2 becomes 1, and
            // pageSize 0 becomes 50.
            if (page     <= 0) page     = 1;
            if (pageSize <= 0) pageSize = 50;
            // Example: page 3 with pageSize 20 gives offset (3 - 1) * 20 = 40, so rows 41 to 60 of
            // the ordered result are returned.
            var offset = (page - 1) * pageSize;
            var list   = new List<Lieferant>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // The WHERE clause is assembled as text, but only fixed fragments are appended and
            // every value goes in as a parameter.
            var where = new System.Text.StringBuilder("WHERE firma_id = @firma_id");
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            // A null, empty or whitespace-only search adds no condition, so every row of the firma
            // qualifies.
            if (!string.IsNullOrWhiteSpace(search))
            {
                where.Append(@" AND (Name LIKE @s OR Firmaname LIKE @s OR Email LIKE @s
                    OR Telefon LIKE @s OR Ort LIKE @s OR LieferantenNr LIKE @s OR KreditorNr LIKE @s)");
                // The term is trimmed and wrapped in %, so it matches anywhere in any of the seven
                // columns, and one @s parameter serves all of them. Example: " Müller " becomes
                // %Müller%.
                cmd.Parameters.AddWithValue("@s", $"%{search.Trim()}%");
            }
            // A null isAktiv leaves IsAktiv unfiltered; true or false restricts the rows to that
            // value.
            if (isAktiv.HasValue)
            {
                where.Append(" AND IsAktiv = @aktiv");
                cmd.Parameters.AddWithValue("@aktiv", isAktiv.Value);
            }

            // SQL Server requires an ORDER BY for OFFSET/FETCH, and the Name, Firmaname ordering
            // supplies it.
            cmd.CommandText = $@"
SELECT * FROM dbo.Lieferanten
{where}
ORDER BY Name, Firmaname
OFFSET @offset ROWS FETCH NEXT @pageSize ROWS ONLY;";
            cmd.Parameters.AddWithValue("@offset",   offset);
            cmd.Parameters.AddWithValue("@pageSize", pageSize);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Lieferant>(r));

            return list;
        }

        /// <summary>
        /// Quick search over the same seven columns as the paged search, capped at limit rows.
        /// </summary>
        public async Task<List<Lieferant>> SearchLieferantenAsync(string suchbegriff, int limit = 50)
        {
            var list = new List<Lieferant>();
            // A blank term returns an empty list without opening a connection.
            if (string.IsNullOrWhiteSpace(suchbegriff)) return list;

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP (@limit) * FROM dbo.Lieferanten
WHERE firma_id = @firma_id
  AND (Name LIKE @s OR Firmaname LIKE @s OR Email LIKE @s
       OR Telefon LIKE @s OR Ort LIKE @s OR LieferantenNr LIKE @s OR KreditorNr LIKE @s)
ORDER BY Name, Firmaname;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@s",        $"%{suchbegriff.Trim()}%");
            // T-SQL needs the parentheses in TOP (@limit) when the count is a parameter. The
            // default of 50 applies when the caller omits the argument.
            cmd.Parameters.AddWithValue("@limit",    limit);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Lieferant>(r));

            return list;
        }

        /// <summary>
        /// Exact match on LieferantenNr within the current firma, and a blank number returns null
        /// without a query. There is no ORDER BY, so if the number exists more than once, TOP 1
        /// gives no defined choice of row.
        /// </summary>
        public async Task<Lieferant> GetByLieferantenNrAsync(string lieferantenNr)
        {
            if (string.IsNullOrWhiteSpace(lieferantenNr)) return null;

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.Lieferanten
WHERE firma_id = @firma_id AND LieferantenNr = @nr;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@nr",       lieferantenNr);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<Lieferant>(r);

            return null;
        }

        /// <summary>
        /// Proposes the next number in the LF sequence for the current firma: it takes the highest
        /// numeric suffix of the existing LF numbers and adds one. It only reads, so nothing is
        /// reserved until a row with that number is saved.
        /// </summary>
        public async Task<string> GenerateLieferantenNrAsync()
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // SUBSTRING from position 3 skips the two-letter LF prefix, and ISNUMERIC keeps only
            // rows whose remainder is numeric. ISNULL turns an empty set into 0, so the first
            // number for a firma is LF00001.
            cmd.CommandText = @"
SELECT ISNULL(MAX(CAST(SUBSTRING(LieferantenNr, 3, 10) AS INT)), 0) + 1
FROM dbo.Lieferanten
WHERE firma_id = @firma_id AND LieferantenNr LIKE 'LF%'
  AND ISNUMERIC(SUBSTRING(LieferantenNr, 3, 10)) = 1;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            var next = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            // D5 left-pads to five digits: 43 becomes LF00043. Values from 100000 on just get more
            // digits, for example LF100000.
            return $"LF{next:D5}";
        }

        // ===== KONTAKTE =====

        public async Task<List<LieferantKontakt>> GetKontakteAsync(int lieferantId)
        {
            // Contacts of one Lieferant in the current firma, with IstStandard rows first and the
            // rest ordered by Nachname.
            var list = new List<LieferantKontakt>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.LieferantKontakte
WHERE firma_id = @firma_id AND LieferantId = @lieferantId
ORDER BY IstStandard DESC, Nachname;";
            cmd.Parameters.AddWithValue("@firma_id",   _firmaIdProvider());
            cmd.Parameters.AddWithValue("@lieferantId", lieferantId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<LieferantKontakt>(r));

            return list;
        }

        /// <summary>
        /// Inserts a contact through a builder plan and writes the returned key and the context
        /// firma id back onto the same object, which is also the return value. The object is used
        /// as passed, with no timestamps set here.
        /// </summary>
        public async Task<LieferantKontakt> AddKontaktAsync(LieferantKontakt kontakt)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx  = GetCtx();
            var plan = await _builder.BuildInsertAsync<LieferantKontakt>(con, "LieferantKontakte");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kontakt, ctx);

            kontakt.Id      = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            kontakt.FirmaId = ctx.firma_id;
            return kontakt;
        }

        /// <summary>
        /// Same update pattern as UpdateLieferantAsync, but the Id goes straight to FillParams
        /// instead of through .Value.
        /// </summary>
        public async Task<LieferantKontakt> UpdateKontaktAsync(LieferantKontakt kontakt)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx  = GetCtx();
            var plan = await _builder.BuildUpdateAsync<LieferantKontakt>(con, "LieferantKontakte", "id", "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kontakt, ctx, kontakt.Id);
            await cmd.ExecuteNonQueryAsync();
            return kontakt;
        }

        /// <summary>
        /// Removes one contact by Id within the current firma; the affected row count is not
        /// checked.
        /// </summary>
        public async Task DeleteKontaktAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.LieferantKontakte WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id",       id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ===== BANKVERBINDUNGEN =====

        public async Task<List<LieferantBankverbindung>> GetBankverbindungenAsync(int lieferantId)
        {
            // Bank details of one Lieferant, IstStandard rows first, then ordered by Bankname.
            var list = new List<LieferantBankverbindung>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.LieferantBankverbindungen
WHERE firma_id = @firma_id AND LieferantId = @lieferantId
ORDER BY IstStandard DESC, Bankname;";
            cmd.Parameters.AddWithValue("@firma_id",   _firmaIdProvider());
            cmd.Parameters.AddWithValue("@lieferantId", lieferantId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<LieferantBankverbindung>(r));

            return list;
        }

        /// <summary>
        /// Insert through a builder plan. The Id comes from the scalar the generated SQL returns,
        /// and FirmaId from the context used for the insert.
        /// </summary>
        public async Task<LieferantBankverbindung> AddBankverbindungAsync(LieferantBankverbindung item)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx  = GetCtx();
            var plan = await _builder.BuildInsertAsync<LieferantBankverbindung>(con, "LieferantBankverbindungen");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, item, ctx);

            item.Id      = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            item.FirmaId = ctx.firma_id;
            return item;
        }

        /// <summary>
        /// Update keyed by item.Id within the context's firma; the object is returned as passed.
        /// </summary>
        public async Task<LieferantBankverbindung> UpdateBankverbindungAsync(LieferantBankverbindung item)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx  = GetCtx();
            var plan = await _builder.BuildUpdateAsync<LieferantBankverbindung>(con, "LieferantBankverbindungen", "id", "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, item, ctx, item.Id);
            await cmd.ExecuteNonQueryAsync();
            return item;
        }

        /// <summary>
        /// Deletes one bank-detail row by Id, scoped to the current firma.
        /// </summary>
        public async Task DeleteBankverbindungAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.LieferantBankverbindungen WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id",       id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ===== LIEFERANTEN-PRODUKTE =====

        public async Task<List<LieferantProdukt>> GetProdukteByLieferantAsync(int lieferantId)
        {
            // Product links of one Lieferant, with the rows flagged IstStandardLieferant listed
            // first.
            var list = new List<LieferantProdukt>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT lp.*
FROM dbo.LieferantProdukte lp
WHERE lp.firma_id = @firma_id AND lp.LieferantId = @lieferantId
ORDER BY lp.IstStandardLieferant DESC;";
            cmd.Parameters.AddWithValue("@firma_id",   _firmaIdProvider());
            cmd.Parameters.AddWithValue("@lieferantId", lieferantId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<LieferantProdukt>(r));

            return list;
        }

        /// <summary>
        /// Reads the same table from the product side: every link for one product in the current
        /// firma, standard entries first.
        /// </summary>
        public async Task<List<LieferantProdukt>> GetLieferantenByProduktAsync(int produktId)
        {
            var list = new List<LieferantProdukt>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT lp.* FROM dbo.LieferantProdukte lp
WHERE lp.firma_id = @firma_id AND lp.ProduktId = @produktId
ORDER BY lp.IstStandardLieferant DESC;";
            cmd.Parameters.AddWithValue("@firma_id",  _firmaIdProvider());
            cmd.Parameters.AddWithValue("@produktId", produktId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<LieferantProdukt>(r));

            return list;
        }

        /// <summary>
        /// Inserts a product link through a builder plan and sets Id and FirmaId on the passed
        /// object.
        /// </summary>
        public async Task<LieferantProdukt> AddLieferantProduktAsync(LieferantProdukt item)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx  = GetCtx();
            var plan = await _builder.BuildInsertAsync<LieferantProdukt>(con, "LieferantProdukte");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, item, ctx);

            item.Id      = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            item.FirmaId = ctx.firma_id;
            return item;
        }

        /// <summary>
        /// Updates a product link by item.Id under the context firma.
        /// </summary>
        public async Task<LieferantProdukt> UpdateLieferantProduktAsync(LieferantProdukt item)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx  = GetCtx();
            var plan = await _builder.BuildUpdateAsync<LieferantProdukt>(con, "LieferantProdukte", "id", "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, item, ctx, item.Id);
            await cmd.ExecuteNonQueryAsync();
            return item;
        }

        /// <summary>
        /// Deletes one product link by its own Id, not by product or Lieferant.
        /// </summary>
        public async Task DeleteLieferantProduktAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.LieferantProdukte WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id",       id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns the link flagged IstStandardLieferant for a product, or null when none is
        /// flagged. There is no ORDER BY, so TOP 1 gives no defined choice if several rows carry
        /// the flag.
        /// </summary>
        public async Task<LieferantProdukt> GetStandardLieferantForProduktAsync(int produktId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.LieferantProdukte
WHERE firma_id = @firma_id AND ProduktId = @produktId AND IstStandardLieferant = 1;";
            cmd.Parameters.AddWithValue("@firma_id",  _firmaIdProvider());
            cmd.Parameters.AddWithValue("@produktId", produktId);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<LieferantProdukt>(r);

            return null;
        }

        // ===== DOKUMENTE =====

        public async Task<List<LieferantenDokument>> GetDokumenteAsync(int lieferantId)
        {
            // Documents of one Lieferant, newest HochgeladenAm first.
            var list = new List<LieferantenDokument>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.LieferantenDokumente
WHERE firma_id = @firma_id AND LieferantId = @lieferantId
ORDER BY HochgeladenAm DESC;";
            cmd.Parameters.AddWithValue("@firma_id",   _firmaIdProvider());
            cmd.Parameters.AddWithValue("@lieferantId", lieferantId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<LieferantenDokument>(r));

            return list;
        }

        /// <summary>
        /// HochgeladenAm is set to local now before the insert, overwriting any value the caller
        /// put there.
        /// </summary>
        public async Task<LieferantenDokument> AddDokumentAsync(LieferantenDokument item)
        {
            item.HochgeladenAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx  = GetCtx();
            var plan = await _builder.BuildInsertAsync<LieferantenDokument>(con, "LieferantenDokumente");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, item, ctx);

            item.Id     = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            item.FirmaId = ctx.firma_id;
            return item;
        }

        /// <summary>
        /// Deletes one document row by Id within the current firma.
        /// </summary>
        public async Task DeleteDokumentAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.LieferantenDokumente WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id",       id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ===== BEWERTUNG =====

        public async Task<LieferantenBewertung> GetBewertungAsync(int lieferantId)
        {
            // Returns the row with no BestellungId; the IS NULL test excludes ratings tied to an
            // order.
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.LieferantenBewertungen
WHERE firma_id = @firma_id AND LieferantId = @lieferantId AND BestellungId IS NULL;";
            cmd.Parameters.AddWithValue("@firma_id",   _firmaIdProvider());
            cmd.Parameters.AddWithValue("@lieferantId", lieferantId);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<LieferantenBewertung>(r);

            return null;
        }

        /// <summary>
        /// All ratings of a Lieferant, with or without BestellungId, newest LetzteBewertungAm first
        /// and Id DESC breaking ties.
        /// </summary>
        public async Task<List<LieferantenBewertung>> GetBewertungenAsync(int lieferantId)
        {
            var liste = new List<LieferantenBewertung>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.LieferantenBewertungen
WHERE firma_id = @firma_id AND LieferantId = @lieferantId
ORDER BY LetzteBewertungAm DESC, Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@lieferantId", lieferantId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                liste.Add(SqlModelMapper.Map<LieferantenBewertung>(r));

            return liste;
        }

        public async Task<LieferantenBewertung> GetBewertungFuerBestellungAsync(int lieferantId, int bestellungId)
        {
            // A bestellungId of zero or less returns null without a query.
            if (bestellungId <= 0) return null;

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.LieferantenBewertungen
WHERE firma_id = @firma_id AND LieferantId = @lieferantId AND BestellungId = @bestellungId;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@lieferantId", lieferantId);
            cmd.Parameters.AddWithValue("@bestellungId", bestellungId);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<LieferantenBewertung>(r);

            return null;
        }

        /// <summary>
        /// Deletes one rating by Id in the current firma.
        /// </summary>
        public async Task DeleteBewertungAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.LieferantenBewertungen WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id",       id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Inserts or updates a rating depending on its Id. Before that, a new rating tied to an
        /// order is switched to an update when a row for that order is already stored.
        /// </summary>
        public async Task<LieferantenBewertung> SaveBewertungAsync(LieferantenBewertung item)
        {
            // The timestamp is set before either branch, so inserts and updates both record the
            // save time in local time.
            item.LetzteBewertungAm = DateTime.Now;

            // Bestellungsbezogene Bewertung: gibt es schon eine → überschreiben statt neu anlegen.
            if (item.Id == 0 && item.LieferantId > 0 && item.BestellungId.GetValueOrDefault() > 0)
            {
                // This lookup opens and disposes its own connection before the one below is
                // created, so the check and the write run on separate connections.
                var existing = await GetBewertungFuerBestellungAsync(
                    item.LieferantId, item.BestellungId.GetValueOrDefault());
                if (existing != null && existing.Id > 0)
                    item.Id = existing.Id;
            }

            using var con = _connectionFactory();
            await con.OpenAsync();

            // GetCtx runs after the lookup above, so a missing user id surfaces only after that
            // read has finished.
            var ctx = GetCtx();

            // Id 0 marks a new row. Any other value, including one just copied from a stored
            // rating, goes to the update branch.
            if (item.Id == 0)
            {
                var plan = await _builder.BuildInsertAsync<LieferantenBewertung>(con, "LieferantenBewertungen");
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, item, ctx);
                // Only the insert branch writes Id and FirmaId back; the update branch leaves the
                // object's FirmaId as supplied.
                item.Id      = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                item.FirmaId = ctx.firma_id;
            }
            else
            {
                var plan = await _builder.BuildUpdateAsync<LieferantenBewertung>(con, "LieferantenBewertungen", "id", "firma_id");
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, item, ctx, item.Id);
                await cmd.ExecuteNonQueryAsync();
            }

            return item;
        }

        // ===== ABGLEICH =====

        public async Task<Lieferant> FindByVatOrEmailAsync(string vat, string email, int firmaId)
        {
            // Finds one Lieferant by UStId, SteuerNr or Email. With both inputs blank there is
            // nothing to match, and null is returned without a query.
            if (string.IsNullOrWhiteSpace(vat) && string.IsNullOrWhiteSpace(email))
                return null;

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // The condition is built only from the inputs present. vat alone gives "(UStId = @vat
            // OR SteuerNr = @vat)", both inputs give that plus " OR Email = @email", and email
            // alone gives just "Email = @email".
            var where = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(vat))
                where.Append("(UStId = @vat OR SteuerNr = @vat)");
            if (!string.IsNullOrWhiteSpace(email))
            {
                // The " OR " separator is added only when the vat condition is already in the
                // builder.
                if (where.Length > 0) where.Append(" OR ");
                where.Append("Email = @email");
            }

            // The assembled alternatives are wrapped in parentheses, so their OR stays inside the
            // firma_id filter. Active rows are preferred, and the lowest Id breaks ties.
            cmd.CommandText = $@"
SELECT TOP 1 * FROM dbo.Lieferanten
WHERE firma_id = @firma_id AND ({where})
ORDER BY IsAktiv DESC, Id;";
            // An explicit firmaId above zero wins; 0 or a negative value falls back to the
            // provider's current firma.
            var fid = firmaId > 0 ? firmaId : _firmaIdProvider();
            cmd.Parameters.AddWithValue("@firma_id", fid);
            // Each parameter is added under the same condition that added its placeholder, so
            // every placeholder in the text has exactly one value. Both values are trimmed first.
            if (!string.IsNullOrWhiteSpace(vat))   cmd.Parameters.AddWithValue("@vat",   vat.Trim());
            if (!string.IsNullOrWhiteSpace(email))  cmd.Parameters.AddWithValue("@email", email.Trim());

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<Lieferant>(r);

            return null;
        }

        /// <summary>
        /// Finds one Lieferant whose Name or Firmaname contains the trimmed company name. An exact
        /// match on either column ranks first, then active rows, then the lowest Id.
        /// </summary>
        public async Task<Lieferant> FindByCompanyNameAsync(string companyName, int firmaId)
        {
            if (string.IsNullOrWhiteSpace(companyName)) return null;

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.Lieferanten
WHERE firma_id = @firma_id AND (Name LIKE @s OR Firmaname LIKE @s)
ORDER BY
    CASE WHEN Firmaname = @exact OR Name = @exact THEN 0 ELSE 1 END,
    IsAktiv DESC, Id;";
            // Same firma fallback as FindByVatOrEmailAsync: a firmaId of zero or less uses the
            // provider.
            var fid = firmaId > 0 ? firmaId : _firmaIdProvider();
            cmd.Parameters.AddWithValue("@firma_id", fid);
            // @s is the substring pattern for the filter and @exact the plain trimmed value for
            // the ranking. Example: "Nord " gives @s = %Nord% and @exact = Nord, so a row named
            // exactly Nord ranks before one named Nord Logistik.
            cmd.Parameters.AddWithValue("@s",      $"%{companyName.Trim()}%");
            cmd.Parameters.AddWithValue("@exact",   companyName.Trim());

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<Lieferant>(r);

            return null;
        }

        // ===== LIEFERANTEN-POSITIONEN (Leistungsgegenstände) =====

        public async Task<List<LieferantPosition>> GetLieferantPositionenAsync(
            int firmaId, System.Guid userId)
        {
            // Takes the firma and user as arguments instead of from the providers. Returns that
            // firma's rows that are flagged IsShared or have user_id equal to the given user.
            var list = new List<LieferantPosition>();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.LieferantenPositionen
WHERE firma_id = @firma_id
  AND (IsShared = 1 OR user_id = @user_id)
ORDER BY LieferantName, Name;";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@user_id",  userId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<LieferantPosition>(r));

            return list;
        }

        /// <summary>
        /// Stamps both timestamps, inserts through a builder plan, and writes the new Id and the
        /// context firma id back onto the position.
        /// </summary>
        public async Task<LieferantPosition> AddLieferantPositionAsync(LieferantPosition position)
        {
            if (position == null) throw new ArgumentNullException(nameof(position));
            position.ErstelltAm  = DateTime.Now;
            position.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx  = GetCtx();
            var plan = await _builder.BuildInsertAsync<LieferantPosition>(con, "LieferantenPositionen");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, position, ctx);

            var result  = await cmd.ExecuteScalarAsync();
            position.Id      = Convert.ToInt32(result);
            position.FirmaId = ctx.firma_id;
            return position;
        }

        /// <summary>
        /// GeaendertAm is refreshed first. position.Id is read through .Value, so a position with a
        /// null Id throws before the command runs.
        /// </summary>
        public async Task<LieferantPosition> UpdateLieferantPositionAsync(LieferantPosition position)
        {
            if (position == null) throw new ArgumentNullException(nameof(position));
            position.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx  = GetCtx();
            var plan = await _builder.BuildUpdateAsync<LieferantPosition>(
                con, "LieferantenPositionen", "id", "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, position, ctx, position.Id.Value);

            await cmd.ExecuteNonQueryAsync();
            return position;
        }

        /// <summary>
        /// Deletes one position by Id within the current firma.
        /// </summary>
        public async Task DeleteLieferantPositionAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.LieferantenPositionen WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id",       id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }

        // ── Beschaffungsprofil ──

        public async Task<LieferantBeschaffungsprofil> GetBeschaffungsprofilAsync(int lieferantId)
        {
            // Returns the Beschaffungsprofil row of a Lieferant, or null if there is none. Only
            // the first row the reader yields is mapped.
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.LieferantBeschaffungsprofile
WHERE firma_id = @firma_id AND LieferantId = @lieferantId;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@lieferantId", lieferantId);

            using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
                return SqlModelMapper.Map<LieferantBeschaffungsprofil>(reader);

            return null;
        }

        /// <summary>
        /// Upsert by Id: 0 inserts and sets ErstelltAm, and any other Id updates. In both cases
        /// FirmaId comes from the provider and GeaendertAm from the clock before the branch.
        /// </summary>
        public async Task<LieferantBeschaffungsprofil> SaveBeschaffungsprofilAsync(LieferantBeschaffungsprofil profil)
        {
            if (profil == null) throw new ArgumentNullException(nameof(profil));
            profil.FirmaId      = _firmaIdProvider();
            profil.GeaendertAm  = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx = GetCtx();

            if (profil.Id == 0)
            {
                profil.ErstelltAm = DateTime.Now;
                var plan = await _builder.BuildInsertAsync<LieferantBeschaffungsprofil>(con, "LieferantBeschaffungsprofile");

                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, profil, ctx);

                var result = await cmd.ExecuteScalarAsync();
                // Only the insert path assigns a new Id; the update path returns the object with
                // the Id it came in with.
                profil.Id = Convert.ToInt32(result);
            }
            else
            {
                var plan = await _builder.BuildUpdateAsync<LieferantBeschaffungsprofil>(
                    con, "LieferantBeschaffungsprofile", "id", "firma_id");

                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, profil, ctx, profil.Id);

                await cmd.ExecuteNonQueryAsync();
            }

            return profil;
        }

        // ── Beschaffungs-Kategorien ──

        public async Task<List<LieferantBeschaffungsKategorie>> GetBeschaffungsKategorienAsync(int lieferantId)
        {
            // Keyword rows of one Lieferant, highest Gewichtung first, then by Hauptkategorie,
            // Unterkategorie and Keyword.
            var list = new List<LieferantBeschaffungsKategorie>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.LieferantBeschaffungsKategorien
WHERE firma_id = @firma_id AND LieferantId = @lieferantId
ORDER BY Gewichtung DESC, Hauptkategorie, Unterkategorie, Keyword;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@lieferantId", lieferantId);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                list.Add(SqlModelMapper.Map<LieferantBeschaffungsKategorie>(reader));

            return list;
        }

        /// <summary>
        /// All keyword rows of the current firma, grouped by LieferantId and ordered within each
        /// group by descending Gewichtung.
        /// </summary>
        public async Task<List<LieferantBeschaffungsKategorie>> GetAllBeschaffungsKategorienAsync()
        {
            var list = new List<LieferantBeschaffungsKategorie>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.LieferantBeschaffungsKategorien
WHERE firma_id = @firma_id
ORDER BY LieferantId, Gewichtung DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                list.Add(SqlModelMapper.Map<LieferantBeschaffungsKategorie>(reader));

            return list;
        }

        /// <summary>
        /// FirmaId and ErstelltAm are set before the insert, and only the new Id is written back
        /// afterwards, whereas some other Add methods copy FirmaId from the context.
        /// </summary>
        public async Task<LieferantBeschaffungsKategorie> AddBeschaffungsKategorieAsync(LieferantBeschaffungsKategorie kategorie)
        {
            if (kategorie == null) throw new ArgumentNullException(nameof(kategorie));
            kategorie.FirmaId   = _firmaIdProvider();
            kategorie.ErstelltAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx  = GetCtx();
            var plan = await _builder.BuildInsertAsync<LieferantBeschaffungsKategorie>(con, "LieferantBeschaffungsKategorien");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kategorie, ctx);

            var result = await cmd.ExecuteScalarAsync();
            kategorie.Id = Convert.ToInt32(result);
            return kategorie;
        }

        /// <summary>
        /// Updates by kategorie.Id within the context firma, without touching any timestamp.
        /// </summary>
        public async Task<LieferantBeschaffungsKategorie> UpdateBeschaffungsKategorieAsync(LieferantBeschaffungsKategorie kategorie)
        {
            if (kategorie == null) throw new ArgumentNullException(nameof(kategorie));

            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx  = GetCtx();
            var plan = await _builder.BuildUpdateAsync<LieferantBeschaffungsKategorie>(
                con, "LieferantBeschaffungsKategorien", "id", "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kategorie, ctx, kategorie.Id);

            await cmd.ExecuteNonQueryAsync();
            return kategorie;
        }

        /// <summary>
        /// Deletes one keyword row by Id within the current firma.
        /// </summary>
        public async Task DeleteBeschaffungsKategorieAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.LieferantBeschaffungsKategorien WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id",       id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Removes every keyword row of one ProfilId in the current firma with a single statement.
        /// A ProfilId with no rows deletes nothing.
        /// </summary>
        public async Task DeleteBeschaffungsKategorienByProfilAsync(int profilId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.LieferantBeschaffungsKategorien WHERE ProfilId = @profilId AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@profilId", profilId);
            cmd.Parameters.AddWithValue("@firma_id",  _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }

        // ── Suche nach beschaffbaren Produkten/Dienstleistungen ──

        public async Task<List<LieferantSuchergebnis>> SucheLieferantenNachBeschaffungAsync(
            string suchbegriff, int firmaId, int limit = 20)
        {
            // Ranks Lieferanten for a search term from two sources and returns at most limit
            // results. A blank term returns an empty list without a query.
            if (string.IsNullOrWhiteSpace(suchbegriff))
                return new List<LieferantSuchergebnis>();

            var results = new List<LieferantSuchergebnis>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // The Treffer CTE yields one row per hit. An Einkaufshinweis match scores a fixed 100,
            // a Keyword, Hauptkategorie or Unterkategorie match scores the row's Gewichtung, and
            // IstNegativ marks hits that count against the Lieferant. The outer query joins
            // Lieferanten of the same firma, sums positive and negative scores per Lieferant,
            // concatenates the sources into TrefferInfo and sorts by positive minus negative. The
            // leading semicolon terminates any preceding statement, as a CTE requires.
            cmd.CommandText = @"
;WITH Treffer AS (
    -- Treffer aus Einkaufshinweis (höchste Gewichtung)
    SELECT
        p.LieferantId,
        100 AS Score,
        N'Einkaufshinweis' AS Quelle,
        0 AS IstNegativ
    FROM dbo.LieferantBeschaffungsprofile p
    WHERE p.firma_id = @firma_id
      AND p.Einkaufshinweis LIKE @pattern

    UNION ALL

    -- Treffer aus Keywords (gewichtet)
    SELECT
        k.LieferantId,
        k.Gewichtung AS Score,
        CASE k.Datenherkunft
            WHEN 0 THEN N'Manuell'
            WHEN 1 THEN N'KI (Website)'
            WHEN 2 THEN N'Excel/CSV'
            ELSE N'Gemischt'
        END AS Quelle,
        CAST(k.IstNegativ AS INT) AS IstNegativ
    FROM dbo.LieferantBeschaffungsKategorien k
    WHERE k.firma_id = @firma_id
      AND (k.Keyword LIKE @pattern
           OR k.Hauptkategorie LIKE @pattern
           OR k.Unterkategorie LIKE @pattern)
)
SELECT TOP(@limit)
    l.Id AS LieferantId,
    l.Name AS LieferantName,
    l.Firmaname,
    SUM(CASE WHEN t.IstNegativ = 0 THEN t.Score ELSE 0 END) AS PositivScore,
    SUM(CASE WHEN t.IstNegativ = 1 THEN t.Score ELSE 0 END) AS NegativScore,
    MAX(CASE WHEN t.IstNegativ = 1 THEN 1 ELSE 0 END) AS HatNegativTreffer,
    STRING_AGG(t.Quelle, ', ') AS TrefferInfo
FROM Treffer t
INNER JOIN dbo.Lieferanten l ON l.Id = t.LieferantId AND l.firma_id = @firma_id
GROUP BY l.Id, l.Name, l.Firmaname
ORDER BY (SUM(CASE WHEN t.IstNegativ = 0 THEN t.Score ELSE 0 END)
        - SUM(CASE WHEN t.IstNegativ = 1 THEN t.Score ELSE 0 END)) DESC;";

            // The firmaId argument is used as given, with no provider fallback. The term is
            // wrapped in % without trimming.
            cmd.Parameters.AddWithValue("@firma_id",  firmaId);
            cmd.Parameters.AddWithValue("@pattern",   $"%{suchbegriff}%");
            cmd.Parameters.AddWithValue("@limit",     limit);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Example: an Einkaufshinweis hit (100), a keyword of weight 30 and a negative
                // keyword of weight 50 give PositivScore 130, NegativScore 50 and RelevanzScore
                // 80. With a negative weight of 200 the difference is -70, which is clamped to 0
                // here, while the SQL still ordered that Lieferant by the raw -70.
                var positiv = reader.GetInt32(reader.GetOrdinal("PositivScore"));
                var negativ = reader.GetInt32(reader.GetOrdinal("NegativScore"));
                // The text columns go through ToString, and a DBNull value yields an empty string.
                results.Add(new LieferantSuchergebnis
                {
                    LieferantId       = reader.GetInt32(reader.GetOrdinal("LieferantId")),
                    LieferantName     = reader["LieferantName"]?.ToString() ?? "",
                    Firmaname         = reader["Firmaname"]?.ToString() ?? "",
                    RelevanzScore     = Math.Max(0, positiv - negativ),
                    HatNegativTreffer = reader.GetInt32(reader.GetOrdinal("HatNegativTreffer")) == 1,
                    TrefferInfo       = reader["TrefferInfo"]?.ToString() ?? ""
                });
            }

            return results;
        }

        // ── Lieferanten-Kategorien (Lookup-Tabelle) ──

        public async Task<List<LieferantenKategorie>> GetAllLieferantenKategorienAsync()
        {
            // Category list of the current firma, ordered by SortOrder then Name.
            var list = new List<LieferantenKategorie>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.LieferantenKategorien
WHERE firma_id = @firma_id
ORDER BY SortOrder, Name;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<LieferantenKategorie>(r));

            return list;
        }

        public async Task<LieferantenKategorie> AddLieferantenKategorieAsync(LieferantenKategorie kategorie)
        {
            if (kategorie == null) throw new ArgumentNullException(nameof(kategorie));
            // FirmaId comes from the provider rather than from the context. Together with both
            // timestamps it is set before the insert, and only the new Id is written back.
            kategorie.FirmaId    = _firmaIdProvider();
            kategorie.ErstelltAm  = DateTime.Now;
            kategorie.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx  = GetCtx();
            var plan = await _builder.BuildInsertAsync<LieferantenKategorie>(con, "LieferantenKategorien");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kategorie, ctx);

            var result   = await cmd.ExecuteScalarAsync();
            kategorie.Id = Convert.ToInt32(result);
            return kategorie;
        }

        /// <summary>
        /// Refreshes GeaendertAm and updates by kategorie.Id within the context firma.
        /// </summary>
        public async Task<LieferantenKategorie> UpdateLieferantenKategorieAsync(LieferantenKategorie kategorie)
        {
            if (kategorie == null) throw new ArgumentNullException(nameof(kategorie));
            kategorie.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx  = GetCtx();
            var plan = await _builder.BuildUpdateAsync<LieferantenKategorie>(
                con, "LieferantenKategorien", "id", "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kategorie, ctx, kategorie.Id);

            await cmd.ExecuteNonQueryAsync();
            return kategorie;
        }

        /// <summary>
        /// Deletes a category together with its assignments in one round trip.
        /// </summary>
        public async Task DeleteLieferantenKategorieAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Both statements run as one batch on one command and share @id and @firma_id.
            // Assignments pointing at the category are removed first, so none is left referring to
            // the deleted Id.
            cmd.CommandText = @"
DELETE FROM dbo.LieferantKategorieZuordnungen WHERE KategorieId = @id AND firma_id = @firma_id;
DELETE FROM dbo.LieferantenKategorien WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id",       id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }

        // ── Lieferanten-Kategorie-Zuordnungen ──

        public async Task<List<LieferantKategorieZuordnung>> GetKategorieZuordnungenAsync(int lieferantId)
        {
            // Assignments of one Lieferant, joined to their category to add its Name and Farbe.
            // The inner join also requires equal firma_id on both sides, so an assignment whose
            // category is missing is left out.
            var list = new List<LieferantKategorieZuordnung>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT z.*, k.Name AS KategorieName, k.Farbe AS KategorieFarbe
FROM dbo.LieferantKategorieZuordnungen z
INNER JOIN dbo.LieferantenKategorien k ON k.Id = z.KategorieId AND k.firma_id = z.firma_id
WHERE z.firma_id = @firma_id AND z.LieferantId = @lieferantId
ORDER BY k.SortOrder, k.Name;";
            cmd.Parameters.AddWithValue("@firma_id",   _firmaIdProvider());
            cmd.Parameters.AddWithValue("@lieferantId", lieferantId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // The mapper handles the assignment columns. The aliased KategorieName and
                // KategorieFarbe are then copied by hand, with a fixed fallback string for
                // KategorieFarbe when ToString yields null.
                var zuordnung = SqlModelMapper.Map<LieferantKategorieZuordnung>(r);
                zuordnung.KategorieName  = r["KategorieName"]?.ToString() ?? "";
                zuordnung.KategorieFarbe = r["KategorieFarbe"]?.ToString() ?? "#2563EB";
                list.Add(zuordnung);
            }

            return list;
        }

        /// <summary>
        /// Same join as GetKategorieZuordnungenAsync, but for every Lieferant of the firma. Sorting
        /// by LieferantId keeps each Lieferant's assignments together.
        /// </summary>
        public async Task<List<LieferantKategorieZuordnung>> GetAllKategorieZuordnungenAsync()
        {
            var list = new List<LieferantKategorieZuordnung>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT z.*, k.Name AS KategorieName, k.Farbe AS KategorieFarbe
FROM dbo.LieferantKategorieZuordnungen z
INNER JOIN dbo.LieferantenKategorien k ON k.Id = z.KategorieId AND k.firma_id = z.firma_id
WHERE z.firma_id = @firma_id
ORDER BY z.LieferantId, k.SortOrder, k.Name;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var zuordnung = SqlModelMapper.Map<LieferantKategorieZuordnung>(r);
                zuordnung.KategorieName  = r["KategorieName"]?.ToString() ?? "";
                zuordnung.KategorieFarbe = r["KategorieFarbe"]?.ToString() ?? "#2563EB";
                list.Add(zuordnung);
            }

            return list;
        }

        /// <summary>
        /// Stamps FirmaId and ZugeordnetAm before the insert, then writes back only the new Id from
        /// the scalar result.
        /// </summary>
        public async Task<LieferantKategorieZuordnung> AddKategorieZuordnungAsync(LieferantKategorieZuordnung zuordnung)
        {
            if (zuordnung == null) throw new ArgumentNullException(nameof(zuordnung));
            zuordnung.FirmaId      = _firmaIdProvider();
            zuordnung.ZugeordnetAm  = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx  = GetCtx();
            var plan = await _builder.BuildInsertAsync<LieferantKategorieZuordnung>(con, "LieferantKategorieZuordnungen");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, zuordnung, ctx);

            var result        = await cmd.ExecuteScalarAsync();
            zuordnung.Id      = Convert.ToInt32(result);
            return zuordnung;
        }

        /// <summary>
        /// Removes one assignment by its own Id, leaving the category itself in place.
        /// </summary>
        public async Task DeleteKategorieZuordnungAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.LieferantKategorieZuordnungen WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id",       id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }
    }
}
