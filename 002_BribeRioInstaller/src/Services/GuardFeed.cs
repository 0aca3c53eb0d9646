namespace BribeRio.Installer.Services;

/// <summary>Der Feed-Eintrag des angebotenen Schilds: Fassung, Anzeigename, Adresse, Prüfsumme, Größe und Datum.</summary>
public sealed record GuardFeed(string Fassung, string Anzeigename, string Url, string Sha256, long Groesse, string Datum);

/// <summary>
/// Was ein Abruf des Feeds ergeben hat: die Lage, bei Bereit der Eintrag, sonst wahlweise ein Grund und Einzelheiten.
/// </summary>
public sealed record GuardFeedErgebnis(GuardFeedLage Lage, GuardFeed? Feed = null, string? Grund = null, string? Details = null)
{
    /// <summary>Der Anfangsstand vor der ersten Antwort: nichts geprüft, nichts gilt, nichts ist richtig oder falsch.</summary>
    public static GuardFeedErgebnis NichtGeprueft { get; } = new(GuardFeedLage.NichtGeprueft);

    /// <summary>Ob die Lage Bereit ist und ein Eintrag vorliegt.</summary>
    public bool IstBereit => Lage == GuardFeedLage.Bereit && Feed is not null;
}
