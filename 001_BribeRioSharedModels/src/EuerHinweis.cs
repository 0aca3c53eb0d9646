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

    /// <summary>Stelle des auslösenden Ereignisses in EuerReport.FormularEreignisse; null ohne Bezug.</summary>
    public int? FormularEreignisIndex { get; set; }

    /// <summary>Wie streng der Hinweis wirkt; null, wenn er nicht gesetzt ist.</summary>
    public BribeRio.SharedModels.Tax.Euer.EuerPruefstatus? Pruefstatus { get; set; }
}
