/*
 * Reads and writes rows of dbo.Nummernkreise for the current firm. Reads filter by the firm id
 * from the provider and map each row with SqlModelMapper. Writes first stamp the model with firm
 * and user id from GetCtx, then run insert or update SQL produced by the shared
 * SqlAutoCommandBuilder instance. UpdateOrInsertNummernkreisAsync looks up an existing row by firm
 * and document type, updates it when found, and otherwise delegates to AddNummernkreisAsync.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SQL Server-Implementierung von <see cref="INummernkreiseRepository"/>.
    /// Liest/schreibt direkt in dbo.Nummernkreise.
    /// Liefert Nummernkreis-Daten für eine Firma (firma_id aus Local-Context).
    /// </summary>
    public class SqlNummernkreiseRepository : INummernkreiseRepository
    {
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;
        private readonly SqlAutoCommandBuilder _builder = new();

        public SqlNummernkreiseRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Used only by the write paths. A missing or empty user id throws, so reads work without a
        /// user but inserts and updates do not.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            int firma_id = _firmaIdProvider();
            Guid? uid = _userIdProvider();
            if (uid == null || uid == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
            return new SqlAutoCommandBuilder.SqlRepoContext(firma_id, uid.Value);
        }

        /// <summary>
        /// SELECT * hands whole rows to SqlModelMapper, so the mapping depends on the table's
        /// column names. The rows come back ordered by DokumentTyp.
        /// </summary>
        public async Task<ObservableCollection<Nummernkreis>> GetNummernkreiseAsync()
        {
            var list = new System.Collections.Generic.List<Nummernkreis>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();

            cmd.CommandText = @"
SELECT *
FROM dbo.Nummernkreise
WHERE firma_id = @firma_id
ORDER BY DokumentTyp;
";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Nummernkreis>(r));

            return new ObservableCollection<Nummernkreis>(list);
        }

        /// <summary>
        /// Filtering by firm as well as id means an id belonging to another firm returns null, just
        /// like an unknown id.
        /// </summary>
        public async Task<Nummernkreis?> GetNummernkreisByIdAsync(int id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();

            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.Nummernkreise
WHERE Id = @id AND firma_id = @firma_id;
";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;

            return SqlModelMapper.Map<Nummernkreis>(r);
        }

        public async Task<Nummernkreis> AddNummernkreisAsync(Nummernkreis nummernkreis)
        {
            if (nummernkreis is null) throw new ArgumentNullException(nameof(nummernkreis));

            // FirmaID and User_Id are overwritten on the caller's object, so any values the caller
            // set there are ignored.
            var ctx = GetCtx();
            nummernkreis.FirmaID = ctx.firma_id;
            nummernkreis.User_Id = ctx.UserId;

            await using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<Nummernkreis>(con, "Nummernkreise");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, nummernkreis, ctx);

            // ID is set only when the built insert yields a scalar that parses as an int.
            // Otherwise the model keeps whatever ID it had.
            var scalar = await cmd.ExecuteScalarAsync();
            if (scalar != null && int.TryParse(scalar.ToString(), out int newId))
                nummernkreis.ID = newId;

            return nummernkreis;
        }

        /// <summary>
        /// Matches on StrDokumentTyp within the firm rather than on the model's ID. A found row's
        /// ID replaces the caller's ID before the update runs.
        /// </summary>
        public async Task<Nummernkreis> UpdateOrInsertNummernkreisAsync(Nummernkreis model)
        {
            if (model is null) throw new ArgumentNullException(nameof(model));

            var ctx = GetCtx();
            model.FirmaID = ctx.firma_id;
            model.User_Id = ctx.UserId;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // Treffer: gleicher Nummernkreis-Typ in dieser Firma?
            var existing = await GetByFirmaAndTypAsync(con, ctx.firma_id, model.StrDokumentTyp);
            if (existing != null)
            {
                model.ID = existing.ID;

                // The update is keyed by the id and firma_id columns, and model.ID is passed as
                // the key value.
                var updatePlan = await _builder.BuildUpdateAsync<Nummernkreis>(con, "Nummernkreise", "id", "firma_id");
                await using var cmd = con.CreateCommand();
                cmd.CommandText = updatePlan.Sql;
                updatePlan.FillParams(cmd, model, ctx, model.ID);
                await cmd.ExecuteNonQueryAsync();

                return model;
            }

            // AddNummernkreisAsync calls GetCtx again and opens its own second connection, while
            // this method's connection stays open until return.
            return await AddNummernkreisAsync(model);
        }

        /// <summary>
        /// A blank document type returns null, which makes the caller insert. If several rows share
        /// a type, the one with the highest Id is returned.
        /// </summary>
        private static async Task<Nummernkreis?> GetByFirmaAndTypAsync(SqlConnection con, int firma_id, string strDokumentTyp)
        {
            if (string.IsNullOrWhiteSpace(strDokumentTyp)) return null;

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.Nummernkreise
WHERE firma_id = @firma_id AND DokumentTyp = @typ
ORDER BY Id DESC;
";
            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@typ", strDokumentTyp);

            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;

            return SqlModelMapper.Map<Nummernkreis>(r);
        }
    }
}
