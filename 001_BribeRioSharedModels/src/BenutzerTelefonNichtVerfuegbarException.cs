/*
 * Decides whether a database error comes from the user profile's phone column being absent from
 * the database, and carries one fixed German message for that case. The exception overload turns
 * the exception into text through another class's Fehlertext helper and then applies the same
 * string check as the text overload.
 */
namespace BribeRio.SharedModels;

public sealed class BenutzerTelefonNichtVerfuegbarException : InvalidOperationException
{
    public const string Meldung =
        "Für das Telefon im Benutzerprofil braucht die Datenbank ein Update (Migration 334).";

    /// <summary>
    /// The caught database error can be passed as the inner exception so its details stay attached
    /// beneath the fixed message.
    /// </summary>
    public BenutzerTelefonNichtVerfuegbarException(Exception? innen = null)
        : base(Meldung, innen)
    {
    }

    public static bool IstFehlend(Exception? ex)
        => IstFehlend(BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagnenNichtVerfuegbarException.Fehlertext(ex));

    /// <summary>
    /// Only a match when the text names "telefon" in any casing and also carries one of the listed
    /// codes or column error phrases, so unrelated column errors do not match.
    /// </summary>
    public static bool IstFehlend(string? text)
        => !string.IsNullOrWhiteSpace(text)
           && text.Contains("telefon", StringComparison.OrdinalIgnoreCase)
           && (text.Contains("PGRST204", StringComparison.Ordinal)
               || text.Contains("42703", StringComparison.Ordinal)
               || text.Contains("could not find the", StringComparison.OrdinalIgnoreCase)
               || text.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
               || text.Contains("Invalid column name", StringComparison.OrdinalIgnoreCase)
               || text.Contains("Ungültiger Spaltenname", StringComparison.OrdinalIgnoreCase));
}
