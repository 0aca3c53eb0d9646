/*
 * Reads and writes customer rows in dbo.Kunden, plus the contact persons and delivery addresses
 * stored with them, against SQL Server. Every hand-written statement filters on firma_id, so
 * callers only ever see or change rows of one tenant. Each method that touches the database
 * creates, opens and disposes its own connection from the factory. Reads map rows through
 * SqlModelMapper. Inserts and updates take their SQL and parameters from a plan built by the
 * shared SqlAutoCommandBuilder, filled with a tenant-and-user context from GetCtx, so those writes
 * need a user id while reads need only the tenant id.
 */
using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    public class SqlKundenRepository : IKundenRepository, IVersandKundenZugriff
    {
        /// <summary>
        /// Called once per database operation; every method disposes the connection it gets, so the
        /// factory must hand out a new instance each time.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// One builder instance serves all insert and update plans of this repository, for Kunden,
        /// KundenAnsprechpartner and KundenLieferadressen alike.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new();

        /// <summary>
        /// Invoked again for every statement rather than cached, so a tenant switch between calls
        /// takes effect on the next query.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Read only inside GetCtx; a null result makes every plan-based insert and update throw.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;

        /// <summary>
        /// Suchbedingung einer paginierten Kundenabfrage indem alle Spalten durchsucht werden.
        /// </summary>
        public const string Suchbedingung =
            " AND (Vorname LIKE @s OR Nachname LIKE @s OR FirmaNameZusatz LIKE @s OR KundenNr LIKE @s OR Ort LIKE @s OR PLZ LIKE @s OR Email LIKE @s OR EmailRechnung LIKE @s OR EmailERechnung LIKE @s OR EmailZusatz LIKE @s)";

        /// <summary>
        /// All three delegates are required; a null argument throws at construction instead of
        /// failing later at the first query.
        /// </summary>
        public SqlKundenRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Builds the tenant-and-user context that the builder plans use to fill their parameters.
        /// Insert and update methods call it after opening the connection, so a missing user id
        /// throws there and the await using still disposes the open connection.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firma_id = _firmaIdProvider();
            var userId = _userIdProvider();

            if (userId is null)
                throw new InvalidOperationException(
                    "Kein UserId im Local-Context gesetzt. " +
                    "Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firma_id, userId.Value);
        }

        /// <summary>
        /// Loads every customer of the current tenant, sorted by Nachname and then Vorname, and
        /// wraps them in an ObservableCollection so the result can be bound and changed directly.
        /// </summary>
        public async Task<System.Collections.ObjectModel.ObservableCollection<Kunde>> GetKundenAsync()
        {
            var result = new List<Kunde>();

            await using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            await using var cmd = con.CreateCommand();
            cmd.CommandText = """
SELECT *
FROM dbo.Kunden
WHERE firma_id = @firma_id
ORDER BY Nachname, Vorname;
""";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await r.ReadAsync().ConfigureAwait(false))
                result.Add(SqlModelMapper.Map<Kunde>(r));

            return new System.Collections.ObjectModel.ObservableCollection<Kunde>(result);
        }

        /// <summary>
        /// Inserts a new customer and returns the same instance with ID, FirmaID and User_Id filled
        /// in. InsertOrUpdateAsync relies on this for new or unknown IDs.
        /// </summary>
        public async Task<Kunde> AddKundeAsync(Kunde kunde)
        {
            if (kunde is null)
                throw new ArgumentNullException(nameof(kunde));

            // Both timestamps are written as local time in the current culture's default string
            // format, the same format UpdateKundeASync and UpdateKundengruppeAsync use for
            // Aenderungsdatum.
            kunde.Erstelldatum = DateTime.Now.ToString();
            kunde.Aenderungsdatum = DateTime.Now.ToString();

            // Missing flags become an explicit false before the plan reads the object, so the row
            // never receives NULL from these two properties.
            if (!kunde.Mahnstopp.HasValue)
                kunde.Mahnstopp = false;

            if (!kunde.Gesperrt.HasValue)
                kunde.Gesperrt = false;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx = GetCtx();

            var plan = await _builder.BuildInsertAsync<Kunde>(con, tableName: "Kunden");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, kunde, ctx);
            // The scalar value returned by the plan's insert SQL is taken as the new key;
            // Convert.ToInt32 accepts it whether it comes back as int, long or decimal.
            var newIdObj = await cmd.ExecuteScalarAsync();

            kunde.ID = Convert.ToInt32(newIdObj);
            // Tenant and user are copied from the same context the parameters were filled from, so
            // the returned object matches what was written.
            kunde.FirmaID = ctx.firma_id;
            kunde.User_Id = ctx.UserId;

            return kunde;
        }

        /// <summary>
        /// Refreshes Aenderungsdatum and the two nullable flags the same way AddKundeAsync does,
        /// then runs the builder's update plan keyed by kunde.ID. It returns false when no row
        /// matched, for example when the ID no longer exists.
        /// </summary>
        public async Task<bool> UpdateKundeASync(Kunde kunde)
        {
            if (kunde is null)
                throw new ArgumentNullException(nameof(kunde));

            kunde.Aenderungsdatum = DateTime.Now.ToString();

            if (!kunde.Mahnstopp.HasValue)
                kunde.Mahnstopp = false;

            if (!kunde.Gesperrt.HasValue)
                kunde.Gesperrt = false;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx = GetCtx();

            var plan = await _builder.BuildUpdateAsync<Kunde>(con, tableName: "Kunden");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            // The extra kunde.ID argument supplies the key for the update plan; the insert plan in
            // AddKundeAsync is filled without one.
            plan.FillParams(cmd, kunde, ctx, kunde.ID);

            var affected = await cmd.ExecuteNonQueryAsync();
            return affected > 0;
        }

        /// <summary>
        /// Forwards to DeleteAsync with the customer's ID. It returns true once that call
        /// completes, because the number of affected rows is not inspected.
        /// </summary>
        public async Task<bool> DeleteKundeAsync(Kunde kunde)
        {
            if (kunde is null)
                throw new ArgumentNullException(nameof(kunde));

            await DeleteAsync(kunde.ID);
            return true;
        }

        /// <summary>
        /// Returns null when no row has this ID within the current tenant, so an ID that belongs to
        /// another tenant looks the same as one that does not exist.
        /// </summary>
        public async Task<Kunde?> GetKundeByIdAsync(int id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = """
SELECT TOP 1 *
FROM dbo.Kunden
WHERE Id = @id AND firma_id = @firma_id;
""";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync())
                return null;

            return SqlModelMapper.Map<Kunde>(r);
        }

        /// <summary>
        /// Returns lightweight Kunde objects that carry only ID and Aenderungsdatum; every other
        /// property keeps its default value.
        /// </summary>
        public async Task<IEnumerable<Kunde>> GetKundenIDAndAenderungsdatumAsync()
        {
            var result = new List<Kunde>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = """
SELECT Id, Aenderungsdatum
FROM dbo.Kunden
WHERE firma_id = @firma_id;
""";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var k = new Kunde
                {
                    ID = r.GetInt32(0),
                    Aenderungsdatum = r.IsDBNull(1) ? "" : r.GetString(1)
                };
                result.Add(k);
            }

            return result;
        }

        public async Task<List<Kunde>> GetPagedKundenAsync(int page, int pageSize)
            => await GetPagedKundenAsync(page, pageSize, null);
        /// <summary>
        /// Lädt Kunden gezielt anhand ihrer IDs. Die Reihenfolge der ursprünglich
        /// angeforderten IDs wird nicht allgemein erhalten.
        /// </summary>
        public async Task<IReadOnlyList<Kunde>> GetKundenByIdsAsync(
            IReadOnlyCollection<int> ids)
        {
            ArgumentNullException.ThrowIfNull(ids);

            // Duplicates are dropped before the limit is checked. For example, {5, 5, 7} counts as
            // two IDs, while 101 distinct IDs, or any ID of zero or below, throw.
            var eindeutig = ids.Distinct().ToArray();

            if (eindeutig.Any(id => id <= 0) || eindeutig.Length > 100)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(ids),
                    "Es dürfen höchstens 100 positive Kunden-IDs geladen werden.");
            }

            // An empty request returns an empty array without opening a connection and without
            // building an empty IN list.
            if (eindeutig.Length == 0)
                return [];

            var result = new List<Kunde>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // Each ID gets its own numbered parameter (@id0, @id1, and so on), so values are never
            // spliced into the SQL text. Only these generated names go into the IN clause.
            var parameterNamen = eindeutig
                .Select((_, index) => $"@id{index}")
                .ToArray();
            cmd.CommandText = $"""
SELECT *
FROM dbo.Kunden
WHERE firma_id = @firma_id
  AND ID IN ({string.Join(", ", parameterNamen)});
""";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            for (var index = 0; index < eindeutig.Length; index++)
                cmd.Parameters.AddWithValue(parameterNamen[index], eindeutig[index]);

            // Rows come back in whatever order SQL Server returns them, and IDs that do not exist
            // or belong to another tenant are simply left out, so the result can be shorter than
            // the request.
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                result.Add(SqlModelMapper.Map<Kunde>(reader));

            return result;
        }
        /// <summary>
        /// Liefert eine Seite von Kunden aus der Datenbank und unterstützt einen optionalen 
        /// Caller-Suchbegriff, der einspaltig oder über alle Spalten suchen kann.
        /// </summary>
        /// <param name="page">Die gewünschte Seitenzahl, basierend auf 1</param>
        /// <param name="pageSize">Die gewünschte Anzahl von Kunden pro Seite</param>
        /// <param name="search">Ein optionaler Suchbegriff</param>
        /// <returns>Eine Liste der Kunden auf der angeforderten Seite</returns>
        public async Task<List<Kunde>> GetPagedKundenAsync(int page, int pageSize, string? search = null)
        {
            // Out-of-range input is corrected instead of rejected: page 0 or below becomes 1, and
            // pageSize 0 or below becomes 50.
            if (page <= 0) page = 1;
            if (pageSize <= 0) pageSize = 50;
            // Converts the 1-based page into a row offset. For example, page 3 with pageSize 20
            // gives (3 - 1) * 20 = 40, so rows 41 to 60 of the sorted list are returned.
            var from = (page - 1) * pageSize;

            var result = new List<Kunde>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();

            var where = new StringBuilder($"WHERE firma_id = @firma_id");
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            // A blank or whitespace-only search adds no filter. Otherwise the trimmed term is
            // wrapped in % wildcards and matched against all ten columns in Suchbedingung through
            // one shared @s parameter.
            if (!string.IsNullOrWhiteSpace(search))
            {
                where.Append(Suchbedingung);
                cmd.Parameters.AddWithValue("@s", $"%{search.Trim()}%");
            }

            // OFFSET/FETCH requires the ORDER BY. Sorting by name alone leaves ties between equal
            // names in no fixed order across pages.
            cmd.CommandText = $"""
SELECT *
FROM dbo.Kunden
{where}
ORDER BY Nachname, Vorname
OFFSET @offset ROWS FETCH NEXT @limit ROWS ONLY;
""";

            cmd.Parameters.AddWithValue("@offset", from);
            cmd.Parameters.AddWithValue("@limit", pageSize);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                result.Add(SqlModelMapper.Map<Kunde>(r));

            return result;
        }

        /// <summary>
        /// Returns the customers with the highest IDs first, which this method treats as the
        /// newest. A max of zero or below falls back to 5.
        /// </summary>
        public async Task<List<Kunde>> GetNeuesteKundenAsync(int max)
        {
            if (max <= 0) max = 5;

            var result = new List<Kunde>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = """
SELECT TOP (@limit) *
FROM dbo.Kunden
WHERE firma_id = @firma_id
ORDER BY ID DESC;
""";
            cmd.Parameters.AddWithValue("@limit", max);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                result.Add(SqlModelMapper.Map<Kunde>(r));

            return result;
        }

        public Task<int> GetKundenCountAsync()
            => GetKundenCountAsync(null);

        /// <summary>
        /// <inheritdoc/>
        /// <param name="search">Ein optionaler Suchbegriff, der einspaltig oder über alle Spalten suchen kann</param>
        /// </summary>
        public async Task<int> GetKundenCountAsync(string? search)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // The statement has no trailing semicolon because Suchbedingung may be appended to it
            // as a further AND clause.
            cmd.CommandText = """
SELECT COUNT(*)
FROM dbo.Kunden
WHERE firma_id = @firma_id
""";

            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            if (!string.IsNullOrWhiteSpace(search))
            {
                cmd.CommandText += Suchbedingung;
                cmd.Parameters.AddWithValue("@s", $"%{search.Trim()}%");
            }

            var obj = await cmd.ExecuteScalarAsync();
            return Convert.ToInt32(obj);
        }

        /// <summary>
        /// Duplicate check by name within a tenant passed in by the caller. SQL narrows the rows to
        /// those whose trimmed, lowercased Nachname equals the lowercased value
        /// KundenNamensDublette.Kern returns. KundenNamensDublette.Gleich then compares each
        /// candidate with Vorname, Nachname and Anrede in memory, and the first match wins.
        /// </summary>
        public async Task<Kunde?> GetKundenByNameAsync(string vorname, string nachname, string anrede, int firma_id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = """
SELECT *
FROM dbo.Kunden
WHERE firma_id = @firma_id
  AND LOWER(LTRIM(RTRIM(ISNULL(Nachname,'')))) = LOWER(@nachname);
""";
            // Unlike most methods here, this one uses the firma_id argument rather than the tenant
            // provider.
            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@nachname", KundenNamensDublette.Kern(nachname));

            // Geburtsdatum wird bei der Prüfung bewusst nicht einbezogen.
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var kunde = SqlModelMapper.Map<Kunde>(r);
                if (KundenNamensDublette.Gleich(kunde, vorname, nachname, anrede))
                    return kunde;
            }

            return null;
        }

        /// <summary>
        /// Exact lookup by customer number within the given tenant. Blank input returns null
        /// without a query, and surrounding spaces are trimmed before comparing.
        /// </summary>
        public async Task<Kunde?> GetKundeByKundenNrAsync(string kundenNr, int firma_id)
        {
            if (string.IsNullOrWhiteSpace(kundenNr))
                return null;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = """
SELECT TOP 1 *
FROM dbo.Kunden
WHERE firma_id = @firma_id
  AND KundenNr = @kundenNr;
""";
            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@kundenNr", kundenNr.Trim());

            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<Kunde>(r);

            return null;
        }

        /// <summary>
        /// Suggests the next customer number as text. Numbers that TRY_CAST cannot turn into an int
        /// become NULL and are ignored by MAX. For example, existing "17", "A5" and "3" give 18,
        /// and a tenant with no numeric numbers gives "1".
        /// </summary>
        public async Task<string> GetNextKundenNrAsync(int firma_id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = """
SELECT ISNULL(MAX(TRY_CAST(KundenNr AS INT)), 0) + 1
FROM dbo.Kunden
WHERE firma_id = @firma_id;
""";
            cmd.Parameters.AddWithValue("@firma_id", firma_id);

            var next = await cmd.ExecuteScalarAsync();
            return Convert.ToInt32(next).ToString();
        }

        /// <summary>
        /// Similarity search in which each non-blank criterion adds an AND condition with a
        /// %-wrapped LIKE. The name is matched against Vorname or Nachname. If all four criteria
        /// are blank, the first 200 customers of the tenant by name are returned.
        /// </summary>
        public async Task<System.Collections.ObjectModel.ObservableCollection<Kunde>> FindSimilarKundenAsync(
            int firma_id, string name, string strasse, string plz, string stadt)
        {
            var result = new List<Kunde>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();

            var where = new StringBuilder("WHERE firma_id = @firma_id");
            cmd.Parameters.AddWithValue("@firma_id", firma_id);

            if (!string.IsNullOrWhiteSpace(name))
            {
                where.Append(" AND (Vorname LIKE @name OR Nachname LIKE @name)");
                cmd.Parameters.AddWithValue("@name", $"%{name}%");
            }

            if (!string.IsNullOrWhiteSpace(strasse))
            {
                where.Append(" AND Strasse LIKE @strasse");
                cmd.Parameters.AddWithValue("@strasse", $"%{strasse}%");
            }

            if (!string.IsNullOrWhiteSpace(plz))
            {
                where.Append(" AND PLZ LIKE @plz");
                cmd.Parameters.AddWithValue("@plz", $"%{plz}%");
            }

            if (!string.IsNullOrWhiteSpace(stadt))
            {
                where.Append(" AND Ort LIKE @stadt");
                cmd.Parameters.AddWithValue("@stadt", $"%{stadt}%");
            }

            cmd.CommandText = $"""
SELECT TOP 200 *
FROM dbo.Kunden
{where}
ORDER BY Nachname, Vorname;
""";

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                result.Add(SqlModelMapper.Map<Kunde>(r));

            return new System.Collections.ObjectModel.ObservableCollection<Kunde>(result);
        }

        /// <summary>
        /// Chooses insert or update. An ID of zero or below means a new customer. A positive ID
        /// that GetKundeByIdAsync cannot find in the current tenant is reset to 0 and inserted
        /// under a fresh key. Only an ID found there leads to an update.
        /// </summary>
        public async Task InsertOrUpdateAsync(Kunde kunde)
        {
            if (kunde is null)
                throw new ArgumentNullException(nameof(kunde));

            if (kunde.ID <= 0)
            {
                await AddKundeAsync(kunde);
                return;
            }

            var existing = await GetKundeByIdAsync(kunde.ID);
            if (existing is null)
            {
                // The object's ID is reset before inserting, and AddKundeAsync then overwrites it
                // with the generated key. For example, a customer carrying ID 42 that is not found
                // comes back with whatever new ID the insert returns.
                kunde.ID = 0;
                await AddKundeAsync(kunde);
            }
            else
            {
                await UpdateKundeASync(kunde);
            }
        }

        /// <summary>
        /// Deleting an ID that does not exist, or that belongs to another tenant, affects no rows
        /// and raises no error.
        /// </summary>
        public async Task DeleteAsync(int kundeId)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = """
DELETE FROM dbo.Kunden
WHERE Id = @id AND firma_id = @firma_id;
""";
            cmd.Parameters.AddWithValue("@id", kundeId);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Liest nur die minimalen Gruppenfelder, um große Tabellen nicht serverseitig zu aggregieren.
        /// </summary>
        public async Task<IReadOnlyList<KundengruppeZuordnung>> GetKundengruppenZuordnungAsync()
        {
            var liste = new List<KundengruppeZuordnung>();
            await using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            await using var cmd = con.CreateCommand();
            cmd.CommandText = """
SELECT Id, Kundengruppe
FROM dbo.Kunden
WHERE firma_id = @firma_id;
""";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await using var leser = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await leser.ReadAsync().ConfigureAwait(false))
            {
                liste.Add(new KundengruppeZuordnung(
                    Convert.ToInt32(leser.GetValue(0)),
                    leser.IsDBNull(1) ? null : Convert.ToString(leser.GetValue(1))));
            }

            return liste;
        }

        /// <summary>
        /// Aktualisiert nur die Gruppe in sicher parametrisierten ID-Blöcken.
        /// </summary>
        public async Task<int> UpdateKundengruppeAsync(
            IReadOnlyCollection<int> kundenIds,
            string? kundengruppe)
        {
            // A null or empty ID set returns 0 without opening a connection.
            if (kundenIds is null || kundenIds.Count == 0)
                return 0;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var firma_id = _firmaIdProvider();
            var gesamt = 0;

            // Distinct IDs are sent in blocks of at most 1000 parameters. For example, 2500 IDs
            // run as three UPDATE statements with 1000, 1000 and 500 IDs on the same open
            // connection.
            foreach (var block in kundenIds.Distinct().Chunk(1000))
            {
                // Each block gets a new command, so the parameter names restart at @id0 and never
                // clash with those of the previous block.
                await using var cmd = con.CreateCommand();
                var parameter = new List<string>(block.Length);
                for (var i = 0; i < block.Length; i++)
                {
                    var name = "@id" + i;
                    parameter.Add(name);
                    cmd.Parameters.AddWithValue(name, block[i]);
                }

                cmd.CommandText = "UPDATE dbo.Kunden SET Kundengruppe = @gruppe, Aenderungsdatum = @jetzt "
                    + "WHERE firma_id = @firma_id AND Id IN (" + string.Join(",", parameter) + ");";
                // A null group is written as DBNull, which clears the column instead of leaving it
                // unchanged.
                cmd.Parameters.AddWithValue("@gruppe", kundengruppe ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@jetzt", DateTime.Now.ToString());
                cmd.Parameters.AddWithValue("@firma_id", firma_id);
                // Adds up the affected rows of every block, so IDs that are missing or belong to
                // another tenant simply reduce the returned total.
                gesamt += await cmd.ExecuteNonQueryAsync();
            }

            return gesamt;
        }

        /// <summary>
        /// Contacts of one customer, with the default contact first (IstStandard DESC) and then
        /// sorted by Nachname.
        /// </summary>
        public async Task<List<KundenAnsprechpartner>> GetAnsprechpartnerAsync(int kundeId)
        {
            var list = new List<KundenAnsprechpartner>();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = """
SELECT * FROM dbo.KundenAnsprechpartner
WHERE firma_id = @firma_id AND KundeId = @kundeId
ORDER BY IstStandard DESC, Nachname;
""";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@kundeId", kundeId);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<KundenAnsprechpartner>(r));

            return list;
        }

        /// <summary>
        /// Lädt alle Ansprechpartner der Firma in genau einer Abfrage. Eine Kundenliste wird
        /// anschließend im Speicher gruppiert; das vermeidet N+1-Datenbankroundtrips.
        /// </summary>
        public async Task<List<KundenAnsprechpartner>> GetAlleAnsprechpartnerAsync()
        {
            var list = new List<KundenAnsprechpartner>();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = """
SELECT * FROM dbo.KundenAnsprechpartner
WHERE firma_id = @firma_id
ORDER BY Nachname, Vorname;
""";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<KundenAnsprechpartner>(r));

            return list;
        }

        /// <summary>
        /// Inserts through the builder plan and sets Id from the returned scalar and FirmaId from
        /// the context; no user id is copied onto the contact.
        /// </summary>
        public async Task<KundenAnsprechpartner> AddAnsprechpartnerAsync(KundenAnsprechpartner kontakt)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx = GetCtx();
            var plan = await _builder.BuildInsertAsync<KundenAnsprechpartner>(con, tableName: "KundenAnsprechpartner");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kontakt, ctx);

            var obj = await cmd.ExecuteScalarAsync();
            kontakt.Id = Convert.ToInt32(obj);
            kontakt.FirmaId = ctx.firma_id;

            return kontakt;
        }

        /// <summary>
        /// Runs the update plan keyed by kontakt.Id and returns the same instance whether or not a
        /// row was changed.
        /// </summary>
        public async Task<KundenAnsprechpartner> UpdateAnsprechpartnerAsync(KundenAnsprechpartner kontakt)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx = GetCtx();
            var plan = await _builder.BuildUpdateAsync<KundenAnsprechpartner>(con, tableName: "KundenAnsprechpartner");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kontakt, ctx, kontakt.Id);

            await cmd.ExecuteNonQueryAsync();
            return kontakt;
        }

        /// <summary>
        /// Deletes by contact ID within the tenant; an unknown ID affects no rows.
        /// </summary>
        public async Task DeleteAnsprechpartnerAsync(int id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.KundenAnsprechpartner WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Delivery addresses of one customer, with the default address first, then by Bezeichnung,
        /// and by Id as the final tie-breaker so the order is stable.
        /// </summary>
        public async Task<List<KundeLieferadresse>> GetLieferadressenAsync(int kundeId)
        {
            var list = new List<KundeLieferadresse>();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = """
SELECT * FROM dbo.KundenLieferadressen
WHERE firma_id = @firma_id AND KundeId = @kundeId
ORDER BY IstStandard DESC, Bezeichnung, Id;
""";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@kundeId", kundeId);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<KundeLieferadresse>(r));

            return list;
        }

        /// <summary>
        /// Keeps an existing Erstelldatum and sets both timestamps as UTC DateTime values, unlike
        /// the local-time strings written for Kunden.
        /// </summary>
        public async Task<KundeLieferadresse> AddLieferadresseAsync(KundeLieferadresse adresse)
        {
            if (adresse is null)
                throw new ArgumentNullException(nameof(adresse));

            adresse.Erstelldatum ??= DateTime.UtcNow;
            adresse.Aenderungsdatum = DateTime.UtcNow;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx = GetCtx();
            var plan = await _builder.BuildInsertAsync<KundeLieferadresse>(con, tableName: "KundenLieferadressen");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, adresse, ctx);

            var neueId = await cmd.ExecuteScalarAsync();
            // The new key comes from the scalar returned by the insert plan; FirmaId is then taken
            // from the context used for the parameters.
            adresse.Id = Convert.ToInt32(neueId);
            adresse.FirmaId = ctx.firma_id;

            return adresse;
        }

        /// <summary>
        /// Refreshes Aenderungsdatum in UTC, runs the update plan keyed by adresse.Id, and returns
        /// the same instance whatever the affected row count.
        /// </summary>
        public async Task<KundeLieferadresse> UpdateLieferadresseAsync(KundeLieferadresse adresse)
        {
            if (adresse is null)
                throw new ArgumentNullException(nameof(adresse));

            adresse.Aenderungsdatum = DateTime.UtcNow;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx = GetCtx();
            var plan = await _builder.BuildUpdateAsync<KundeLieferadresse>(con, tableName: "KundenLieferadressen");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, adresse, ctx, adresse.Id);

            await cmd.ExecuteNonQueryAsync();
            return adresse;
        }

        /// <summary>
        /// Deletes by address ID within the tenant; an unknown ID affects no rows.
        /// </summary>
        public async Task DeleteLieferadresseAsync(int id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.KundenLieferadressen WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }


        /// <summary>
        /// Speichert oder löscht die Mahnstopp-Begründung. NULL oder ein leerer Text löschen den vorhandenen
        /// Wert; nicht unterstützte bzw. fehlende Datenbankspalten gelten als fail-closed.
        /// </summary>
        public async Task<bool> UpdateMahnstoppBemerkungAsync(int kundeId, string? bemerkung)
        {
            // IDs of zero or below return false without a database call.
            if (kundeId <= 0)
                return false;

            // Blank text is stored as NULL, which clears the note. Other text is trimmed and cut
            // to 500 characters, then trimmed again at the end, so a cut that stops in a run of
            // spaces does not keep them.
            var wert = string.IsNullOrWhiteSpace(bemerkung) ? null : bemerkung.Trim();
            if (wert is not null && wert.Length > 500)
                wert = wert[..500].TrimEnd();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = """
UPDATE dbo.Kunden
SET MahnstoppBemerkung = @bemerkung, Aenderungsdatum = @jetzt
WHERE Id = @id AND firma_id = @firma_id;
""";
            // The parameter is typed as NVarChar(500) to match the length limit applied above.
            cmd.Parameters.Add("@bemerkung", SqlDbType.NVarChar, 500).Value = (object?)wert ?? DBNull.Value;
            cmd.Parameters.AddWithValue("@jetzt", DateTime.Now.ToString());
            cmd.Parameters.AddWithValue("@id", kundeId);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            // Only SqlExceptions that KundeMahnstoppBemerkungNichtVerfuegbarException.IstFehlend
            // recognises are wrapped in that exception; all other errors propagate unchanged. A
            // normal run returns true only when a row of the current tenant was updated.
            try
            {
                return await cmd.ExecuteNonQueryAsync() > 0;
            }
            catch (SqlException ex) when (KundeMahnstoppBemerkungNichtVerfuegbarException.IstFehlend(ex))
            {
                throw new KundeMahnstoppBemerkungNichtVerfuegbarException(ex);
            }
        }
    }
}
