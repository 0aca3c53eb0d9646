namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Wie eine Zähleingabe aussieht: normale Zählung, Nachzählung,
/// erfasste Begründung oder unveränderter Wert.
/// </summary>
public enum InventurZaehlEreignis
{
    Gezaehlt,

    Nachgezaehlt,

    BegruendungErfasst,

    Unveraendert
}

/// <summary>Wie eine eingegebene Menge zu lesen ist.</summary>
public enum InventurMengenEingabeArt
{
    /// <summary>
    /// Leer is the default, so an unread entry counts as empty, not as invalid.
    /// </summary>
    Leer,
    Gueltig,
    Ungueltig,
}
