/*
 * Fifteen import fields, numbered 0 to 14; a default value is Ignorieren, and inserting a member
 * shifts every later number.
 */
namespace BribeRio.Database.Analyse.Ki.Import;

public enum AiImportFeld
{
    Ignorieren = 0,
    PositionsNr,
    ArtikelNr,
    Ean,
    LieferantenArtikelNr,
    Bezeichnung,
    Menge,
    Einheit,
    EinzelpreisNetto,
    EinzelpreisBrutto,
    Einkaufspreis,
    RabattProzent,
    UstProzent,
    Gesamtpreis,
    Waehrung
}
