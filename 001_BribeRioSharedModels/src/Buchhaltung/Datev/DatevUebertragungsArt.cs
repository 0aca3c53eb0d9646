namespace BribeRio.SharedModels.Buchhaltung.Datev
{
    public enum DatevUebertragungsArt
    {
        Wiederholung,
        Support,
        Erst,
    }
}
