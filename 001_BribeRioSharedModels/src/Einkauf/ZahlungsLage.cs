namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Sichtbare Zahlungs-/Skontofrist.
/// Diese Ampel gehört zum eigenen BribeRio-Rechnungszustand.
/// </summary>
public enum ZahlungsLage
{
    /// <summary>
    /// Gesperrt carries 9, out of sequence, so sorting by number does not give urgency order.
    /// </summary>
    Unbekannt = 0,
    Bezahlt = 1,
    Gesperrt = 9,
    OhneFrist = 2,
    Offen = 3,
    SkontoLaeuftAb = 4,
    DieseWoche = 5,
    Heute = 6,
    Ueberfaellig = 7,
}
