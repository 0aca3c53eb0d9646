namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Erfasster Grund fuer ein Angebot ohne erzeugten Auftrag.
/// Dauerhaft angehaengt: 0 = leer/bestehend, spaetere Werte nicht umsortieren.
/// </summary>
public enum AngebotVerlustgrund
{
    /// <summary>
    /// Zero also covers quotes that existed before a reason was recorded.
    /// </summary>
    KeineAngabe = 0,
    Preis = 1,
    Konkurrenz = 2,
    KeineRueckmeldung = 3,
    Lieferzeit = 4,
    ProjektVerschoben = 5,
    Sonstiges = 6
}
