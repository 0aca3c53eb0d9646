/*
 * Holds one purchase line of an article and derives its display texts. These are formatted with
 * Anzeigekultur, or with German culture when that is unset.
 */
using System;
using System.Globalization;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BribeRio.SharedModels;

/// <summary>
/// Vollständige Einkaufslinie eines Artikels (Bestellung bzw. Wareneingang) —
/// für das Tooltip des Einkaufshistorie-Footers im Schnelleditor.
/// </summary>
public sealed class ProduktEinkaufZeile
{
    public const string MengeFormat = "#,##0.###";

    /// <summary>
    /// Shows at least two and at most four decimals, e.g. 1.5 as "1,50" and 2.125 as "2,125" in
    /// de-DE.
    /// </summary>
    public const string PreisFormat = "#,##0.00##";

    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public int BestellungId { get; set; }

    public int? PositionId { get; set; }

    public DateTime? Datum { get; set; }
    public int LieferantId { get; set; }

    public string LieferantName { get; set; } = "";

    public string BestellNr { get; set; } = "";

    public string Notiz { get; set; } = "";

    public decimal Menge { get; set; }

    public decimal GelieferteMenge { get; set; }

    public decimal EkPreisNetto { get; set; }

    public decimal MwstSatz { get; set; }

    public int Status { get; set; }
    /// <summary>
    /// Rounded to cents; with a net price of 10 and a MwstSatz of 19 this is 10 × 1.19 = 11.90.
    /// </summary>
    public decimal EkPreisBrutto => Math.Round(EkPreisNetto * (1m + MwstSatz / 100m), 2);

    public decimal ZeilensummeNetto => Math.Round(Menge * EkPreisNetto, 2);
    public string BelegUrl { get; set; } = "";

    public bool HatBelegUrl => !string.IsNullOrWhiteSpace(BelegUrl);

    /// <summary>
    /// Ignored by both JSON serializers, so the culture never travels with the data.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public CultureInfo? Anzeigekultur { get; set; }

    private CultureInfo K => Anzeigekultur ?? De;

    public string DatumText => Datum?.ToString("d", K) ?? "—";

    /// <summary>Bestellnummer als Beleg-Spalte; falls leer ein Platzhalter.</summary>
    public string BelegText => !string.IsNullOrWhiteSpace(BestellNr) ? BestellNr : "—";

    /// <summary>
    /// Always prefixed with a plus; 1234.5 in de-DE becomes "+1.234,5".
    /// </summary>
    public string MengeText => "+" + Menge.ToString(MengeFormat, K);

    public string EkNettoText => EkPreisNetto.ToString(PreisFormat, K) + " €";

    /// <summary>
    /// Rounds to four places instead of two, so a net price of 1.2345 at 19 % shows "1,4691 €"
    /// while EkPreisBrutto gives 1.47.
    /// </summary>
    public string EkBruttoText => Math.Round(EkPreisNetto * (1m + MwstSatz / 100m), 4).ToString(PreisFormat, K) + " €";

    public string SummeNettoText => ZeilensummeNetto.ToString("N2", K) + " €";
}
