/*
 * Reads and writes the company-to-user rows in dbo.Firmen_Benutzer on SQL Server, and manages
 * local logins (identifier, password hash and salt) in dbo.oo_users. The current company id and
 * user id come from delegates that are called on each use, and most queries filter by that company
 * id. Each public method opens its own connection from the factory, runs parameterized commands
 * and disposes them before returning, so no connection or command is shared between calls.
 * Inserting through AddNewUserAsync and updating by id go through plans from
 * SqlAutoCommandBuilder, bound together with a context from GetCtx; the other methods use
 * hand-written SQL. Email invitations create rows with an empty user id, and the admin password
 * path can later give such a row a new user id inside a transaction.
 */
using Microsoft.Data.SqlClient;
using BribeRio.Interfaces.Database;
using BribeRio.Database.Services;
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Repository over dbo.Firmen_Benutzer that holds no data of its own between calls; every
    /// result comes from a fresh query on a new connection.
    /// </summary>
    public class SqlBenutzerFirmaRepository : IBenutzerFirmaRepository
    {
        /// <summary>
        /// Called once per method to get a new SqlConnection; the repository opens it and disposes
        /// it at the end of that method.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Supplies the company id used as the tenant filter; it is read again on every query, so a
        /// change between calls takes effect at once.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Supplies the signed-in user's id; GetCtx rejects null and Guid.Empty from it.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;

        // Maximale Länge einer Anmeldekennung
        private const int KennungMaxLaenge = 80;

        /// <summary>
        /// Builds the insert and update plans from the BenutzerFirma type; one builder instance
        /// serves every call on this repository.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        /// <summary>
        /// Each delegate is required; passing null for any of them throws ArgumentNullException
        /// before the object exists.
        /// </summary>
        public SqlBenutzerFirmaRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Builds the context that the builder's FillParams needs, pairing the current company id
        /// with a user id that must be set.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var userId = _userIdProvider();

            // A null or empty user id would leave the context without an owner, so the method
            // throws InvalidOperationException instead of returning a context.
            if (!userId.HasValue || userId.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }
        /// <summary>
        /// Returns every row of the current company sorted by Benutzername, each row mapped to a
        /// BenutzerFirma; with no matching rows the collection is empty, never null.
        /// </summary>
        public async Task<ObservableCollection<BenutzerFirma>> GetBenutzerFirmenAsync()
        {
            var list = new List<BenutzerFirma>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
SELECT *
FROM dbo.Firmen_Benutzer
WHERE firma_id = @firma_id
ORDER BY Benutzername;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            // The company id comes from the provider at query time, so the list only shows rows of
            // the company that is current at that moment.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(SqlModelMapper.Map<BenutzerFirma>(r));
            }

            // The rows are collected into a List first and then copied into an
            // ObservableCollection for binding.
            return new ObservableCollection<BenutzerFirma>(list);
        }

        /// <summary>
        /// Removes one row by its id, but only when that row belongs to the current company.
        /// </summary>
        public async Task DeleteBenutzerFirmaAsync(BenutzerFirma model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            // An id of 0 or below means the model was never stored, so the method throws
            // InvalidOperationException rather than sending a delete that can match nothing.
            if (model.Id <= 0) throw new InvalidOperationException("BenutzerFirma ohne Id kann nicht gelöscht werden.");

            using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
DELETE FROM dbo.Firmen_Benutzer
WHERE [id] = @id AND firma_id = @firma_id;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@id", model.Id);
            // The extra firma_id condition keeps a delete with an id from another company at zero
            // affected rows; that case raises no error.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }
        /// <summary>
        /// Aktiviert oder deaktiviert einen Benutzer der eigenen Firma. Der Datensatz bleibt erhalten.
        /// </summary>
        public async Task SetAktivAsync(int id, bool aktiv)
        {
            // Ids of 0 or below throw InvalidOperationException; a valid id from another company
            // updates nothing and returns quietly.
            if (id <= 0) throw new InvalidOperationException("BenutzerFirma ohne Id kann nicht (de)aktiviert werden.");

            using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
UPDATE dbo.Firmen_Benutzer
SET aktiv = @aktiv
WHERE [id] = @id AND firma_id = @firma_id;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@aktiv", aktiv);
            cmd.Parameters.AddWithValue("@id", id);
            // The firma_id filter limits the update to the current company, in the same way as the
            // delete.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Setzt den Lizenzschlüssel eines Eintrags der eigenen Firma. Null wird als leerer Wert gespeichert.
        /// </summary>
        public async Task UpdateLizenzkeyAsync(int id, string lizenzkey)
        {
            // The same id rule as SetAktivAsync applies: ids of 0 or below throw, and unknown ids
            // or ids of other companies change no row.
            if (id <= 0) throw new InvalidOperationException("BenutzerFirma ohne Id kann keinen Lizenzschlüssel erhalten.");

            using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
UPDATE dbo.Firmen_Benutzer
SET lizenzkey = @lizenzkey
WHERE [id] = @id AND firma_id = @firma_id;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            // A null key is written as an empty string, so the column receives '' rather than SQL
            // NULL.
            cmd.Parameters.AddWithValue("@lizenzkey", lizenzkey ?? string.Empty);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Legt einen Firmen_Benutzer-Eintrag zu einem bereits angemeldeten Account an (Einladung).
        /// </summary>
        public async Task<BenutzerFirma> AddNewUserAsync(Guid userId, string email, int firma_id, string rolle = "Mitarbeiter")
        {
            // Both the account id and the email must be present; an empty Guid or a blank email
            // throws ArgumentException before any database work.
            if (userId == Guid.Empty) throw new ArgumentException("userId empty", nameof(userId));
            if (string.IsNullOrWhiteSpace(email)) throw new ArgumentException("email empty", nameof(email));

            // GetCtx runs before the connection opens, so a missing signed-in user fails early and
            // no row is inserted.
            var ctx = GetCtx();

            // A new row starts active, with role "Mitarbeiter" unless the caller passes another
            // role, a trimmed email as both Benutzername and Email, an empty key and a licence end
            // one year after now in UTC; for example, a call at 2024-03-01 12:00 UTC gives
            // LizenzEndetAm 2025-03-01 12:00 UTC.
            var model = new BenutzerFirma
            {
                User_Id = userId,
                Firma_Id = firma_id,
                Benutzername = email.Trim(),
                Email = email.Trim(),
                Rolle = rolle,
                Aktiv = true,
                Eingeladen_Am = DateTime.UtcNow,
                Created_At = DateTime.UtcNow,
                Notiz = "",
                LizenzEndetAm = DateTime.UtcNow.AddYears(1),
                Lizenzkey = string.Empty
            };

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The builder reads the table layout over this open connection to make the INSERT;
            // with ignoreProperties null, no property is left out.
            var plan = await _builder.BuildInsertAsync<BenutzerFirma>(
                con,
                tableName: "Firmen_Benutzer",
                ignoreProperties: null);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            // FillParams binds the model's values and the context into the command, so the plan's
            // SQL and its parameters come from the same builder.
            plan.FillParams(cmd, model, ctx);

            var idObj = await cmd.ExecuteScalarAsync();

            // The scalar result is parsed through its string form; if it is null or not an int,
            // the model is returned with its Id unchanged.
            if (idObj != null && int.TryParse(idObj.ToString(), out var newId))
            {
                // The id property is looked up by reflection as "Id" or "ID" and is written only
                // if it can be set and is int or long; for example, a returned 42 on an int Id
                // becomes 42, and on a long Id it becomes 42L.
                var pi = model.GetType().GetProperty("Id") ?? model.GetType().GetProperty("ID");
                if (pi != null && pi.CanWrite && (pi.PropertyType == typeof(int) || pi.PropertyType == typeof(long)))
                    pi.SetValue(model, Convert.ChangeType(newId, pi.PropertyType));
            }

            return model;
        }
        /// <summary>
        /// Updates a row by its id when the model has a positive int id, otherwise by User_Id and
        /// company, and returns the stored state where the SQL path reads it back.
        /// </summary>
        public async Task<BenutzerFirma> UpdateUserAsync(BenutzerFirma bearbeitet)
        {
            if (bearbeitet == null) throw new ArgumentNullException(nameof(bearbeitet));

            var ctx = GetCtx();
            // The context keeps the current company but takes the edited row's User_Id in place of
            // the signed-in user, so the plan binds the edited user's id.
            ctx = new SqlAutoCommandBuilder.SqlRepoContext(ctx.firma_id, bearbeitet.User_Id);

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Variante A: Id vorhanden -> klassischer UPDATE
            var plan = await _builder.BuildUpdateAsync<BenutzerFirma>(
                con,
                tableName: "Firmen_Benutzer",
                keyColumnName: "id",          // <- PK der Tabelle
                firmaIdColumnName: "firma_id",  // <- Mandantenfilter
                ignoreProperties: null
            );

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            // id finden (Id / ID)
            var pi = bearbeitet.GetType().GetProperty("Id")
                     ?? bearbeitet.GetType().GetProperty("ID");

            // With neither an "Id" nor an "ID" property, idObj stays null and the method falls
            // through to the User_Id path below.
            object? idObj = pi != null ? pi.GetValue(bearbeitet) : null;

            // Only a boxed int above zero chooses the plan-based update; a long id or an id of 0
            // goes to the fallback.
            if (idObj is int idInt && idInt > 0)
            {
                plan.FillParams(cmd, bearbeitet, ctx, id: idInt);
                await cmd.ExecuteNonQueryAsync();
                return bearbeitet;
            }

            // Fallback: kein Id -> Update über User_Id + firma_id
            if (bearbeitet.User_Id == Guid.Empty)
                throw new InvalidOperationException("BenutzerFirma ohne Id und ohne User_Id kann nicht eindeutig aktualisiert werden.");

            // The fallback updates every row of this user in the company and then selects one of
            // them, so the caller gets the row as the database holds it after the update.
            const string upBenutzerFirma = @"
UPDATE dbo.Firmen_Benutzer
SET Benutzername=@bn, Email=@em, Rolle=@rolle, Aktiv=@aktiv, Notiz=@notiz, LizenzEndetAm=@lizEnde, Lizenzkey=@lizKey
WHERE User_Id=@uid AND firma_id=@fid;

SELECT TOP 1 * FROM dbo.Firmen_Benutzer WHERE User_Id=@uid AND firma_id=@fid;";

            using var cmd2 = con.CreateCommand();
            cmd2.CommandText = upBenutzerFirma;
            // Null strings and a null licence end are sent as DBNull, so those columns become SQL
            // NULL rather than empty text.
            cmd2.Parameters.AddWithValue("@bn", (object?)bearbeitet.Benutzername ?? DBNull.Value);
            cmd2.Parameters.AddWithValue("@em", (object?)bearbeitet.Email ?? DBNull.Value);
            cmd2.Parameters.AddWithValue("@rolle", (object?)bearbeitet.Rolle ?? DBNull.Value);
            cmd2.Parameters.AddWithValue("@aktiv", bearbeitet.Aktiv);
            cmd2.Parameters.AddWithValue("@notiz", (object?)bearbeitet.Notiz ?? DBNull.Value);
            cmd2.Parameters.AddWithValue("@lizEnde", (object?)bearbeitet.LizenzEndetAm ?? DBNull.Value);
            cmd2.Parameters.AddWithValue("@lizKey", (object?)bearbeitet.Lizenzkey ?? DBNull.Value);
            cmd2.Parameters.AddWithValue("@uid", bearbeitet.User_Id);
            cmd2.Parameters.AddWithValue("@fid", ctx.firma_id);

            // The UPDATE yields no result set, so the reader's first rows come from the SELECT
            // that follows it.
            using var r2 = await cmd2.ExecuteReaderAsync();
            if (await r2.ReadAsync())
                return SqlModelMapper.Map<BenutzerFirma>(r2);

            // If no row exists for this User_Id in the company, nothing was updated and the
            // unchanged input object is returned.
            return bearbeitet;
        }
        /// <summary>
        /// Legt einen Firmen_Benutzer-Platzhalter zur Einladung an.
        /// Optional kann bereits beim Anlegen ein ausgewählter Mitgliedschafts-Lizenzschlüssel übergeben werden.
        /// </summary>
        public async Task<BenutzerFirma> AddNewUserByEmailAsync(string email, int firma_id, string? lizenzkey = null)
        {
            // A blank email throws; the company id is taken as given and is not checked against
            // the current company.
            if (string.IsNullOrWhiteSpace(email)) throw new ArgumentException("email empty", nameof(email));

            // The email is trimmed once and the trimmed value is used for both Benutzername and
            // Email.
            email = email.Trim();

            // The row is a placeholder: User_Id is Guid.Empty until a login is linked, and a blank
            // licence key becomes an empty string while any other key is trimmed.
            var model = new BenutzerFirma
            {
                User_Id = Guid.Empty,
                Firma_Id = firma_id,
                Benutzername = email,
                Email = email,
                Rolle = "Mitarbeiter",
                Aktiv = true,
                Eingeladen_Am = DateTime.UtcNow,
                Created_At = DateTime.UtcNow,
                Notiz = "",
                LizenzEndetAm = DateTime.UtcNow.AddYears(1),
                Lizenzkey = string.IsNullOrWhiteSpace(lizenzkey) ? string.Empty : lizenzkey.Trim()
            };

            using var con = _connectionFactory();
            await con.OpenAsync();

            // OUTPUT INSERTED.[id] returns the new identity value as the single scalar result of
            // the INSERT.
            const string sql = @"
INSERT INTO dbo.Firmen_Benutzer
    (created_at, user_id, firma_id, rolle, aktiv, eingeladen_am, Benutzername, Email, lizenzkey, lizenzEndetAm, notiz, permissions_json)
OUTPUT INSERTED.[id]
VALUES
    (@createdAt, @uid, @fid, @rolle, @aktiv, @eingeladenAm, @benutzername, @email, @lizenzkey, @lizenzEndetAm, @notiz, @permJson);";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@createdAt", model.Created_At);
            cmd.Parameters.AddWithValue("@uid", model.User_Id);
            cmd.Parameters.AddWithValue("@fid", model.Firma_Id);
            cmd.Parameters.AddWithValue("@rolle", model.Rolle);
            cmd.Parameters.AddWithValue("@aktiv", model.Aktiv);
            cmd.Parameters.AddWithValue("@eingeladenAm", model.Eingeladen_Am);
            cmd.Parameters.AddWithValue("@benutzername", model.Benutzername);
            cmd.Parameters.AddWithValue("@email", model.Email);
            cmd.Parameters.AddWithValue("@lizenzkey", model.Lizenzkey);
            cmd.Parameters.AddWithValue("@lizenzEndetAm", model.LizenzEndetAm);
            cmd.Parameters.AddWithValue("@notiz", model.Notiz);
            // A null permissions value is stored as the empty JSON object "{}".
            cmd.Parameters.AddWithValue("@permJson", model.PermissionsJson ?? "{}");

            var newIdObj = await cmd.ExecuteScalarAsync();
            // Convert.ToInt32 throws if the scalar is null or cannot be converted, so a returned
            // model always carries the new id.
            model.Id = Convert.ToInt32(newIdObj);

            return model;
        }

        /// <summary>
        /// Reports whether the company already has a row whose Benutzername or Email equals the
        /// trimmed email; a blank email returns false without opening a connection.
        /// </summary>
        public async Task<bool> ExistsForEmailAsync(string email, int firma_id)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // SELECT TOP 1 1 returns 1 for a match and no row otherwise, so ExecuteScalar gives
            // null exactly when there is no match.
            const string sql = @"
SELECT TOP 1 1
FROM dbo.Firmen_Benutzer
WHERE firma_id = @fid AND (Benutzername = @em OR Email = @em);";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@fid", firma_id);
            cmd.Parameters.AddWithValue("@em", email.Trim());

            var result = await cmd.ExecuteScalarAsync();
            // Whether the comparison is case-sensitive depends on the column collation, not on
            // this code.
            return result != null;
        }

        /// <summary>
        /// Finds the licence key of the oldest invitation for an email in any company, where an
        /// invitation is a row with no linked user.
        /// </summary>
        public async Task<string?> GetInviteLizenzkeyByEmailAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return null;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Rows count as invitations only when user_id is NULL or the all-zero Guid that
            // AddNewUserByEmailAsync writes; ordering by id picks the earliest of them.
            const string sql = @"
SELECT TOP 1 lizenzkey
FROM dbo.Firmen_Benutzer
WHERE (Benutzername = @em OR Email = @em)
  AND (user_id IS NULL OR user_id = '00000000-0000-0000-0000-000000000000')
ORDER BY [id];";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@em", email.Trim());

            var value = await cmd.ExecuteScalarAsync();
            // A missing row and a NULL column both give null, so the caller cannot tell them
            // apart.
            return value == null || value == DBNull.Value ? null : (string?)value;
        }

        /// <summary>
        /// Stores the permissions JSON together with role_id and the Rolle text, then tries to read
        /// the stored row back.
        /// </summary>
        public async Task<BenutzerFirma> UpdateUserPermissionsAsync(BenutzerFirma benutzer)
        {
            if (benutzer == null) throw new ArgumentNullException(nameof(benutzer));
            if (benutzer.Id <= 0) throw new InvalidOperationException("BenutzerFirma ohne Id kann nicht aktualisiert werden (Rechte).");

            // A null PermissionsJson is written as "{}", the same default the invitation insert
            // uses.
            var permJson = benutzer.PermissionsJson ?? "{}";

            using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
UPDATE dbo.Firmen_Benutzer
SET permissions_json = @pj,
    role_id           = @rid,
    Rolle             = @rolle
WHERE [id] = @id AND firma_id = @fid;

SELECT TOP 1 * FROM dbo.Firmen_Benutzer WHERE [id] = @id AND firma_id = @fid;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@pj", permJson);

            // ✅ Beide Wege gleichzeitig speichern:
            cmd.Parameters.AddWithValue("@rid", (object?)benutzer.RoleId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@rolle", (object?)benutzer.Rolle ?? DBNull.Value);

            cmd.Parameters.AddWithValue("@id", benutzer.Id);
            cmd.Parameters.AddWithValue("@fid", _firmaIdProvider());

            // The loop reads through the rows of the reader's current result set before the method
            // asks for another result set.
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
            }
            // The mapped row is returned only if a further result set yields a row; otherwise the
            // caller's object comes back as it was passed.
            if (await r.NextResultAsync() && await r.ReadAsync())
                return SqlModelMapper.Map<BenutzerFirma>(r);

            return benutzer;
        }

        /// <summary>
        /// Setzt den PIN eines Firmen-Benutzers. Leer/null entfernt den PIN.
        /// </summary>
        public async Task UpdatePinAsync(Guid userId, string? pin)
        {
            // An empty Guid throws; the update then applies to every Firmen_Benutzer row of that
            // user, in every company.
            if (userId == Guid.Empty) throw new ArgumentException("userId leer", nameof(userId));

            using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
UPDATE dbo.Firmen_Benutzer
SET pin = @pin
WHERE user_id = @uid;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            // A null or whitespace PIN becomes DBNull, which clears the PIN; any other value is
            // trimmed first.
            cmd.Parameters.AddWithValue("@pin", string.IsNullOrWhiteSpace(pin) ? (object)DBNull.Value : pin.Trim());
            cmd.Parameters.AddWithValue("@uid", userId);

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Ändert die Anmeldekennung des angemeldeten Benutzers — verlangt das aktuelle Passwort.
        /// Die neue Kennung landet im lokalen Anmeldesatz und in allen Firmen_Benutzer-Einträgen
        /// des Kontos (Benutzername/Email).
        /// </summary>
        public async Task<LoginKennungErgebnis> ChangeOwnLoginIdentifierAsync(
            Guid userId, string currentPassword, string newIdentifier)
        {
            // Failures come back as LoginKennungErgebnis values rather than exceptions; only
            // database errors and the final transaction failure throw.
            if (userId == Guid.Empty)
                return new LoginKennungErgebnis(LoginKennungErgebnisArt.KeinLokalerBenutzer, "Kein lokaler Benutzer.");

            // A null identifier becomes an empty string and is then checked by
            // ValidateLoginIdentifier, which returns the error text used for Ungueltig.
            newIdentifier = (newIdentifier ?? "").Trim();
            var (ok, fehler) = UserCredentialService.ValidateLoginIdentifier(newIdentifier);
            if (!ok)
                return new LoginKennungErgebnis(LoginKennungErgebnisArt.Ungueltig, fehler);

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Altkennung + Passwort prüfen
            string altKennung;
            byte[] hash, salt;
            // The current identifier and the stored hash and salt are read first; without a local
            // login row the method stops with KeinLokalerBenutzer.
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = "SELECT Username, PasswordHash, PasswordSalt FROM dbo.oo_users WHERE UserGuid=@g;";
                cmd.Parameters.AddWithValue("@g", userId);
                using var r = await cmd.ExecuteReaderAsync();
                if (!await r.ReadAsync())
                    return new LoginKennungErgebnis(LoginKennungErgebnisArt.KeinLokalerBenutzer,
                        "Keine lokale Anmeldung für dieses Konto.");
                altKennung = r["Username"] as string ?? "";
                hash = (byte[])r["PasswordHash"];
                salt = (byte[])r["PasswordSalt"];
            }
            // A null password is checked as an empty string, so it fails against any stored hash
            // instead of throwing.
            if (!UserCredentialService.VerifyPassword(currentPassword ?? "", hash, salt))
                return new LoginKennungErgebnis(LoginKennungErgebnisArt.PasswortFalsch, "Aktuelles Passwort ist falsch.");

            // A change only in letter case, such as "Anna" to "anna", is reported as Unveraendert
            // and nothing is written.
            if (string.Equals(altKennung, newIdentifier, StringComparison.OrdinalIgnoreCase))
                return new LoginKennungErgebnis(LoginKennungErgebnisArt.Unveraendert, null);

            // Kennung darf nicht schon zu einem anderen Konto gehören
            using (var cmd = con.CreateCommand())
            {
                // Rows of the same account are excluded, so only another account holding the
                // identifier gives KennungVergeben.
                cmd.CommandText = "SELECT COUNT(1) FROM dbo.oo_users WHERE Username=@new AND UserGuid<>@g;";
                cmd.Parameters.AddWithValue("@new", newIdentifier);
                cmd.Parameters.AddWithValue("@g", userId);
                if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0)
                    return new LoginKennungErgebnis(LoginKennungErgebnisArt.KennungVergeben,
                        "Diese Kennung ist bereits vergeben.");
            }

            // Beide Tabellen miteinander ändern
            using var tx = con.BeginTransaction();
            // Both updates share one transaction: if the second fails, the rollback also undoes
            // the new Username in oo_users.
            try
            {
                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE dbo.oo_users SET Username=@new WHERE UserGuid=@g;";
                    cmd.Parameters.AddWithValue("@new", newIdentifier);
                    cmd.Parameters.AddWithValue("@g", userId);
                    await cmd.ExecuteNonQueryAsync();
                }
                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Benutzername and Email are both set to the new identifier on every row of
                    // the account, across all companies.
                    cmd.CommandText = "UPDATE dbo.Firmen_Benutzer SET Benutzername=@new, Email=@new WHERE user_id=@g;";
                    cmd.Parameters.AddWithValue("@new", newIdentifier);
                    cmd.Parameters.AddWithValue("@g", userId);
                    await cmd.ExecuteNonQueryAsync();
                }
                tx.Commit();
            }
            catch
            {
                // The rollback runs before the exception is rethrown, so the caller sees the
                // original error and neither table keeps a partial change.
                tx.Rollback();
                throw;
            }
            return new LoginKennungErgebnis(LoginKennungErgebnisArt.Erfolg, null);
        }

        /// <summary>
        /// True for Admin, Hauptbesitzer or Owner in any letter case; null, blank or padded values
        /// such as " Admin" give false.
        /// </summary>
        private static bool IstAdminOderBesitzer(string? rolle) =>
            !string.IsNullOrWhiteSpace(rolle)
            && (string.Equals(rolle, "Admin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(rolle, "Hauptbesitzer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(rolle, "Owner", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Only Hauptbesitzer or Owner count here, and the value is trimmed before comparing, so "
        /// Owner " matches while null does not.
        /// </summary>
        private static bool IstBesitzerRolle(string? rolle) =>
            string.Equals(rolle?.Trim(), "Hauptbesitzer", StringComparison.OrdinalIgnoreCase)
            || string.Equals(rolle?.Trim(), "Owner", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Setzt das Anmeldepasswort eines Firmen-Benutzers — nur als Admin/Hauptbesitzer.
        /// Hat der Benutzer schon eine lokale Anmeldung, wird nur das Passwort umgesetzt.
        /// Sonst wird eine lokale Anmeldung mit Benutzername bzw. E-Mail als Kennung angelegt;
        /// fehlt dem Eintrag eine User-ID, bekommt er die neu angelegte.
        /// </summary>
        public async Task<PasswortSetzenErgebnis> SetzePasswortAlsAdminAsync(int firmenBenutzerId, string neuesPasswort)
        {
            // A missing id is a programming error and throws; every other failure comes back as a
            // PasswortSetzenErgebnis.
            if (firmenBenutzerId <= 0)
                throw new ArgumentException("firmenBenutzerId fehlt", nameof(firmenBenutzerId));

            // The password is validated before any database access, so an invalid one never
            // reaches the hash step.
            var (ok, fehler) = UserCredentialService.ValidatePasswordLokal(neuesPasswort);
            if (!ok)
                return new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.Ungueltig, fehler);

            // The signed-in user from GetCtx is the one whose role is checked below.
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Die lokale Anmeldetabelle muss vorhanden sein
            using (var cmd = con.CreateCommand())
            {
                // OBJECT_ID returns NULL when no user table named dbo.oo_users exists, which this
                // query turns into 0 and the method reports as KeinBenutzer.
                cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(N'dbo.oo_users', N'U') IS NULL THEN 0 ELSE 1 END;";
                if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 0)
                    return new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.KeinBenutzer,
                        "Diese Datenbank führt keine lokalen Anmeldungen (Tabelle dbo.oo_users fehlt).");
            }
            // Nur Admins/Besitzer dürfen Passwörter anderer setzen — eigene Rolle prüfen
            string? eigeneRolle;
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"
SELECT TOP 1 rolle
FROM dbo.Firmen_Benutzer
WHERE user_id = @me AND firma_id = @fid;";
                cmd.Parameters.AddWithValue("@me", ctx.UserId);
                cmd.Parameters.AddWithValue("@fid", ctx.firma_id);
                // With no row for the signed-in user in this company the scalar is null, which
                // IstAdminOderBesitzer treats as not allowed.
                eigeneRolle = await cmd.ExecuteScalarAsync() as string;
                if (!IstAdminOderBesitzer(eigeneRolle))
                    return new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.KeineBerechtigung,
                        "Nur Admin oder Hauptbesitzer dürfen das Passwort anderer Benutzer setzen.");
            }

            // Ziel laden — Mandantengrenze: nur Einträge der eigenen Firma
            Guid zielUser;
            string zielBenutzername;
            string zielEmail;
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"
SELECT user_id, Benutzername, Email, rolle
FROM dbo.Firmen_Benutzer
WHERE id = @id AND firma_id = @fid;";
                cmd.Parameters.AddWithValue("@id", firmenBenutzerId);
                cmd.Parameters.AddWithValue("@fid", ctx.firma_id);
                using var r = await cmd.ExecuteReaderAsync();
                if (!await r.ReadAsync())
                    return new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.KeinBenutzer,
                        "Dieser Benutzer gehört nicht zu Ihrer Firma.");
                // A NULL user_id is not a Guid, so the pattern leaves zielUser as Guid.Empty and
                // the row is treated as having no account yet.
                zielUser = r["user_id"] is Guid g ? g : Guid.Empty;
                zielBenutzername = (r["Benutzername"] as string ?? "").Trim();
                zielEmail = (r["Email"] as string ?? "").Trim();
                // Das Passwort eines Inhabers setzt nur ein Inhaber.
                if (IstBesitzerRolle(r["rolle"] as string) && !IstBesitzerRolle(eigeneRolle))
                    return new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.KeineBerechtigung,
                        "Nur der Hauptbesitzer darf das Passwort eines Inhabers setzen.");
            }

            // Hat das Konto schon eine lokale Anmeldung?
            string? vorhandeneKennung = null;
            // A target with no user id cannot have a login, so the lookup is skipped and
            // vorhandeneKennung stays null.
            if (zielUser != Guid.Empty)
            {
                using var cmd = con.CreateCommand();
                cmd.CommandText = "SELECT Username FROM dbo.oo_users WHERE UserGuid = @g;";
                cmd.Parameters.AddWithValue("@g", zielUser);
                // The "as string" yields null both when there is no login row and when Username is
                // NULL, and both cases lead to creating a login.
                vorhandeneKennung = await cmd.ExecuteScalarAsync() as string;
            }

            // A new salt and hash are made once and used by whichever of the two cases below runs.
            var salt = UserCredentialService.GenerateSalt();
            var hash = UserCredentialService.HashPassword(neuesPasswort, salt);

            // Fall 1 — Anmeldung existiert schon: nur das Passwort umsetzen (Hash+Salt, nie im Klartext)
            if (vorhandeneKennung != null)
            {
                using var cmd = con.CreateCommand();
                cmd.CommandText = "UPDATE dbo.oo_users SET PasswordHash = @h, PasswordSalt = @s WHERE UserGuid = @g;";
                // The hash and salt are sent as VarBinary with sizes of 64 and 16 bytes.
                cmd.Parameters.Add("@h", SqlDbType.VarBinary, 64).Value = hash;
                cmd.Parameters.Add("@s", SqlDbType.VarBinary, 16).Value = salt;
                cmd.Parameters.AddWithValue("@g", zielUser);
                await cmd.ExecuteNonQueryAsync();
                return new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.Erfolg, Kennung: vorhandeneKennung);
            }

            // Fall 2 — noch keine Anmeldung: anlegen. Kennung = Benutzername, sonst E-Mail
            string? kennung = null;
            string? unbrauchbar = null;
            // Benutzername is tried before Email; the first non-blank candidate that passes
            // validation and is at most KennungMaxLaenge characters wins.
            foreach (var kandidat in new[] { zielBenutzername, zielEmail })
            {
                if (string.IsNullOrWhiteSpace(kandidat)) continue;
                // Item1 is the success flag of the validation tuple; the error text is not used
                // here.
                if (UserCredentialService.ValidateLoginIdentifier(kandidat).Item1 && kandidat.Length <= KennungMaxLaenge)
                {
                    kennung = kandidat;
                    break;
                }
                // The first candidate that was rejected is remembered for the error message; later
                // rejects do not replace it.
                unbrauchbar ??= kandidat;
            }
            // With no usable candidate the result is KeineKennung when both values were blank, and
            // KennungUnbrauchbar naming the first rejected value otherwise.
            if (kennung == null)
                return unbrauchbar == null
                    ? new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.KeineKennung,
                        "Dieser Benutzer hat weder Benutzernamen noch E-Mail-Adresse — ohne Kennung gibt es nichts anzumelden.")
                    : new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.KennungUnbrauchbar,
                        $"„{unbrauchbar}“ taugt nicht als Anmeldekennung (erlaubt: a-z A-Z 0-9 . _ - oder eine E-Mail-Adresse, höchstens {KennungMaxLaenge} Zeichen).",
                        Kennung: unbrauchbar);

            // Kennung darf nicht schon zu einem anderen Konto gehören
            using (var cmd = con.CreateCommand())
            {
                // Unlike the check in ChangeOwnLoginIdentifierAsync, any existing row counts here,
                // because the target account has no login yet.
                cmd.CommandText = "SELECT COUNT(1) FROM dbo.oo_users WHERE Username = @k;";
                cmd.Parameters.AddWithValue("@k", kennung);
                if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0)
                    return new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.KennungVergeben,
                        $"Zur Kennung „{kennung}“ gibt es bereits eine Anmeldung, die zu einem anderen Konto gehört.",
                        Kennung: kennung);
            }

            // Konto hat noch keine User-ID: eine anlegen und dem Eintrag zurückschreiben
            var neuerUser = zielUser == Guid.Empty ? Guid.NewGuid() : zielUser;

            // The login insert and the write-back of the user id share one transaction, so a
            // failed write-back also removes the new login.
            using var tx = con.BeginTransaction();
            try
            {
                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The login row is stored under the existing account id, or under a newly made
                    // Guid when the row had none.
                    cmd.CommandText = "INSERT INTO dbo.oo_users (UserGuid, Username, PasswordHash, PasswordSalt) VALUES (@g, @k, @h, @s);";
                    cmd.Parameters.AddWithValue("@g", neuerUser);
                    cmd.Parameters.AddWithValue("@k", kennung);
                    cmd.Parameters.Add("@h", SqlDbType.VarBinary, 64).Value = hash;
                    cmd.Parameters.Add("@s", SqlDbType.VarBinary, 16).Value = salt;
                    await cmd.ExecuteNonQueryAsync();
                }
                // The write-back runs only for rows that had no user id; an existing account keeps
                // its id and only gets the new login.
                if (zielUser == Guid.Empty)
                {
                    using var cmd = con.CreateCommand();
                    cmd.Transaction = tx;
                    // Nur setzen, wenn der Eintrag inzwischen nicht doch schon eine User-ID bekommen hat
                    cmd.CommandText = @"
UPDATE dbo.Firmen_Benutzer
SET user_id = @g
WHERE id = @id AND firma_id = @fid AND (user_id IS NULL OR user_id = @leer);";
                    // The condition on user_id being NULL or empty makes the write-back change
                    // nothing if the row received an id after it was read above.
                    cmd.Parameters.AddWithValue("@g", neuerUser);
                    cmd.Parameters.AddWithValue("@id", firmenBenutzerId);
                    cmd.Parameters.AddWithValue("@fid", ctx.firma_id);
                    cmd.Parameters.AddWithValue("@leer", Guid.Empty);
                    await cmd.ExecuteNonQueryAsync();
                }
                // The commit comes after both commands, so the new login and the link to the row
                // become visible together.
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
            // LokalAngelegt is true only on this path; the earlier password-only update returns
            // Erfolg without it.
            return new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.Erfolg,
                LokalAngelegt: true, Kennung: kennung);
        }
    }
}
