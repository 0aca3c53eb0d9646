/*
 * Two value vocabularies; Keins is zero and therefore the default value.
 */
namespace BribeRio.Database.Analyse.Ki;

public enum AnalyseKiWertVokabular
{
    Keins = 0,
    Belegart
}
