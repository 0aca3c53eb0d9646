/*
 * Reads and writes customers, their contact persons and their delivery addresses in SQL Server
 * tables, always scoped to one company. Each method creates, opens and disposes its own connection
 * from the factory, sends one parameterized command, and maps rows with SqlModelMapper. Every
 * query and delete filters on firma_id, either from the provider or from an explicit argument.
 * Inserts and updates go through plans from SqlAutoCommandBuilder, filled with a context from
 * GetCtx that requires a current user id. InsertOrUpdateAsync and DeleteKundeAsync do their work
 * by calling other methods of this class.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Keeps no connection or open state between calls, only the three providers and the command
    /// builder.
    /// </summary>
    public class SqlKundenRepository : IKundenRepository
    {
        /// <summary>
        /// Invoked once per method; the method that receives the connection also disposes it
        /// through await using.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Called on every query instead of being cached, so a change of the current company
        /// applies from the next call on.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// May return null; only the write paths through GetCtx need a user, while reads and
        /// deletes never ask for one.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;
        /// <summary>
        /// One builder is shared by all methods; a plan is requested per call with the open
        /// connection and the table name.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        public SqlKundenRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            // All three dependencies are required, so a null argument fails here rather than at
            // the first database call.
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Builds the write context from the current company and user; it is called after the
        /// connection is opened but before any SQL is sent.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firma_Id = _firmaIdProvider();
            var userId = _userIdProvider();

            // Without a user the write stops here, because the context needs a non-null Guid.
            if (userId is null)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt. Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firma_Id, userId.Value);
        }


        /// <summary>
        /// Collects all rows first and wraps them in an ObservableCollection only at the end, so
        /// the collection is built in one step; this is the only method that uses
        /// ConfigureAwait(false).
        /// </summary>
        public async Task<ObservableCollection<Kunde>> GetKundenAsync()
        {
            var list = new List<Kunde>();

            await using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            await using var cmd = con.CreateCommand();

            cmd.CommandText = "\r\nSELECT *\r\nFROM dbo.Kunden\r\nWHERE firma_id = @firma_id\r\nORDER BY Nachname, Vorname;\r\n";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await r.ReadAsync().ConfigureAwait(false))
                list.Add(SqlModelMapper.Map<Kunde>(r));

            return new ObservableCollection<Kunde>(list);
        }

        /// <summary>
        /// Stamps both dates as strings in the current culture's format from local time, then
        /// inserts through the generated plan and copies the scalar result into ID.
        /// </summary>
        public async Task<Kunde> AddKundeAsync(Kunde kunde)
        {
            if (kunde is null) throw new ArgumentNullException(nameof(kunde));
            kunde.Erstelldatum = DateTime.Now.ToString();
            kunde.Aenderungsdatum = DateTime.Now.ToString();

            // Null flags become false before the parameters are filled, so the plan never receives
            // null for them.
            kunde.Mahnstopp = kunde.Mahnstopp ?? false;
            kunde.Gesperrt = kunde.Gesperrt ?? false;
            await using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx = GetCtx();
            var plan = await _builder.BuildInsertAsync<Kunde>(con, "Kunden");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kunde, ctx);

            var newId = await cmd.ExecuteScalarAsync();
            // Convert.ToInt32 turns a null scalar into 0 and throws on DBNull; the insert plan's
            // SQL is relied on to return the new key.
            kunde.ID = Convert.ToInt32(newId);

            // The returned object carries the company and user values the plan was filled with.
            kunde.FirmaID = ctx.firma_id;
            kunde.User_Id = ctx.UserId;

            return kunde;
        }

        /// <summary>
        /// Only Aenderungsdatum is refreshed; Erstelldatum keeps whatever the object holds. The key
        /// is passed to FillParams separately, and the result is true when at least one row changed
        /// and false when none matched.
        /// </summary>
        public async Task<bool> UpdateKundeASync(Kunde kunde)
        {
            if (kunde is null) throw new ArgumentNullException(nameof(kunde));
            kunde.Aenderungsdatum = DateTime.Now.ToString();

            kunde.Mahnstopp = kunde.Mahnstopp ?? false;
            kunde.Gesperrt = kunde.Gesperrt ?? false;
            await using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx = GetCtx();
            var plan = await _builder.BuildUpdateAsync<Kunde>(con, "Kunden");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kunde, ctx, kunde.ID);

            var affected = await cmd.ExecuteNonQueryAsync();
            return affected > 0;
        }

        /// <summary>
        /// Deletes by ID through DeleteAsync, which also restricts the delete to the current
        /// company. The method returns true once that call finishes without throwing, even if no
        /// row matched.
        /// </summary>
        public async Task<bool> DeleteKundeAsync(Kunde kunde)
        {
            if (kunde is null) throw new ArgumentNullException(nameof(kunde));

            // In SQL richtig: nach Id löschen (opt. firma_id zusätzlich als Schutz)
            await DeleteAsync(kunde.ID);
            return true;
        }

        /// <summary>
        /// Returns null both when the id does not exist and when it belongs to another company,
        /// since both conditions are part of the WHERE clause.
        /// </summary>
        public async Task<Kunde> GetKundeByIdAsync(int id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.Kunden
WHERE Id = @id AND firma_id = @firma_id;
";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<Kunde>(r);

            return null;
        }

        /// <summary>
        /// Fills only ID and Aenderungsdatum, leaving every other property at its default. A NULL
        /// date becomes an empty string, and GetString requires the column to be a character type.
        /// </summary>
        public async Task<IEnumerable<Kunde>> GetKundenIDAndAenderungsdatumAsync()
        {
            var list = new List<Kunde>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT Id, Aenderungsdatum
FROM dbo.Kunden
WHERE firma_id = @firma_id;
";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Minimal-Entity
                var k = new Kunde
                {
                    ID = r.GetInt32(0),
                    Aenderungsdatum = r.IsDBNull(1) ? "" : r.GetString(1),
                };
                list.Add(k);
            }

            return list;
        }

        /// <summary>
        /// Passes null as the search, so no name filter is applied.
        /// </summary>
        public async Task<List<Kunde>> GetPagedKundenAsync(int page, int pageSize)
            => await GetPagedKundenAsync(page, pageSize, null);

        /// <summary>
        /// Duplicates are removed before the checks, so the limit of 100 counts distinct ids; for
        /// example [5, 5, 7] gives two parameters. Any id at or below zero throws, and an empty
        /// list returns an empty array without opening a connection.
        /// </summary>
        public async Task<IReadOnlyList<Kunde>> GetKundenByIdsAsync(IReadOnlyCollection<int> ids)
        {
            ArgumentNullException.ThrowIfNull(ids);
            var eindeutig = ids.Distinct().ToArray();
            if (eindeutig.Any(id => id <= 0) || eindeutig.Length > 100)
                throw new ArgumentOutOfRangeException(nameof(ids), "Es dürfen höchstens 100 positive Kunden-IDs geladen werden.");
            if (eindeutig.Length == 0)
                return Array.Empty<Kunde>();
            var list = new List<Kunde>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // Parameter names come from the position and never from the values, so the SQL text
            // holds only placeholders; [5, 7] yields "@id0, @id1".
            var parameter = eindeutig.Select((_, index) => $"@id{index}").ToArray();
            cmd.CommandText = "SELECT *\r\nFROM dbo.Kunden\r\n" +
                              "WHERE firma_id = @firma_id\r\n" +
                              "  AND ID IN (" + string.Join(", ", parameter) + ");";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            for (var index = 0; index < eindeutig.Length; index++)
                cmd.Parameters.AddWithValue(parameter[index], eindeutig[index]);
            await using var reader = await cmd.ExecuteReaderAsync();
            // There is no ORDER BY, so rows come back in server order, and ids that are missing or
            // belong to another company are simply absent.
            while (await reader.ReadAsync())
                list.Add(SqlModelMapper.Map<Kunde>(reader));
            return list;
        }

        /// <summary>
        /// A page at or below zero becomes 1, and a page size at or below zero becomes 50.
        /// </summary>
        public async Task<List<Kunde>> GetPagedKundenAsync(int page, int pageSize, string? search = null)
        {
            if (page <= 0) page = 1;
            if (pageSize <= 0) pageSize = 50;

            // For example, page 3 with page size 20 gives offset 40, so rows 41 to 60 of the
            // sorted result are returned.
            var offset = (page - 1) * pageSize;

            var list = new List<Kunde>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();

            var where = new StringBuilder(@"WHERE firma_id = @firma_id");
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            // A search that is blank or whitespace only counts as no search. Otherwise it is
            // wrapped in % for contains matching, and any % or _ inside the search keeps its LIKE
            // meaning.
            if (!string.IsNullOrWhiteSpace(search))
            {
                where.Append(@" AND (Vorname LIKE @s OR Nachname LIKE @s OR FirmaNameZusatz LIKE @s)");
                cmd.Parameters.AddWithValue("@s", "%" + search + "%");
            }

            // The where text is built only from fixed fragments, and user values go in as
            // parameters. SQL Server requires the ORDER BY for OFFSET/FETCH.
            cmd.CommandText = @$"
SELECT *
FROM dbo.Kunden
{where}
ORDER BY Nachname, Vorname
OFFSET @offset ROWS FETCH NEXT @limit ROWS ONLY;
";
            cmd.Parameters.AddWithValue("@offset", offset);
            cmd.Parameters.AddWithValue("@limit", pageSize);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Kunde>(r));

            return list;
        }

        /// <summary>
        /// A max at or below zero becomes 5. The newest rows are those with the highest ID, and TOP
        /// takes the limit as a parameter.
        /// </summary>
        public async Task<List<Kunde>> GetNeuesteKundenAsync(int max)
        {
            if (max <= 0) max = 5;

            var list = new List<Kunde>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP (@limit) *
FROM dbo.Kunden
WHERE firma_id = @firma_id
ORDER BY ID DESC;
";
            cmd.Parameters.AddWithValue("@limit", max);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Kunde>(r));

            return list;
        }

        public async Task<int> GetKundenCountAsync()
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT COUNT(*)
FROM dbo.Kunden
WHERE firma_id = @firma_id;
";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            var obj = await cmd.ExecuteScalarAsync();
            // COUNT(*) always yields a value, so the conversion gets a number even when the
            // company has no customers.
            return Convert.ToInt32(obj);
        }

        /// <summary>
        /// Uses the firma_id argument rather than the provider. The server narrows rows to those
        /// whose trimmed, lowercased Nachname equals the lowercased result of
        /// KundenNamensDublette.Kern. Each candidate is then checked in memory with Gleich against
        /// first name, last name and salutation, and the first match is returned, or null if none
        /// matches.
        /// </summary>
        public async Task<Kunde> GetKundenByNameAsync(string vorname, string nachname, string anrede, int firma_id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.Kunden
WHERE firma_id = @firma_id
  AND LOWER(LTRIM(RTRIM(ISNULL(Nachname,'')))) = LOWER(@nachname);
";
            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@nachname", KundenNamensDublette.Kern(nachname));

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var kandidat = SqlModelMapper.Map<Kunde>(r);
                if (KundenNamensDublette.Gleich(kandidat, vorname, nachname, anrede)) return kandidat;
            }

            return null;
        }

        public async Task<Kunde> GetKundeByKundenNrAsync(string kundenNr, int firma_id)
        {
            // A blank number returns null without a query. Otherwise the value is trimmed before
            // comparison, and TOP 1 without ORDER BY returns just one row if several share the
            // number.
            if (string.IsNullOrWhiteSpace(kundenNr)) return null;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.Kunden
WHERE firma_id = @firma_id
  AND KundenNr = @kundenNr;";
            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@kundenNr", kundenNr.Trim());

            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<Kunde>(r);

            return null;
        }

        /// <summary>
        /// TRY_CAST turns non-numeric numbers into NULL, which MAX ignores. For example "7", "12"
        /// and "A3" give "13", and a company with no numeric numbers gets "1". The method only
        /// reads, so nothing is written or reserved.
        /// </summary>
        public async Task<string> GetNextKundenNrAsync(int firma_id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT ISNULL(MAX(TRY_CAST(KundenNr AS INT)), 0) + 1
FROM dbo.Kunden
WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", firma_id);

            var obj = await cmd.ExecuteScalarAsync();
            return (Convert.ToInt32(obj)).ToString();
        }

        /// <summary>
        /// Each criterion that is not blank adds an AND-ed contains filter, so more criteria narrow
        /// the result. The name is matched against first or last name, and the city against the Ort
        /// column. With no criteria, all customers of the company are returned, capped at 200.
        /// </summary>
        public async Task<ObservableCollection<Kunde>> FindSimilarKundenAsync(
            int firma_id, string? name, string? strasse, string? plz, string? stadt)
        {
            var list = new List<Kunde>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();

            var where = new StringBuilder("WHERE firma_id = @firma_id");
            cmd.Parameters.AddWithValue("@firma_id", firma_id);

            if (!string.IsNullOrWhiteSpace(name))
            {
                where.Append(" AND (Vorname LIKE @name OR Nachname LIKE @name)");
                cmd.Parameters.AddWithValue("@name", "%" + name + "%");
            }
            if (!string.IsNullOrWhiteSpace(strasse))
            {
                where.Append(" AND Strasse LIKE @strasse");
                cmd.Parameters.AddWithValue("@strasse", "%" + strasse + "%");
            }
            if (!string.IsNullOrWhiteSpace(plz))
            {
                where.Append(" AND PLZ LIKE @plz");
                cmd.Parameters.AddWithValue("@plz", "%" + plz + "%");
            }
            if (!string.IsNullOrWhiteSpace(stadt))
            {
                where.Append(" AND Ort LIKE @stadt");
                cmd.Parameters.AddWithValue("@stadt", "%" + stadt + "%");
            }

            // begrenzen, sonst zieht das bei vielen Kunden gern mal “einmal alles”
            cmd.CommandText = @$"
SELECT TOP 200 *
FROM dbo.Kunden
{where}
ORDER BY Nachname, Vorname;
";

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Kunde>(r));

            return new ObservableCollection<Kunde>(list);
        }

        /// <summary>
        /// Mutates the passed object and returns nothing, so the caller reads a new key from
        /// kunde.ID; the bool from the update is not passed on.
        /// </summary>
        public async Task InsertOrUpdateAsync(Kunde kunde)
        {
            if (kunde is null)
                throw new ArgumentNullException(nameof(kunde));

            // Hier: einfache Upsert-Logik.
            if (kunde.ID <= 0)
            {
                await AddKundeAsync(kunde);
            }
            else
            {
                // The lookup also filters on the current company, so an ID that exists only under
                // another company counts as missing and leads to an insert.
                var existing = await GetKundeByIdAsync(kunde.ID);
                if (existing == null)
                {
                    // hat ID, existiert aber nicht -> als neue Zeile behandeln
                    kunde.ID = 0;
                    await AddKundeAsync(kunde);
                }
                else
                {
                    await UpdateKundeASync(kunde);
                }
            }
        }

        /// <summary>
        /// Raises no error when no row matches, whether the id is unknown or belongs to another
        /// company.
        /// </summary>
        public async Task DeleteAsync(int kundeId)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.Kunden
WHERE Id = @id AND firma_id = @firma_id;
";
            cmd.Parameters.AddWithValue("@id", kundeId);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }


        /// <summary>
        /// The default contact comes first through IstStandard DESC, then the others by last name.
        /// </summary>
        public async Task<List<KundenAnsprechpartner>> GetAnsprechpartnerAsync(int kundeId)
        {
            var list = new List<KundenAnsprechpartner>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.KundenAnsprechpartner
WHERE firma_id = @firma_id AND KundeId = @kundeId
ORDER BY IstStandard DESC, Nachname;";

            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@kundeId", kundeId);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<KundenAnsprechpartner>(r));

            return list;
        }

        /// <summary>
        /// Returns the contact persons of every customer of the current company in one list, sorted
        /// by name.
        /// </summary>
        public async Task<List<KundenAnsprechpartner>> GetAlleAnsprechpartnerAsync()
        {
            var list = new List<KundenAnsprechpartner>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.KundenAnsprechpartner
WHERE firma_id = @firma_id
ORDER BY Nachname, Vorname;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<KundenAnsprechpartner>(r));

            return list;
        }

        /// <summary>
        /// Unlike AddKundeAsync there is no null check and no date stamping here. The scalar result
        /// becomes Id, and FirmaId is set from the context.
        /// </summary>
        public async Task<KundenAnsprechpartner> AddAnsprechpartnerAsync(KundenAnsprechpartner kontakt)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx = GetCtx();
            var plan = await _builder.BuildInsertAsync<KundenAnsprechpartner>(con, "KundenAnsprechpartner");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kontakt, ctx);

            kontakt.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            kontakt.FirmaId = ctx.firma_id;
            return kontakt;
        }

        /// <summary>
        /// The affected row count is not checked; the same object is returned whether or not a row
        /// matched kontakt.Id.
        /// </summary>
        public async Task<KundenAnsprechpartner> UpdateAnsprechpartnerAsync(KundenAnsprechpartner kontakt)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx = GetCtx();
            var plan = await _builder.BuildUpdateAsync<KundenAnsprechpartner>(con, "KundenAnsprechpartner");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kontakt, ctx, kontakt.Id);

            await cmd.ExecuteNonQueryAsync();
            return kontakt;
        }

        /// <summary>
        /// Restricted to the current company, so an id from another company deletes nothing.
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
        /// The default address comes first, then the others by Bezeichnung, with Id breaking ties
        /// so the order stays stable.
        /// </summary>
        public async Task<List<KundeLieferadresse>> GetLieferadressenAsync(int kundeId)
        {
            var list = new List<KundeLieferadresse>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.KundenLieferadressen
WHERE firma_id = @firma_id AND KundeId = @kundeId
ORDER BY IstStandard DESC, Bezeichnung, Id;";

            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@kundeId", kundeId);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<KundeLieferadresse>(r));

            return list;
        }

        /// <summary>
        /// The dates here are DateTime values in UTC, not local-time strings as for customers. An
        /// existing Erstelldatum is kept, while Aenderungsdatum is always reset.
        /// </summary>
        public async Task<KundeLieferadresse> AddLieferadresseAsync(KundeLieferadresse adresse)
        {
            if (adresse == null) throw new ArgumentNullException(nameof(adresse));
            adresse.Erstelldatum ??= DateTime.UtcNow;
            adresse.Aenderungsdatum = DateTime.UtcNow;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx = GetCtx();
            var plan = await _builder.BuildInsertAsync<KundeLieferadresse>(con, "KundenLieferadressen");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, adresse, ctx);

            adresse.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            adresse.FirmaId = ctx.firma_id;
            return adresse;
        }

        /// <summary>
        /// Only Aenderungsdatum is refreshed before the update, and the object is returned without
        /// checking the affected row count.
        /// </summary>
        public async Task<KundeLieferadresse> UpdateLieferadresseAsync(KundeLieferadresse adresse)
        {
            if (adresse == null) throw new ArgumentNullException(nameof(adresse));
            adresse.Aenderungsdatum = DateTime.UtcNow;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx = GetCtx();
            var plan = await _builder.BuildUpdateAsync<KundeLieferadresse>(con, "KundenLieferadressen");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, adresse, ctx, adresse.Id);

            await cmd.ExecuteNonQueryAsync();
            return adresse;
        }

        /// <summary>
        /// Like the other deletes, this removes a row only if both the id and the current company
        /// match.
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
    }
}
