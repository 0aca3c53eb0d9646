namespace BribeRio.SharedModels.Tax.Euer;

public enum AnlageUmsatzsteuerZuordnung
{
    Keine,
    Vollstaendig,
    NurBetrieblicherAnteil
}
