/*
 * Core of the repository for dbo.Firmen_Benutzer, the rows that tie an account GUID to a company
 * with role, activity, license and contact data. Each method opens and disposes its own connection
 * from the factory. The company comes from _firmaIdProvider at call time, and GetCtx adds the
 * current user and throws when none is set. Listing and the targeted single-column updates filter
 * on that company. AddNewUserAsync, AddNewUserByEmailAsync, UpdateUserPermissionsAsync and the
 * fallback of UpdateUserAsync take the company from their arguments, and
 * GetInviteLizenzkeyByEmailAsync has no company filter. Rows whose user_id is NULL or Guid.Empty
 * are invitations: AddNewUserByEmailAsync creates them, and other methods of the class bind them
 * to an account later. Only AddNewUserAsync and the id path of UpdateUserAsync use
 * SqlAutoCommandBuilder plans; all other statements are written out by hand.
 */
using Microsoft.Data.SqlClient;
using System.Collections.ObjectModel;
using System.Data;
using BribeRio.SharedModels;
using BribeRio.Database.Services;

namespace BribeRio.Database.SqlRepository
{
    public partial class SqlBenutzerFirmaRepository : IBenutzerFirmaRepository
    {
        /// <summary>
        /// Called once per operation; the returned connection is opened and disposed by that
        /// operation.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read on every call, so the current company can change between calls without rebuilding
        /// the repository.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        /// <summary>
        /// Upper limit for login identifiers in the password and account creation paths, checked in
        /// addition to the validator.
        /// </summary>
        private const int KennungMaxLaenge = 80;

        /// <summary>
        /// A single builder per repository serves every call of AddNewUserAsync and
        /// UpdateUserAsync.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        public SqlBenutzerFirmaRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            // Null providers fail at construction, so no later method has to check them.
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            int fid = _firmaIdProvider();
            Guid? uid = _userIdProvider();
            // Null and Guid.Empty both count as "no user"; the company id is passed on unchecked.
            if (!uid.HasValue || uid.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");

            return new SqlAutoCommandBuilder.SqlRepoContext(fid, uid.Value);
        }

        public async Task<ObservableCollection<BenutzerFirma>> GetBenutzerFirmenAsync()
        {
            var items = new List<BenutzerFirma>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // SELECT * leaves the column-to-property matching to SqlModelMapper, and the list
            // comes sorted by Benutzername.
            cmd.CommandText = @"
SELECT *
FROM dbo.Firmen_Benutzer
WHERE firma_id = @firma_id
ORDER BY Benutzername;";
            // Only rows of the current company are listed.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                items.Add(SqlModelMapper.Map<BenutzerFirma>(r));
            }

            // The rows are collected first and then wrapped; with no rows the collection is empty,
            // not null.
            return new ObservableCollection<BenutzerFirma>(items);
        }

        public async Task DeleteBenutzerFirmaAsync(BenutzerFirma model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            // An unsaved model (Id 0) throws instead of issuing a DELETE that could match nothing.
            if (model.Id <= 0)
                throw new InvalidOperationException("BenutzerFirma ohne Id kann nicht gelöscht werden.");

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // Sonderfall: Delete bleibt close-to-the-wall (immer exakt 1 Zeile,
            // keine BLOB/Builder-Besonderheit). Der Builder deckt hier nichts
            // ab, was ein simples DELETE nicht auch könnte — also manuell.
            await using var cmd = con.CreateCommand();
            // Because of the firma_id guard, an id of another company deletes nothing, and a zero
            // row count raises no error.
            cmd.CommandText = @"
DELETE FROM dbo.Firmen_Benutzer
WHERE [id] = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", model.Id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }

        public async Task SetAktivAsync(int id, bool aktiv)
        {
            // Same guard as in the delete: a non-positive id throws before any connection is
            // opened.
            if (id <= 0)
                throw new InvalidOperationException("BenutzerFirma ohne Id kann nicht (de)aktiviert werden.");

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // Gezieltes UPDATE auf eine einzelne Spalte: bewusst NICHT
            // der generische Builder-Update (der haette alle unbeteiligten
            // Spalten mitgeschrieben).
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
UPDATE dbo.Firmen_Benutzer
SET aktiv = @aktiv
WHERE [id] = @id AND firma_id = @firma_id;";
            // Only aktiv is written; a row outside the current company stays unchanged without an
            // error.
            cmd.Parameters.AddWithValue("@aktiv", aktiv);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }

        public async Task UpdateLizenzkeyAsync(int id, string? lizenzkey)
        {
            if (id <= 0)
                throw new InvalidOperationException("BenutzerFirma ohne Id kann keinen Lizenzschlüssel erhalten.");

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // Gezieltes UPDATE auf eine einzelne Spalte — wie SetAktivAsync.
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
UPDATE dbo.Firmen_Benutzer
SET lizenzkey = @lizenzkey
WHERE [id] = @id AND firma_id = @firma_id;";
            // Null is stored as an empty string, never as NULL.
            cmd.Parameters.AddWithValue("@lizenzkey", lizenzkey ?? string.Empty);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<bool> UpdateStammdatenAsync(int id, string? vorname, string? nachname, string? notiz, string? einladungsadresse = null, string? telefon = null)
        {
            if (id <= 0)
                throw new InvalidOperationException("BenutzerFirma ohne Id kann nicht gespeichert werden.");

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // Gezieltes UPDATE nur auf die Stammdaten-Felder: null = unverändert.
            // Kommt nur ein Telefon, bleiben die Stammdaten unberührt.
            bool nurTelefon = telefon != null
                && vorname == null && nachname == null && notiz == null
                && string.IsNullOrWhiteSpace(einladungsadresse);

            // Example: telefon "0123" with all other values null and a blank address only writes
            // the phone; if vorname "Anna" is also given, both statements run.
            if (!nurTelefon)
            {
                // False means no row matched, which also covers an address sent for a row already
                // bound to an account, and it stops before the phone write.
                bool stammdaten = await SchreibeStammdatenAsync(con, id, vorname, nachname, notiz, einladungsadresse);
                if (!stammdaten) return false;
            }

            // Telefon liegt in einer eigenen, womöglich fehlenden Spalte.
            if (telefon == null) return true;

            // A separate statement on the same connection without a transaction, so the master
            // data can already be saved when the phone write fails.
            await using var tel = con.CreateCommand();
            tel.CommandText = @"
UPDATE dbo.Firmen_Benutzer
SET telefon = @telefon
WHERE [id] = @id AND firma_id = @firma_id;";
            // The phone number is sent as NVarChar with size 50.
            tel.Parameters.Add("@telefon", SqlDbType.NVarChar, 50).Value = telefon;
            tel.Parameters.AddWithValue("@id", id);
            tel.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            try
            {
                // True only when the row was hit.
                return await tel.ExecuteNonQueryAsync() > 0;
            }
            catch (SqlException ex) when (BenutzerTelefonNichtVerfuegbarException.IstFehlend(ex))
            {
                // Only errors that IstFehlend recognises as a missing column are wrapped; any
                // other SqlException propagates unchanged.
                throw new BenutzerTelefonNichtVerfuegbarException(ex);
            }
        }

        /// <summary>Die eigentlichen Stammdaten — bewusst OHNE die Telefon-Spalte (siehe
        /// UpdateStammdatenAsync). Gibt false, wenn der Satz nicht getroffen wurde, damit der
        /// Aufrufer kein Telefon nachschiebt, das gar nicht zugeordnet werden kann.</summary>
        private async Task<bool> SchreibeStammdatenAsync(SqlConnection con, int id, string? vorname, string? nachname, string? notiz, string? einladungsadresse)
        {
            await using var cmd = con.CreateCommand();
            // Die Einladungsadresse wird nur bei einem Satz ohne echten Benutzer
            // in Benutzername UND Email übernommen.
            cmd.CommandText = @"
UPDATE dbo.Firmen_Benutzer
SET Vorname      = CASE WHEN @vorname  IS NULL THEN Vorname      ELSE @vorname  END,
    Nachname     = CASE WHEN @nachname IS NULL THEN Nachname     ELSE @nachname END,
    notiz        = CASE WHEN @notiz    IS NULL THEN notiz        ELSE @notiz    END,
    Email        = CASE WHEN @adresse  IS NULL THEN Email        ELSE @adresse  END,
    Benutzername = CASE WHEN @adresse  IS NULL THEN Benutzername ELSE @adresse  END
WHERE [id] = @id AND firma_id = @firma_id
  AND (@adresse IS NULL OR user_id IS NULL OR user_id = '00000000-0000-0000-0000-000000000000');";
            // Null parameters become DBNull, which the CASE reads as "keep".
            cmd.Parameters.Add("@vorname", System.Data.SqlDbType.NVarChar, 256).Value = (object?)vorname ?? DBNull.Value;
            cmd.Parameters.Add("@nachname", System.Data.SqlDbType.NVarChar, 256).Value = (object?)nachname ?? DBNull.Value;
            // Size -1 sends notiz as NVARCHAR(MAX).
            cmd.Parameters.Add("@notiz", System.Data.SqlDbType.NVarChar, -1).Value = (object?)notiz ?? DBNull.Value;
            // A blank address turns into DBNull, so whitespace alone changes nothing; other values
            // are trimmed.
            cmd.Parameters.Add("@adresse", System.Data.SqlDbType.NVarChar, 256).Value =
                !string.IsNullOrWhiteSpace(einladungsadresse) ? einladungsadresse.Trim() : DBNull.Value;
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        public async Task<BenutzerFirma> AddNewUserAsync(Guid userId, string? email, int firma_id, string? rolle = "Mitarbeiter")
        {
            if (userId == Guid.Empty) throw new ArgumentException("userId empty", nameof(userId));
            if (string.IsNullOrWhiteSpace(email)) throw new ArgumentException("email empty", nameof(email));

            // GetCtx still runs although the company comes in as firma_id: it throws without a
            // current user, and its result goes into FillParams.
            var ctx = GetCtx();

            // The trimmed email becomes both Benutzername and Email, and the license runs one year
            // from now in UTC.
            var model = new BenutzerFirma
            {
                User_Id = userId,
                Firma_Id = firma_id,
                Benutzername = email!.Trim(),
                Email = email!.Trim(),
                Rolle = rolle,
                Aktiv = true,
                Eingeladen_Am = DateTime.UtcNow,
                Created_At = DateTime.UtcNow,
                Notiz = "",
                LizenzEndetAm = DateTime.UtcNow.AddYears(1),
                // Bei diesem Einladungspfad gibt es keinen Lizenzschlüssel — leer lassen
                Lizenzkey = string.Empty,
            };

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // The builder derives the INSERT for Firmen_Benutzer from the BenutzerFirma type.
            var plan = await _builder.BuildInsertAsync<BenutzerFirma>(con, "Firmen_Benutzer");
            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, model, ctx);

            var scalar = await cmd.ExecuteScalarAsync();
            // The scalar is taken as the new id only if it parses as int; otherwise the model
            // comes back without an id.
            if (scalar != null && int.TryParse(scalar.ToString(), out var newId))
            {
                // The id property is looked up by reflection as Id or ID and set only when it is
                // writable and of type int or long.
                var idProp = model.GetType().GetProperty("Id") ?? model.GetType().GetProperty("ID");
                if (idProp != null && idProp.CanWrite)
                {
                    if (idProp.PropertyType == typeof(int) || idProp.PropertyType == typeof(long))
                        idProp.SetValue(model, Convert.ChangeType(newId, idProp.PropertyType));
                }
            }

            return model;
        }

        public async Task<BenutzerFirma> UpdateUserAsync(BenutzerFirma bearbeitet)
        {
            if (bearbeitet == null) throw new ArgumentNullException(nameof(bearbeitet));

            var ctx = GetCtx();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            // The update plan is keyed on id and limited by firma_id.
            var plan = await _builder.BuildUpdateAsync<BenutzerFirma>(con, "Firmen_Benutzer", "id", "firma_id");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            var idProp = bearbeitet.GetType().GetProperty("Id") ?? bearbeitet.GetType().GetProperty("ID");
            var idVal = idProp?.GetValue(bearbeitet);

            // A positive int id takes the builder path; anything else falls back to matching by
            // User_Id and Firma_Id.
            if (idVal is int idInt && idInt > 0)
            {
                plan.FillParams(cmd, bearbeitet, ctx, idInt);
                await cmd.ExecuteNonQueryAsync();
                return bearbeitet;
            }

            // Without id and User_Id no row could be identified.
            if (bearbeitet.User_Id == Guid.Empty)
                throw new InvalidOperationException("BenutzerFirma ohne Id und ohne User_Id kann nicht eindeutig aktualisiert werden.");

            await using var cmd2 = con.CreateCommand();
            // The fallback updates every row of this user in the model's company, then reads one
            // of them back.
            cmd2.CommandText = @"
UPDATE dbo.Firmen_Benutzer
SET Benutzername=@bn, Email=@em, Rolle=@rolle, Aktiv=@aktiv, Notiz=@notiz, LizenzEndetAm=@lizEnde, Lizenzkey=@lizKey
WHERE User_Id=@uid AND firma_id=@fid;

SELECT TOP 1 * FROM dbo.Firmen_Benutzer WHERE User_Id=@uid AND firma_id=@fid;";
            cmd2.Parameters.AddWithValue("@bn", (object?)bearbeitet.Benutzername ?? DBNull.Value);
            cmd2.Parameters.AddWithValue("@em", (object?)bearbeitet.Email ?? DBNull.Value);
            cmd2.Parameters.AddWithValue("@rolle", (object?)bearbeitet.Rolle ?? DBNull.Value);
            cmd2.Parameters.AddWithValue("@aktiv", bearbeitet.Aktiv);
            cmd2.Parameters.AddWithValue("@notiz", (object?)bearbeitet.Notiz ?? DBNull.Value);
            cmd2.Parameters.AddWithValue("@lizEnde", (object?)bearbeitet.LizenzEndetAm ?? DBNull.Value);
            cmd2.Parameters.AddWithValue("@lizKey", (object?)bearbeitet.Lizenzkey ?? DBNull.Value);
            cmd2.Parameters.AddWithValue("@uid", bearbeitet.User_Id);
            cmd2.Parameters.AddWithValue("@fid", bearbeitet.Firma_Id);

            // The UPDATE yields no result set, so the reader starts at the SELECT; its first row
            // is mapped and returned, and if none is found the edited model is returned as it was.
            await using var rdr = await cmd2.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
                return SqlModelMapper.Map<BenutzerFirma>(rdr);
            if (await rdr.NextResultAsync() && await rdr.ReadAsync())
                return SqlModelMapper.Map<BenutzerFirma>(rdr);

            return bearbeitet;
        }

        /// <inheritdoc />
        /// <remarks>
        /// Legt einen <b>Vorreservierungs-Satz</b> an: <c>user_id = '00000000-0000-0000-0000-000000000000'</c>
        /// und <c>aktiv = 1</c>, damit Benutzername + E-Mail bereits in der Mitgliederliste sichtbar sind.
        /// Die neue Id wird im zurückgegebenen Modell gesetzt.
        /// </remarks>
        public async Task<BenutzerFirma?> AddNewUserByEmailAsync(string email, int firma_id, string? lizenzkey = null)
        {
            if (string.IsNullOrWhiteSpace(email)) throw new ArgumentException("email empty", nameof(email));

            email = email.Trim();

            // User_Id Guid.Empty marks the row as an open invitation, which other methods bind
            // later.
            var model = new BenutzerFirma
            {
                User_Id = Guid.Empty,
                Firma_Id = firma_id,
                Benutzername = email,
                Email = email,
                Rolle = "Mitarbeiter",
                Aktiv = true, // bewusst aktiv=1, siehe Methoden-Doc
                Eingeladen_Am = DateTime.UtcNow,
                Created_At = DateTime.UtcNow,
                Notiz = "",
                LizenzEndetAm = DateTime.UtcNow.AddYears(1),
                Lizenzkey = string.IsNullOrWhiteSpace(lizenzkey) ? string.Empty : lizenzkey!.Trim(),
            };

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // OUTPUT INSERTED.[id] returns the new id as the single scalar.
            cmd.CommandText = @"
INSERT INTO dbo.Firmen_Benutzer
    (created_at, user_id, firma_id, rolle, aktiv, eingeladen_am, Benutzername, Email, lizenzkey, lizenzEndetAm, notiz, permissions_json)
OUTPUT INSERTED.[id]
VALUES
    (@createdAt, @uid, @fid, @rolle, @aktiv, @eingeladenAm, @benutzername, @email, @lizenzkey, @lizenzEndetAm, @notiz, @permJson);";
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
            // A missing permissions value is stored as "{}".
            cmd.Parameters.AddWithValue("@permJson", model.PermissionsJson ?? "{}");

            var scalar = await cmd.ExecuteScalarAsync();
            model.Id = Convert.ToInt32(scalar);

            return model;
        }

        public async Task<bool> ExistsForEmailAsync(string email, int firma_id)
        {
            // A blank email returns false without a query.
            if (string.IsNullOrWhiteSpace(email)) return false;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // Both bound members and open invitations count, matched in Benutzername or Email.
            cmd.CommandText = @"
SELECT TOP 1 1
FROM dbo.Firmen_Benutzer
WHERE firma_id = @fid AND (Benutzername = @em OR Email = @em);";
            cmd.Parameters.AddWithValue("@fid", firma_id);
            cmd.Parameters.AddWithValue("@em", email.Trim());

            var v = await cmd.ExecuteScalarAsync();
            // SELECT TOP 1 1 gives 1 when a row exists and a null scalar when none does.
            return v != null;
        }

        public async Task<string?> GetInviteLizenzkeyByEmailAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return null;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // Die Vorreservierungs-Zeile hat noch keinen User_Id (Sentinel 000…0).
            await using var cmd = con.CreateCommand();
            // No company filter: the lowest-id open invitation with this address in any company
            // supplies the key.
            cmd.CommandText = @"
SELECT TOP 1 lizenzkey
FROM dbo.Firmen_Benutzer
WHERE (Benutzername = @em OR Email = @em)
  AND (user_id IS NULL OR user_id = '00000000-0000-0000-0000-000000000000')
ORDER BY [id];";
            cmd.Parameters.AddWithValue("@em", email.Trim());

            var v = await cmd.ExecuteScalarAsync();
            // A NULL lizenzkey and no matching row both give null.
            return v == null || v == DBNull.Value ? null : (string)v;
        }

        /// <inheritdoc />
        /// <remarks>
        /// Schreibt ausschliesslich die <b>Rechte-Festlegung</b> (<c>permissions_json</c>, <c>role_id</c>, <c>Rolle</c>)
        /// auf dem <c>Firmen_Benutzer</c>-Satz.
        /// </remarks>
        public async Task<BenutzerFirma?> UpdateUserPermissionsAsync(BenutzerFirma benutzer)
        {
            if (benutzer == null) throw new ArgumentNullException(nameof(benutzer));
            // Without an id the rights could not be tied to one row, so it throws before
            // connecting.
            if (benutzer.Id <= 0) throw new InvalidOperationException("BenutzerFirma ohne Id kann nicht aktualisiert werden (Rechte).");

            // Fehlt die Festlegung, wird ausdruecklich "{}" geschrieben.
            string pJson = benutzer.PermissionsJson ?? "{}";

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // The UPDATE is limited by the id and the model's Firma_Id, while the SELECT reads the
            // row by id alone.
            cmd.CommandText = @"
UPDATE dbo.Firmen_Benutzer
SET permissions_json = @pj,
    role_id           = @rid,
    Rolle             = @rolle
WHERE [id] = @id AND firma_id = @fid;

SELECT TOP 1 * FROM dbo.Firmen_Benutzer WHERE [id] = @id;";
            cmd.Parameters.AddWithValue("@pj", pJson);
            // A null RoleId or Rolle clears the column instead of keeping it.
            cmd.Parameters.AddWithValue("@rid", benutzer.RoleId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@rolle", benutzer.Rolle ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@id", benutzer.Id);
            cmd.Parameters.AddWithValue("@fid", benutzer.Firma_Id);

            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
            }
            if (await rdr.NextResultAsync() && await rdr.ReadAsync())
                return SqlModelMapper.Map<BenutzerFirma>(rdr);

            return benutzer;
        }
    }
}
