/*
 * Its only member has the value 1, so the default value 0 names no member.
 */
namespace BribeRio.SharedModels.Tax.Euer.Formular
{
    public enum EuerReisetagArt
    {
        Volle24Stunden = 1
    }
}
