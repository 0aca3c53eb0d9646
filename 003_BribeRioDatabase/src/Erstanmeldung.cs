/*
 * Holds the result of a login id check and the input for a new local user, whose generated text
 * form masks the password and licence key.
 */
namespace BribeRio.Database;

public sealed record LoginKennungErgebnis(
    LoginKennungErgebnisArt Art,
    string? Fehler
);

public sealed record LokalerBenutzerNeu(
    string Kennung,
    string Vorname,
    string Nachname,
    string Passwort,
    string Rolle,
    long? RoleId,
    string? Lizenzkey
)
{
    /// <summary>
    /// Replaces the record's generated member text. Lizenzkey prints empty when null or empty and
    /// masked otherwise, so neither secret appears in ToString output.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder text)
    {
        text.Append($"Kennung = {Kennung}, Vorname = {Vorname}, Nachname = {Nachname}, Passwort = ***, Rolle = {Rolle}, RoleId = {RoleId}, Lizenzkey = {(string.IsNullOrEmpty(Lizenzkey) ? "" : "***")}");
        return true;
    }
}
