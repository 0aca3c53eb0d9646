namespace BribeRio.SharedModels.Services;

/// <summary>
/// Der „schon gesehen"-Punkt der Dashboard-Kacheln je <see cref="WebsiteInfoKind"/>.
/// Ankauf- und Kontakt-Anfragen bilden eine gemeinsame Gruppe, alle anderen Arten stehen allein.
/// </summary>
public static class WebsiteInfoGesehen
{
    /// <summary>Die Geschwistergruppe der Ankauf/Kontakt-Kacheln; Datenschutz/Impressum stehen allein.</summary>
    private static readonly WebsiteInfoKind[] Anfragen = [WebsiteInfoKind.Ankauf, WebsiteInfoKind.Kontakt];

    /// <summary>
    /// Die Gruppe der Arten, zu der <paramref name="art"/> gehoert.
    /// </summary>
    public static IReadOnlyList<WebsiteInfoKind> Gruppe(WebsiteInfoKind art)
        => art is WebsiteInfoKind.Ankauf or WebsiteInfoKind.Kontakt
            ? Anfragen
            : [art];

    /// <summary>
    /// Der wirksame Gesehen-Punkt einer Art: ihr eigener, wenn er spaeter als der globale liegt,
    /// sonst der globale.
    /// </summary>
    public static DateTime Fuer(WebsiteInfoKind art, DateTime alleUtc,
        IReadOnlyDictionary<string, DateTime>? jeArtUtc)
        => jeArtUtc is not null
           && jeArtUtc.TryGetValue(art.ToString(), out var eigener)
           && eigener > alleUtc
            ? eigener
            : alleUtc;
}
