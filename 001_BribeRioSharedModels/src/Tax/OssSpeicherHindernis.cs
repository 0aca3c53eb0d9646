/*
 * Obstacle to saving OSS data; Keins (0) means saving is not blocked.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum OssSpeicherHindernis
    {
        Keins = 0,

        RechtFehlt = 1,

        KonfigurationUnvollstaendig = 2,

        SteuersatzOhneQuelle = 3,

        AngabenWiderspruechlich = 4,
    }
}
