/*
 * States the outcomes of saving a bulk email: saved, or why not.
 */
namespace BribeRio.SharedModels.Email.Massenversand
{
    public enum MassenversandSpeicherArt
    {
        Gespeichert,
        NichtEingerichtet,
        NichtVerfuegbar,
        NichtAngelegt,
        NichtMehrEntwurf,
        Veraendert,
    }
}
