/*
 * Reads and writes department rows for the company whose id is supplied at call time. Every public
 * method first builds a context of company id and user id through GetCtx, then opens its own
 * connection from the factory and disposes it at the end of the call. Reads use a hand-written
 * query and map each row with SqlModelMapper, while insert and update take their SQL and parameter
 * filling from the shared SqlAutoCommandBuilder.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    public sealed class SqlAbteilungenRepository : IAbteilungenRepository
    {
        /// <summary>
        /// Table name used by the command builder for insert and update; the read query writes the
        /// table name itself.
        /// </summary>
        private const string TblAbteilung = "abteilungen";

        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        /// <summary>
        /// One builder instance serves every call made on this repository.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new();

        public SqlAbteilungenRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Requires a user id but does not check the company id; the throw happens before any
        /// connection is opened, so a missing user costs no database round trip.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var userId = _userIdProvider();
            if (userId == null || userId == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }

        public async Task<ObservableCollection<Abteilung>> GetAbteilungenAsync()
        {
            var ctx = GetCtx();
            var list = new List<Abteilung>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Only rows of the current company are returned, sorted by name; with no matching rows
            // the result is an empty collection.
            cmd.CommandText = @"SELECT * FROM dbo.[abteilungen] WHERE firma_id=@firma_id ORDER BY name;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var abt = SqlModelMapper.Map<Abteilung>(r);
                list.Add(abt);
            }

            return new ObservableCollection<Abteilung>(list);
        }

        public async Task<Abteilung> InsertAbteilungAsync(Abteilung abt)
        {
            var ctx = GetCtx();
            // The company always comes from the context, so a FirmaId set by the caller is
            // overwritten before the parameters are filled.
            abt.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<Abteilung>(con, TblAbteilung);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, abt, ctx);

            var scalar = await cmd.ExecuteScalarAsync();
            // The scalar from the insert is converted to int and written into the entity's Id, so
            // the caller gets back the same object with its Id set.
            SqlModelMapper.TrySet(abt, "Id", Convert.ToInt32(scalar));
            return abt;
        }

        public async Task<Abteilung> UpdateAbteilungAsync(Abteilung abt)
        {
            var ctx = GetCtx();
            // As in the insert, the stored company is forced to the current one.
            abt.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildUpdateAsync<Abteilung>(
                con,
                TblAbteilung,
                idColumn: "id",
                firmaIdColumn: "firma_id"
            );

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            // The entity's own Id is passed separately so the builder's plan can use it for the id
            // column named above.
            plan.FillParams(cmd, abt, ctx, abt.Id);

            await cmd.ExecuteNonQueryAsync();
            return abt;
        }
    }
}
