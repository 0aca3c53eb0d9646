namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Auftragsbezug einer operativen Gegenbewegung. Beim Belegstorno wird der Startwert
/// der Position gespeichert; der spätere Teil-/Vollstorno berechnet daraus die Wirkung.
/// PROTOKOLLVERTRAG: Werte nur anhängen und nie umnummerieren.
/// </summary>
public enum AuftragsLeistungsWirkung
{
    /// <summary>
    /// These values are part of a protocol contract; changing a number breaks stored cancellations
    /// and remote callers.
    /// </summary>
    TeilweiseEntfallen = 0,
    VollstaendigEntfallen = 1,
    RestleistungOffen = 2,
}
