/*
 * Chat error kinds, with Keiner as the default zero value.
 */
namespace BribeRio.SharedModels.TeamChat
{
    public enum ChatFehler
    {
        Keiner,
        Leer,
        TextZuLang,
        AnhangLeer,
        AnhangZuGross,
    }
}
