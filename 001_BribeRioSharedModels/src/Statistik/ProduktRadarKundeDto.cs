/*
 * Plain data holder for one customer row in the product radar: customer id, name, quantity, net
 * revenue and Belege count.
 */
namespace BribeRio.SharedModels.Statistik;

/// <summary>Produkt-Radar: Kunden für einen Artikel.</summary>
public sealed class ProduktRadarKundeDto
{
    public int KundeId { get; set; }

    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string Name { get; set; } = "";

    public decimal Menge { get; set; }

    public decimal UmsatzNetto { get; set; }

    public int Belege { get; set; }
}
