/*
 * Lists the approval states of a document.
 */
namespace BribeRio.SharedModels.Enums
{
    /// <summary>
    /// Values run 0 to 11 by position and Entwurf is the default. Inserting a member renumbers
    /// every member after it.
    /// </summary>
    public enum FreigabeStatus
    {
        Entwurf,
        Eingegangen,
        ZurPruefung,
        RueckfrageOffen,
        FreigabeOffen,
        Freigegeben,
        ZurZahlungGeplant,
        Abgelehnt,
        FreigegebenOhneBeleg,
        StrukturellUnvollstaendig,
        Unbehandelt,
        Unbekannt,
    }
}
