namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Der Stand einer Frist zum heutigen Tag: der Fristtag, die verbleibenden Tage (negativ, wenn
/// verstrichen), ob sie abgelaufen ist oder heute endet, und der Textschlüssel der Anzeige.
/// </summary>
public sealed record EinkaufFristStand(
    DateTime? Frist,
    int? TageVerbleibend,
    bool IstAbgelaufen,
    bool IstLetzterTag,
    string TextSchluessel);
