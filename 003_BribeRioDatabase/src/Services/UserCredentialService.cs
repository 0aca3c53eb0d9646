using System;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BribeRio.Database.Services;

/// <summary>
/// Passwort- und Benutzername-Hilfen für lokale App-Benutzer (SQL-Backend).
///
/// <para>
/// Hashing: PBKDF2-SHA256 (System.Security.Cryptography.Rfc2898DeriveBytes)
/// mit 120.000 Iterationen, 16 Byte zufälligem Salt und 64 Byte Ausgabe.
/// </para>
/// </summary>
public static class UserCredentialService
{
    /// <summary>Iterationszahl für PBKDF2-SHA256.</summary>
    private const int Pbkdf2Iterations = 120000;

    /// <summary>Größe des abgeleiteten Hash-Schlüssels in Byte.</summary>
    private const int HashOutputBytes = 64;

    /// <summary>Größe des zufälligen Salt in Byte.</summary>
    private const int SaltBytes = 16;

    /// <summary>Minimale Passwortlänge.</summary>
    public const int PasswordMinLength = 8;

    /// <summary>
    /// Reduzierte Mindestlänge für lokale SQL-Benutzerkonten.
    /// </summary>
    public const int PasswordMinLengthLokal = 6;

    /// <summary>
    /// Hinweistext zur Passwortstärke (mind. 8 Zeichen, Groß-/Kleinbuchstaben, Ziffer).
    /// </summary>
    public const string PasswordRulesHint =
        "Mindestens 8 Zeichen, davon mindestens einen Großbuchstaben, einen Kleinbuchstaben und eine Ziffer.";

    /// <summary>
    /// Hinweistext für lokale SQL-Buchhaltungen — keine Klassenbedingungen, nur Mindestlänge.
    /// </summary>
    public const string PasswordRulesHintLokal =
        "Mindestens 6 Zeichen. Groß-/Kleinbuchstaben, Ziffern und Sonderzeichen sind frei wählbar.";

    // ------------------------------------------------------------------ //
    //  Validation
    // ------------------------------------------------------------------ //

    /// <summary>Prüft Benutzernamen gegen [a-zA-Z0-9._-], 3-80 Zeichen.</summary>
    public static (bool Valid, string? Error) ValidateUsername(string? username)
    {
        // Validation runs on the trimmed value; the caller's string itself is not changed.
        username = (username ?? "").Trim();
        if (username.Length < 3)
            return (false, "Benutzername ist zu kurz (mind. 3 Zeichen).");
        // The length check above only picks the message. The regex enforces both the 3–80 range
        // and the character set, so 81 characters fails here with the invalid-characters message.
        if (!Regex.IsMatch(username, @"^[a-zA-Z0-9._-]{3,80}$"))
            return (false, "Benutzername enthält ungültige Zeichen (erlaubt: a-z A-Z 0-9 . _ -).");
        return (true, null);
    }

    /// <summary>
    /// Prüft eine Anmeldekennung (Login-Name oder persönliche E-Mail-Adresse)
    /// gegen das lokale Zeichenschema: entweder [a-zA-Z0-9._-], 3-80 Zeichen
    /// (klassischer Benutzername) oder eine plausible E-Mail-Adresse.
    /// </summary>
    public static (bool Valid, string? Error) ValidateLoginIdentifier(string? value)
    {
        value = (value ?? "").Trim();
        if (value.Length == 0)
            return (false, "Bitte eine Kennung eingeben.");
        // Either form passes. An email address longer than 80 characters is accepted through
        // IsValidEmail, which has no length limit.
        if (Regex.IsMatch(value, @"^[a-zA-Z0-9._-]{3,80}$") || IsValidEmail(value))
            return (true, null);
        return (false, "Ungültige Kennung (erlaubt: Benutzername mit a-z A-Z 0-9 . _ - " +
                       "oder eine gültige E-Mail-Adresse).");
    }

    /// <summary>
    /// Prüft Passwortstärke: mind. 8 Zeichen, je 1 Groß-, Kleinbuchstabe und Ziffer.
    /// </summary>
    public static (bool Valid, string? Error) ValidatePassword(string? password)
    {
        // char.IsUpper and IsLower are Unicode-aware, so "Äbcdefg1" qualifies. Missing classes are
        // collected so that one message names all of them.
        if (string.IsNullOrEmpty(password) || password!.Length < PasswordMinLength)
            return (false, $"Passwort ist zu kurz (mind. {PasswordMinLength} Zeichen).");
        var missing = new System.Collections.Generic.List<string>();
        if (!password.Any(char.IsUpper))  missing.Add("einen Großbuchstaben");
        if (!password.Any(char.IsLower))  missing.Add("einen Kleinbuchstaben");
        if (!password.Any(char.IsDigit))  missing.Add("eine Ziffer");
        if (missing.Count == 0)
            return (true, null);
        return (false, "Das Passwort muss " + JoinMitUnd(missing) + " enthalten.");
    }

    /// <summary>
    /// Lockere Passwortprüfung für lokale SQL-Buchhaltungen — keine Klassenbedingungen.
    /// Mindestens <see cref="PasswordMinLengthLokal"/> Zeichen.
    /// </summary>
    public static (bool Valid, string? Error) ValidatePasswordLokal(string? password)
    {
        if (string.IsNullOrEmpty(password) || password!.Length < PasswordMinLengthLokal)
            return (false, $"Passwort ist zu kurz (mind. {PasswordMinLengthLokal} Zeichen).");
        return (true, null);
    }

    /// <summary>
    /// Wählt je nach <paramref name="lokalerSqlModus"/> die lockere oder die strenge
    /// Passwortprüfung.
    /// </summary>
    public static (bool Valid, string? Error) ValidatePassword(string? password, bool lokalerSqlModus)
        => lokalerSqlModus ? ValidatePasswordLokal(password) : ValidatePassword(password);

    /// <summary>Hinweistext passend zur Login-Art.</summary>
    public static string PasswordRulesHintFuer(bool lokalerSqlModus)
        => lokalerSqlModus ? PasswordRulesHintLokal : PasswordRulesHint;

    private static string JoinMitUnd(System.Collections.Generic.IReadOnlyList<string> teile)
    {
        // Expects at least one entry; the caller uses it only when something is missing. Two
        // entries give "a und b".
        if (teile.Count == 1) return teile[0];
        // z.B. "einen Großbuchstaben, einen Kleinbuchstaben und eine Ziffer"
        return string.Join(", ", teile.Take(teile.Count - 1)) + " und " + teile[teile.Count - 1];
    }

    /// <summary>Einfache E-Mail-Plausibilitätsprüfung (für optionales Mail-Feld).</summary>
    public static bool IsValidEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;
        // bewusst keine strikte RFC-Prüfung — nur grobe Plausibilität
        return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
    }

    // ------------------------------------------------------------------ //
    //  Hashing
    // ------------------------------------------------------------------ //

    /// <summary>Erzeugt einen 16-Byte-Zufallssalt.</summary>
    public static byte[] GenerateSalt()
    {
        return RandomNumberGenerator.GetBytes(SaltBytes);
    }

    /// <summary>Berechnet den Passwort-Hash via PBKDF2-SHA256 (120.000 Iter., 64 Byte).</summary>
    public static byte[] HashPassword(string password, byte[] salt)
    {
        // Verification must use the same salt, iteration count, algorithm and output size.
        // Changing any of these constants makes every stored hash stop matching.
        using var derive = new Rfc2898DeriveBytes(
            password, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256);
        return derive.GetBytes(HashOutputBytes);
    }

    /// <summary>Zeitkonstanter Vergleich eines vorgelegten Passworts gegen Hash+Salt.</summary>
    public static bool VerifyPassword(string password, byte[] storedHash, byte[] storedSalt)
    {
        var computed = HashPassword(password, storedSalt);
        // FixedTimeEquals returns false when lengths differ, so a hash stored with a different
        // output size never matches.
        return CryptographicOperations.FixedTimeEquals(storedHash, computed);
    }

    /// <summary>
    /// Grobe E-Mail-Erkennung für die Login-Felder: enthält "@" und lässt sich als
    /// <see cref="MailAddress"/> parsen.
    /// </summary>
    public static bool LooksLikeEmail(string? input)
    {
        if (string.IsNullOrWhiteSpace(input) || !input.Contains('@')) return false;
        try
        {
            var a = new MailAddress(input);
            return string.Equals(a.Address, input, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
