/*
 * Seven rights areas, numbered 0 to 6; a default value is Kunden.
 */
namespace BribeRio.Database.Analyse.Ki;

public enum AnalyseKiRechteBereich
{
    Kunden = 0,
    Dokumente,
    Buchhaltung,
    Lager,
    Versand,
    Einkauf,
    Produkte
}
