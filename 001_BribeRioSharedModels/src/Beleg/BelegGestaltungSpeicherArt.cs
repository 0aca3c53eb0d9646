namespace BribeRio.SharedModels.Beleg
{
    public enum BelegGestaltungSpeicherArt
    {
        Ungueltig,
        Erfolg,
        Konflikt,
        NichtVerfuegbar,
        NichtEingerichtet,
        UngueltigerBereich,
        Erfolgreich,
        VersionPruefen,
    }
}
