/*
 * Plain mutable property bag for a snapshot of a commercial invoice. It holds a reference to the
 * source document, header and tax-export data, four cost add-ons, Incoterms fields, invoice,
 * delivery and sender address blocks, shipping details, German and English texts, and a list of
 * positions. No logic lives here: nothing computes totals or checks positions against the header.
 * On a new instance strings are empty, Waehrung is "EUR", IncotermVersion is "2020",
 * SnapshotVersion is 1 and the position list is empty.
 */
namespace BribeRio.SharedModels;

/// <summary>
/// Snapshot einer Handelsrechnung mit Kopfdaten, Adressen und Positionen.
/// </summary>
public class HandelsrechnungSnapshot
{
    /// <summary>
    /// Together with ReferenzDokumentTyp and ReferenzDokumentNr this identifies the source
    /// document. The type is a free string, not an enum.
    /// </summary>
    public long ReferenzDokumentId { get; set; }

    public string ReferenzDokumentTyp { get; set; } = "";

    public string ReferenzDokumentNr { get; set; } = "";

    public string HandelsrechnungNr { get; set; } = "";

    /// <summary>
    /// DateTime.Today is taken once per instance at construction, as a local date without a time
    /// part.
    /// </summary>
    public DateTime HandelsrechnungDatum { get; set; } = DateTime.Today;

    /// <summary>
    /// Unlike the invoice date, these two stay null until they are set.
    /// </summary>
    public DateTime? Lieferdatum { get; set; }

    public DateTime? Leistungsdatum { get; set; }

    public string Waehrung { get; set; } = "EUR";

    public bool IsTaxFreeExportSupply { get; set; }

    public decimal VatRatePercent { get; set; }

    public string Exportgrund { get; set; } = "";

    public string TaxExemptionNoteDe { get; set; } = "";

    public string TaxExemptionNoteEn { get; set; } = "";

    /// <summary>
    /// The four cost amounts are separate decimals defaulting to 0. Nothing here adds them to the
    /// positions.
    /// </summary>
    public decimal PackagingCosts { get; set; }

    public decimal FreightCosts { get; set; }

    public decimal InsuranceCosts { get; set; }

    public decimal OtherCosts { get; set; }

    public string PaymentTermsDe { get; set; } = "";

    public string PaymentTermsEn { get; set; } = "";

    public DateTime? PaymentDueDate { get; set; }

    public string TransportMode { get; set; } = "";

    // Incoterms®
    public string IncotermCode { get; set; } = "";
    public string IncotermPlace { get; set; } = "";
    /// <summary>
    /// The default is a plain string that is independent of IncotermCode.
    /// </summary>
    public string IncotermVersion { get; set; } = "2020";

    public string InvoiceNameLine1 { get; set; } = "";

    public string InvoiceNameLine2 { get; set; } = "";

    public string InvoiceStreet { get; set; } = "";

    public string InvoiceState { get; set; } = "";

    /// <summary>
    /// Postal code and town share one string in the invoice address, while the delivery and sender
    /// blocks store them separately.
    /// </summary>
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
    /// Weights and the parcel count are strings, so they hold free text and are neither converted
    /// nor summed.
    /// </summary>
    public string NetWeightKg { get; set; } = "";

    public string GrossWeightKg { get; set; } = "";

    public string NumberOfParcels { get; set; } = "";

    public string Bemerkungen { get; set; } = "";

    public string Frankaturen { get; set; } = "";

    public string ParcelLabelNumber { get; set; } = "";

    public string Dimensions { get; set; } = "";

    /// <summary>
    /// This free-text field sits beside IncotermCode and IncotermPlace, and nothing here keeps them
    /// in step.
    /// </summary>
    public string Incoterms { get; set; } = "";

    public string DeliveryReference { get; set; } = "";

    public string DeclarationEn { get; set; } = "";

    public string DeclarationDe { get; set; } = "";

    public string SignaturePlace { get; set; } = "";

    /// <summary>
    /// Stored as text, unlike the DateTime header fields.
    /// </summary>
    public string SignatureDate { get; set; } = "";

    public string SignatureName { get; set; } = "";

    /// <summary>
    /// Starts as an empty list, so a new snapshot never has null positions.
    /// </summary>
    public List<HandelsrechnungPositionSnapshot> Positionen { get; set; } = new();

    /// <summary>
    /// Starts at 1 on every new instance.
    /// </summary>
    public int SnapshotVersion { get; set; } = 1;
}

/// <summary>
/// One invoice line of the snapshot, likewise without logic.
/// </summary>
public class HandelsrechnungPositionSnapshot
{
    public int Pos { get; set; }

    public long ProduktID { get; set; }

    public string Beschreibung { get; set; } = "";

    public string Zolltarifnummer { get; set; } = "";

    public string Ursprungsland { get; set; } = "";

    /// <summary>
    /// Defaults to 1 rather than 0.
    /// </summary>
    public decimal Menge { get; set; } = 1m;

    public decimal Einzelwert { get; set; }

    /// <summary>
    /// Stored as given; it is not derived from Menge and Einzelwert here.
    /// </summary>
    public decimal Zwischensumme { get; set; }

    public string ArtikelNr { get; set; } = "";
}
