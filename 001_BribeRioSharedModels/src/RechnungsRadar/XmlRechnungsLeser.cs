/*
 * Turns an XML e-invoice string in UBL or CII form into an XmlRechnungsErgebnis. Lies filters out
 * non-XML text, loads the document with DTDs prohibited and picks LiesUbl or LiesCii by the root
 * element's qualified name. Both readers pull header fields through the Wert, Zahl and Datum
 * helpers and hand them to Ergebnis. Ergebnis classifies the type code, checks that the fields are
 * complete and builds the user hint. Malformed XML comes back as a result carrying only a Hinweis;
 * it is not thrown.
 */
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace BribeRio.SharedModels.RechnungsRadar;

public static class XmlRechnungsLeser
{
    /// <summary>
    /// Fixed namespaces for UBL component elements and for CII reusable aggregates and data types;
    /// the CII root namespace is read from the document itself in LiesCii.
    /// </summary>
    static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    static readonly XNamespace Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";

    public static XmlRechnungsErgebnis Lies(string text)
    {
        // Blank text, or text whose first character after BOM and whitespace is not '<', yields an
        // empty result with no Hinweis at all.
        if (string.IsNullOrWhiteSpace(text) || !text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith('<'))
            return new();
        try
        {
            // A DOCTYPE raises XmlException under Prohibit, as does exceeding the character cap;
            // both reach the catch below and no external resource is fetched.
            using var reader = XmlReader.Create(
                new StringReader(text.TrimStart('\uFEFF')),
                new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 26214400
                });
            var wurzel = XDocument.Load(reader).Root;
            if (wurzel is null)
                return new() { Hinweis = "XML enthaelt kein Dokument." };
            // Matching uses the full namespace-qualified name, so an Invoice element in any other
            // namespace falls through to the unsupported hint.
            if (wurzel.Name == XName.Get("Invoice", "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2")
                || wurzel.Name == XName.Get("CreditNote", "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2"))
                return LiesUbl(wurzel);
            if (wurzel.Name == XName.Get("CrossIndustryInvoice", "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100"))
                return LiesCii(wurzel);
            return new() { Hinweis = "XML ist keine unterstuetzte UBL- oder CII-E-Rechnung." };
        }
        catch (XmlException)
        {
            return new() { Hinweis = "E-Rechnungs-XML ist beschaedigt oder enthaelt gesperrte DTD/Entitaeten." };
        }
    }

    static XmlRechnungsErgebnis LiesUbl(XElement wurzel)
    {
        // The supplier name prefers PartyLegalEntity/RegistrationName and falls back to
        // PartyName/Name. The currency prefers DocumentCurrencyCode over the currencyID attribute
        // of the gross total.
        var lieferant = wurzel.Element(Cac + "AccountingSupplierParty")?.Element(Cac + "Party");
        var kunde = wurzel.Element(Cac + "AccountingCustomerParty")?.Element(Cac + "Party");
        var summe = wurzel.Element(Cac + "LegalMonetaryTotal")?.Element(Cbc + "TaxInclusiveAmount");
        var felder = new RechnungsFelder
        {
            Lieferant = Wert(lieferant?.Element(Cac + "PartyLegalEntity")?.Element(Cbc + "RegistrationName"))
                ?? Wert(lieferant?.Element(Cac + "PartyName")?.Element(Cbc + "Name")),
            RechnungsNr = Wert(wurzel.Element(Cbc + "ID")),
            RechnungsDatum = Datum(Wert(wurzel.Element(Cbc + "IssueDate"))),
            Betrag = Zahl(Wert(summe)),
            Waehrung = Wert(wurzel.Element(Cbc + "DocumentCurrencyCode")) ?? summe?.Attribute("currencyID")?.Value
        };
        // A CreditNote root has CreditNoteTypeCode instead of InvoiceTypeCode. Its root name alone
        // already marks it as a credit note in the call below.
        var typ = Wert(wurzel.Element(Cbc + "InvoiceTypeCode")) ?? Wert(wurzel.Element(Cbc + "CreditNoteTypeCode"));
        return Ergebnis(felder, lieferant, kunde, typ, wurzel.Name.LocalName == "CreditNote");
    }

    static XmlRechnungsErgebnis LiesCii(XElement wurzel)
    {
        XNamespace rsm = wurzel.Name.Namespace;
        var dokument = wurzel.Element(rsm + "ExchangedDocument");
        var transaktion = wurzel.Element(rsm + "SupplyChainTradeTransaction");
        var vertrag = transaktion?.Element(Ram + "ApplicableHeaderTradeAgreement");
        var abwicklung = transaktion?.Element(Ram + "ApplicableHeaderTradeSettlement");
        var lieferant = vertrag?.Element(Ram + "SellerTradeParty");
        var kunde = vertrag?.Element(Ram + "BuyerTradeParty");
        var datum = dokument?.Element(Ram + "IssueDateTime")?.Element(Udt + "DateTimeString");
        var felder = new RechnungsFelder
        {
            Lieferant = Wert(lieferant?.Element(Ram + "Name")),
            RechnungsNr = Wert(dokument?.Element(Ram + "ID")),
            RechnungsDatum = Datum(Wert(datum)),
            Betrag = Zahl(Wert(abwicklung?.Element(Ram + "SpecifiedTradeSettlementHeaderMonetarySummation")?.Element(Ram + "GrandTotalAmount"))),
            Waehrung = Wert(abwicklung?.Element(Ram + "InvoiceCurrencyCode"))
        };
        // The process ID and the document name are each tested against whole-value labels such as
        // "Packing List" or "delivery_note", case-insensitively. The first match marks the file as
        // some other document type. "delivery notes" does not match because of the end anchor.
        var process = Wert(wurzel.Element(rsm + "ExchangedDocumentContext")?.Element(Ram + "BusinessProcessSpecifiedDocumentContextParameter")?.Element(Ram + "ID"));
        var documentName = Wert(dokument?.Element(Ram + "Name"));
        var andereDokumentart = new[] { process, documentName }.FirstOrDefault(v =>
            !string.IsNullOrWhiteSpace(v) && System.Text.RegularExpressions.Regex.IsMatch(
                v!,
                @"^\s*(?:lieferschein|delivery[ _-]+note|packliste|packing[ _-]+list|angebot|quotation|auftragsbest[aä]tigung|order[ _-]+confirmation)\s*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant));
        // CII passes false for the credit-note flag, so only type code 381 makes it a credit note.
        return Ergebnis(felder, lieferant, kunde, Wert(dokument?.Element(Ram + "TypeCode")), false, andereDokumentart);
    }

    static XmlRechnungsErgebnis Ergebnis(
        RechnungsFelder felder,
        XElement? aussteller,
        XElement? empfaenger,
        string? typ,
        bool gutschrift,
        string? andereDokumentart = null)
    {
        gutschrift |= typ == "381";
        // A missing type code, or 380, 384 or 389, counts as an invoice, as does any credit note.
        // With "326", for example, rechnungstyp is false and Hinweis becomes "XML-Dokumentart 326
        // muss geprueft werden.".
        var rechnungstyp = typ is null or "380" or "384" or "389" || gutschrift;
        var vollstaendig = !string.IsNullOrWhiteSpace(felder.RechnungsNr)
            && !string.IsNullOrWhiteSpace(felder.Lieferant)
            && felder.Betrag.HasValue
            && !string.IsNullOrWhiteSpace(felder.Waehrung);
        var dokumentartWiderspruch = rechnungstyp && andereDokumentart is not null
            ? $"Widerspruch: XML-Rechnungstyp {typ ?? "Invoice"}, Prozess/Dokumentbezeichnung ist {andereDokumentart}. Bitte Dokumentart prüfen."
            : null;
        // Credit notes are never IstRechnung. Hinweis priority is: document-type conflict first,
        // then an unknown type, then missing fields.
        return new()
        {
            IstRechnung = rechnungstyp && vollstaendig && !gutschrift && dokumentartWiderspruch is null,
            IstGutschrift = gutschrift,
            Felder = felder,
            AusstellerText = ParteiText(aussteller),
            EmpfaengerText = ParteiText(empfaenger),
            DokumentartWiderspruch = dokumentartWiderspruch,
            Hinweis = dokumentartWiderspruch
                ?? (!rechnungstyp
                    ? $"XML-Dokumentart {typ} muss geprueft werden."
                    : !vollstaendig ? "E-Rechnungs-XML ist unvollstaendig: Nummer, Aussteller, Bruttobetrag oder Waehrung fehlt." : null)
        };
    }

    /// <summary>
    /// Collects each non-empty trimmed leaf value of the party in document order, drops repeats and
    /// joins them with newlines.
    /// </summary>
    static string ParteiText(XElement? partei) => partei is null
        ? string.Empty
        : string.Join("\n", partei.Descendants()
            .Where(e => !e.HasElements)
            .Select(e => e.Value.Trim())
            .Where(v => v.Length > 0)
            .Distinct());

    /// <summary>
    /// Returns null for a missing or whitespace-only element, otherwise the trimmed text.
    /// </summary>
    static string? Wert(XElement? element) => string.IsNullOrWhiteSpace(element?.Value) ? null : element!.Value.Trim();
    /// <summary>
    /// Only a dot decimal separator and a leading sign are allowed, so "1234.50" parses but
    /// "1,234.50" gives null.
    /// </summary>
    static decimal? Zahl(string? wert) => decimal.TryParse(wert, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
        CultureInfo.InvariantCulture, out var zahl) ? zahl : null;
    /// <summary>
    /// Accepts only dates without a time part, written "yyyy-MM-dd" or "yyyyMMdd"; anything else
    /// gives null.
    /// </summary>
    static DateTime? Datum(string? wert) => DateTime.TryParseExact(wert, ["yyyy-MM-dd", "yyyyMMdd"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var datum) ? datum : null;
}
