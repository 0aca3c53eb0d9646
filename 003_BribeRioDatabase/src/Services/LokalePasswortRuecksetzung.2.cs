using System.Data;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.Services;

/// <summary>
/// Passwort per Kennung + PIN gegen die gewählte LOKALE SQL-Server-Datenbank ruecksetzen (DSFA Massnahme 37).
/// Nutzt nur die gewaehlte Verbindung: kein Cloud-Versand, und sie stuetzt sich nur auf das, was tatsaechlich
/// in der Datenbank vorhanden ist.
/// Die reine Bewertung steckt in <see cref="PasswortPerPinRegeln"/> und <see cref="PinVersuchsBremse"/>.
/// </summary>
public static class LokalePasswortRuecksetzung
{
    private const int VerbindungsTimeoutSekunden = 5;

    /// <summary>Gibt es eine lokale BribeRio-Anmeldung (Tabelle <c>oo_users</c>) an dieser Verbindung?</summary>
    public static async Task<bool> HatLokaleAnmeldungAsync(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString)) return false;
        try
        {
            await using var con = Verbindung(connectionString);
            await con.OpenAsync();
            // The table check runs on the opened connection; an unreachable server ends in the
            // catch and also reads as false.
            return await OoUsersVorhandenAsync(con);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Prueft Kennung und PIN gegen die lokale Datenbank. Bei Erfolg liefert es die UserGuid fuer den Neusetzschritt zurueck.
    /// Die Aussage unterscheidet nicht zwischen falscher Kennung und falscher PIN (Massnahme 37, Aufzaehlungsschutz).
    /// </summary>
    public static async Task<(PasswortPerPinErgebnisArt Ergebnis, Guid UserGuid)> PruefeKennungUndPinAsync(
        string connectionString, string kennung, string pin)
    {
        // Malformed PINs or login names return before any connection is opened, so input checks
        // cost no database round trip.
        var vor = PasswortPerPinRegeln.PruefeEingabe(kennung, pin);
        if (vor != PasswortPerPinErgebnisArt.Weiter) return (vor, Guid.Empty);
        if (string.IsNullOrWhiteSpace(connectionString)) return (PasswortPerPinErgebnisArt.KeineLokaleDatenbank, Guid.Empty);

        // Trimmed only after PruefeEingabe has accepted the raw input; the SQL compares against
        // LTRIM(RTRIM(pin)), so surrounding spaces on either side never decide a match.
        kennung = kennung.Trim();
        pin = pin.Trim();
        try
        {
            await using var con = Verbindung(connectionString);
            await con.OpenAsync();

            if (!await OoUsersVorhandenAsync(con))
                return (PasswortPerPinErgebnisArt.KeineLokaleDatenbank, Guid.Empty);

            var pinSpalteDa = await PinSpalteVorhandenAsync(con);
            var userGuid = await LiesUserGuidAsync(con, kennung);
            var pinTreffer = -1;
            // pinTreffer stays -1 when the pin column is missing or the login name is unknown;
            // BewerteBefund treats that like zero hits, so both cases give the same answer as a
            // wrong PIN.
            if (pinSpalteDa && userGuid != Guid.Empty) pinTreffer = await ZaehlePinTrefferAsync(con, userGuid, pin);

            var erg = PasswortPerPinRegeln.BewerteBefund(new PasswortPerPinBefund(true, pinSpalteDa, userGuid != Guid.Empty, pinTreffer));
            // The UserGuid leaves this method only on success; every other result carries
            // Guid.Empty, which SetzeNeuesPasswortAsync rejects.
            return (erg, erg == PasswortPerPinErgebnisArt.Erfolg ? userGuid : Guid.Empty);
        }
        catch (Exception)
        {
            return (PasswortPerPinErgebnisArt.Fehler, Guid.Empty);
        }
    }

    /// <summary>
    /// Setzt ein neues Passwort (Hash und Salz im Massnahme-25-Format) fuer die angegebene UserGuid.
    /// Das Passwort wird nie protokolliert.
    /// </summary>
    public static async Task<PasswortPerPinErgebnisArt> SetzeNeuesPasswortAsync(string connectionString, Guid userGuid, string neuesPasswort)
    {
        if (userGuid == Guid.Empty) return PasswortPerPinErgebnisArt.KennungOderPinUnbekannt;
        if (!UserCredentialService.ValidatePasswordLokal(neuesPasswort).Ok) return PasswortPerPinErgebnisArt.PasswortUngueltig;
        if (string.IsNullOrWhiteSpace(connectionString)) return PasswortPerPinErgebnisArt.KeineLokaleDatenbank;

        try
        {
            // A fresh salt is drawn on every reset, so the same password never produces the same
            // stored hash twice.
            var salt = UserCredentialService.GenerateSalt();
            var hash = UserCredentialService.HashPassword(neuesPasswort, salt);

            await using var con = Verbindung(connectionString);
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = "UPDATE dbo.oo_users SET PasswordHash = @h, PasswordSalt = @s WHERE UserGuid = @g;";
            // The declared sizes of 64 and 16 bytes must match the lengths HashPassword and
            // GenerateSalt produce and the column types in oo_users.
            cmd.Parameters.Add("@h", SqlDbType.VarBinary, 64).Value = hash;
            cmd.Parameters.Add("@s", SqlDbType.VarBinary, 16).Value = salt;
            cmd.Parameters.AddWithValue("@g", userGuid);
            var beschrieben = await cmd.ExecuteNonQueryAsync();
            // Exactly one row must change; zero rows (the user has gone since the PIN check) or
            // several rows count as Fehler, not Erfolg.
            return beschrieben == 1 ? PasswortPerPinErgebnisArt.Erfolg : PasswortPerPinErgebnisArt.Fehler;
        }
        catch (Exception)
        {
            return PasswortPerPinErgebnisArt.Fehler;
        }
    }

    private static SqlConnection Verbindung(string connectionString)
    {
        // Kurzer, fester Timeout, keine internen Fehlermeldungen nach aussen (Massnahme 37).
        var csb = new SqlConnectionStringBuilder(connectionString) { ConnectTimeout = VerbindungsTimeoutSekunden };
        return new SqlConnection(csb.ConnectionString);
    }

    private static async Task<bool> OoUsersVorhandenAsync(SqlConnection con)
    {
        await using var cmd = con.CreateCommand();
        // Returns 0 or 1 instead of raising an error, so a database without the table is reported
        // as a plain finding.
        cmd.CommandText = "IF OBJECT_ID(N'dbo.oo_users', N'U') IS NULL SELECT 0 ELSE SELECT 1;";
        var erg = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(erg) == 1;
    }

    private static async Task<bool> PinSpalteVorhandenAsync(SqlConnection con)
    {
        await using var cmd = con.CreateCommand();
        // COL_LENGTH is NULL both when the table and when the column is missing; either way there
        // is no PIN comparison.
        cmd.CommandText = "IF COL_LENGTH(N'dbo.Firmen_Benutzer', N'pin') IS NULL SELECT 0 ELSE SELECT 1;";
        var erg = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(erg) == 1;
    }

    private static async Task<Guid> LiesUserGuidAsync(SqlConnection con, string kennung)
    {
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT UserGuid FROM dbo.oo_users WHERE Username = @u;";
        cmd.Parameters.AddWithValue("@u", kennung);
        var wert = await cmd.ExecuteScalarAsync();
        // No row yields null, which maps to Guid.Empty and is later treated as an unknown login
        // name.
        return wert is Guid g ? g : Guid.Empty;
    }

    private static async Task<int> ZaehlePinTrefferAsync(SqlConnection con, Guid userGuid, string pin)
    {
        await using var cmd = con.CreateCommand();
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
        var erg = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(erg);
    }
}
