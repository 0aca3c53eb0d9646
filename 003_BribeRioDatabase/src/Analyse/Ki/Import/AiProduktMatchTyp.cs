/*
 * Six product match kinds, numbered 0 to 5; a default value is ArtikelNr, not Keine.
 */
namespace BribeRio.Database.Analyse.Ki.Import;

public enum AiProduktMatchTyp
{
    ArtikelNr = 0,
    Ean,
    LieferantenArtikelNr,
    BezeichnungExakt,
    Aehnlich,
    Keine
}
