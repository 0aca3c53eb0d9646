/*
 * Persists UStVAModel records in one SQL Server table, scoped to the company id that the injected
 * provider returns at each call. Each public method takes a new connection from the factory, opens
 * it, runs one parameterized command and disposes both. The provider delegates are the only state
 * the methods share. Every query, update and delete filters on firma_id, so rows of other
 * companies are never returned or changed. AddParams binds the parameters for both insert and
 * update, and MapUStVA turns each reader row back into a model.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System.Collections.ObjectModel;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SQL Server implementation of <see cref="IUStVARepository"/>.
    /// Registre: dbo.[ust_voranmeldung] — tenant-isoliert via firmaId.
    /// </summary>
    public sealed class SqlUStVARepository : IUStVARepository
    {
        /// <summary>
        /// Called once per operation, and the method that called it opens and disposes the returned
        /// connection.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read anew at every call through GetCtx, so a change of company takes effect without a
        /// new repository.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        private const string Tbl = "ust_voranmeldung";

        public SqlUStVARepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory;
            _firmaIdProvider = firmaIdProvider;
            _userIdProvider = userIdProvider;
        }

        /// <summary>
        /// Resolves both providers together, and a null user becomes Guid.Empty so the user_id
        /// parameter always has a value.
        /// </summary>
        private (int firmaId, Guid userId) GetCtx() =>
            (_firmaIdProvider(), _userIdProvider() ?? Guid.Empty);

        // ------------------------------------------------------------------ //
        // Read
        // ------------------------------------------------------------------ //

        public async Task<ObservableCollection<UStVAModel>> GetUStVAListAsync()
        {
            // The user id is discarded because the list is filtered by company only.
            var (firmaId, _) = GetCtx();
            var list = new List<UStVAModel>();

            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // Newest first, by year and then by period within a year: jahr 2 periode 3, then jahr
            // 2 periode 1, then jahr 1 periode 12.
            cmd.CommandText = $"""
                SELECT id, jahr, periode, zeitraum, status, erstellt_am,
                       kz81, kz86, kz35, kz41, kz43, kz83_ust, kz84_ust, kz66, kz67, kz83_zahllast,
                       firma_id, user_id
                FROM dbo.[{Tbl}]
                WHERE firma_id = @firma_id
                ORDER BY jahr DESC, periode DESC;
                """;
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(MapUStVA(r));

            // No matching rows gives an empty collection, not null.
            return new ObservableCollection<UStVAModel>(list);
        }

        // ------------------------------------------------------------------ //
        // Write
        // ------------------------------------------------------------------ //

        public async Task<UStVAModel> AddUStVAAsync(UStVAModel m)
        {
            var (firmaId, userId) = GetCtx();

            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // OUTPUT INSERTED.id returns the generated key as the single scalar result.
            cmd.CommandText = $"""
                INSERT INTO dbo.[{Tbl}]
                  (jahr, periode, zeitraum, status, erstellt_am,
                   kz81, kz86, kz35, kz41, kz43, kz83_ust, kz84_ust, kz66, kz67, kz83_zahllast,
                   firma_id, user_id)
                OUTPUT INSERTED.id
                VALUES
                  (@jahr, @periode, @zeitraum, @status, @erstellt_am,
                   @kz81, @kz86, @kz35, @kz41, @kz43, @kz83_ust, @kz84_ust, @kz66, @kz67, @kz83_zahllast,
                   @firma_id, @user_id);
                """;
            AddParams(cmd, m, firmaId, userId);

            // The cast assumes the id column comes back as int.
            var id = (int)(await cmd.ExecuteScalarAsync())!;
            // The caller's own instance is updated and returned, and it now carries the company
            // and user used for the insert.
            m.Id = id;
            m.FirmaId = firmaId;
            m.UserId = userId;
            return m;
        }

        public async Task UpdateUStVAAsync(UStVAModel m)
        {
            var (firmaId, _) = GetCtx();

            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // Only status and the amount columns are set, so jahr, periode, zeitraum, erstellt_am
            // and user_id keep their stored values even though AddParams binds them. An id that
            // belongs to another company matches no row.
            cmd.CommandText = $"""
                UPDATE dbo.[{Tbl}] SET
                  status = @status,
                  kz81 = @kz81, kz86 = @kz86, kz35 = @kz35, kz41 = @kz41, kz43 = @kz43,
                  kz83_ust = @kz83_ust, kz84_ust = @kz84_ust, kz66 = @kz66, kz67 = @kz67,
                  kz83_zahllast = @kz83_zahllast
                WHERE id = @id AND firma_id = @firma_id;
                """;
            // Reuses the insert binding, and the statement ignores the parameters it does not
            // reference.
            AddParams(cmd, m, firmaId, _userIdProvider() ?? Guid.Empty);
            cmd.Parameters.AddWithValue("@id", m.Id);
            // The affected row count is ignored, so an update that matches nothing raises no
            // error.
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteUStVAAsync(int id)
        {
            var (firmaId, _) = GetCtx();

            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $"DELETE FROM dbo.[{Tbl}] WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            // Deleting an id that is missing or belongs to another company is silently a no-op.
            await cmd.ExecuteNonQueryAsync();
        }

        // ------------------------------------------------------------------ //
        // Helpers
        // ------------------------------------------------------------------ //

        private static void AddParams(SqlCommand cmd, UStVAModel m, int firmaId, Guid userId)
        {
            cmd.Parameters.AddWithValue("@jahr", m.Jahr);
            cmd.Parameters.AddWithValue("@periode", m.Periode);
            // Enums are stored by name, and MapUStVA parses those names back.
            cmd.Parameters.AddWithValue("@zeitraum", m.Zeitraum.ToString());
            cmd.Parameters.AddWithValue("@status", m.Status.ToString());
            // An unset date is replaced by the local current time in the parameter only, so the
            // model passed to AddUStVAAsync still holds the default value until it is reloaded.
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
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            // Holds Guid.Empty when no user was available.
            cmd.Parameters.AddWithValue("@user_id", userId);
        }

        /// <summary>
        /// Columns are found by name, so the order in the SELECT does not matter. A NULL in any of
        /// them makes its typed getter throw. Unknown enum text falls back to Monat and Entwurf.
        /// </summary>
        private static UStVAModel MapUStVA(SqlDataReader r) => new()
        {
            Id = r.GetInt32(r.GetOrdinal("id")),
            Jahr = r.GetInt32(r.GetOrdinal("jahr")),
            Periode = r.GetInt32(r.GetOrdinal("periode")),
            Zeitraum = Enum.TryParse<UStVAZeitraum>(r.GetString(r.GetOrdinal("zeitraum")), out var z) ? z : UStVAZeitraum.Monat,
            Status = Enum.TryParse<UStVAStatus>(r.GetString(r.GetOrdinal("status")), out var s) ? s : UStVAStatus.Entwurf,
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
            FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
            UserId = r.GetGuid(r.GetOrdinal("user_id")),
        };
    }
}
