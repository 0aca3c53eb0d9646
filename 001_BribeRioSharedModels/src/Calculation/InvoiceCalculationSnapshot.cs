namespace BribeRio.SharedModels.Calculation
{
    /// <summary>Das gespeicherte Berechnungsergebnis eines Belegs: Versandkosten-Eingabe und Steuertöpfe.</summary>
    public sealed class InvoiceCalculationSnapshot
    {
        public decimal VersandkostenInput { get; set; }
        public List<TaxBreakdownItem> TaxBreakdown { get; set; } = new();
    }

    /// <summary>Das Rechenergebnis eines Belegs: Steuertöpfe und Kopfrabatt.</summary>
    public sealed class RechnungsBetragResultV2
    {
        public List<TaxBreakdownItem> TaxBreakdown { get; set; } = new();
        public decimal Rabatt { get; set; }

        /// <summary>
        /// Die Summe der Töpfe, netto oder brutto; null ohne Töpfe.
        /// </summary>
        public decimal? GoodsSum(bool netto) =>
            TaxBreakdown is { Count: > 0 }
                ? TaxBreakdown.Sum(t => netto ? t.TotalNetAmount : t.TotalGrossAmount)
                : null;
    }
}
