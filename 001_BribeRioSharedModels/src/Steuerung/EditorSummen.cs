/*
 * Immutable record of an order's editor totals: net, tax, gross, discounts, shipping, a per-rate
 * tax breakdown and a currency defaulting to EUR.
 */
namespace BribeRio.SharedModels.Steuerung;

/// <summary>Aus DB berechnete Summen (fn_berechne_auftrag_editor_summen).</summary>
public sealed record EditorSummen
{
    public decimal Netto { get; init; }
    public decimal Ust { get; init; }
    public decimal Brutto { get; init; }
    public decimal PositionsRabatt { get; init; }
    public decimal Gesamtrabatt { get; init; }
    public decimal Versand { get; init; }
    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check when no
    /// breakdown is set.
    /// </summary>
    public IReadOnlyList<EditorSteuerzeile> UstJeSatz { get; init; } = Array.Empty<EditorSteuerzeile>();
    public string Waehrung { get; init; } = "EUR";
}
