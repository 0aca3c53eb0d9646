using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Eine einzelne Bedingung für Zoll-Regel-Trigger.
/// Steht als JSON im zolltarifierung.article.bedingung (Typ des Jsonb-Feldes).
///
/// Beispiel-Werte:
///   {"kundeId": 2}           → Lagerkunde 2
///   {"landCode": "CH"}       → Schweiz
///   {"nurNachnahme": true}   → Nur bei Nachnahme
///   {"minGewichtKg": 25}     → Ab 25 kg
///   {"immer": true}          → Wildcard (Family-Regeln)
/// </summary>
public class RegelBedingung
{
    /// <summary>
    /// Every member is nullable, so a key missing from the JSON stays null and can be told apart
    /// from an explicit false or 0.
    /// </summary>
    [JsonPropertyName("immer")]
    public bool? Immer { get; set; }

    [JsonPropertyName("kundeId")]
    public int? KundeId { get; set; }

    /// <summary>
    /// Stored as given, e.g. "CH"; no case or length normalisation happens here.
    /// </summary>
    [JsonPropertyName("landCode")]
    public string? LandCode { get; set; }

    [JsonPropertyName("nurEu")]
    public bool? NurEu { get; set; }

    [JsonPropertyName("nurDrittland")]
    public bool? NurDrittland { get; set; }

    /// <summary>
    /// Lower and upper bounds are separate keys, so either may be given alone; {"minGewichtKg": 25}
    /// sets only a lower bound and leaves MaxGewichtKg null.
    /// </summary>
    [JsonPropertyName("minGewichtKg")]
    public decimal? MinGewichtKg { get; set; }

    [JsonPropertyName("maxGewichtKg")]
    public decimal? MaxGewichtKg { get; set; }

    [JsonPropertyName("minBestellwert")]
    public decimal? MinBestellwert { get; set; }

    [JsonPropertyName("maxBestellwert")]
    public decimal? MaxBestellwert { get; set; }

    [JsonPropertyName("nurExpress")]
    public bool? NurExpress { get; set; }

    [JsonPropertyName("nurNachnahme")]
    public bool? NurNachnahme { get; set; }

    /// <summary>Dokument-Typ: INVOICE, QUOTE, DELIVERY_NOTE</summary>
    [JsonPropertyName("dokumentTyp")]
    public string? DokumentTyp { get; set; }

    [JsonPropertyName("maxLaengeCm")]
    public decimal? MaxLaengeCm { get; set; }
}
