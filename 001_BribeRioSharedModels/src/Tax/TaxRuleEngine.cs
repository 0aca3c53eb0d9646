/*
 * Defines the input and output of a sales-tax decision. VatContext gathers company, customer,
 * place-of-supply, proof, OSS, marketplace and rate-source facts. VatDecision carries the
 * resulting rate, rule, flags and explanatory texts. Both are plain data holders; the only logic
 * is the derived customer and small-business checks.
 */
using System;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Fachkontext einer umsatzsteuerlichen Bewertung. Alle Felder sind optional, damit bestehende Aufrufer den Kontext schrittweise einfüllen können.
/// </summary>
public sealed class VatContext
{
    public string? FirmaName { get; set; }
    public string? FirmaLandKlartext { get; set; }
    public string? FirmaLandIso2 { get; set; }
    public string? FirmaUmsatzbesteuerung { get; set; }
    public string? FirmaUstIdNr { get; set; }
    public string? KundeAnrede { get; set; }
    public string? KundeLandKlartext { get; set; }
    public string? KundeUstIdNr { get; set; }
    /// <summary>
    /// Nullable, so an unknown status stays distinct from false.
    /// </summary>
    public bool? KundeIstUnternehmer { get; set; }
    public string? KundenTyp { get; set; }
    public TaxProfileCode TaxProfile { get; set; }
    public string? RechnungslandIso2 { get; set; }
    public string? LieferlandIso2 { get; set; }
    public string? LeistungsortIso2 { get; set; }
    public string? LeistungsArt { get; set; }
    public bool AusfuhrlieferungManuell { get; set; }
    public bool AusfuhrnachweisVorhanden { get; set; }
    public bool InnergemeinschaftlicherNachweisVorhanden { get; set; }
    public bool BenutzerHatSteuerManuellGesetzt { get; set; }
    public TaxCase? ManuellerSteuerfall { get; set; }
    public bool UstIdGueltig { get; set; }
    public bool UstIdGeprueft { get; set; }
    public DateTime? TaxPointDate { get; set; }
    public string? VersandStartLandIso2 { get; set; }
    public string? LieferadressePlz { get; set; }
    public CustomerTaxStatus KundeSteuerstatus { get; set; }
    public VatIdValidationStatus UstIdPruefstatus { get; set; }
    public ProductVatCategory ProduktSteuerkategorie { get; set; }
    public VatSpecialGoodsType SonderwarenArt { get; set; }
    public OssSupplyType OssUmsatzart { get; set; }
    /// <summary>
    /// Nullable, so a missing amount can be told apart from zero.
    /// </summary>
    public decimal? NettobetragEur { get; set; }
    public bool OssAktiv { get; set; }
    public bool OssKonfigurationUnbekannt { get; set; }
    public OssRegistration OssRegistrierung { get; set; }
    public OssThresholdState SchwellenStand { get; set; }
    public System.Collections.Generic.IReadOnlyList<VatEstablishment>? Einrichtungen { get; set; }
    public IVatRateProvider? SteuersatzVerzeichnis { get; set; }
    public bool MarktplatzIstFiktiverLieferer { get; set; }
    public MarktplatzSteuerInfo? MarktplatzSteuer { get; set; }
    public MarktplatzSteuerBewertung? MarktplatzBewertung { get; set; }
    public WebshopSteuervorgabe? WebshopSteuer { get; set; }

    /// <summary>
    /// True only when the trimmed salutation equals "Firma" ignoring case, so " firma " counts but
    /// "Firma GmbH" does not.
    /// </summary>
    public bool IstFirmenkunde => !string.IsNullOrWhiteSpace(KundeAnrede)
        && string.Equals(KundeAnrede.Trim(), "Firma", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Substring match on the company's taxation entry, the same test Besteuerungsangaben.Art
    /// applies first. Any entry that contains the word, in any case, counts.
    /// </summary>
    public bool IstKleinunternehmer => !string.IsNullOrWhiteSpace(FirmaUmsatzbesteuerung)
        && FirmaUmsatzbesteuerung.IndexOf("Kleinunternehmer", StringComparison.OrdinalIgnoreCase) >= 0;
    /// <summary>
    /// Defaults to an empty array, so reading it without setting it yields no rates rather than
    /// null.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<double> ProduktSteuersaetze { get; set; } = System.Array.Empty<double>();
}

/// <summary>Ergebnis der zentralen Steuerentscheidung.</summary>
public sealed class VatDecision
{
    public double UstProzent { get; init; }
    public VatRuleType Rule { get; init; }
    public bool IstSteuerfrei { get; init; }
    public bool ReverseChargeHinweis { get; init; }
    public bool IstInnergemeinschaftlich { get; init; }
    public bool IstAusfuhrlieferung { get; init; }
    /// <summary>
    /// The text fields default to empty strings, so readers see null only if a caller sets it
    /// explicitly.
    /// </summary>
    public string Reason { get; init; } = string.Empty;
    public string Warning { get; init; } = string.Empty;
    public string SteuerbefreiungGrund { get; init; } = string.Empty;
    public string RuleCode { get; init; } = string.Empty;
}
