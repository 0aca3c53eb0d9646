/*
 * Carries the figures that BerechneSummary fills and BerechneWarnungen reads. When no valid sale
 * rows exist, only ProduktId and ProduktName are set, nullable values stay null and the totals
 * stay zero.
 */
namespace BribeRio.SharedModels.Statistik;

/// <summary>
/// Zusammenfassung der Produkt-Preishistorie: letzter/min/max/durchschnittlicher
/// Verkaufspreis, Zeitraeume und Margen-Schnitt.
/// </summary>
public sealed class ProductPriceSummaryDto
{
    public int ProduktId { get; set; }
    public string ProduktName { get; set; } = "";
    public DateTime? ErsterVerkaufAm { get; set; }
    public DateTime? LetzterVerkaufAm { get; set; }
    public decimal? LetzterPreisNetto { get; set; }
    public decimal? MinPreisNetto { get; set; }
    public decimal? MaxPreisNetto { get; set; }
    /// <summary>Einfacher (ungewichteter) Durchschnittspreis netto.</summary>
    public decimal? DurchschnittPreisNetto { get; set; }
    /// <summary>Gewichteter Durchschnitt (Umsatz ÷ Menge) netto.</summary>
    public decimal? GewichteterDurchschnittPreisNetto { get; set; }
    /// <summary>
    /// Quantity-weighted averages of rows dated on or after the reference date minus 30, 90 or 365
    /// days; null when the window holds no quantity.
    /// </summary>
    public decimal? Durchschnitt30Tage { get; set; }
    public decimal? Durchschnitt90Tage { get; set; }
    public decimal? Durchschnitt365Tage { get; set; }
    public decimal VerkaufteMenge { get; set; }
    public int VerkaufsAnzahl { get; set; }
    public decimal UmsatzNetto { get; set; }
    public decimal? DurchschnittRabatt { get; set; }
    /// <summary>
    /// Margin sum over snapshot-row revenue in percent, rounded to 2 decimals; null without
    /// snapshots.
    /// </summary>
    public decimal? DurchschnittMargeProzent { get; set; }
}
