namespace BribeRio.SharedModels.Beleg
{
    /// <summary>
    /// Erfolgreich (0) and Erfolg (1) are separate values, so checks must name the one meant.
    /// </summary>
    public enum BelegGestaltungSpeicherArt
    {
        Erfolgreich,
        Erfolg,
        NichtEingerichtet,
        NichtVerfuegbar,
        UngueltigerBereich,
        Ungueltig,
        VersionPruefen,
        Konflikt,
    }
}
