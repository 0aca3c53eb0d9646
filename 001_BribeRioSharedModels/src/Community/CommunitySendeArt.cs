/*
 * Lists nine outcomes of a community send; Unbekannt, value 0, is the default.
 */
namespace BribeRio.SharedModels.Community;

public enum CommunitySendeArt
{
    Unbekannt,
    NichtZugestellt,
    Gescheitert,
    Angelegt,
    Angemeldet,
    Gedrosselt,
    UrlFalsch,
    BereichFehlt,
    GeprueftAbgewiesen
}
