/*
 * Describes the outcome of creating a user, with an optional message, company user id and
 * invitation flag.
 */
namespace BribeRio.Database;

public sealed record BenutzerAnlegenErgebnis(
    BenutzerAnlegenErgebnisArt Art,
    string? Meldung = null,
    int? FirmenBenutzerId = null,
    bool EinladungUebernommen = false)
{
    /// <summary>
    /// Shared result for when password users can only be created in SQL Server mode.
    /// </summary>
    public static BenutzerAnlegenErgebnis NichtLokal { get; } =
        new(BenutzerAnlegenErgebnisArt.NichtLokal, "Benutzer mit Passwort anlegen geht nur im SQL-Server-Betrieb.");
}
