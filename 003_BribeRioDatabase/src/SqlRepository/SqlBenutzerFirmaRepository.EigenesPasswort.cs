/*
 * Sets the password of another account and creates local accounts with a password. Both are
 * limited to the caller's current company and to callers whose role there passes
 * IstAdminOderBesitzer, and only an owner may act on an owner. SetzePasswortAlsAdminAsync either
 * replaces hash and salt of an existing dbo.oo_users row, or creates a login for a member that has
 * none. In that case it derives an identifier from Benutzername or Email, inserts the login and
 * binds an unbound row to the new GUID. LegeLokalenBenutzerAnAsync validates input, resolves the
 * role and rejects identifiers already used as a login or by a bound member. It then inserts the
 * login and either takes over the lowest open invitation row or inserts a new Firmen_Benutzer row.
 * Writes that touch both tables run in one transaction, and refusals found inside it roll it back.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.Database.Services;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Das Passwort eines <b>anderen</b> Kontos setzen — als Admin oder Besitzer, und nur in der
    /// eigenen Firma — sowie lokale Benutzer mit Passwort anlegen.
    /// <para>
    /// Hat der Firmen-Benutzer noch keine lokale Anmeldung, legt der Aufruf sie an und ordnet
    /// die Zeile dem neuen Konto zu.
    /// </para>
    /// </summary>
    public partial class SqlBenutzerFirmaRepository
    {
        /// <inheritdoc />
        public async Task<PasswortSetzenErgebnis> SetzePasswortAlsAdminAsync(int firmenBenutzerId, string neuesPasswort)
        {
            // A non-positive id is a programming error and throws; every later refusal is returned
            // as a PasswortSetzenErgebnis.
            if (firmenBenutzerId <= 0) throw new ArgumentException("firmenBenutzerId fehlt", nameof(firmenBenutzerId));

            // The password form is checked before any connection is opened; a failure returns
            // Ungueltig with the validator's message.
            var form = UserCredentialService.ValidatePasswordLokal(neuesPasswort);
            if (!form.Valid)
                return new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.Ungueltig, form.Error, null, false);

            var ctx = GetCtx();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            // Ohne Tabelle dbo.oo_users gibt es keine lokalen Anmeldungen.
            await using (var cmd = con.CreateCommand())
            {
                // OBJECT_ID with type 'U' is NULL when there is no user table dbo.oo_users, and
                // the CASE turns that into 0 or 1 so Convert.ToInt32 always gets a number.
                cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(N'dbo.oo_users', N'U') IS NULL THEN 0 ELSE 1 END;";
                if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 0)
                    return new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.KeinBenutzer,
                        "Diese Datenbank führt keine lokalen Anmeldungen (Tabelle dbo.oo_users fehlt).", null, false);
            }

            // Rolle des Aufrufenden in dieser Firma
            string? eigeneRolle;
            await using (var cmd = con.CreateCommand())
            {
                // Only the caller's row in the current company counts; no row gives null, which
                // IstAdminOderBesitzer rejects.
                cmd.CommandText = @"
SELECT TOP 1 rolle
FROM dbo.Firmen_Benutzer
WHERE user_id = @me AND firma_id = @fid;";
                cmd.Parameters.AddWithValue("@me", ctx.UserId);
                cmd.Parameters.AddWithValue("@fid", ctx.firma_id);
                eigeneRolle = await cmd.ExecuteScalarAsync() as string;
            }
            if (!IstAdminOderBesitzer(eigeneRolle))
                return new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.KeineBerechtigung,
                    "Nur Admin oder Hauptbesitzer dürfen das Passwort anderer Benutzer setzen.", null, false);

            // Ziel in der eigenen Firma suchen — die Grenze, mit der auch der PIN-Pfad arbeitet.
            Guid zielUser;
            string benutzername; string email;
            await using (var cmd = con.CreateCommand())
            {
                // Because of the firma_id filter, an id from another company finds no row and gets
                // the same KeinBenutzer answer as an id that does not exist.
                cmd.CommandText = @"
SELECT user_id, Benutzername, Email, rolle
FROM dbo.Firmen_Benutzer
WHERE id = @id AND firma_id = @fid;";
                cmd.Parameters.AddWithValue("@id", firmenBenutzerId);
                cmd.Parameters.AddWithValue("@fid", ctx.firma_id);
                await using var r = await cmd.ExecuteReaderAsync();
                if (!await r.ReadAsync())
                    return new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.KeinBenutzer, "Dieser Benutzer gehört nicht zu Ihrer Firma.", null, false);
                // A NULL user_id becomes Guid.Empty, which below marks a row not yet bound to an
                // account.
                zielUser = r["user_id"] is Guid g ? g : Guid.Empty;
                // Both values are trimmed and null becomes "", so the candidate loop below can
                // skip missing values with one blank check.
                benutzername = (r["Benutzername"] as string ?? "").Trim();
                email = (r["Email"] as string ?? "").Trim();
                // Das Passwort eines Inhabers setzt nur ein Inhaber.
                if (IstBesitzerRolle(r["rolle"] as string) && !IstBesitzerRolle(eigeneRolle))
                    return new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.KeineBerechtigung,
                        "Nur der Hauptbesitzer darf das Passwort eines Inhabers setzen.", null, false);
            }

            // Gibt es schon einen Anmeldezugang? Dann nur das Passwort ersetzen — Kennung bleibt.
            string? vorhandeneKennung = null;
            // Only a bound row can have a login; for Guid.Empty the lookup is skipped and
            // vorhandeneKennung stays null.
            if (zielUser != Guid.Empty)
            {
                await using var cmd = con.CreateCommand();
                cmd.CommandText = "SELECT Username FROM dbo.oo_users WHERE UserGuid = @g;";
                cmd.Parameters.AddWithValue("@g", zielUser);
                // Null here also covers a bound account with no dbo.oo_users row, which then takes
                // the creation path and keeps its GUID.
                vorhandeneKennung = await cmd.ExecuteScalarAsync() as string;
            }

            // A fresh salt is made on every call, including a plain replacement, and the one hash
            // serves both write paths.
            var salt = UserCredentialService.GenerateSalt();
            var hash = UserCredentialService.HashPassword(neuesPasswort, salt);

            // Replacement keeps Username as it is; the result carries the existing identifier and
            // false because no login was created.
            if (vorhandeneKennung is not null)
            {
                await using var cmd = con.CreateCommand();
                cmd.CommandText = "UPDATE dbo.oo_users SET PasswordHash = @h, PasswordSalt = @s WHERE UserGuid = @g;";
                // Hash and salt use fixed VarBinary sizes of 64 and 16 bytes, the same in every
                // write of this class.
                cmd.Parameters.Add("@h", System.Data.SqlDbType.VarBinary, 64).Value = hash;
                cmd.Parameters.Add("@s", System.Data.SqlDbType.VarBinary, 16).Value = salt;
                cmd.Parameters.AddWithValue("@g", zielUser);
                // One statement and no transaction, since only dbo.oo_users changes here.
                await cmd.ExecuteNonQueryAsync();
                return new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.Erfolg, null, vorhandeneKennung, false);
            }

            // Noch kein Anmeldezugang: der Benutzername wird zur Kennung, sonst die E-Mail-Adresse.
            string? kennung = null;
            // The name notwithstanding, this holds the first non-blank candidate that failed,
            // which can also be Benutzername.
            string? hatteEmail = null;
            // Benutzername is tried before Email: if Benutzername fails the validator or is longer
            // than 80 characters while Email passes, Email becomes the identifier and hatteEmail
            // holds the rejected Benutzername.
            foreach (var kandidat in new[] { benutzername, email })
            {
                if (string.IsNullOrWhiteSpace(kandidat)) continue;
                // The length limit KennungMaxLaenge is checked in addition to the validator, so a
                // name that passes the form check can still be rejected.
                if (UserCredentialService.ValidateLoginIdentifier(kandidat).Valid && kandidat.Length <= KennungMaxLaenge)
                {
                    kennung = kandidat;
                    break;
                }
                hatteEmail ??= kandidat;
            }
            // With no usable candidate there are two answers: KeineKennung when both values were
            // blank, and otherwise KennungUnbrauchbar, which names the first rejected value.
            if (kennung is null)
                return hatteEmail is null
                    ? new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.KeineKennung,
                        "Dieser Benutzer hat weder Benutzernamen noch E-Mail-Adresse — ohne Kennung gibt es nichts anzumelden.", null, false)
                    : new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.KennungUnbrauchbar,
                        $"„{hatteEmail}“ taugt nicht als Anmeldekennung (erlaubt: a-z A-Z 0-9 . _ - oder eine E-Mail-Adresse, höchstens {KennungMaxLaenge} Zeichen).", hatteEmail, false);

            await using (var cmd = con.CreateCommand())
            {
                // Unlike the identifier change, nothing is excluded by GUID, because the target
                // has no login yet and any existing row with this name belongs to someone else.
                cmd.CommandText = "SELECT COUNT(1) FROM dbo.oo_users WHERE Username = @k;";
                cmd.Parameters.AddWithValue("@k", kennung);
                if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0)
                    return new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.KennungVergeben,
                        $"Zur Kennung „{kennung}“ gibt es bereits eine Anmeldung, die zu einem anderen Konto gehört.", kennung, false);
            }

            // A bound row keeps its GUID so the new login matches all its Firmen_Benutzer rows;
            // only an unbound invitation gets a new GUID.
            var neuerUser = zielUser == Guid.Empty ? Guid.NewGuid() : zielUser;

            // Beide Schreibvorgänge in einer Transaktion — eine halb angelegte Anmeldung ist ärgerlicher als ein aufgeschobener Vorgang.
            await using var tx = con.BeginTransaction();
            try
            {
                await using (var cmd = con.CreateCommand())
                {
                    // Enlisted in tx so the login insert and the binding below commit or roll back
                    // together.
                    cmd.Transaction = tx;
                    cmd.CommandText = "INSERT INTO dbo.oo_users (UserGuid, Username, PasswordHash, PasswordSalt) VALUES (@g, @k, @h, @s);";
                    cmd.Parameters.AddWithValue("@g", neuerUser);
                    cmd.Parameters.AddWithValue("@k", kennung);
                    cmd.Parameters.Add("@h", System.Data.SqlDbType.VarBinary, 64).Value = hash;
                    cmd.Parameters.Add("@s", System.Data.SqlDbType.VarBinary, 16).Value = salt;
                    await cmd.ExecuteNonQueryAsync();
                }

                // Erst jetzt gehört der Einladesatz dem neuen Konto.
                if (zielUser == Guid.Empty)
                {
                    await using var cmd = con.CreateCommand();
                    cmd.Transaction = tx;
                    // The WHERE repeats the unbound condition, so a row that got bound in the
                    // meantime is not taken over.
                    cmd.CommandText = @"
UPDATE dbo.Firmen_Benutzer
SET user_id = @g
WHERE id = @id AND firma_id = @fid AND (user_id IS NULL OR user_id = @leer);";
                    cmd.Parameters.AddWithValue("@g", neuerUser);
                    cmd.Parameters.AddWithValue("@id", firmenBenutzerId);
                    cmd.Parameters.AddWithValue("@fid", ctx.firma_id);
                    // @leer carries Guid.Empty, so both NULL and the all-zero value count as
                    // unbound, matching how zielUser was read.
                    cmd.Parameters.AddWithValue("@leer", Guid.Empty);
                    await cmd.ExecuteNonQueryAsync();
                }

                tx.Commit();
            }
            catch
            {
                // Rollback and rethrow leave no login without its membership row, and the original
                // exception reaches the caller.
                tx.Rollback();
                throw;
            }

            // True tells the caller that a new login was created, and kennung is returned so the
            // chosen identifier can be shown.
            return new PasswortSetzenErgebnis(PasswortSetzenErgebnisArt.Erfolg, null, kennung, true);
        }

        /// <summary>
        /// Trims before comparing, so " Owner " counts as an owner; Admin is not an owner role
        /// here.
        /// </summary>
        private static bool IstBesitzerRolle(string? rolle) =>
            !string.IsNullOrWhiteSpace(rolle)
            && (string.Equals(rolle.Trim(), "Hauptbesitzer", StringComparison.OrdinalIgnoreCase)
             || string.Equals(rolle.Trim(), "Owner", StringComparison.OrdinalIgnoreCase));

        /// <inheritdoc />
        public async Task<BenutzerAnlegenErgebnis> LegeLokalenBenutzerAnAsync(LokalerBenutzerNeu neu)
        {
            // Only a null argument throws; every other invalid input becomes an Ungueltig result
            // via the helper at the end.
            if (neu is null) throw new ArgumentNullException(nameof(neu));

            // The identifier is trimmed, validated and capped at KennungMaxLaenge, so an
            // 81-character value that passes the validator is still refused.
            var kennung = (neu.Kennung ?? "").Trim();
            var form = UserCredentialService.ValidateLoginIdentifier(kennung);
            if (!form.Valid) return Ungueltig(form.Error!);
            if (kennung.Length > KennungMaxLaenge)
                return Ungueltig($"Die Kennung darf höchstens {KennungMaxLaenge} Zeichen lang sein.");

            // The password is validated and hashed as given, without trimming.
            var pwForm = UserCredentialService.ValidatePasswordLokal(neu.Passwort);
            if (!pwForm.Valid) return Ungueltig(pwForm.Error!);

            // A blank role defaults to Mitarbeiter, and RoleId below can replace it with a role
            // name from dbo.FirmaRole.
            var rolle = string.IsNullOrWhiteSpace(neu.Rolle) ? "Mitarbeiter" : neu.Rolle!.Trim();
            // Ein Inhaber wird hier nicht angelegt.
            if (IstBesitzerRolle(rolle))
                return Ungueltig("Einen Inhaber legt man hier nicht an — das geht unter Rollen & Rechte.");
            // Empty strings stand for "not given"; when an invitation is taken over, the stored
            // Vorname, Nachname and lizenzkey stay for them.
            var vorname = (neu.Vorname ?? "").Trim();
            var nachname = (neu.Nachname ?? "").Trim();
            var lizenzkey = (neu.Lizenzkey ?? "").Trim();

            // GetCtx throws when no user id is set, so this case ends in an exception rather than
            // a result.
            var ctx = GetCtx();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            // Ohne lokale Anmeldungen gibt es nichts anzulegen.
            await using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(N'dbo.oo_users', N'U') IS NULL THEN 0 ELSE 1 END;";
                if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 0)
                    return BenutzerAnlegenErgebnis.NichtLokal;
            }

            // Nur ein aktiver Admin oder Inhaber dieser Firma darf anlegen.
            await using (var cmd = con.CreateCommand())
            {
                // Unlike the password path, only an active membership (aktiv = 1) grants the right
                // to create accounts.
                cmd.CommandText = "SELECT TOP 1 rolle FROM dbo.Firmen_Benutzer WHERE user_id = @me AND firma_id = @fid AND aktiv = 1;";
                cmd.Parameters.AddWithValue("@me", ctx.UserId);
                cmd.Parameters.AddWithValue("@fid", ctx.firma_id);
                if (!IstAdminOderBesitzer(await cmd.ExecuteScalarAsync() as string))
                    return new BenutzerAnlegenErgebnis(BenutzerAnlegenErgebnisArt.KeineBerechtigung,
                        "Nur Admin oder Inhaber dürfen Benutzer mit Passwort anlegen.", null, false);
            }

            // Rolle per ID auflösen: sie muss in der eigenen Firma existieren und darf keine Inhaber-Rolle sein.
            if (neu.RoleId is long rid)
            {
                // A RoleId takes precedence over the Rolle text and must belong to the current
                // company.
                await using var cmd = con.CreateCommand();
                cmd.CommandText = "SELECT TOP 1 Name FROM dbo.FirmaRole WHERE id = @rid AND firma_id = @fid;";
                cmd.Parameters.AddWithValue("@rid", rid);
                cmd.Parameters.AddWithValue("@fid", ctx.firma_id);
                // A missing row and a blank name both end up as "", which is refused as an unknown
                // role.
                var ausRolle = (await cmd.ExecuteScalarAsync() as string ?? "").Trim();
                if (ausRolle.Length == 0)
                    return Ungueltig("Diese Rolle gibt es in Ihrer Firma nicht (mehr).");
                if (IstBesitzerRolle(ausRolle))
                    return Ungueltig("Einen Inhaber legt man hier nicht an — das geht unter Rollen & Rechte.");
                // The resolved name replaces rolle, and the id itself is written to role_id below.
                rolle = ausRolle;
            }

            // Kennung schon vergeben?
            await using (var cmd = con.CreateCommand())
            {
                // This early check gives a clear message; a login created between it and the
                // insert is caught by the duplicate-key handler further down.
                cmd.CommandText = "SELECT COUNT(1) FROM dbo.oo_users WHERE Username = @k;";
                cmd.Parameters.AddWithValue("@k", kennung);
                if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0)
                    return new BenutzerAnlegenErgebnis(BenutzerAnlegenErgebnisArt.KennungVergeben,
                        $"Mit „{kennung}“ meldet sich schon jemand an.", null, false);
            }

            // Offene Einladung in der eigenen Firma mit dieser Kennung (user_id NULL oder Guid.Empty);
            // ein bereits zugeordnetes Mitglied blockiert.
            int? einladungId = null;
            await using (var cmd = con.CreateCommand())
            {
                // ORDER BY offen puts bound rows (0) before open invitations (1), and id orders
                // within each group.
                cmd.CommandText = @"
SELECT id, CASE WHEN user_id IS NULL OR user_id = @leer THEN 1 ELSE 0 END AS offen
FROM dbo.Firmen_Benutzer
WHERE firma_id = @fid AND (Benutzername = @k OR Email = @k)
ORDER BY offen, id;";
                cmd.Parameters.AddWithValue("@fid", ctx.firma_id);
                cmd.Parameters.AddWithValue("@k", kennung);
                cmd.Parameters.AddWithValue("@leer", Guid.Empty);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // Example: rows (id 3, offen 0) and (id 7, offen 1) arrive as 3 then 7, and
                    // the bound row 3 stops creation with KennungVergeben.
                    if (Convert.ToInt32(r["offen"]) == 0)
                        return new BenutzerAnlegenErgebnis(BenutzerAnlegenErgebnisArt.KennungVergeben,
                            $"„{kennung}“ ist schon Mitglied dieser Firma.", null, false);
                    // Only open rows reach this point, so the lowest open id is the invitation
                    // that gets taken over.
                    einladungId ??= Convert.ToInt32(r["id"]); // erste offene Zeile gewinnt
                }
            }

            // A created account always gets a new GUID, unlike the password path, which can reuse
            // an existing one.
            var neuerUser = Guid.NewGuid();
            var salt = UserCredentialService.GenerateSalt();
            var hash = UserCredentialService.HashPassword(neu.Passwort, salt);

            await using var tx = con.BeginTransaction();
            try
            {
                // Lokale Anmeldung anlegen
                await using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "INSERT INTO dbo.oo_users (UserGuid, Username, PasswordHash, PasswordSalt) VALUES (@g, @k, @h, @s);";
                    cmd.Parameters.AddWithValue("@g", neuerUser);
                    cmd.Parameters.AddWithValue("@k", kennung);
                    cmd.Parameters.Add("@h", System.Data.SqlDbType.VarBinary, 64).Value = hash;
                    cmd.Parameters.Add("@s", System.Data.SqlDbType.VarBinary, 16).Value = salt;
                    await cmd.ExecuteNonQueryAsync();
                }

                // Firmen_Benutzer-Zeile: offene Einladung übernehmen oder neu anlegen; liefert die id.
                int neueId;
                await using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // With an open invitation the row is updated and bound; otherwise a new
                    // membership row is inserted.
                    if (einladungId is int offen)
                    {
                        // permissions_json is kept only when role_id equals @rid or rolle equals
                        // @rolle, otherwise it is reset to '{}'; with @rid NULL only the name
                        // comparison can match. Email stays unchanged, and the repeated unbound
                        // condition makes a concurrently taken row yield no OUTPUT row.
                        cmd.CommandText = @"
UPDATE dbo.Firmen_Benutzer
SET user_id = @g, aktiv = 1, rolle = @rolle, role_id = @rid, Benutzername = @k,
    permissions_json = CASE WHEN (role_id IS NOT NULL AND role_id = @rid) OR ISNULL(rolle, N'') = @rolle
                            THEN permissions_json ELSE N'{}' END,
    Vorname  = CASE WHEN @vorname  = N'' THEN Vorname  ELSE @vorname  END,
    Nachname = CASE WHEN @nachname = N'' THEN Nachname ELSE @nachname END,
    lizenzkey = CASE WHEN @key = N'' THEN lizenzkey ELSE @key END
OUTPUT INSERTED.[id]
WHERE id = @id AND firma_id = @fid AND (user_id IS NULL OR user_id = @leer);";
                        cmd.Parameters.AddWithValue("@id", offen);
                        cmd.Parameters.AddWithValue("@leer", Guid.Empty);
                    }
                    else
                    {
                        // Every new row starts active, with an empty notiz, '{}' as its
                        // permissions and the same UTC timestamp for created_at and eingeladen_am.
                        cmd.CommandText = @"
INSERT INTO dbo.Firmen_Benutzer
    (created_at, user_id, firma_id, rolle, role_id, aktiv, eingeladen_am, Benutzername, Email, Vorname, Nachname,
     lizenzkey, lizenzEndetAm, notiz, permissions_json)
OUTPUT INSERTED.[id]
VALUES
    (@jetzt, @g, @fid, @rolle, @rid, 1, @jetzt, @k, @email, @vorname, @nachname, @key, @bis, N'', N'{}');";
                        cmd.Parameters.AddWithValue("@jetzt", DateTime.UtcNow);
                        // Email is filled only when the identifier contains '@'; otherwise it is
                        // stored as an empty string.
                        cmd.Parameters.AddWithValue("@email", kennung.Contains('@') ? kennung : string.Empty);
                        // The license end is one year from now in UTC.
                        cmd.Parameters.AddWithValue("@bis", DateTime.UtcNow.AddYears(1));
                    }
                    // These parameters are used by both statements; @id and @leer belong only to
                    // the UPDATE, and @jetzt, @email and @bis only to the INSERT.
                    cmd.Parameters.AddWithValue("@g", neuerUser);
                    cmd.Parameters.AddWithValue("@fid", ctx.firma_id);
                    cmd.Parameters.AddWithValue("@rolle", rolle);
                    // The explicit BigInt type lets a missing RoleId go as a typed NULL.
                    cmd.Parameters.Add("@rid", System.Data.SqlDbType.BigInt).Value = (object?)neu.RoleId ?? DBNull.Value;
                    cmd.Parameters.AddWithValue("@k", kennung);
                    cmd.Parameters.AddWithValue("@vorname", vorname);
                    cmd.Parameters.AddWithValue("@nachname", nachname);
                    cmd.Parameters.AddWithValue("@key", lizenzkey);
                    // OUTPUT INSERTED.[id] returns the new or taken-over id as the scalar; an
                    // UPDATE that matched no row returns no row, and the scalar is null.
                    var scalar = await cmd.ExecuteScalarAsync();
                    // No id means the invitation was bound elsewhere, and the rollback also
                    // removes the login inserted just before.
                    if (scalar is null || scalar == DBNull.Value)
                    {
                        // Die Einladung wurde zwischen Prüfung und Schreiben schon vergeben.
                        tx.Rollback();
                        return new BenutzerAnlegenErgebnis(BenutzerAnlegenErgebnisArt.KennungVergeben,
                            $"Die Einladung für „{kennung}“ hat sich inzwischen geändert — bitte die Liste neu laden.", null, false);
                    }
                    neueId = Convert.ToInt32(scalar);
                }

                tx.Commit();
                // The last flag tells whether an open invitation was taken over rather than a new
                // row inserted.
                return new BenutzerAnlegenErgebnis(BenutzerAnlegenErgebnisArt.Erfolg, null, neueId, einladungId.HasValue);
            }
            // Eindeutigkeitsverletzung: die Kennung wurde inzwischen vergeben.
            catch (SqlException ex) when (ex.Number is 2601 or 2627)
            {
                // 2601 and 2627 are the SQL Server errors for duplicate keys in a unique index or
                // constraint, raised when the identifier was taken between the check and the
                // insert.
                tx.Rollback();
                return new BenutzerAnlegenErgebnis(BenutzerAnlegenErgebnisArt.KennungVergeben,
                    $"Mit „{kennung}“ meldet sich schon jemand an.", null, false);
            }
            catch
            {
                // Any other failure rolls back both writes and is rethrown unchanged.
                tx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Shared shortcut for a refusal of kind Ungueltig with no id and no invitation flag.
        /// </summary>
        internal static BenutzerAnlegenErgebnis Ungueltig(string grund) =>
            new(BenutzerAnlegenErgebnisArt.Ungueltig, grund, null, false);
    }
}
