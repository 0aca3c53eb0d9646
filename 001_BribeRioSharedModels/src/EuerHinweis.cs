namespace BribeRio.SharedModels;

/// <summary>
/// Flags one booking record in the cash-basis profit report, with the reason held in Grund.
/// </summary>
public sealed class EuerHinweis
{
    public int BelegId { get; set; }
    public int BelegNr { get; set; }
    public int Anzahl { get; set; }
    public EuerHinweisGrund Grund { get; set; }
    /// <summary>
    /// Optional extra text; may be null.
    /// </summary>
    public string? Zusatz { get; set; }
}
