using BribeRio.SharedModels.Calculation;

namespace BribeRio.SharedModels.Positionen;

/// <summary>Anteil eines Steuersatzes (Netto/Steuer-Split).</summary>
public sealed record MwStAnteil(decimal Satz, int Positionen, decimal Netto, decimal Steuer,
    TaxCategory Kategorie)
{
    /// <summary>Kategorie ohne ausgewiesene Steuer.</summary>
    public bool IstSteuerfrei => Kategorie is TaxCategory.Hinweis or TaxCategory.IntraCommunity
        or TaxCategory.NotTaxable or TaxCategory.ReverseCharge or TaxCategory.TaxFree or TaxCategory.TaxFree;
}

/// <summary>
/// Konditionsblock eines Beleges: Aufteilung nach Steuersätzen, Rabatt- und Versandangaben.
/// </summary>
/// <param name="MwSt">Aufteilung nach Steuersätzen; leer bei leeren Belegen.</param>
public sealed record BelegKonditionen(
    IReadOnlyList<MwStAnteil> MwSt,
    int Positionen,
    decimal RabattProzent,
    decimal RabattBetrag,
    decimal Warenwert,
    decimal KundenRabattProzent,
    int PositionenMitRabatt,
    decimal VersandBrutto,
    string? VersandDienst,
    int Versandzeilen)
{
    /// <summary>
    /// This is a shared all-zero instance: it has no positions, no discount and no shipping, and
    /// EinheitlicherSatz is null.
    /// </summary>
    public static BelegKonditionen Leer { get; } = new(
        Array.Empty<MwStAnteil>(), 0, 0, 0, 0, 0, 0, 0, null, 0);

    /// <summary>
    /// This counts positions only and does not depend on whether any MwSt shares exist.
    /// </summary>
    public bool HatPositionen => Positionen > 0;

    /// <summary>Mehr als ein Steuersatz im Beleg.</summary>
    public bool MwStGemischt => MwSt.Count > 1;

    /// <summary>Der einzige Satz des Beleges; null, wenn nicht genau ein Anteil vorliegt.</summary>
    public decimal? EinheitlicherSatz => MwSt.Count == 1 ? MwSt[0].Satz : null;

    /// <summary>
    /// Only the percentage counts, so a RabattBetrag without RabattProzent does not set this.
    /// </summary>
    public bool HatRabatt => RabattProzent > 0;

    /// <summary>Kundenrabatt vorhanden, aber kein Belegrabatt gesetzt.</summary>
    public bool KundenRabattOffen => KundenRabattProzent > 0 && RabattProzent == 0;

    /// <summary>Kundenrabatt ist als Belegrabatt übernommen.</summary>
    public bool KundenRabattUebernommen => KundenRabattProzent > 0 && RabattProzent == KundenRabattProzent;

    /// <summary>
    /// This is based on the shipping line count, so a line with VersandBrutto of 0 still counts as
    /// shipping.
    /// </summary>
    public bool HatVersand => Versandzeilen > 0;
}
