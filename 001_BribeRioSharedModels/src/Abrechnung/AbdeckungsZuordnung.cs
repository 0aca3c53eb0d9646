namespace BribeRio.SharedModels.Abrechnung;

public enum AbdeckungsZuordnung
{
    Eindeutig,
    NurBetrag,
    UeberArtikel
}
