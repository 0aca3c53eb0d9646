/*
 * Stores and looks up the link between an invoice number, a PayPal account id and its PayPal
 * invoice data (invoice id, QR code, amount, currency) in the paypal_invoice_links table. Every
 * public method opens its own connection from the injected factory, runs one parameterized
 * statement and disposes the connection at the end. The firm id is read from the provider on each
 * call and is part of every WHERE or MERGE condition, so rows are always filtered by the current
 * firm. UpsertLinkAsync fills defaults and context fields on the passed model and returns that
 * same instance, while GetLinkAsync builds a new model through Map.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Mapping-Tabelle RechnungNr ↔ PayPal-Invoice-Id je Konto.
    /// </summary>
    public sealed class SqlPaypalInvoiceLinksRepository : IPaypalInvoiceLinksRepository
    {
        /// <summary>
        /// Called once per operation, so each method gets a fresh SqlConnection that it opens and
        /// disposes itself.
        /// </summary>
        private readonly Func<SqlConnection>      _connectionFactory;
        /// <summary>
        /// Both providers are invoked on every call through GetCtx, not at construction, so a
        /// changed firm or user is picked up by the next operation.
        /// </summary>
        private readonly Func<int>                _firmaIdProvider;
        private readonly Func<Guid?>              _userIdProvider;

        private const string Tbl = "paypal_invoice_links";

        public SqlPaypalInvoiceLinksRepository(
            Func<SqlConnection> connectionFactory,
            Func<int>           firmaIdProvider,
            Func<Guid?>         userIdProvider)
        {
            _connectionFactory = connectionFactory;
            _firmaIdProvider   = firmaIdProvider;
            _userIdProvider    = userIdProvider;
        }

        /// <summary>
        /// A null user id from the provider becomes Guid.Empty, so callers of GetCtx always receive
        /// a non-nullable Guid.
        /// </summary>
        private (int firmaId, Guid userId) GetCtx()
            => (_firmaIdProvider(), _userIdProvider() ?? Guid.Empty);

        public async Task<PaypalInvoiceLinkModel> GetLinkAsync(string rechnungNr, int paypalKontoId)
        {
            // Blank or whitespace invoice numbers return null without touching the database.
            if (string.IsNullOrWhiteSpace(rechnungNr)) return null;
            var (firmaId, _) = GetCtx();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // If several rows share invoice number, account and firm, TOP 1 with ORDER BY id DESC
            // returns the one with the highest id.
            cmd.CommandText = @"
SELECT TOP 1 id, rechnung_nr, paypal_konto_id, paypal_invoice_id, qr_code_base64,
       betrag, waehrung, erstellt_am, firma_id, user_id
FROM dbo.[paypal_invoice_links]
WHERE rechnung_nr = @rechnung_nr
  AND paypal_konto_id = @paypal_konto_id
  AND firma_id = @firma_id
ORDER BY id DESC;";
            cmd.Parameters.AddWithValue("@rechnung_nr",      rechnungNr);
            cmd.Parameters.AddWithValue("@paypal_konto_id",  paypalKontoId);
            cmd.Parameters.AddWithValue("@firma_id",         firmaId);

            await using var r = await cmd.ExecuteReaderAsync();
            // No matching row also yields null, the same result as a blank invoice number.
            if (!await r.ReadAsync()) return null;
            return Map(r);
        }

        public async Task<PaypalInvoiceLinkModel> UpsertLinkAsync(PaypalInvoiceLinkModel model)
        {
            var (firmaId, userId) = GetCtx();
            // FirmaId and UserId on the model are overwritten with the current context, so values
            // the caller set there are discarded.
            model.FirmaId = firmaId;
            model.UserId  = userId;
            // An unset creation time becomes the current UTC time; currency falls back to EUR and
            // a blank invoice number to an empty string, so none of these parameters is null.
            if (model.ErstelltAm == default) model.ErstelltAm = DateTime.UtcNow;
            if (string.IsNullOrWhiteSpace(model.Waehrung))   model.Waehrung   = "EUR";
            if (string.IsNullOrWhiteSpace(model.RechnungNr)) model.RechnungNr = string.Empty;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // The match key is invoice number, account id and firm id. On a match only invoice id,
            // QR code, amount, currency and creation time are updated, while firma_id and user_id
            // keep their stored values. OUTPUT INSERTED.id returns the row id for both the update
            // and the insert branch.
            cmd.CommandText = @"
MERGE dbo.[paypal_invoice_links] AS tgt
USING (SELECT @rechnung_nr AS rechnung_nr, @paypal_konto_id AS paypal_konto_id) AS src
ON (tgt.rechnung_nr = src.rechnung_nr AND tgt.paypal_konto_id = src.paypal_konto_id AND tgt.firma_id = @firma_id)
WHEN MATCHED THEN UPDATE SET
    paypal_invoice_id = @paypal_invoice_id,
    qr_code_base64    = @qr_code_base64,
    betrag            = @betrag,
    waehrung          = @waehrung,
    erstellt_am       = @erstellt_am
WHEN NOT MATCHED THEN INSERT
    (rechnung_nr, paypal_konto_id, paypal_invoice_id, qr_code_base64, betrag, waehrung, erstellt_am, firma_id, user_id)
    VALUES (@rechnung_nr, @paypal_konto_id, @paypal_invoice_id, @qr_code_base64, @betrag, @waehrung, @erstellt_am, @firma_id, @user_id)
OUTPUT INSERTED.id;";
            cmd.Parameters.AddWithValue("@rechnung_nr",        model.RechnungNr);
            cmd.Parameters.AddWithValue("@paypal_konto_id",    model.PaypalKontoId);
            // Null invoice id and QR code are written as empty strings, which is also what Map
            // returns for NULL in these columns.
            cmd.Parameters.AddWithValue("@paypal_invoice_id",  model.PaypalInvoiceId ?? string.Empty);
            cmd.Parameters.AddWithValue("@qr_code_base64",     model.QrCodeBase64    ?? string.Empty);
            cmd.Parameters.AddWithValue("@betrag",             model.Betrag);
            cmd.Parameters.AddWithValue("@waehrung",           model.Waehrung);
            cmd.Parameters.AddWithValue("@erstellt_am",        model.ErstelltAm);
            cmd.Parameters.AddWithValue("@firma_id",           firmaId);
            cmd.Parameters.AddWithValue("@user_id",            userId);

            var scalar = await cmd.ExecuteScalarAsync();
            // Id is only assigned when the statement returned a value; otherwise the model keeps
            // whatever Id it already had.
            if (scalar != null && scalar is not DBNull)
                model.Id = Convert.ToInt32(scalar);
            return model;
        }

        public async Task DeleteLinkAsync(string rechnungNr, int paypalKontoId)
        {
            // A blank invoice number makes the delete a no-op.
            if (string.IsNullOrWhiteSpace(rechnungNr)) return;
            var (firmaId, _) = GetCtx();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.[paypal_invoice_links]
WHERE rechnung_nr = @rechnung_nr
  AND paypal_konto_id = @paypal_konto_id
  AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@rechnung_nr",      rechnungNr);
            cmd.Parameters.AddWithValue("@paypal_konto_id",  paypalKontoId);
            cmd.Parameters.AddWithValue("@firma_id",         firmaId);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteAllForRechnungAsync(string rechnungNr)
        {
            if (string.IsNullOrWhiteSpace(rechnungNr)) return;
            var (firmaId, _) = GetCtx();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // Removes the links of this invoice for every PayPal account of the current firm,
            // whereas DeleteLinkAsync targets a single account.
            cmd.CommandText = @"
DELETE FROM dbo.[paypal_invoice_links]
WHERE rechnung_nr = @rechnung_nr
  AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@rechnung_nr", rechnungNr);
            cmd.Parameters.AddWithValue("@firma_id",    firmaId);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Nullable text and amount columns map to empty string, 0 or EUR; id, paypal_konto_id,
        /// erstellt_am, firma_id and user_id are read without a null check, so a NULL in any of
        /// them makes the reader throw.
        /// </summary>
        private static PaypalInvoiceLinkModel Map(SqlDataReader r) => new()
        {
            Id               = r.GetInt32 (r.GetOrdinal("id")),
            RechnungNr       = r.IsDBNull(r.GetOrdinal("rechnung_nr"))       ? string.Empty : r.GetString(r.GetOrdinal("rechnung_nr")),
            PaypalKontoId    = r.GetInt32 (r.GetOrdinal("paypal_konto_id")),
            PaypalInvoiceId  = r.IsDBNull(r.GetOrdinal("paypal_invoice_id")) ? string.Empty : r.GetString(r.GetOrdinal("paypal_invoice_id")),
            QrCodeBase64     = r.IsDBNull(r.GetOrdinal("qr_code_base64"))    ? string.Empty : r.GetString(r.GetOrdinal("qr_code_base64")),
            Betrag           = r.IsDBNull(r.GetOrdinal("betrag"))            ? 0m           : r.GetDecimal(r.GetOrdinal("betrag")),
            Waehrung         = r.IsDBNull(r.GetOrdinal("waehrung"))          ? "EUR"        : r.GetString(r.GetOrdinal("waehrung")),
            ErstelltAm       = r.GetDateTime(r.GetOrdinal("erstellt_am")),
            FirmaId          = r.GetInt32(r.GetOrdinal("firma_id")),
            UserId           = r.GetGuid (r.GetOrdinal("user_id")),
        };
    }
}
