using System.Data;
using Microsoft.Data.SqlClient;

namespace BribeRio.Database.Services;

/// <summary>Technischer Befund für <see cref="PasswortPerPinRegeln.BewerteBefund"/>.</summary>
/// <param name="OoUsersVorhanden">Gibt es überhaupt die lokale Anmeldetabelle <c>oo_users</c>?</param>
/// <param name="PinSpalteVorhanden">Hat <c>dbo.Firmen_Benutzer</c> die Spalte <c>pin</c>?</param>
/// <param name="KennungGefunden">Ist die Kennung in <c>oo_users</c> bekannt?</param>
/// <param name="PinTreffer">Zahl der PIN-Zeilen des Benutzers, die zur Eingabe passen.</param>
public readonly record struct PasswortPerPinBefund(
    bool OoUsersVorhanden,
    bool PinSpalteVorhanden,
    bool KennungGefunden,
    int PinTreffer);

/// <summary>
/// Prüft Kennung und Rücksetz-PIN und setzt danach das lokale Anmeldepasswort.
/// <para>
/// Nur wirksam, wenn lokal in <c>oo_users</c> angemeldet wird. Ohne lokale Datenbank gibt es keine
/// Passwortanmeldung, damit nichts zu ändern.
/// </para>
/// </summary>
public static class LokalePasswortRuecksetzung
{
    /// <summary>
    /// A short connect timeout lets an unreachable database fail quickly instead of blocking the
    /// reset dialog.
    /// </summary>
    private const int VerbindungsTimeoutSekunden = 5;

    /// <summary>
    /// Gibt es in diesem Kontext überhaupt lokale Passwortanmeldung, d. h. ist die Datenbank
    /// erreichbar und enthält sie <c>oo_users</c>?
    /// </summary>
    public static async Task<bool> HatLokaleAnmeldungAsync(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString)) return false;
        try
        {
            await using SqlConnection con = Verbindung(connectionString);
            await con.OpenAsync();
            return await OoUsersVorhandenAsync(con);
        }
        catch (Exception)
        {
            // Unreachable server, bad connection string and missing table all end up as false
            // alike.
            return false;
        }
    }

    /// <summary>
    /// Stufen 1 und 2: Kennung und PIN prüfen. Liefert bei Erfolg zusätzlich die lokale
    /// Benutzer-GUID für Stufe 3.
    /// </summary>
    public static async Task<(PasswortPerPinErgebnisArt Art, Guid UserGuid)> PruefeKennungUndPinAsync(
        string? connectionString, string kennung, string? pin)
    {
        PasswortPerPinErgebnisArt eingabe = PasswortPerPinRegeln.PruefeEingabe(kennung, pin);
        if (eingabe != PasswortPerPinErgebnisArt.Weiter) return (eingabe, Guid.Empty);
        if (string.IsNullOrWhiteSpace(connectionString))
            return (PasswortPerPinErgebnisArt.KeineLokaleDatenbank, Guid.Empty);

        kennung = kennung.Trim();
        // The null-forgiving operator relies on PruefeEingabe returning Weiter only for a usable
        // PIN. Both inputs are trimmed, and the stored PIN is trimmed in SQL too, so surrounding
        // spaces never decide a match.
        pin = pin!.Trim();

        try
        {
            await using SqlConnection con = Verbindung(connectionString);
            await con.OpenAsync();

            if (!await OoUsersVorhandenAsync(con))
                return (PasswortPerPinErgebnisArt.KeineLokaleDatenbank, Guid.Empty);

            bool pinSpalteDa = await PinSpalteVorhandenAsync(con);
            Guid userGuid    = await LiesUserGuidAsync(con, kennung);
            // -1 means "not counted", either because there is no PIN column or the login name is
            // unknown. It is distinct from 0 non-matching rows.
            int treffer      = -1;
            if (pinSpalteDa && userGuid != Guid.Empty)
                treffer = await ZaehlePinTrefferAsync(con, userGuid, pin);

            PasswortPerPinErgebnisArt art = PasswortPerPinRegeln.BewerteBefund(
                new PasswortPerPinBefund(true, pinSpalteDa, userGuid != Guid.Empty, treffer));
            // The GUID goes out only on Weiter. Every other outcome hands stage 3 Guid.Empty,
            // which it rejects.
            return (art, art == PasswortPerPinErgebnisArt.Weiter ? userGuid : Guid.Empty);
        }
        catch (Exception)
        {
            return (PasswortPerPinErgebnisArt.Fehler, Guid.Empty);
        }
    }

    /// <summary>
    /// Stufe 3: das neue Passwort prüfen und mit frischem Salt gehasht in <c>oo_users</c> setzen.
    /// </summary>
    public static async Task<PasswortPerPinErgebnisArt> SetzeNeuesPasswortAsync(
        string? connectionString, Guid userGuid, string neuesPasswort)
    {
        if (userGuid == Guid.Empty) return PasswortPerPinErgebnisArt.KennungOderPinUnbekannt;
        // The password is validated before any database access, so a weak password never opens a
        // connection.
        if (!UserCredentialService.ValidatePasswordLokal(neuesPasswort).Item1)
            return PasswortPerPinErgebnisArt.PasswortUngueltig;
        if (string.IsNullOrWhiteSpace(connectionString))
            return PasswortPerPinErgebnisArt.KeineLokaleDatenbank;

        try
        {
            // A fresh salt on every set means the same password never produces the same stored
            // hash twice.
            byte[] salt = UserCredentialService.GenerateSalt();
            byte[] hash = UserCredentialService.HashPassword(neuesPasswort, salt);

            await using SqlConnection con = Verbindung(connectionString);
            await con.OpenAsync();
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = """
                UPDATE dbo.oo_users SET PasswordHash = @h, PasswordSalt = @s WHERE UserGuid = @g;
                """;
            cmd.Parameters.Add("@h", SqlDbType.VarBinary, 64).Value = hash;
            cmd.Parameters.Add("@s", SqlDbType.VarBinary, 16).Value = salt;
            cmd.Parameters.AddWithValue("@g", userGuid);
            int n = await cmd.ExecuteNonQueryAsync();
            // Zero rows means the user vanished between stage 2 and 3, and this is reported like
            // an unknown login.
            return n == 1 ? PasswortPerPinErgebnisArt.Weiter : PasswortPerPinErgebnisArt.KennungOderPinUnbekannt;
        }
        catch (Exception)
        {
            return PasswortPerPinErgebnisArt.Fehler;
        }
    }

    private static SqlConnection Verbindung(string connectionString)
        => new(new SqlConnectionStringBuilder(connectionString)
        {
            ConnectTimeout = VerbindungsTimeoutSekunden
        }.ConnectionString);

    private static async Task<bool> OoUsersVorhandenAsync(SqlConnection con)
    {
        await using SqlCommand cmd = con.CreateCommand();
        cmd.CommandText = "IF OBJECT_ID(N'dbo.oo_users', N'U') IS NULL SELECT 0 ELSE SELECT 1;";
        object? g = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(g) == 1;
    }

    /// <summary>
    /// Liegt die <c>pin</c>-Spalte in <c>dbo.Firmen_Benutzer</c> vor? Ohne sie werden keine
    /// Treffer gezählt.
    /// </summary>
    private static async Task<bool> PinSpalteVorhandenAsync(SqlConnection con)
    {
        await using SqlCommand cmd = con.CreateCommand();
        // COL_LENGTH is also NULL when the table itself is missing, so that case counts as "no PIN
        // column" too.
        cmd.CommandText = "IF COL_LENGTH(N'dbo.Firmen_Benutzer', N'pin') IS NULL SELECT 0 ELSE SELECT 1;";
        object? g = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(g) == 1;
    }

    private static async Task<Guid> LiesUserGuidAsync(SqlConnection con, string kennung)
    {
        await using SqlCommand cmd = con.CreateCommand();
        cmd.CommandText = """
            SELECT UserGuid FROM dbo.oo_users WHERE Username = @u;
            """;
        cmd.Parameters.AddWithValue("@u", kennung);
        // No row gives null, and a NULL UserGuid gives DBNull. Both become Guid.Empty, meaning
        // "unknown".
        object? g = await cmd.ExecuteScalarAsync();
        return g is Guid u ? u : Guid.Empty;
    }

    /// <summary>
    /// Zählt die Zeilen des Benutzers, deren gespeicherte PIN (getrimmt, nicht leer) der Eingabe
    /// entspricht.
    /// </summary>
    private static async Task<int> ZaehlePinTrefferAsync(SqlConnection con, Guid userGuid, string pin)
    {
        await using SqlCommand cmd = con.CreateCommand();
        cmd.CommandText = """
            SELECT COUNT(1)
            FROM dbo.[Firmen_Benutzer]
            WHERE user_id = @uid
              AND pin IS NOT NULL
              AND LTRIM(RTRIM(pin)) <> ''
              AND LTRIM(RTRIM(pin)) = @pin;
            """;
        cmd.Parameters.AddWithValue("@uid", userGuid);
        cmd.Parameters.AddWithValue("@pin", pin);
        object? g = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(g);
    }
}
