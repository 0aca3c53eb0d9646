/*
 * Keeps a per-company log table in SQL Server that can be listed, counted, appended to and deleted
 * from. Every method opens a fresh connection from the injected factory, runs one parameterised
 * statement and disposes the connection at the end of the method. The company filter comes from
 * the company-id provider, which is called anew in each operation, so a change in its value
 * applies from the next call onward. Only insertion takes an entry object; it fills in company and
 * timestamp itself and hands back the same instance with its new id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Beispieldaten-Protokoll gegen dbo.BeispieldatenProtokoll (MS SQL).
    /// Mandantentrennung nur ueber firma_id.
    /// </summary>
    public class SqlBeispieldatenProtokollRepository : IBeispieldatenProtokollRepository
    {
        /// <summary>
        /// Called once per operation; the returned connection is opened here and disposed by the
        /// `using` declaration, so the factory must hand out a new, unopened connection each time.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read at call time in every method rather than cached in the constructor, so each query
        /// uses the company id that is current when it runs.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;

        public SqlBeispieldatenProtokollRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        }

        public async Task<List<BeispieldatenProtokollEintrag>> GetAlleAsync()
        {
            var liste = new List<BeispieldatenProtokollEintrag>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            // Sorting by id descending puts the most recently inserted rows first, since ids come
            // from the identity column read back in AddAsync.
            const string sql = "SELECT * FROM dbo.BeispieldatenProtokoll WHERE firma_id = @fid ORDER BY id DESC;";
            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@fid", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) liste.Add(SqlModelMapper.Map<BeispieldatenProtokollEintrag>(r));
            return liste;
        }

        public async Task<int> ZaehleAsync()
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            const string sql = "SELECT COUNT(*) FROM dbo.BeispieldatenProtokoll WHERE firma_id = @fid;";
            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@fid", _firmaIdProvider());
            var v = await cmd.ExecuteScalarAsync();
            // COUNT(*) always yields a number, but the null and DBNull checks still map a missing
            // scalar to 0 instead of letting Convert.ToInt32 run on it.
            return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
        }

        public async Task<BeispieldatenProtokollEintrag> AddAsync(BeispieldatenProtokollEintrag eintrag)
        {
            if (eintrag == null) throw new ArgumentNullException(nameof(eintrag));

            // Auto-Setzung — Caller liefern die Felddaten, wir kuemmern uns um Mandant + Zeitstempel.
            eintrag.FirmaId = _firmaIdProvider();
            // A caller-supplied timestamp is kept; only the unset value (DateTime.MinValue) is
            // replaced, and it is replaced with local time, not UTC.
            if (eintrag.AngelegtAm == default) eintrag.AngelegtAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // INSERT and SELECT run as one batch in one command, so SCOPE_IDENTITY returns the
            // identity of exactly this insert, and ExecuteScalar picks up that single value.
            const string sql = @"
INSERT INTO dbo.BeispieldatenProtokoll
    (firma_id, entitaet, datensatz_id, schluessel, alt_wert_text, angelegt_am)
VALUES
    (@fid, @entitaet, @datensatzId, @schluessel, @altWert, @angelegtAm);
SELECT CAST(SCOPE_IDENTITY() AS INT);";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@fid", eintrag.FirmaId);
            // Null strings are sent as DBNull so the column receives SQL NULL; the same pattern
            // applies to the other two text parameters.
            cmd.Parameters.AddWithValue("@entitaet", (object?)eintrag.Entitaet ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@datensatzId", eintrag.DatensatzId);
            cmd.Parameters.AddWithValue("@schluessel", (object?)eintrag.Schluessel ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@altWert", (object?)eintrag.AltWertText ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@angelegtAm", eintrag.AngelegtAm);

            var id = await cmd.ExecuteScalarAsync();
            // The id is only written when the batch returned a value; otherwise the entry keeps
            // whatever Id it had. The method mutates and returns the passed instance rather than a
            // new one.
            if (id != null && id != DBNull.Value) eintrag.Id = Convert.ToInt32(id);
            return eintrag;
        }

        public async Task LoescheAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            // Because of the additional company condition, an id belonging to another company
            // matches no row and the statement silently deletes nothing.
            const string sql = "DELETE FROM dbo.BeispieldatenProtokoll WHERE id = @id AND firma_id = @fid;";
            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@fid", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task LoescheAlleAsync()
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            // Removes every log row of the current company in a single statement, with no
            // confirmation step.
            const string sql = "DELETE FROM dbo.BeispieldatenProtokoll WHERE firma_id = @fid;";
            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@fid", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
