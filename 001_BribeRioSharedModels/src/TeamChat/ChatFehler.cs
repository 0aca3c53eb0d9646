namespace BribeRio.SharedModels.TeamChat
{
    public enum ChatFehler
    {
        Leer,
        TextZuLang,
        AnhangLeer,
        AnhangZuGross,
        Keiner,
    }
}
