/*
 * Kinds of record a chat message can link to; Beleg is the default.
 */
namespace BribeRio.SharedModels.TeamChat;

public enum ChatVerlinkArt
{
    Beleg,
    Rechnung,
    Angebot,
    Auftrag,
    Lieferschein,
    Gutschrift,
    Bestellung,
    Kunde,
    Artikel
}
