namespace BribeRio.Database;

/// <summary>Ergebnis beim Anlegen eines lokalen Benutzers.</summary>
public enum BenutzerAnlegenErgebnisArt
{
    Erfolg,
    Ungueltig,
    KennungVergeben,
    KeineBerechtigung,
    NichtLokal,
}
