/*
 * Names the steps a user can take in an approval flow.
 */
namespace BribeRio.SharedModels.Enums
{
    /// <summary>
    /// No values are written, so they run 0 to 6 by position and Einreichen is the default.
    /// </summary>
    public enum FreigabeAktion
    {
        Einreichen,
        SachlichGeprueft,
        Rueckfrage,
        ErneutEinreichen,
        Freigeben,
        Ablehnen,
        ZurZahlungPlanen
    }
}
