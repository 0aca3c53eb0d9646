namespace BribeRio.SharedModels.Email.Massenversand
{
    public enum MassenversandSpeicherArt
    {
        Gespeichert,
        NichtMehrEntwurf,
        NichtAngelegt,
        Veraendert,
        NichtVerfuegbar,
        NichtEingerichtet,
    }
}
