/*
 * One warning from BerechneWarnungen, comparing CurrentValue with ReferenceValue, the average or
 * threshold.
 */
namespace BribeRio.SharedModels.Statistik;

public sealed class ProductPriceWarningDto
{
    public ProductPriceWarningType WarningType { get; set; }
    public ProductPriceSeverity Severity { get; set; }
    public string Message { get; set; } = "";
    public decimal? CurrentValue { get; set; }
    public decimal? ReferenceValue { get; set; }
}
