namespace BribeRio.SharedModels.Abrechnung;

/// <summary>
/// NurBetrag is 2 here but 3 in AbdeckungsStand, so convert between the two by name.
/// </summary>
public enum AbdeckungsZuordnung
{
    Eindeutig,
    UeberArtikel,
    NurBetrag
}
