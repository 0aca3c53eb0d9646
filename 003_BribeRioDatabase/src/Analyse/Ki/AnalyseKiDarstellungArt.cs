/*
 * Three display kinds; Tabelle is zero, so a default value selects it.
 */
namespace BribeRio.Database.Analyse.Ki;

public enum AnalyseKiDarstellungArt
{
    Tabelle = 0,
    Export,
    AnsichtVorschau
}
