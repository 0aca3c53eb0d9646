/*
 * Changes the login identifier of the account given by userId, but only after the current password
 * has been verified against the hash and salt stored in dbo.oo_users. The new value is trimmed and
 * checked for form. It is then compared with the stored name and checked against the names of
 * other accounts. Only then is it written to dbo.oo_users and to Benutzername and Email of every
 * Firmen_Benutzer row of the account, inside one transaction. Every refusal comes back as a
 * LoginKennungErgebnis before anything is written. IstAdminOderBesitzer is the role check that the
 * admin paths of the class share.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.Database.Services;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Die <b>eigene Anmeldekennung</b> ändern. Die Kennung steht in der lokalen Anmeldungstabelle
    /// <c>dbo.oo_users</c> und als <c>Benutzername</c>/<c>Email</c> in den Firmen-Benutzer-Zeilen;
    /// beides wird in EINER Transaktion umgeschrieben.
    /// </summary>
    public partial class SqlBenutzerFirmaRepository
    {
        /// <inheritdoc />
        public async Task<LoginKennungErgebnis> ChangeOwnLoginIdentifierAsync(Guid userId, string currentPassword, string newIdentifier)
        {
            // Guid.Empty is reported as "no local account" instead of throwing, so callers always
            // get a result here.
            if (userId == Guid.Empty)
                return new LoginKennungErgebnis(LoginKennungErgebnisArt.KeinLokalerBenutzer, "Kein lokaler Benutzer.");
            newIdentifier = (newIdentifier ?? "").Trim();

            // The form check needs no database, so invalid input never opens a connection.
            var form = UserCredentialService.ValidateLoginIdentifier(newIdentifier);
            if (!form.Valid)
                return new LoginKennungErgebnis(LoginKennungErgebnisArt.Ungueltig, form.Error);

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // Aktuelle Kennung samt Passwort-Hash und Salt
            string alt;
            byte[] hash, salt;
            await using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = "SELECT Username, PasswordHash, PasswordSalt FROM dbo.oo_users WHERE UserGuid=@g;";
                cmd.Parameters.AddWithValue("@g", userId);
                await using var r = await cmd.ExecuteReaderAsync();
                // Without a dbo.oo_users row the account has no local login whose identifier could
                // be changed.
                if (!await r.ReadAsync())
                    return new LoginKennungErgebnis(LoginKennungErgebnisArt.KeinLokalerBenutzer, "Keine lokale Anmeldung für dieses Konto.");
                alt = r["Username"] as string ?? "";
                // Both casts require non-NULL columns; a NULL hash or salt makes the cast throw.
                hash = (byte[])r["PasswordHash"];
                salt = (byte[])r["PasswordSalt"];
            }

            // Das aktuelle Passwort ist die Bedingung.
            if (!UserCredentialService.VerifyPassword(currentPassword ?? "", hash, salt))
                return new LoginKennungErgebnis(LoginKennungErgebnisArt.PasswortFalsch, "Aktuelles Passwort ist falsch.");

            // The comparison ignores case, so "Anna" to "anna" counts as unchanged and nothing is
            // written; the password check above still had to pass.
            if (string.Equals(alt, newIdentifier, StringComparison.OrdinalIgnoreCase))
                return new LoginKennungErgebnis(LoginKennungErgebnisArt.Unveraendert, null);

            // Die neue Kennung darf keinem anderen Konto gehören.
            await using (var cmd = con.CreateCommand())
            {
                // UserGuid<>@g leaves out the caller's own row, and whether case counts in
                // Username=@new follows the column collation.
                cmd.CommandText = "SELECT COUNT(1) FROM dbo.oo_users WHERE Username=@new AND UserGuid<>@g;";
                cmd.Parameters.AddWithValue("@new", newIdentifier);
                cmd.Parameters.AddWithValue("@g", userId);
                if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0)
                    return new LoginKennungErgebnis(LoginKennungErgebnisArt.KennungVergeben, "Diese Kennung ist bereits vergeben.");
            }

            // Beide Tabellen in einer Transaktion.
            await using var tx = con.BeginTransaction();
            try
            {
                await using (var cmd = con.CreateCommand())
                {
                    // Every command on this connection has to be enlisted in tx explicitly,
                    // otherwise SqlClient refuses to run it while the local transaction is open.
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE dbo.oo_users SET Username=@new WHERE UserGuid=@g;";
                    cmd.Parameters.AddWithValue("@new", newIdentifier);
                    cmd.Parameters.AddWithValue("@g", userId);
                    await cmd.ExecuteNonQueryAsync();
                }
                // Die Firmen-Benutzer-Zeilen tragen die Kennung in Benutzername und Email.
                await using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // There is no firma_id filter, so the rows of every company the account
                    // belongs to get the new identifier in both columns.
                    cmd.CommandText = "UPDATE dbo.Firmen_Benutzer SET Benutzername=@new, Email=@new WHERE user_id=@g;";
                    cmd.Parameters.AddWithValue("@new", newIdentifier);
                    cmd.Parameters.AddWithValue("@g", userId);
                    await cmd.ExecuteNonQueryAsync();
                }
                // The commit comes only after both updates, so the two tables never disagree about
                // the identifier.
                tx.Commit();
            }
            catch
            {
                // Rollback and then rethrow: neither table keeps a partial change, and the caller
                // sees the original exception.
                tx.Rollback();
                throw;
            }

            return new LoginKennungErgebnis(LoginKennungErgebnisArt.Erfolg, null);
        }

        /// <summary>
        /// True only for a non-blank role equal, ignoring case, to Admin, Hauptbesitzer or Owner;
        /// the role is not trimmed, so " Admin" fails.
        /// </summary>
        private static bool IstAdminOderBesitzer(string? rolle) =>
            !string.IsNullOrWhiteSpace(rolle)
            && (string.Equals(rolle, "Admin", StringComparison.OrdinalIgnoreCase)
             || string.Equals(rolle, "Hauptbesitzer", StringComparison.OrdinalIgnoreCase)
             || string.Equals(rolle, "Owner", StringComparison.OrdinalIgnoreCase));
    }
}
