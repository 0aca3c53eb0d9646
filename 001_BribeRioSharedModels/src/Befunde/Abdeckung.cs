namespace BribeRio.SharedModels.Befunde;

/// <summary>
/// Ein fachlicher Bereich eines Prüflaufs mit seiner Abdeckung:
/// Status 'geprueft', 'nicht_geprueft' oder 'nicht_sichtbar'. Nicht prüfbare
/// Bereiche erscheinen in der Abdeckung — nie als Befund.
/// </summary>
public sealed record Abdeckung(
    string Bereich,
    string Status,
    string Quelle,
    string Geprueft,
    IReadOnlyList<string> Datenluecken,
    IReadOnlyList<string> NichtSichtbar);
