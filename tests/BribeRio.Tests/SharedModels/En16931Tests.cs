/*
 * Tests the EN 16931 check of e-invoices in both syntaxes, UBL and CII. Helpers build one and the
 * same invoice as single-line XML strings: two lines of 120.00 and 80.00 at 19 %, 200.00 net,
 * 38.00 tax and 238.00 total. Optional arguments or later string replacements then break one
 * element at a time. Each test compares the reported rule ids, sorted with Order so the report
 * sequence does not matter, and sometimes the English finding text with the amounts it quotes.
 */
using BribeRio.SharedModels.Services.ERechnung.En16931;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class En16931Tests
{
    /// <summary>
    /// A tax scheme element with the VAT id, reused in every party, line and category that the UBL
    /// helpers build.
    /// </summary>
    private const string Ust = "<cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme>";

    /// <summary>
    /// Builds a UBL party with an electronic address derived from the city, a postal address in DE,
    /// a VAT id and a legal name.
    /// </summary>
    private static string Partei(string name, string ort, string ustId) =>
        $"<cac:Party><cbc:EndpointID schemeID=\"EM\">rechnung@{ort.ToLowerInvariant()}.de</cbc:EndpointID><cac:PostalAddress><cbc:CityName>{ort}</cbc:CityName>" +
        $"<cac:Country><cbc:IdentificationCode>DE</cbc:IdentificationCode></cac:Country></cac:PostalAddress><cac:PartyTaxScheme><cbc:CompanyID>{ustId}</cbc:CompanyID>{Ust}</cac:PartyTaxScheme>" +
        $"<cac:PartyLegalEntity><cbc:RegistrationName>{name}</cbc:RegistrationName></cac:PartyLegalEntity></cac:Party>";

    /// <summary>
    /// Builds a UBL invoice line of quantity 1 whose line amount equals its price, with tax
    /// category S at 19 %.
    /// </summary>
    private static string Zeile(int nr, string betrag) =>
        $"<cac:InvoiceLine><cbc:ID>{nr}</cbc:ID><cbc:InvoicedQuantity unitCode=\"H87\">1</cbc:InvoicedQuantity><cbc:LineExtensionAmount currencyID=\"EUR\">{betrag}</cbc:LineExtensionAmount>" +
        $"<cac:Item><cbc:Name>Ware {nr}</cbc:Name><cac:ClassifiedTaxCategory><cbc:ID>S</cbc:ID><cbc:Percent>19</cbc:Percent>{Ust}</cac:ClassifiedTaxCategory></cac:Item>" +
        $"<cac:Price><cbc:PriceAmount currencyID=\"EUR\">{betrag}</cbc:PriceAmount></cac:Price></cac:InvoiceLine>";

    /// <summary>XRechnung 3.0 (UBL) mit zwei Positionen, 200.00 netto + 19 % = 238.00.</summary>
    private static string Ubl(string nummer = "<cbc:ID>RE-2026-1001</cbc:ID>", string bt106 = "200.00") =>
        "<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\" xmlns:cac=\"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2\"" +
        " xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\">" +
        "<cbc:CustomizationID>urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0</cbc:CustomizationID>" + nummer +
        "<cbc:IssueDate>2026-03-01</cbc:IssueDate><cbc:DueDate>2026-03-31</cbc:DueDate><cbc:InvoiceTypeCode>380</cbc:InvoiceTypeCode>" +
        "<cbc:DocumentCurrencyCode>EUR</cbc:DocumentCurrencyCode><cbc:BuyerReference>04011000-12345-34</cbc:BuyerReference>" +
        "<cac:AccountingSupplierParty>" + Partei("Muster GmbH", "Berlin", "DE123456789") + "</cac:AccountingSupplierParty>" +
        "<cac:AccountingCustomerParty>" + Partei("Kunde AG", "Hamburg", "DE987654321") + "</cac:AccountingCustomerParty>" +
        "<cac:PaymentMeans><cbc:PaymentMeansCode>58</cbc:PaymentMeansCode><cac:PayeeFinancialAccount><cbc:ID>DE02120300000000202051</cbc:ID></cac:PayeeFinancialAccount></cac:PaymentMeans>" +
        "<cac:TaxTotal><cbc:TaxAmount currencyID=\"EUR\">38.00</cbc:TaxAmount><cac:TaxSubtotal><cbc:TaxableAmount currencyID=\"EUR\">200.00</cbc:TaxableAmount>" +
        $"<cbc:TaxAmount currencyID=\"EUR\">38.00</cbc:TaxAmount><cac:TaxCategory><cbc:ID>S</cbc:ID><cbc:Percent>19</cbc:Percent>{Ust}</cac:TaxCategory></cac:TaxSubtotal></cac:TaxTotal>" +
        $"<cac:LegalMonetaryTotal><cbc:LineExtensionAmount currencyID=\"EUR\">{bt106}</cbc:LineExtensionAmount><cbc:TaxExclusiveAmount currencyID=\"EUR\">200.00</cbc:TaxExclusiveAmount>" +
        "<cbc:TaxInclusiveAmount currencyID=\"EUR\">238.00</cbc:TaxInclusiveAmount><cbc:PayableAmount currencyID=\"EUR\">238.00</cbc:PayableAmount></cac:LegalMonetaryTotal>" +
        Zeile(1, "120.00") + Zeile(2, "80.00") + "</Invoice>";

    /// <summary>Dieselbe Rechnung in CII (Profil EN 16931).</summary>
    private static string Cii(string verkaeufer = "<ram:Name>Muster GmbH</ram:Name>", string steuer = "38.00")
    {
        // Wraps a value in a ram element of the given name, with no currency attribute.
        string Betrag(string name, string wert) => $"<ram:{name}>{wert}</ram:{name}>";
        // Builds a CII trade tax of category S at 19 %, with rest placed before the type code.
        // Lines pass an empty rest, and the header passes the tax and basis amounts.
        string Steuer(string rest) => $"<ram:ApplicableTradeTax>{rest}<ram:TypeCode>VAT</ram:TypeCode><ram:CategoryCode>S</ram:CategoryCode><ram:RateApplicablePercent>19</ram:RateApplicablePercent></ram:ApplicableTradeTax>";
        // Builds a CII line item of quantity 1 whose net price and line total are both set to the
        // amount.
        string Zeile(int nr, string betrag) =>
            $"<ram:IncludedSupplyChainTradeLineItem><ram:AssociatedDocumentLineDocument><ram:LineID>{nr}</ram:LineID></ram:AssociatedDocumentLineDocument>" +
            $"<ram:SpecifiedTradeProduct><ram:Name>Ware {nr}</ram:Name></ram:SpecifiedTradeProduct><ram:SpecifiedLineTradeAgreement><ram:NetPriceProductTradePrice>{Betrag("ChargeAmount", betrag)}</ram:NetPriceProductTradePrice></ram:SpecifiedLineTradeAgreement>" +
            "<ram:SpecifiedLineTradeDelivery><ram:BilledQuantity unitCode=\"H87\">1</ram:BilledQuantity></ram:SpecifiedLineTradeDelivery>" +
            $"<ram:SpecifiedLineTradeSettlement>{Steuer("")}<ram:SpecifiedTradeSettlementLineMonetarySummation>{Betrag("LineTotalAmount", betrag)}</ram:SpecifiedTradeSettlementLineMonetarySummation></ram:SpecifiedLineTradeSettlement></ram:IncludedSupplyChainTradeLineItem>";
        // Builds a seller or buyer party. name is the whole name element, so an empty string
        // leaves the party without a name.
        string Partei(string rolle, string name, string ustId) =>
            $"<ram:{rolle}>{name}<ram:PostalTradeAddress><ram:CountryID>DE</ram:CountryID></ram:PostalTradeAddress><ram:SpecifiedTaxRegistration><ram:ID schemeID=\"VA\">{ustId}</ram:ID></ram:SpecifiedTaxRegistration></ram:{rolle}>";
        // The header breakdown takes its tax from steuer against a fixed basis of 200.00, while
        // the tax total stays at 38.00, so changing steuer makes the breakdown disagree with both.
        return "<rsm:CrossIndustryInvoice xmlns:rsm=\"urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100\" xmlns:ram=\"urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100\"" +
            " xmlns:udt=\"urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100\"><rsm:ExchangedDocumentContext><ram:GuidelineSpecifiedDocumentContextParameter><ram:ID>urn:cen.eu:en16931:2017</ram:ID>" +
            "</ram:GuidelineSpecifiedDocumentContextParameter></rsm:ExchangedDocumentContext><rsm:ExchangedDocument><ram:ID>RE-2026-1001</ram:ID><ram:TypeCode>380</ram:TypeCode>" +
            "<ram:IssueDateTime><udt:DateTimeString format=\"102\">20260301</udt:DateTimeString></ram:IssueDateTime></rsm:ExchangedDocument><rsm:SupplyChainTradeTransaction>" +
            Zeile(1, "120.00") + Zeile(2, "80.00") + "<ram:ApplicableHeaderTradeAgreement>" + Partei("SellerTradeParty", verkaeufer, "DE123456789") +
            Partei("BuyerTradeParty", "<ram:Name>Kunde AG</ram:Name>", "DE987654321") + "</ram:ApplicableHeaderTradeAgreement><ram:ApplicableHeaderTradeDelivery/>" +
            "<ram:ApplicableHeaderTradeSettlement><ram:InvoiceCurrencyCode>EUR</ram:InvoiceCurrencyCode>" +
            Steuer(Betrag("CalculatedAmount", steuer) + "<ram:BasisAmount>200.00</ram:BasisAmount>") +
            "<ram:SpecifiedTradePaymentTerms><ram:DueDateDateTime><udt:DateTimeString format=\"102\">20260331</udt:DateTimeString></ram:DueDateDateTime></ram:SpecifiedTradePaymentTerms>" +
            "<ram:SpecifiedTradeSettlementHeaderMonetarySummation>" + Betrag("LineTotalAmount", "200.00") + Betrag("TaxBasisTotalAmount", "200.00") +
            "<ram:TaxTotalAmount currencyID=\"EUR\">38.00</ram:TaxTotalAmount>" + Betrag("GrandTotalAmount", "238.00") + Betrag("DuePayableAmount", "238.00") +
            "</ram:SpecifiedTradeSettlementHeaderMonetarySummation></ram:ApplicableHeaderTradeSettlement></rsm:SupplyChainTradeTransaction></rsm:CrossIndustryInvoice>";
    }

    [Fact]
    public void Pruefe_Ubl_GueltigeXRechnungOhneFehler_FehlendeNummerGibtBr02()
    {
        // The UBL invoice is recognised as XRechnung and yields its invoice number with no
        // findings.
        var gueltig = En16931Pruefung.Pruefe(Ubl());
        Assert.Equal((En16931Syntax.Ubl, true, "RE-2026-1001", 0), (gueltig.Syntax, gueltig.IstXRechnung, gueltig.Rechnungsnummer, gueltig.Befunde.Count));
        Assert.StartsWith("EN16931-UBL, ", gueltig.Regelwerk);

        // An empty nummer drops the whole ID element, and the short report names the one error
        // that results.
        Assert.Equal("EN 16931: 1 Fehler (BR-02)", En16931Bericht.KurzbefundAusXml(Ubl(nummer: "")));
    }

    [Fact]
    public void Pruefe_Ubl_Bt106UngleichSummeDerPositionenGibtBrCo10MitBeidenBetraegen()
    {
        // BT-106 is set to 210.00 while the lines still sum to 120.00 + 80.00 = 200.
        var e = En16931Pruefung.Pruefe(Ubl(bt106: "210.00"));

        var befund = Assert.Single(e.Befunde, b => b.Regel == "BR-CO-10");
        // The text quotes BT-106 as written and the computed line sum as 200, without trailing
        // zeros.
        Assert.Equal((En16931Schwere.Fehler, "The sum of line net amounts (BT-106 = 210.00) is not the sum of the lines (200)."),
            (befund.Schwere, befund.TextEnglisch));
        // A single error is enough to make the invoice invalid.
        Assert.False(e.Gueltig);
    }

    [Fact]
    public void Pruefe_Cii_GueltigOhneFehler_VerstoesseNachDemCiiRegelwerk()
    {
        var gueltig = En16931Pruefung.Pruefe(Cii());
        Assert.Equal((En16931Syntax.Cii, 0), (gueltig.Syntax, gueltig.Befunde.Count));
        Assert.StartsWith("EN16931-CII, ", gueltig.Regelwerk);

        // Four rules fail without a seller name and with a breakdown tax of 40.00, set against
        // both 19 % of the 200.00 basis (38.00) and the tax total of 38.00.
        var falsch = En16931Pruefung.Pruefe(Cii(verkaeufer: "", steuer: "40.00"));
        Assert.Equal(new[] { "BR-06", "BR-CO-14", "BR-CO-17", "BR-S-09" }, falsch.FehlerRegeln.Order());
    }

    [Fact]
    public void Pruefe_OhneSummengruppeGibtBr12BisBr15()
    {
        // The XML strings have no line breaks, so .* spans the whole totals group and the regex
        // removes it in one piece.
        var ubl = System.Text.RegularExpressions.Regex.Replace(Ubl(), "<cac:LegalMonetaryTotal>.*</cac:LegalMonetaryTotal>", "");
        var cii = System.Text.RegularExpressions.Regex.Replace(Cii(), "<ram:SpecifiedTradeSettlementHeaderMonetarySummation>.*</ram:SpecifiedTradeSettlementHeaderMonetarySummation>", "");

        // Without the totals group, both syntaxes report the same four missing totals.
        Assert.Equal(new[] { "BR-12", "BR-13", "BR-14", "BR-15" }, En16931Pruefung.Pruefe(ubl).FehlerRegeln.Order());
        Assert.Equal(new[] { "BR-12", "BR-13", "BR-14", "BR-15" }, En16931Pruefung.Pruefe(cii).FehlerRegeln.Order());
    }

    [Fact]
    public void Pruefe_Cii_UstGesamtbetragOhneWaehrungZaehltAlsRechnungswaehrung()
    {
        // The tax total loses its currencyID attribute.
        var ohneWaehrung = Cii().Replace("<ram:TaxTotalAmount currencyID=\"EUR\">", "<ram:TaxTotalAmount>");

        // Without a tax currency, an amount with no currency counts as invoice currency, so the
        // invoice still has no findings.
        Assert.Empty(En16931Pruefung.Pruefe(ohneWaehrung).Befunde);
        // Once raised to 40.00, the total no longer equals the 38.00 breakdown, and 238.00 is no
        // longer 200.00 + 40.00.
        Assert.Equal(new[] { "BR-CO-14", "BR-CO-15" }, En16931Pruefung.Pruefe(ohneWaehrung.Replace(">38.00</ram:TaxTotalAmount>", ">40.00</ram:TaxTotalAmount>")).FehlerRegeln.Order());
    }

    [Fact]
    public void Pruefe_MitSteuerwaehrungZaehltUstGesamtbetragOhneWaehrungNicht()
    {
        // Rechnung in EUR, Steuerwährung USD (BT-6): 38.00 ohne currencyID und 41.00 in USD; CII-Aufschlüsselung 40.00.
        var ubl = Ubl().Replace("<cbc:TaxAmount currencyID=\"EUR\">38.00</cbc:TaxAmount><cac:TaxSubtotal>", "<cbc:TaxAmount>38.00</cbc:TaxAmount><cac:TaxSubtotal>")
            .Replace("<cac:LegalMonetaryTotal>", "<cac:TaxTotal><cbc:TaxAmount currencyID=\"USD\">41.00</cbc:TaxAmount></cac:TaxTotal><cac:LegalMonetaryTotal>");
        // The CII variant keeps its breakdown at 40.00 and holds both a 38.00 total with no
        // currency and a 41.00 total in USD.
        var cii = Cii(steuer: "40.00").Replace("<ram:TaxTotalAmount currencyID=\"EUR\">38.00</ram:TaxTotalAmount>",
            "<ram:TaxTotalAmount>38.00</ram:TaxTotalAmount><ram:TaxTotalAmount currencyID=\"USD\">41.00</ram:TaxTotalAmount>");
        // BT-6 is declared by inserting the tax currency element ahead of BuyerReference in UBL
        // and ahead of InvoiceCurrencyCode in CII.
        var ublBt6 = En16931Pruefung.Pruefe(ubl.Replace("<cbc:BuyerReference>", "<cbc:TaxCurrencyCode>USD</cbc:TaxCurrencyCode><cbc:BuyerReference>"));
        var ciiBt6 = En16931Pruefung.Pruefe(cii.Replace("<ram:InvoiceCurrencyCode>", "<ram:TaxCurrencyCode>USD</ram:TaxCurrencyCode><ram:InvoiceCurrencyCode>"));

        // With USD as tax currency, the 38.00 with no currency no longer counts as the EUR tax
        // total. No VAT is taken, so 238.00 against 200 + 0 fails, while the UBL breakdown of
        // 38.00 stays consistent.
        Assert.Equal(new[] { "BR-CO-15" }, ublBt6.FehlerRegeln.Order());
        // CII also fails on its 40.00 breakdown, which is not 19 % of 200.00.
        Assert.Equal(new[] { "BR-CO-15", "BR-CO-17", "BR-S-09" }, ciiBt6.FehlerRegeln.Order());
        // Both texts quote BT-112 and a sum of 200, which shows that the VAT added was zero.
        Assert.All(new[] { ublBt6, ciiBt6 }, e => Assert.Equal("The total with VAT (BT-112 = 238.00) is not total without VAT + VAT (200).",
            Assert.Single(e.Befunde, b => b.Regel == "BR-CO-15").TextEnglisch));
        // Without BT-6 the same UBL passes, because its 38.00 with no currency counts as the EUR
        // total.
        Assert.Empty(En16931Pruefung.Pruefe(ubl).Befunde);
        // The CII variant then compares 38.00 with its 40.00 breakdown and fails BR-CO-14 together
        // with the breakdown rules, but no longer BR-CO-15.
        Assert.Equal(new[] { "BR-CO-14", "BR-CO-17", "BR-S-09" }, En16931Pruefung.Pruefe(cii).FehlerRegeln.Order());
    }
}
