/*
 * Creates, updates and deletes ObjektTermin rows in MV_ObjektTermine, and lists and maintains
 * Wartungsvorlage rows in MV_Wartungsvorlagen for the current company. Inserts and updates take
 * their SQL and parameter filling from plans that _builder generates for the target table.
 * FillParams receives the entity together with a context from GetCtx or from the providers.
 * Deletes and the list query are hand-written and filtered by firma_id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    public partial class SqlMaschinenverwaltungRepository
    {
        public async Task<ObjektTermin> AddObjektTerminAsync(ObjektTermin t)
        {
            var ctx = GetCtx();
            // Company, user and both timestamps are overwritten from the context and the local
            // clock before the plan fills parameters, so caller-set values in these fields are
            // discarded.
            t.Firma_Id = ctx.firma_id;
            t.User_Id = ctx.UserId;
            t.ErstelltAm = System.DateTime.Now;
            t.GeaendertAm = System.DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<ObjektTermin>(con, "MV_ObjektTermine", null);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, t, ctx);
            // The generated insert is run as a scalar, and its single returned value is taken as
            // the new id.
            var newId = await cmd.ExecuteScalarAsync();
            t.Id = System.Convert.ToInt32(newId);
            // The row is read back so the caller gets it as stored; if the reload yields null, the
            // passed object with its new Id is returned instead.
            return await GetObjektTerminByIdAsync(t.Id) ?? t;
        }

        public async Task<ObjektTermin> UpdateObjektTerminAsync(ObjektTermin t)
        {
            var ctx = GetCtx();
            // Only GeaendertAm is refreshed; Firma_Id, User_Id and ErstelltAm keep whatever the
            // caller's object holds.
            t.GeaendertAm = System.DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            // The plan keys on id and firma_id, and FillParams receives t.Id as the key value
            // along with the context.
            var plan = await _builder.BuildUpdateAsync<ObjektTermin>(con, "MV_ObjektTermine", "id", "firma_id", null);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, t, ctx, t.Id);
            await cmd.ExecuteNonQueryAsync();
            // The object is returned as passed, not reloaded. The affected-row count is not
            // checked, so nothing tells the caller whether a row changed.
            return t;
        }

        public async Task DeleteObjektTerminAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // The firma_id condition limits the delete to the current company; a non-matching id
            // deletes nothing and raises no error.
            cmd.CommandText = "DELETE FROM dbo.MV_ObjektTermine WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<List<Wartungsvorlage>> GetWartungsvorlagenAsync()
        {
            var list = new List<Wartungsvorlage>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Ordered alphabetically by name.
            cmd.CommandText = "SELECT * FROM dbo.MV_Wartungsvorlagen WHERE firma_id = @firma_id ORDER BY name;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Wartungsvorlage>(r));
            return list;
        }

        public async Task<Wartungsvorlage> AddWartungsvorlageAsync(Wartungsvorlage v)
        {
            var ctx = GetCtx();
            // Only Firma_Id and ErstelltAm are set here; unlike AddObjektTerminAsync, no user id
            // is assigned and the row is not read back, so the result is v with its new Id.
            v.Firma_Id = ctx.firma_id;
            v.ErstelltAm = System.DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<Wartungsvorlage>(con, "MV_Wartungsvorlagen", null);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, v, ctx);
            var newId = await cmd.ExecuteScalarAsync();
            v.Id = System.Convert.ToInt32(newId);
            return v;
        }

        public async Task<Wartungsvorlage> UpdateWartungsvorlageAsync(Wartungsvorlage v)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<Wartungsvorlage>(con, "MV_Wartungsvorlagen", "id", "firma_id", null);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            // The context is built directly from the providers rather than through GetCtx, with
            // Guid.Empty used when no user id is available.
            plan.FillParams(cmd, v, new SqlAutoCommandBuilder.SqlRepoContext(_firmaIdProvider(), _userIdProvider() ?? System.Guid.Empty), v.Id);
            await cmd.ExecuteNonQueryAsync();
            return v;
        }

        public async Task DeleteWartungsvorlageAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // As with Termine, the firma_id condition keeps the delete inside the current company,
            // and a missing row raises no error.
            cmd.CommandText = "DELETE FROM dbo.MV_Wartungsvorlagen WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
