/*
 * Lists, creates, updates and deletes PayPal account entries in the paypal_konten table, each
 * statement limited to the firm id the provider returns at call time. Every method opens and
 * disposes its own connection from the factory and runs one parameterized statement. AddKontoAsync
 * and UpdateKontoAsync share AddCommonParams for name, e-mail, currency and firm id, and Map turns
 * reader rows into models.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// CRUD auf der Tabelle <c>paypal_konten</c> für SQL-Server.
    /// </summary>
    public sealed class SqlPaypalKontenRepository : IPaypalKontenRepository
    {
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int>           _firmaIdProvider;
        private readonly Func<Guid?>         _userIdProvider;

        private const string Tbl = "paypal_konten";

        public SqlPaypalKontenRepository(
            Func<SqlConnection> connectionFactory,
            Func<int>           firmaIdProvider,
            Func<Guid?>         userIdProvider)
        {
            _connectionFactory = connectionFactory;
            _firmaIdProvider   = firmaIdProvider;
            _userIdProvider    = userIdProvider;
        }

        /// <summary>
        /// The user id falls back to Guid.Empty when the provider returns null; only AddKontoAsync
        /// uses it.
        /// </summary>
        private (int firmaId, Guid userId) GetCtx()
            => (_firmaIdProvider(), _userIdProvider() ?? Guid.Empty);

        public async Task<ObservableCollection<PaypalKontoModel>> GetKontenAsync()
        {
            var (firmaId, _) = GetCtx();
            var list = new List<PaypalKontoModel>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // Accounts come back sorted by name and only for the current firm.
            cmd.CommandText = @"
SELECT id, name, invoicer_email, waehrung, firma_id, user_id
FROM dbo.[paypal_konten]
WHERE firma_id = @firma_id
ORDER BY name;";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(Map(r));
            // All rows are read into a list first and then wrapped in a new ObservableCollection,
            // so each call hands the caller a fresh collection.
            return new ObservableCollection<PaypalKontoModel>(list);
        }

        public async Task<PaypalKontoModel> AddKontoAsync(PaypalKontoModel model)
        {
            var (firmaId, userId) = GetCtx();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
INSERT INTO dbo.[paypal_konten]
  (name, invoicer_email, waehrung, firma_id, user_id)
OUTPUT INSERTED.id
VALUES (@name, @invoicer_email, @waehrung, @firma_id, @user_id);";
            AddCommonParams(cmd, model, firmaId);
            cmd.Parameters.AddWithValue("@user_id", userId);

            // OUTPUT INSERTED.id delivers the generated key as the scalar; the direct int cast
            // requires that value to be a non-null int.
            model.Id = (int)await cmd.ExecuteScalarAsync();
            // FirmaId and UserId are set on the model only after the insert succeeded, replacing
            // whatever the caller supplied.
            model.FirmaId = firmaId;
            model.UserId  = userId;
            return model;
        }

        public async Task<PaypalKontoModel> UpdateKontoAsync(PaypalKontoModel model)
        {
            var (firmaId, _) = GetCtx();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
UPDATE dbo.[paypal_konten]
SET name = @name,
    invoicer_email = @invoicer_email,
    waehrung = @waehrung
WHERE id = @id AND firma_id = @firma_id;";
            // Filtering on both id and firm id means an id of another firm updates nothing; the
            // affected row count is not checked and the model is returned unchanged either way.
            cmd.Parameters.AddWithValue("@id", model.Id);
            AddCommonParams(cmd, model, firmaId);
            await cmd.ExecuteNonQueryAsync();
            return model;
        }

        public async Task DeleteKontoAsync(int id)
        {
            var (firmaId, _) = GetCtx();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.[paypal_konten]
WHERE id = @id AND firma_id = @firma_id;";
            // Same firm scoping as the update: a foreign or unknown id deletes no row and raises
            // no error.
            cmd.Parameters.AddWithValue("@id",       id);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Null name and e-mail become empty strings and a blank currency becomes EUR, so these
        /// parameters never carry null; the firm id is added here for both insert and update.
        /// </summary>
        private static void AddCommonParams(SqlCommand cmd, PaypalKontoModel m, int firmaId)
        {
            cmd.Parameters.AddWithValue("@name",           m.Name           ?? string.Empty);
            cmd.Parameters.AddWithValue("@invoicer_email", m.InvoicerEmail  ?? string.Empty);
            cmd.Parameters.AddWithValue("@waehrung",       string.IsNullOrWhiteSpace(m.Waehrung) ? "EUR" : m.Waehrung);
            cmd.Parameters.AddWithValue("@firma_id",       firmaId);
        }

        /// <summary>
        /// name is read without a null check, unlike invoicer_email and waehrung, which default to
        /// an empty string and EUR.
        /// </summary>
        private static PaypalKontoModel Map(SqlDataReader r) => new()
        {
            Id            = r.GetInt32 (r.GetOrdinal("id")),
            Name          = r.GetString(r.GetOrdinal("name")),
            InvoicerEmail = r.IsDBNull(r.GetOrdinal("invoicer_email")) ? string.Empty : r.GetString(r.GetOrdinal("invoicer_email")),
            Waehrung      = r.IsDBNull(r.GetOrdinal("waehrung"))       ? "EUR"        : r.GetString(r.GetOrdinal("waehrung")),
            FirmaId       = r.GetInt32(r.GetOrdinal("firma_id")),
            UserId        = r.GetGuid (r.GetOrdinal("user_id")),
        };
    }
}
