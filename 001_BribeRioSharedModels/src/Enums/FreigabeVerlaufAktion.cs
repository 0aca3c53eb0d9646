/*
 * Records the approval steps taken, as entries in an approval history.
 */
namespace BribeRio.SharedModels.Enums
{
    /// <summary>
    /// Each of the seven members is the past-tense form of the FreigabeAktion member at the same
    /// position, so both enums share the values 0 to 6 position for position.
    /// </summary>
    public enum FreigabeVerlaufAktion
    {
        Eingereicht,
        Geprueft,
        Rueckfrage,
        ErneutEingereicht,
        Freigegeben,
        Abgelehnt,
        ZurZahlungGeplant
    }
}
