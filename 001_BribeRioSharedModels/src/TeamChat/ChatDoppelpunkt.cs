namespace BribeRio.SharedModels.TeamChat;

/// <summary>
/// Das erkannte Doppelpunkt-Wort unter der Schreibmarke: <see cref="Start"/> ist der Index
/// des ':'-Zeichens, <see cref="Laenge"/> die Zeichenzahl vom ':' bis zur Schreibmarke.
/// <see cref="Art"/> gesetzt = Verlinken-Wort, <see cref="Suche"/> ist dann der Suchteil
/// nach dem Abstand; ohne Art ist <see cref="Wort"/> ein Piktogramm-Code.
/// </summary>
public sealed record ChatDoppelpunkt(
    int Start,
    int Laenge,
    string Wort,
    ChatVerlinkArt? Art,
    string Suche)
{
    /// <summary>true = Suchmodus (das Wort war ein Verlinken-Wort).</summary>
    public bool Suchmodus => Art is not null;
}
