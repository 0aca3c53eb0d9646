/*
 * Reads and writes rows of dbo.Email_Konten for the firma and user that the two provider delegates
 * return at each call. Every public method first builds a context through GetCtx and then opens
 * its own connection from the factory. Each statement is limited to rows of that firma that are
 * either firma-wide (benutzer_id NULL) or owned by the current user. Updates use hand-written SQL
 * filled by AddKontoParams, while inserts use a plan built by SqlAutoCommandBuilder.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BribeRio.Database.DapperRepository;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    public class SqlEmailKontenRepository : IEmailKontenRepository
    {
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Called on every GetCtx, not once in the constructor, so a change of firma or user in the
        /// surrounding context shows up on the next repository call.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        /// <summary>
        /// Used only by the insert path of UpsertAsync, which asks it for the insert SQL and the
        /// parameter filling for Email_Konten.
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
        /// Reads the firma id, then the user id, and refuses a null or empty Guid, so no query runs
        /// without a user to restrict the rows to. Each public method calls it before opening a
        /// connection, so that failure happens without any database work.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var userId = _userIdProvider();
            if (!userId.HasValue || userId.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }

        public async Task<List<EmailKonto>> GetForCurrentFirmaAsync()
        {
            var ctx = GetCtx();

            // Firma-weite Konten (benutzer_id IS NULL) + eigene Benutzerkonten
            const string sql = @"
SELECT * FROM dbo.Email_Konten
WHERE firma_id=@firma_id AND (benutzer_id IS NULL OR benutzer_id=@benutzer_id)
ORDER BY sortierung ASC, id ASC;";

            // Stays empty when no row matches. Rows come ordered by sortierung and then id, so two
            // accounts with the same sortierung keep a stable order.
            var result = new List<EmailKonto>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    cmd.Parameters.AddWithValue("@benutzer_id", ctx.UserId);

                    using (var r = await cmd.ExecuteReaderAsync())
                        while (await r.ReadAsync())
                            result.Add(SqlModelMapper.Map<EmailKonto>(r));
                }
            }

            return result;
        }

        /// <summary>
        /// If both a firma-wide and a personal account carry ist_standard=1, the one with the lower
        /// id wins: ids 7 and 3 give account 3. Null comes back when no visible account is marked.
        /// </summary>
        public async Task<EmailKonto> GetStandardAsync()
        {
            var ctx = GetCtx();

            const string sql = @"
SELECT TOP 1 * FROM dbo.Email_Konten
WHERE firma_id=@firma_id AND ist_standard=1 AND (benutzer_id IS NULL OR benutzer_id=@benutzer_id)
ORDER BY id ASC;";

            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    cmd.Parameters.AddWithValue("@benutzer_id", ctx.UserId);

                    using (var r = await cmd.ExecuteReaderAsync())
                        return await r.ReadAsync() ? SqlModelMapper.Map<EmailKonto>(r) : null;
                }
            }
        }

        public async Task<EmailKonto> UpsertAsync(EmailKonto konto)
        {
            if (konto == null) throw new ArgumentNullException(nameof(konto));
            var ctx = GetCtx();
            // Overwrites whatever firma the caller set. AddKontoParams later sends this value, so
            // the UPDATE's firma_id filter and the stored firma are both the context firma.
            konto.FirmaId = ctx.firma_id;

            // Benutzerkonto: benutzer_id aus Context, Firma-Konto: benutzer_id = null
            if (konto.Typ == EmailKontoTyp.Benutzerkonto)
            {
                if (konto.BenutzerId == null || konto.BenutzerId == Guid.Empty)
                    konto.BenutzerId = ctx.UserId;
            }
            // Firma-Konto: benutzer_id nicht überschreiben (vom Aufrufer gesetzt)

            konto.GeaendertAm = DateTime.UtcNow;

            using (var con = _connectionFactory())
            {
                await con.OpenAsync();

                // An id of 0 or below means a new row; a positive id goes to UPDATE.
                if (konto.Id > 0)
                {
                    // UPDATE
                    const string updSql = @"
UPDATE dbo.Email_Konten SET
  benutzer_id=@benutzer_id, typ=@typ, anzeige_name=@anzeige_name, email_adresse=@email_adresse,
  smtp_host=@smtp_host, smtp_port=@smtp_port, smtp_ssl=@smtp_ssl, smtp_user=@smtp_user,
  imap_host=@imap_host, imap_port=@imap_port, imap_ssl=@imap_ssl, imap_sicherheit=@imap_sicherheit, imap_user=@imap_user,
  posteingang_aktiv=@posteingang_aktiv, vault_ref=@vault_ref, ist_standard=@ist_standard,
  aktiv=@aktiv, sortierung=@sortierung, geaendert_am=@geaendert_am
WHERE id=@id AND firma_id=@firma_id AND (benutzer_id IS NULL OR benutzer_id=@current_benutzer_id);";

                    using (var upd = con.CreateCommand())
                    {
                        upd.CommandText = updSql;
                        AddKontoParams(upd, konto);
                        upd.Parameters.AddWithValue("@id", konto.Id);
                        upd.Parameters.AddWithValue("@current_benutzer_id", ctx.UserId);
                        await upd.ExecuteNonQueryAsync();
                    }

                    return konto;
                }

                // INSERT
                konto.ErstelltAm = DateTime.UtcNow;
                // ErstelltAm is set only on this path, so the update path leaves the object's
                // creation time as it came in. The plan is built with the connection already
                // opened above.
                var plan = await _builder.BuildInsertAsync<EmailKonto>(con, "Email_Konten");

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = plan.Sql;
                    plan.FillParams(cmd, konto, ctx);

                    var scalar = await cmd.ExecuteScalarAsync();
                    // The scalar is parsed through its string form, so an id returned as 42 sets
                    // konto.Id to 42. A null or non-numeric result leaves Id at its old value of 0
                    // or below.
                    if (scalar != null && int.TryParse(scalar.ToString(), out var newId))
                        konto.Id = newId;

                    return konto;
                }
            }
        }

        public async Task DeleteAsync(int id)
        {
            var ctx = GetCtx();

            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using (var cmd = con.CreateCommand())
                {
                    // An id that does not exist, or that belongs to another firma or user, removes
                    // nothing and raises no error.
                    cmd.CommandText = "DELETE FROM dbo.Email_Konten WHERE id=@id AND firma_id=@firma_id AND (benutzer_id IS NULL OR benutzer_id=@benutzer_id);";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    cmd.Parameters.AddWithValue("@benutzer_id", ctx.UserId);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        public async Task SetStandardAsync(int id)
        {
            var ctx = GetCtx();

            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                // Clearing and setting run in one transaction so no other reader sees a state in
                // between. If the id matches no row of this firma, the commit still goes through
                // and the user is left with no default account.
                using (var tx = con.BeginTransaction())
                {
                    // Alle sichtbaren Konten auf nicht-Standard setzen
                    using (var clear = con.CreateCommand())
                    {
                        // Both commands are enlisted in tx, because SqlClient refuses to run a
                        // command on a connection with a pending local transaction unless the
                        // command carries that transaction.
                        clear.Transaction = tx;
                        // This clears the default on the accounts the user can see, so afterwards
                        // at most one of them has ist_standard=1.
                        clear.CommandText = "UPDATE dbo.Email_Konten SET ist_standard=0 WHERE firma_id=@firma_id AND (benutzer_id IS NULL OR benutzer_id=@benutzer_id);";
                        clear.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                        clear.Parameters.AddWithValue("@benutzer_id", ctx.UserId);
                        await clear.ExecuteNonQueryAsync();
                    }

                    using (var set = con.CreateCommand())
                    {
                        set.Transaction = tx;
                        set.CommandText = "UPDATE dbo.Email_Konten SET ist_standard=1 WHERE id=@id AND firma_id=@firma_id AND (benutzer_id IS NULL OR benutzer_id=@benutzer_id);";
                        set.Parameters.AddWithValue("@id", id);
                        set.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                        set.Parameters.AddWithValue("@benutzer_id", ctx.UserId);
                        await set.ExecuteNonQueryAsync();
                    }

                    // If either update throws, Commit is not reached, and disposing tx rolls back
                    // the cleared flags.
                    tx.Commit();
                }
            }
        }

        private static void AddKontoParams(SqlCommand cmd, EmailKonto k)
        {
            cmd.Parameters.AddWithValue("@firma_id", k.FirmaId);
            // The type is given explicitly because a DBNull value alone carries no parameter type.
            // Firma-wide accounts send NULL here.
            cmd.Parameters.Add("@benutzer_id", SqlDbType.UniqueIdentifier).Value = (object)k.BenutzerId ?? DBNull.Value;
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
