/*
 * Stores and loads UStVA records in one SQL Server table, limiting every read, insert, update and
 * delete to the company id the firma provider returns. Each public method asks GetCtx for the
 * company and user ids at call time, opens its own connection from the factory, runs one
 * parameterized command and disposes both before returning. Reads build models through MapUStVA,
 * while insert and update fill their parameters through AddParams. Updates use optimistic
 * concurrency: a row changes only while its stored version equals the model's SpeicherVersion and
 * its status is Entwurf, and each success raises both the stored and the in-memory version by one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SQL Server-Repository fuer gespeicherte UStVA-Datensaetze.
    /// </summary>
    public sealed class SqlUStVARepository : IUStVARepository
    {
        /// <summary>
        /// Called once per operation, and the returned connection is disposed at the end of that
        /// method, so the factory must return a connection the repository may open and dispose.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read on every call, never cached, so the company can change between calls on the same
        /// repository instance.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// A null result is stored as Guid.Empty, because GetCtx substitutes it.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;

        /// <summary>
        /// Joined into the SQL text inside brackets rather than passed as a parameter, because SQL
        /// Server does not accept parameters for table names.
        /// </summary>
        private const string Tbl = "ust_voranmeldung";

        public SqlUStVARepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory;
            _firmaIdProvider = firmaIdProvider;
            _userIdProvider = userIdProvider;
        }

        /// <summary>
        /// Both delegates run on each call, so each operation sees the current company and user.
        /// </summary>
        private (int firmaId, Guid userId) GetCtx() => (_firmaIdProvider(), _userIdProvider() ?? Guid.Empty);

        public async Task<ObservableCollection<UStVAModel>> GetUStVAListAsync()
        {
            var (firmaId, _) = GetCtx();
            var list = new List<UStVAModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Sorted newest first: rows (2023,12), (2024,1) and (2024,3) come back as 2024/3,
            // 2024/1, 2023/12.
            cmd.CommandText = @"
SELECT id, jahr, periode, zeitraum, status, erstellt_am,
       kz81, kz86, kz35, kz41, kz43, kz83_ust, kz84_ust, kz66, kz67, kz83_zahllast,
       formular_stand_json, version, firma_id, user_id
FROM dbo.[" + Tbl + @"]
WHERE firma_id = @firma_id
ORDER BY jahr DESC, periode DESC;";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(MapUStVA(r));
            // Every row is read into the list before the reader and connection close, so the
            // returned collection does not depend on the connection.
            return new ObservableCollection<UStVAModel>(list);
        }

        public async Task<ObservableCollection<UStVAModel>> GetUStVAFuerJahrAsync(int jahr)
        {
            var (firmaId, _) = GetCtx();
            var list = new List<UStVAModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Uses the same column list as GetUStVAListAsync, because MapUStVA reads every one of
            // these columns by name.
            cmd.CommandText = @"
SELECT id, jahr, periode, zeitraum, status, erstellt_am,
       kz81, kz86, kz35, kz41, kz43, kz83_ust, kz84_ust, kz66, kz67, kz83_zahllast,
       formular_stand_json, version, firma_id, user_id
FROM dbo.[" + Tbl + @"]
WHERE firma_id = @firma_id AND jahr = @jahr
ORDER BY jahr DESC, periode DESC;";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@jahr", jahr);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(MapUStVA(r));
            return new ObservableCollection<UStVAModel>(list);
        }

        public async Task<UStVAModel> AddUStVAAsync(UStVAModel m)
        {
            var (firmaId, userId) = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // OUTPUT INSERTED.id returns the new identity value as a single scalar, so
            // ExecuteScalarAsync gets the id without a second query.
            cmd.CommandText = @"
INSERT INTO dbo.[" + Tbl + @"]
  (jahr, periode, zeitraum, status, erstellt_am,
   kz81, kz86, kz35, kz41, kz43, kz83_ust, kz84_ust, kz66, kz67, kz83_zahllast,
   formular_stand_json, version, firma_id, user_id)
OUTPUT INSERTED.id
VALUES
  (@jahr, @periode, @zeitraum, @status, @erstellt_am,
   @kz81, @kz86, @kz35, @kz41, @kz43, @kz83_ust, @kz84_ust, @kz66, @kz67, @kz83_zahllast,
   @formular_stand_json, @version, @firma_id, @user_id);";

            // Version is inserted exactly as the model holds it, so the first later update must
            // send that same value.
            AddParams(cmd, m, firmaId, userId);
            // Cast straight to int, so the id column must be an int identity.
            var id = (int)(await cmd.ExecuteScalarAsync())!;
            // The same instance is changed and returned, so the caller's reference now carries the
            // id, company and user that were saved.
            m.Id = id;
            m.FirmaId = firmaId;
            m.UserId = userId;
            return m;
        }

        public async Task UpdateUStVAAsync(UStVAModel m)
        {
            var (firmaId, _) = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Lock- und Race-Schutz: DB-Version muss zur geladenen Version passen,
            // und nur Entwuerfe werden geaendert.
            cmd.CommandText = @"
UPDATE dbo.[" + Tbl + @"] SET
  status = @status,
  kz81 = @kz81, kz86 = @kz86, kz35 = @kz35, kz41 = @kz41, kz43 = @kz43,
  kz83_ust = @kz83_ust, kz84_ust = @kz84_ust, kz66 = @kz66, kz67 = @kz67,
  kz83_zahllast = @kz83_zahllast, formular_stand_json = @formular_stand_json, version = version + 1
WHERE id = @id AND firma_id = @firma_id AND version = @version AND status = 'Entwurf';";

            // @version here is the version loaded earlier and is used only in the WHERE clause.
            // The stored value becomes version + 1 inside the UPDATE itself.
            AddParams(cmd, m, firmaId, _userIdProvider() ?? Guid.Empty);
            cmd.Parameters.AddWithValue("@id", m.Id);
            var affected = await cmd.ExecuteNonQueryAsync();
            // Zero rows means the record was deleted, saved by someone else, moved out of Entwurf,
            // or belongs to another company. Example: loaded version 3, another save made it 4, so
            // WHERE version = 3 matches nothing and this throws.
            if (affected != 1)
            {
                throw new DBConcurrencyException("Dieser UStVA-Arbeitsstand wurde inzwischen geändert. Bitte neu öffnen und die Änderungen vergleichen.");
            }

            // Mirrors version + 1 from the UPDATE (3 becomes 4), so the next save from this model
            // passes the version check. Because @status is set from the model, an update may move
            // a draft to another status, and every later update then finds no row.
            m.SpeicherVersion++;
        }

        public async Task DeleteUStVAAsync(int id)
        {
            var (firmaId, _) = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // No version or status condition applies, and the affected count is not read, so an id
            // with no matching row for this company completes without an error.
            cmd.CommandText = "DELETE FROM dbo.[" + Tbl + "] WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            await cmd.ExecuteNonQueryAsync();
        }

        // ---------- Mapping ----------
        private static void AddParams(SqlCommand cmd, UStVAModel m, int firmaId, Guid userId)
        {
            // Insert and update share this list. The UPDATE statement leaves some of these
            // parameters unused, which SQL Server accepts.
            cmd.Parameters.AddWithValue("@jahr", m.Jahr);
            cmd.Parameters.AddWithValue("@periode", m.Periode);
            // Enums are stored by name, matching the Enum.TryParse calls in MapUStVA. Renaming an
            // enum member makes older rows read back as the fallback value.
            cmd.Parameters.AddWithValue("@zeitraum", m.Zeitraum.ToString());
            cmd.Parameters.AddWithValue("@status", m.Status.ToString());
            // A model whose ErstelltAm was never set gets the local current time in the database.
            // The model itself keeps its default value.
            cmd.Parameters.AddWithValue("@erstellt_am", m.ErstelltAm == default ? DateTime.Now : m.ErstelltAm);
            cmd.Parameters.AddWithValue("@kz81", m.Kz81_StpflichtigeUmsaetze19);
            cmd.Parameters.AddWithValue("@kz86", m.Kz86_StpflichtigeUmsaetze7);
            cmd.Parameters.AddWithValue("@kz35", m.Kz35_StpflichtigeUmsaetze0);
            cmd.Parameters.AddWithValue("@kz41", m.Kz41_InnergemeinschaftlicheLieferungen);
            cmd.Parameters.AddWithValue("@kz43", m.Kz43_Ausfuhrlieferungen);
            cmd.Parameters.AddWithValue("@kz83_ust", m.Kz83_UStAus19);
            cmd.Parameters.AddWithValue("@kz84_ust", m.Kz84_UStAus7);
            cmd.Parameters.AddWithValue("@kz66", m.Kz66_VorsteuerRechnungen);
            cmd.Parameters.AddWithValue("@kz67", m.Kz67_VorsteuerEinfuhr);
            cmd.Parameters.AddWithValue("@kz83_zahllast", m.Kz83_ZahlbareUSt);
            cmd.Parameters.AddWithValue("@version", m.SpeicherVersion);
            // SqlClient does not send a parameter whose value is null, so DBNull.Value is passed
            // to store SQL NULL.
            cmd.Parameters.AddWithValue("@formular_stand_json", (object?)m.FormularStandJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@user_id", userId);
        }

        /// <summary>
        /// Columns are read by name, so their order in the SELECT does not matter, but both queries
        /// must return every column read here. Unknown enum names in the database map to Vierteljaehrlich or
        /// Entwurf instead of throwing.
        /// </summary>
        private static UStVAModel MapUStVA(SqlDataReader r) => new UStVAModel
        {
            Id = r.GetInt32(r.GetOrdinal("id")),
            Jahr = r.GetInt32(r.GetOrdinal("jahr")),
            Periode = r.GetInt32(r.GetOrdinal("periode")),
            Zeitraum = Enum.TryParse<UStVAZeitraum>(r.GetString(r.GetOrdinal("zeitraum")), out var zr) ? zr : UStVAZeitraum.Vierteljaehrlich,
            Status = Enum.TryParse<UStVAStatus>(r.GetString(r.GetOrdinal("status")), out var st) ? st : UStVAStatus.Entwurf,
            ErstelltAm = r.GetDateTime(r.GetOrdinal("erstellt_am")),
            Kz81_StpflichtigeUmsaetze19 = r.GetDecimal(r.GetOrdinal("kz81")),
            Kz86_StpflichtigeUmsaetze7 = r.GetDecimal(r.GetOrdinal("kz86")),
            Kz35_StpflichtigeUmsaetze0 = r.GetDecimal(r.GetOrdinal("kz35")),
            Kz41_InnergemeinschaftlicheLieferungen = r.GetDecimal(r.GetOrdinal("kz41")),
            Kz43_Ausfuhrlieferungen = r.GetDecimal(r.GetOrdinal("kz43")),
            Kz83_UStAus19 = r.GetDecimal(r.GetOrdinal("kz83_ust")),
            Kz84_UStAus7 = r.GetDecimal(r.GetOrdinal("kz84_ust")),
            Kz66_VorsteuerRechnungen = r.GetDecimal(r.GetOrdinal("kz66")),
            Kz67_VorsteuerEinfuhr = r.GetDecimal(r.GetOrdinal("kz67")),
            Kz83_ZahlbareUSt = r.GetDecimal(r.GetOrdinal("kz83_zahllast")),
            SpeicherVersion = r.GetInt32(r.GetOrdinal("version")),
            FormularStandJson = r.IsDBNull(r.GetOrdinal("formular_stand_json")) ? null : r.GetString(r.GetOrdinal("formular_stand_json")),
            FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
            UserId = r.GetGuid(r.GetOrdinal("user_id"))
        };
    }
}
