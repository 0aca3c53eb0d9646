/*
 * Stores e-mail account rows in dbo.Email_Konten for the current company and user, as read from
 * the injected providers. Every public method first calls GetCtx, so nothing reaches the database
 * without a non-empty user id. Reads, deletes and the default switch only see rows of that company
 * that are shared (benutzer_id NULL) or owned by the user. UpsertAsync saves the main columns
 * first, by UPDATE or by a builder-generated INSERT. It then writes the connection columns through
 * SchreibeVerbindungAsync on the same open connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Email-Konto-Repository gegen SQL - schreibt zudem die Verbindung-Felder (Anmeldung,
    /// EmpfangProtokoll, Pop3ServerTage) des SharedModels-EmailKonto in einem eigenen
    /// UPDATE auf dbo.Email_Konten.
    /// </summary>
    public class SqlEmailKontenRepository : IEmailKontenRepository
    {
        /// <summary>
        /// Each method calls this factory once and disposes the connection when it returns, so no
        /// connection is shared between calls.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Both providers are invoked on every operation inside GetCtx, so a change of company or
        /// user applies to the next call.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;
        /// <summary>
        /// Only UpsertAsync uses the builder, for the INSERT statement and its parameter filling.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        public SqlEmailKontenRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Throws when the user id is null or Guid.Empty; the company id is passed through
        /// unchecked.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var uid = _userIdProvider();
            if (!uid.HasValue || uid.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, uid.Value);
        }

        public async Task<List<EmailKonto>> GetForCurrentFirmaAsync()
        {
            var ctx = GetCtx();
            var list = new List<EmailKonto>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Sorted by sortierung, with id breaking ties, so accounts with equal sortierung keep
            // a stable order.
            cmd.CommandText = @"
SELECT * FROM dbo.Email_Konten
WHERE firma_id=@firma_id AND (benutzer_id IS NULL OR benutzer_id=@benutzer_id)
ORDER BY sortierung ASC, id ASC;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@benutzer_id", ctx.UserId);
            using var r = await cmd.ExecuteReaderAsync();
            // Each row is mapped by column into a new EmailKonto.
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EmailKonto>(r));
            return list;
        }

        /// <summary>
        /// Standard-Konto: erstes Konto (nach id) mit ist_standard=1, persoenlich oder
        /// firmenweit. Kein Fallback auf das erstbeste.
        /// </summary>
        public async Task<EmailKonto?> GetStandardAsync()
        {
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.Email_Konten
WHERE firma_id=@firma_id AND ist_standard=1 AND (benutzer_id IS NULL OR benutzer_id=@benutzer_id)
ORDER BY id ASC;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@benutzer_id", ctx.UserId);
            using var r = await cmd.ExecuteReaderAsync();
            // Returns null when no visible account has ist_standard=1, as the summary says there
            // is no fallback.
            return await r.ReadAsync() ? SqlModelMapper.Map<EmailKonto>(r) : null;
        }

        /// <summary>Upsert des Kontos + zusaetzliches Nachschreiben der Verbindung-Felder
        /// in Tabelle Email_Konten.</summary>
        public async Task<EmailKonto> UpsertAsync(EmailKonto konto)
        {
            if (konto == null) throw new ArgumentNullException(nameof(konto));
            var ctx = GetCtx();
            // The company always comes from the context, overriding whatever the caller set.
            konto.FirmaId = ctx.firma_id;
            // Only Typ 0 gets an owner filled in. For example, Typ 0 with BenutzerId null becomes
            // the current user, while any other Typ keeps its BenutzerId, which may stay null and
            // mean shared.
            if (konto.Typ == 0 && (!konto.BenutzerId.HasValue || konto.BenutzerId.Value == Guid.Empty))
                konto.BenutzerId = ctx.UserId;
            // Set in UTC on both the update and the insert path.
            konto.GeaendertAm = DateTime.UtcNow;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // 1. Insert/Update in Email_Konten (ohne Verbindungs-Spalten)
            if (konto.Id > 0)
            {
                // @benutzer_id carries the new owner value, while @current_benutzer_id is the
                // caller used in the visibility check, so the two must stay separate parameters.
                using (var upd = con.CreateCommand())
                {
                    upd.CommandText = @"
UPDATE dbo.Email_Konten SET
  benutzer_id=@benutzer_id, typ=@typ, anzeige_name=@anzeige_name, email_adresse=@email_adresse,
  smtp_host=@smtp_host, smtp_port=@smtp_port, smtp_ssl=@smtp_ssl, smtp_user=@smtp_user,
  imap_host=@imap_host, imap_port=@imap_port, imap_ssl=@imap_ssl, imap_sicherheit=@imap_sicherheit, imap_user=@imap_user,
  posteingang_aktiv=@posteingang_aktiv, vault_ref=@vault_ref, ist_standard=@ist_standard,
  aktiv=@aktiv, sortierung=@sortierung, geaendert_am=@geaendert_am
WHERE id=@id AND firma_id=@firma_id AND (benutzer_id IS NULL OR benutzer_id=@current_benutzer_id);";
                    AddKontoParams(upd, konto);
                    upd.Parameters.AddWithValue("@id", konto.Id);
                    upd.Parameters.AddWithValue("@current_benutzer_id", ctx.UserId);
                    // Connection columns are written only when the UPDATE matched a visible row.
                    // Otherwise the konto is returned without any database change.
                    if (await upd.ExecuteNonQueryAsync() > 0)
                        await SchreibeVerbindungAsync(con, konto.Id, ctx.firma_id, konto);
                    return konto;
                }
            }

            // Reached for any Id of 0 or below. ErstelltAm is set only on this path.
            konto.ErstelltAm = DateTime.UtcNow;
            var plan = await _builder.BuildInsertAsync<EmailKonto>(con, "Email_Konten", null, null);
            using var ins = con.CreateCommand();
            ins.CommandText = plan.Sql;
            // The builder plan fills parameters from the konto and the context, including the
            // company and user values.
            plan.FillParams(ins, konto, ctx);
            var scalar = await ins.ExecuteScalarAsync();
            // The new id is used only if the scalar parses as an int. Otherwise Id keeps its old
            // value and SchreibeVerbindungAsync returns at once because id is not positive.
            if (scalar != null && int.TryParse(scalar.ToString(), out var newId)) konto.Id = newId;
            await SchreibeVerbindungAsync(con, konto.Id, ctx.firma_id, konto);
            return konto;
        }

        /// <summary>
        /// Schreibt die Verbindung-Felder (Anmeldung, EmpfangProtokoll, Pop3ServerTage)
        /// in dbo.Email_Konten. Fehlen die Spalten, wird
        /// EmailKontoVerbindungNichtVerfuegbarException geworfen, sofern das Konto
        /// Migration 332 braucht; sonst wird der Fehler uebergangen.
        /// </summary>
        private static async Task SchreibeVerbindungAsync(
            SqlConnection con, int id, int firmaId, EmailKonto konto)
        {
            // Guards against writing when no row id is known.
            if (id <= 0) return;
            try
            {
                using var cmd = con.CreateCommand();
                // Matched by id and company only; both callers pass an id whose row was just
                // updated under the user check or just inserted.
                cmd.CommandText = @"UPDATE dbo.Email_Konten SET anmeldung=@anmeldung, empfang_protokoll=@empfang_protokoll,
  pop3_server_tage=@pop3_server_tage WHERE id=@id AND firma_id=@firma_id;";
                cmd.Parameters.AddWithValue("@anmeldung", konto.Anmeldung);
                cmd.Parameters.AddWithValue("@empfang_protokoll", konto.EmpfangProtokoll);
                // A null Pop3ServerTage is stored as SQL NULL.
                cmd.Parameters.AddWithValue("@pop3_server_tage", (object?)konto.Pop3ServerTage ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex) when (EmailKontoVerbindungNichtVerfuegbarException.IstFehlend(ex))
            {
                // When the konto needs these columns, the original error is wrapped and thrown.
                // Otherwise it is dropped and the main row stays saved without connection values.
                if (EmailKontoVerbindung.BrauchtMigration332(konto))
                    throw new EmailKontoVerbindungNichtVerfuegbarException(ex);
            }
        }

        public async Task DeleteAsync(int id)
        {
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // An id that is missing or not visible deletes nothing and raises no error.
            cmd.CommandText = "DELETE FROM dbo.Email_Konten WHERE id=@id AND firma_id=@firma_id AND (benutzer_id IS NULL OR benutzer_id=@benutzer_id);";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@benutzer_id", ctx.UserId);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task SetStandardAsync(int id)
        {
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            // Clearing first and then setting inside one transaction leaves at most one
            // ist_standard=1 row among the accounts the user can see. If id does not match, every
            // such flag stays cleared and the user has no default.
            using var tx = con.BeginTransaction();
            using (var clear = con.CreateCommand())
            {
                clear.Transaction = tx;
                clear.CommandText = "UPDATE dbo.Email_Konten SET ist_standard=0 WHERE firma_id=@firma_id AND (benutzer_id IS NULL OR benutzer_id=@benutzer_id);";
                clear.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                clear.Parameters.AddWithValue("@benutzer_id", ctx.UserId);
                await clear.ExecuteNonQueryAsync();
            }
            // The flag is set only if id is a visible account of this company, under the same
            // filter as the clearing step.
            using (var clear = con.CreateCommand())
            {
                clear.Transaction = tx;
                clear.CommandText = "UPDATE dbo.Email_Konten SET ist_standard=1 WHERE id=@id AND firma_id=@firma_id AND (benutzer_id IS NULL OR benutzer_id=@benutzer_id);";
                clear.Parameters.AddWithValue("@id", id);
                clear.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                clear.Parameters.AddWithValue("@benutzer_id", ctx.UserId);
                await clear.ExecuteNonQueryAsync();
            }
            // If either UPDATE throws, the transaction is disposed without Commit and both changes
            // roll back.
            tx.Commit();
        }

        private static void AddKontoParams(SqlCommand cmd, EmailKonto k)
        {
            cmd.Parameters.AddWithValue("@firma_id", k.FirmaId);
            // The type is set explicitly so that a DBNull value still goes out as a
            // uniqueidentifier parameter.
            var pBid = cmd.Parameters.Add("@benutzer_id", SqlDbType.UniqueIdentifier); pBid.Value = (object?)k.BenutzerId ?? DBNull.Value;
            cmd.Parameters.AddWithValue("@typ", k.Typ);
            cmd.Parameters.AddWithValue("@anzeige_name", k.AnzeigeName ?? "");
            cmd.Parameters.AddWithValue("@email_adresse", k.EmailAdresse ?? "");
            cmd.Parameters.AddWithValue("@smtp_host", k.SmtpHost ?? "");
            cmd.Parameters.AddWithValue("@smtp_port", k.SmtpPort);
            cmd.Parameters.AddWithValue("@smtp_ssl", k.SmtpEnableSsl);
            cmd.Parameters.AddWithValue("@smtp_user", k.SmtpUser ?? "");
            cmd.Parameters.AddWithValue("@imap_host", k.ImapHost ?? "");
            cmd.Parameters.AddWithValue("@imap_port", k.ImapPort);
            cmd.Parameters.AddWithValue("@imap_ssl", k.ImapEnableSsl);
            cmd.Parameters.AddWithValue("@imap_sicherheit", k.ImapSicherheit);
            cmd.Parameters.AddWithValue("@imap_user", k.ImapUser ?? "");
            cmd.Parameters.AddWithValue("@posteingang_aktiv", k.PosteingangAktiv);
            cmd.Parameters.AddWithValue("@vault_ref", k.VaultRef ?? "");
            cmd.Parameters.AddWithValue("@ist_standard", k.IstStandard);
            cmd.Parameters.AddWithValue("@aktiv", k.Aktiv);
            cmd.Parameters.AddWithValue("@sortierung", k.Sortierung);
            cmd.Parameters.AddWithValue("@geaendert_am", k.GeaendertAm);
        }
    }
}
