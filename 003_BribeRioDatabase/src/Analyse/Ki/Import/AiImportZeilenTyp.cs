/*
 * Five row types, numbered 0 to 4; a default value is Position.
 */
namespace BribeRio.Database.Analyse.Ki.Import;

public enum AiImportZeilenTyp
{
    Position = 0,
    Kopfzeile,
    Leer,
    Zwischenueberschrift,
    Summe
}
