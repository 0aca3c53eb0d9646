/*
 * Five import states, numbered 0 to 4; a default value is Hochgeladen.
 */
namespace BribeRio.Database.Analyse.Ki.Import;

public enum AiImportStatus
{
    Hochgeladen = 0,
    Analysiert,
    Zugeordnet,
    EntwurfErstellt,
    Fehler
}
