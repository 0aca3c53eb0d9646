namespace BribeRio.Installer.Services;

/// <summary>Der ermittelte Bestand der Guard – Programmordner, Fassung, Lauf und Angebot zusammen.</summary>
public sealed record GuardStand(
    bool Installiert,
    string? Fassung,
    bool Laeuft,
    bool ResteDa,
    GuardFeedErgebnis Feed)
{
    /// <summary>
    /// Es gibt einen bereitstehenden Schritt: das Angebot meldet eine neuere Fassung als die
    /// aufgefundene, oder die aufgefundene ist nicht lesbar.
    /// </summary>
    public bool UpdateVerfuegbar =>
        Installiert && Feed.IstBereit && (ProgrammFassung.Lies(Fassung) is null || ProgrammFassung.IstNeuer(Feed.Feed!.Fassung, Fassung));
}
