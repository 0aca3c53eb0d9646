/*
 * Holds the content of a commercial invoice as plain data. This covers the reference document,
 * dates, currency and tax exemption, extra costs, payment terms, incoterms, invoice, delivery and
 * sender addresses, shipping details, signature and line items. Nothing here computes or checks
 * values. Strings start empty, the currency starts as "EUR", the incoterm version starts as
 * "2020", and the invoice date starts as today.
 */
namespace BribeRio.SharedModels;

public class HandelsrechnungSnapshot
{
    /// <summary>
    /// Every new instance starts at 1, and nothing in this class changes it.
    /// </summary>
    public int SnapshotVersion { get; set; } = 1;
    public long ReferenzDokumentId { get; set; }
    public string ReferenzDokumentTyp { get; set; } = "";
    public string ReferenzDokumentNr { get; set; } = "";
    public string HandelsrechnungNr { get; set; } = "";
    /// <summary>
    /// DateTime.Today gives the local date at midnight, taken when each instance is built.
    /// </summary>
    public DateTime HandelsrechnungDatum { get; set; } = DateTime.Today;
    /// <summary>
    /// Null means no date is set. HandelsrechnungDatum, by contrast, always has a value.
    /// </summary>
    public DateTime? Lieferdatum { get; set; }
    public DateTime? Leistungsdatum { get; set; }
    public string Waehrung { get; set; } = "EUR";
    /// <summary>
    /// The tax-free flag and VatRatePercent are independent, and nothing here sets the rate to 0
    /// when the flag is true.
    /// </summary>
    public bool IsTaxFreeExportSupply { get; set; }
    public decimal VatRatePercent { get; set; }
    public string Exportgrund { get; set; } = "";
    public string TaxExemptionNoteDe { get; set; } = "";
    public string TaxExemptionNoteEn { get; set; } = "";
    /// <summary>
    /// The four cost fields start at 0 and are not added to anything here.
    /// </summary>
    public decimal PackagingCosts { get; set; }
    public decimal FreightCosts { get; set; }
    public decimal InsuranceCosts { get; set; }
    public decimal OtherCosts { get; set; }
    public string PaymentTermsDe { get; set; } = "";
    public string PaymentTermsEn { get; set; } = "";
    public DateTime? PaymentDueDate { get; set; }
    public string TransportMode { get; set; } = "";
    public string IncotermCode { get; set; } = "";
    public string IncotermPlace { get; set; } = "";
    /// <summary>
    /// The version has a default while IncotermCode and IncotermPlace start empty. Incoterms
    /// further down is a separate free-text field.
    /// </summary>
    public string IncotermVersion { get; set; } = "2020";
    public string InvoiceNameLine1 { get; set; } = "";
    public string InvoiceNameLine2 { get; set; } = "";
    public string InvoiceStreet { get; set; } = "";
    public string InvoiceState { get; set; } = "";
    public string InvoicePostalCodeTown { get; set; } = "";
    public string InvoiceCountry { get; set; } = "";
    public string InvoiceTelephone { get; set; } = "";
    public string InvoiceVatNo { get; set; } = "";
    public string DeliveryCompanyName { get; set; } = "";
    public string DeliveryName { get; set; } = "";
    public string DeliveryStreet { get; set; } = "";
    public string DeliveryAddressExtra { get; set; } = "";
    public string DeliveryPostalCode { get; set; } = "";
    public string DeliveryTown { get; set; } = "";
    public string DeliveryCountry { get; set; } = "";
    public string DeliveryTelephone { get; set; } = "";
    public string SenderCompanyName { get; set; } = "";
    public string SenderName { get; set; } = "";
    public string SenderStreet { get; set; } = "";
    public string SenderPostalCode { get; set; } = "";
    public string SenderTown { get; set; } = "";
    public string SenderCountry { get; set; } = "";
    public string SenderTelephone { get; set; } = "";
    public string SenderVatNo { get; set; } = "";
    public string SenderEoriNo { get; set; } = "";

    public string Carrier { get; set; } = "";
    /// <summary>
    /// Weights and the parcel count are strings, so no numeric check or arithmetic applies, and
    /// "12,5" stays exactly as entered.
    /// </summary>
    public string NetWeightKg { get; set; } = "";
    public string GrossWeightKg { get; set; } = "";
    public string NumberOfParcels { get; set; } = "";
    public string Frankaturen { get; set; } = "";
    public string ParcelLabelNumber { get; set; } = "";
    public string Dimensions { get; set; } = "";
    public string Bemerkungen { get; set; } = "";
    public string Incoterms { get; set; } = "";
    public string DeliveryReference { get; set; } = "";
    public string DeclarationEn { get; set; } = "";
    public string DeclarationDe { get; set; } = "";

    // Signatur
    public string SignaturePlace { get; set; } = "";
    /// <summary>
    /// Unlike HandelsrechnungDatum, the signature date is free text.
    /// </summary>
    public string SignatureDate { get; set; } = "";
    public string SignatureName { get; set; } = "";

    /// <summary>
    /// Each instance gets its own empty list, so it is not null unless null is assigned.
    /// </summary>
    public List<HandelsrechnungPositionSnapshot> Positionen { get; set; } = new();
}

/// <summary>
/// One invoice line, kept as plain values.
/// </summary>
public class HandelsrechnungPositionSnapshot
{
    public int Pos { get; set; }
    public string Beschreibung { get; set; } = "";
    public string Zolltarifnummer { get; set; } = "";
    public string Ursprungsland { get; set; } = "";
    /// <summary>
    /// Defaults to 1, so a line without a set quantity counts as one unit.
    /// </summary>
    public decimal Menge { get; set; } = 1;
    public decimal Einzelwert { get; set; }
    /// <summary>
    /// Stored rather than derived: Menge 3 and Einzelwert 10 give 30 only if the caller sets it.
    /// </summary>
    public decimal Zwischensumme { get; set; }
    public long ProduktID { get; set; }
    public string ArtikelNr { get; set; } = "";
}
