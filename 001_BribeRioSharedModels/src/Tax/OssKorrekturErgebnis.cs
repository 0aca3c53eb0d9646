namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Ergebnis einer OSS-Berichtigung: der Weg, die erzeugte Korrektur (nur beim Weg über die
/// Folgeerklärung), die beteiligten Quartale, Code und Begründung.
/// </summary>
public sealed class OssKorrekturErgebnis
{
    public OssTransaction? Korrektur { get; init; }
    public OssKorrekturWeg Weg { get; init; }
    public bool RequiresReview { get; init; }
    public OssQuartal? UrsprungsQuartal { get; init; }
    public OssQuartal? MeldeQuartal { get; init; }
    public string Code { get; init; } = "";
    public string Grund { get; init; } = "";
}
