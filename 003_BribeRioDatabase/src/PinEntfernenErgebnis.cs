namespace BribeRio.Database;

/// <summary>Ergebnis, wenn ein Admin die PIN eines Benutzers entfernt.</summary>
public enum PinEntfernenErgebnis
{
    Erfolg,
    KeineBerechtigung,
    KeinBenutzer,
    InhaberGeschuetzt,
}
