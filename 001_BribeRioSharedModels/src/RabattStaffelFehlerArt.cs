/*
 * Kinds of error found when checking discount scale entries.
 */
namespace BribeRio.SharedModels
{
    public enum RabattStaffelFehlerArt
    {
        AbMengeNichtPositiv,
        RabattAusserhalbBereich,
        AbMengeDoppelt
    }
}
