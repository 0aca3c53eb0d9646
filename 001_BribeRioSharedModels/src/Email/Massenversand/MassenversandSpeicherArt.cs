namespace BribeRio.SharedModels.Email.Massenversand
{
    public enum MassenversandSpeicherArt
    {
        NichtEingerichtet,
        Gespeichert,
        Veraendert,
        NichtVerfuegbar,
        NichtMehrEntwurf,
        NichtAngelegt,
    }
}
