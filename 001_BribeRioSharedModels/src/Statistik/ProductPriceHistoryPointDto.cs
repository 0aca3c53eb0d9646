namespace BribeRio.SharedModels.Statistik;

/// <summary>
/// Ein fertig aufbereiteter Punkt der Produkt-Preishistorie (ein dokumentierter
/// Verkaufspreis in der Zeit).
/// </summary>
public sealed class ProductPriceHistoryPointDto
{
    /// <summary>
    /// Only the date part is used for the time windows; the time is kept for ordering the latest
    /// line.
    /// </summary>
    public DateTime Datum { get; set; }
    /// <summary>
    /// Breaks ties between lines on the same date when picking the last price, the higher id
    /// winning.
    /// </summary>
    public int DokumentId { get; set; }
    public string DokumentNr { get; set; } = "";
    public string DokumentArt { get; set; } = "";
    public string Quelle { get; set; } = "";
    public string KundeName { get; set; } = "";
    public int KundeId { get; set; }
    public decimal EinzelpreisNetto { get; set; }
    public decimal EinzelpreisBrutto { get; set; }
    public decimal Menge { get; set; }
    public decimal RabattProzent { get; set; }
    /// <summary>Zeilenbetrag netto nach Rabatt.</summary>
    public decimal ZeileNetto { get; set; }
    /// <summary>EK-netto-Snapshot; null = nicht verfuegbar.</summary>
    public decimal? EkNettoSnapshot { get; set; }
    /// <summary>
    /// Not read by the calculator, which computes margins from ZeileNetto, EkNettoSnapshot and
    /// Menge.
    /// </summary>
    public decimal? MargeBetrag { get; set; }
    public decimal? MargeProzent { get; set; }
    /// <summary>Korrektur- oder Stornobeleg.</summary>
    public bool IstKorrekturOderStorno { get; set; }
}
