/*
 * Three confidence levels, numbered 0 to 2; a default value is Hoch.
 */
namespace BribeRio.Database.Analyse.Ki.Import;

public enum AiVertrauen
{
    Hoch = 0,
    Mittel,
    Niedrig
}
