namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Art der Zuordnung eines Benutzers zu einer Firma.
/// </summary>
public enum FirmaZuordnungArt
{
    /// <summary>
    /// EinladungAnnehmen is member zero and therefore the enum's default value.
    /// </summary>
    EinladungAnnehmen,
    Bootstrap,
    EinladungErforderlich,
}
