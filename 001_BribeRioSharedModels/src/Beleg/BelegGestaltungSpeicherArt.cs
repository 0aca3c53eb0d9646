namespace BribeRio.SharedModels.Beleg
{
    public enum BelegGestaltungSpeicherArt
    {
        NichtEingerichtet,
        UngueltigerBereich,
        Erfolgreich,
        VersionPruefen,
        NichtVerfuegbar,
        Ungueltig,
        Erfolg,
        Konflikt,
    }
}
