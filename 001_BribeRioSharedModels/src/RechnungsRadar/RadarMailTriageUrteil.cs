namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>
/// Urteil des Rechnungsradar-Dienstes über einen Mail-Eingangs-Text.
/// </summary>
public sealed class RadarMailTriageUrteil
{
    public bool IstBelegImText { get; init; }

    /// <summary>
    /// Both flags false is the default and means the text still needs checking, matching the
    /// default reason.
    /// </summary>
    public bool IstSicherKeinBeleg { get; init; }

    public string Begruendung { get; init; } = "Der Mailtext muss weiter geprüft werden.";

    public RechnungsFelder Felder { get; init; } = new();
}
