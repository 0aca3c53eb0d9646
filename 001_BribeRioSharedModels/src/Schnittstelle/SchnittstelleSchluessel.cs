namespace BribeRio.SharedModels.Schnittstelle;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Die Verwaltungsschlüssel der Freigabe-Schnittstelle.
/// </summary>
/// <remarks>
/// Aufbau 'oo_' + 43 Zeichen Base64url (32 Bytes Zufall) + '_' + 4 Zeichen Prüfziffer, zusammen 51.
/// Der Hash ist SHA-256 in 64 Kleinbuchstaben-Hex.
/// </remarks>
public static class SchnittstelleSchluessel
{
    /// <summary>Der feste Anfang aller Verwaltungsschlüssel.</summary>
    public const string Vorsatz = "oo_";

    /// <summary>Die Gesamtlänge eines Verwaltungsschlüssels.</summary>
    public const int Laenge = 51;

    private const int MitteLaenge = 43;
    private const int PruefLaenge = 4;

    /// <summary>
    /// Bildet einen neuen Schlüssel.
    /// </summary>
    /// <returns>Der Schlüssel im Klartext, der SHA-256-Hash in 64 Kleinbuchstaben-Hex und die letzten vier Zeichen des Schlüssels zur Wiedererkennung.</returns>
    public static (string Schluessel, string Hash, string Kennung) Neu()
    {
        string mitte = Base64Url(RandomNumberGenerator.GetBytes(32));
        // 32 random bytes give 44 Base64 characters with one '=' pad. Trimming leaves 43, so 3 +
        // 43 + 1 + 4 = 51 = Laenge.
        string klartext = Vorsatz + mitte + "_" + Pruefziffer(mitte);
        // The identifier is the four check characters, so it is derived from the middle part, not
        // taken from it.
        return (klartext, Hash(klartext), klartext[^PruefLaenge..]);
    }

    /// <summary>
    /// Der SHA-256-Hash eines Klartextes in 64 Kleinbuchstaben-Hex.
    /// </summary>
    public static string Hash(string klartext)
    {
        // A null input is hashed like an empty string instead of throwing.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(klartext ?? string.Empty)))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Prüft die äußere Form eines Schlüssels, ohne ihn mit etwas zu vergleichen.
    /// </summary>
    public static bool FormIstGueltig(string? s)
    {
        if (s is null || s.Length != Laenge || !s.StartsWith(Vorsatz, StringComparison.Ordinal))
            return false;
        // The separator is checked by position (index 46) because '_' is also a valid middle
        // character.
        if (s[Vorsatz.Length + MitteLaenge] != '_')
            return false;
        string mitte = s.Substring(Vorsatz.Length, MitteLaenge);
        foreach (char zeichen in mitte)
        {
            bool base64Url =
                zeichen is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '-' or '_';
            if (!base64Url) return false;
        }
        // The comparison is ordinal, so the check characters must be lowercase hex, as Pruefziffer
        // produces them.
        return string.Equals(s[^PruefLaenge..], Pruefziffer(mitte), StringComparison.Ordinal);
    }

    /// <summary>
    /// Der konstante Vergleich eines Klartextes gegen den gespeicherten Hash.
    /// </summary>
    /// <remarks>
    /// Leere Eingaben ergeben false; der gespeicherte Hash wird getrimmt und in Kleinbuchstaben verglichen.
    /// </remarks>
    public static bool Passt(string gespeicherterHash, string klartext)
    {
        if (string.IsNullOrEmpty(gespeicherterHash) || string.IsNullOrEmpty(klartext))
            return false;
        // Hash always returns lowercase, so a stored hash in uppercase or with surrounding spaces
        // still matches.
        byte[] gespeichert = Encoding.ASCII.GetBytes(gespeicherterHash.Trim().ToLowerInvariant());
        byte[] gerechnet = Encoding.ASCII.GetBytes(Hash(klartext));
        if (gespeichert.Length != gerechnet.Length)
            return false;
        return CryptographicOperations.FixedTimeEquals(gespeichert, gerechnet);
    }

    private static string Pruefziffer(string mitte)
    {
        string hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(mitte)));
        return hex[..PruefLaenge].ToLowerInvariant();
    }

    private static string Base64Url(byte[] bytes)
    {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
