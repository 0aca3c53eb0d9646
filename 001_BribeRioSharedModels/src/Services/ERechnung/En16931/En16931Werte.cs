/*
 * Collects, for one EN 16931 rule id and syntax, the values a validation message should show, by
 * evaluating up to four XPath-like expressions against the node the message reports. Fuer checks
 * NurPosition first, then the CII or UBL table. The strings are parsed by XpParser on first use
 * and kept in Uebersetzt, which all callers share under a lock. Each parsed expression runs in an
 * XpKontext built from the reported node and the XpDokument, and its items are turned into text
 * and joined. The placeholder P stands for the reported line position, and anything that yields no
 * value shows as an em dash.
 */
using System.Xml.Linq;
using BribeRio.SharedModels.Services.ERechnung.En16931.XPath;

namespace BribeRio.SharedModels.Services.ERechnung.En16931;

/// <summary>
/// Quellwerte je En16931-Regel: die Fehlersuche zeigt die Werte, auf denen die Rechnung
/// die gemeldete Bedingung bricht. Je Meldung und Syntax eine <b>Reihe von Pruefausdruecken</b>
/// (bis zu vier Werte).
/// <para/>
/// Regel nicht verzeichnet: alle Werte bleiben <b>—</b>.
/// </summary>
internal static class En16931Werte
{
    // Je Syntax die Ausdruecke der Regel; sie werden einmal geparst.
    // "\u0001P" = Platzhalter fuer die Position der gemeldeten Zeile.
    private const string P = "\x01P";
    /// <summary>
    /// A relative path, so it yields a value only when the reported node is the element that holds
    /// ram:SpecifiedLineTradeSettlement; it is the single value shown for BR-DEC-23.
    /// </summary>
    private const string CiiPos = "ram:SpecifiedLineTradeSettlement/ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount";
    /// <summary>
    /// Absolute path to the header settlement, built into expressions that must reach header data
    /// (tax currency, header allowances and charges) whichever node was reported.
    /// </summary>
    private const string CiiHts = "/rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement";
    /// <summary>
    /// BR-CO-15 uses this path and adds only tax totals whose currencyID equals the invoice
    /// currency code, or that have none on an invoice without VAT accounting currency, so a
    /// second tax total in another currency is not added.
    /// </summary>
    private const string CiiSumme =
        "/rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement" +
        "/ram:SpecifiedTradeSettlementHeaderMonetarySummation";

    private static readonly Dictionary<string, string[]> Cii = new(StringComparer.Ordinal)
    {
        ["BR-27"] = [P, "ram:SpecifiedLineTradeAgreement/ram:NetPriceProductTradePrice/ram:ChargeAmount"],
        ["BR-28"] = [P, "ram:SpecifiedLineTradeAgreement/ram:GrossPriceProductTradePrice/ram:ChargeAmount"],
        ["BR-29"] = ["ram:StartDateTime/udt:DateTimeString", "ram:EndDateTime/udt:DateTimeString"],
        ["BR-30"] = [P, "ram:StartDateTime/udt:DateTimeString", "ram:EndDateTime/udt:DateTimeString"],
        ["BR-53"] = [CiiHts + "/ram:TaxCurrencyCode"],
        ["BR-CO-09"] = ["."],
        ["BR-CO-10"] =
        [
            "ram:LineTotalAmount",
            "round(sum(../../ram:IncludedSupplyChainTradeLineItem/ram:SpecifiedLineTradeSettlement" +
              "/ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount) * 100) div 100",
        ],
        ["BR-CO-11"] =
        [
            "ram:AllowanceTotalAmount",
            "round(sum(../ram:SpecifiedTradeAllowanceCharge[ram:ChargeIndicator/udt:Indicator = 'false']" +
              "/xs:decimal(ram:ActualAmount)) * 100) div 100",
        ],
        ["BR-CO-12"] =
        [
            "ram:ChargeTotalAmount",
            "round(sum(../ram:SpecifiedTradeAllowanceCharge[ram:ChargeIndicator/udt:Indicator = 'true']" +
              "/xs:decimal(ram:ActualAmount)) * 100) div 100",
        ],
        ["BR-CO-13"] =
        [
            "ram:TaxBasisTotalAmount",
            "round((xs:decimal(ram:LineTotalAmount) - sum(ram:AllowanceTotalAmount/xs:decimal(.))" +
              " + sum(ram:ChargeTotalAmount/xs:decimal(.))) * 100) div 100",
        ],
        ["BR-CO-14"] = [".", "round(sum(" + CiiHts + "/ram:ApplicableTradeTax/xs:decimal(ram:CalculatedAmount)) * 100) div 100"],
        ["BR-CO-15"] =
        [
            "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement" +
              "/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:GrandTotalAmount",
            "round((xs:decimal(" + CiiSumme + "/ram:TaxBasisTotalAmount) + sum(" +
              CiiSumme + "/ram:TaxTotalAmount[(not(@currencyID) and empty(" + CiiHts + "/ram:TaxCurrencyCode)) or @currencyID = " + CiiHts + "/ram:InvoiceCurrencyCode]" +
              "/xs:decimal(.))) * 100) div 100",
        ],
        ["BR-CO-16"] = ["ram:DuePayableAmount",
                        "xs:decimal(ram:GrandTotalAmount) - sum(ram:TotalPrepaidAmount/xs:decimal(.))" +
                        " + sum(ram:RoundingAmount/xs:decimal(.))"],
        ["BR-CO-17"] = ["ram:CalculatedAmount",
                        "round(abs(xs:decimal(ram:BasisAmount)) * " +
                        "xs:decimal(ram:RateApplicablePercent)) div 100"],
        ["BR-DEC-01"] = ["../ram:ActualAmount"],
        ["BR-DEC-02"] = ["../ram:BasisAmount"],
        ["BR-DEC-05"] = ["../ram:ActualAmount"],
        ["BR-DEC-06"] = ["../ram:BasisAmount"],
        ["BR-DEC-09"] = ["ram:LineTotalAmount"],
        ["BR-DEC-10"] = ["ram:AllowanceTotalAmount"],
        ["BR-DEC-11"] = ["ram:ChargeTotalAmount"],
        ["BR-DEC-12"] = ["ram:TaxBasisTotalAmount"],
        ["BR-DEC-13"] = ["ram:TaxTotalAmount"],
        ["BR-DEC-14"] = ["ram:GrandTotalAmount"],
        ["BR-DEC-15"] = ["ram:TaxTotalAmount"],
        ["BR-DEC-16"] = ["ram:TotalPrepaidAmount"],
        ["BR-DEC-17"] = ["ram:RoundingAmount"],
        ["BR-DEC-18"] = ["ram:DuePayableAmount"],
        ["BR-DEC-19"] = ["ram:BasisAmount"],
        ["BR-DEC-20"] = ["ram:CalculatedAmount"],
        ["BR-DEC-23"] = [CiiPos],
        ["BR-DEC-24"] = ["../ram:ActualAmount"],
        ["BR-DEC-25"] = ["../ram:BasisAmount"],
        ["BR-DEC-27"] = ["../ram:ActualAmount"],
        ["BR-DEC-28"] = ["../ram:BasisAmount"],
        ["BR-S-08"] =
        [
            "../ram:BasisAmount",
            "for $s in xs:decimal(../ram:RateApplicablePercent) return round((" +
            "sum(/rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:IncludedSupplyChainTradeLineItem/" +
              "ram:SpecifiedLineTradeSettlement[ram:ApplicableTradeTax/" +
              "ram:CategoryCode = 'S' and ram:ApplicableTradeTax/xs:decimal(ram:RateApplicablePercent) = $s]/" +
              "ram:SpecifiedTradeSettlementLineMonetarySummation/xs:decimal(ram:LineTotalAmount))" +
            " + sum(" + CiiHts + "/ram:SpecifiedTradeAllowanceCharge[ram:ChargeIndicator/" +
              "udt:Indicator = 'true' and ram:CategoryTradeTax/ram:CategoryCode = 'S' and ram:CategoryTradeTax/" +
              "xs:decimal(ram:RateApplicablePercent) = $s]/xs:decimal(ram:ActualAmount))" +
            " - sum(" + CiiHts + "/ram:SpecifiedTradeAllowanceCharge[ram:ChargeIndicator/" +
              "udt:Indicator = 'false' and ram:CategoryTradeTax/ram:CategoryCode = 'S' and ram:CategoryTradeTax/" +
              "xs:decimal(ram:RateApplicablePercent) = $s]/xs:decimal(ram:ActualAmount)))" +
            " * 100) div 100",
        ],
        ["BR-S-09"] =
        [
            "../ram:CalculatedAmount",
            "round(abs(xs:decimal(../ram:BasisAmount)) * xs:decimal(../ram:RateApplicablePercent)) div 100",
        ],
        ["BR-Z-08"] = ["../ram:BasisAmount", Kategorie("Z")],
        ["BR-E-08"] = ["../ram:BasisAmount", Kategorie("E")],
        ["BR-AE-08"] = ["../ram:BasisAmount", Kategorie("AE")],
        ["BR-IC-08"] = ["../ram:BasisAmount", Kategorie("K")],
        ["BR-G-08"] = ["../ram:BasisAmount", Kategorie("G")],
        ["BR-O-08"] = ["ram:BasisAmount", Kategorie("O")],
        ["BR-Z-09"] = ["../ram:CalculatedAmount"],
        ["BR-E-09"] = ["../ram:CalculatedAmount"],
        ["BR-AE-09"] = ["../ram:CalculatedAmount"],
        ["BR-IC-09"] = ["../ram:CalculatedAmount"],
        ["BR-G-09"] = ["../ram:CalculatedAmount"],
        ["BR-O-09"] = ["ram:CalculatedAmount"],
        ["BR-CL-01"] = ["."],
        ["BR-CL-03"] = ["@currencyID"],
        ["BR-CL-04"] = ["."],
        ["BR-CL-05"] = ["."],
        ["BR-CL-06"] = ["."],
        ["BR-CL-07"] = ["."],
        ["BR-CL-08"] = ["."],
        ["BR-CL-10"] = ["@schemeID"],
        ["BR-CL-11"] = ["@schemeID"],
        ["BR-CL-13"] = ["@listID"],
        ["BR-CL-14"] = ["."],
        ["BR-CL-15"] = ["."],
        ["BR-CL-16"] = ["."],
        ["BR-CL-17"] = ["."],
        ["BR-CL-18"] = ["."],
        ["BR-CL-19"] = ["."],
        ["BR-CL-20"] = ["."],
        ["BR-CL-21"] = ["@schemeID"],
        ["BR-CL-22"] = ["."],
        ["BR-CL-23"] = ["@unitCode"],
        ["BR-CL-24"] = ["@mimeCode"],
        ["BR-CL-25"] = ["@schemeID"],
        ["BR-CL-26"] = ["@schemeID"],
    };

    /// <summary>
    /// Union of invoice lines and credit note lines directly under the root, so one expression
    /// covers both UBL document types; the branch that matches nothing adds nothing to a sum.
    /// </summary>
    private const string UblZeilen = "(/*/cac:InvoiceLine | /*/cac:CreditNoteLine)";

    /// <summary>
    /// UBL expressions per rule id. The set of ids differs from the CII table, so a rule can show
    /// values in one syntax and only dashes in the other. The tax amount entries compute
    /// round(abs(basis) * percent) div 100: basis 10.55 at 19 percent gives 200.45, rounded 200,
    /// and the value 2. UblKategorie and the BR-S-08 entry sum lines, charges and allowances whose
    /// trimmed category id matches, and unlike the CII forms they leave that sum unrounded.
    /// BR-CL-08 shows only the text between the first and second occurrence of the escaped
    /// character.
    /// </summary>
    private static readonly Dictionary<string, string[]> Ubl = new(StringComparer.Ordinal)
    {
        ["BR-27"] = [P, "cac:Price/cbc:PriceAmount"],
        ["BR-28"] = [P, "cac:Price/cac:AllowanceCharge/cbc:BaseAmount"],
        ["BR-29"] = ["cbc:StartDate", "cbc:EndDate"],
        ["BR-30"] = [P, "cbc:StartDate", "cbc:EndDate"],
        ["BR-53"] = ["cbc:TaxCurrencyCode"],
        ["BR-CO-09"] = ["cbc:CompanyID"],
        ["BR-CO-10"] =
        [
            "cbc:LineExtensionAmount",
            "round(sum((/*/cac:InvoiceLine | /*/cac:CreditNoteLine)/xs:decimal(cbc:LineExtensionAmount)) * 100) div 100",
        ],
        ["BR-CO-11"] =
        [
            "cbc:AllowanceTotalAmount",
            "round(sum(../cac:AllowanceCharge[cbc:ChargeIndicator = false()]/xs:decimal(cbc:Amount)) * 100) div 100",
        ],
        ["BR-CO-12"] =
        [
            "cbc:ChargeTotalAmount",
            "round(sum(../cac:AllowanceCharge[cbc:ChargeIndicator = true()]/xs:decimal(cbc:Amount)) * 100) div 100",
        ],
        ["BR-CO-13"] =
        [
            "cbc:TaxExclusiveAmount",
            "round((xs:decimal(cbc:LineExtensionAmount) - sum(cbc:AllowanceTotalAmount/xs:decimal(.))" +
              " + sum(cbc:ChargeTotalAmount/xs:decimal(.))) * 100) div 100",
        ],
        ["BR-CO-14"] = ["cbc:TaxAmount", "round(sum(cac:TaxSubtotal/xs:decimal(cbc:TaxAmount)) * 100) div 100"],
        ["BR-CO-15"] =
        [
            "cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount",
            "round((xs:decimal(cac:LegalMonetaryTotal/cbc:TaxExclusiveAmount) + sum(cac:TaxTotal/cbc:TaxAmount" +
              "[(not(@currencyID) and empty(/*/cbc:TaxCurrencyCode)) or @currencyID = /*/cbc:DocumentCurrencyCode]/xs:decimal(.))) * 100) div 100",
        ],
        ["BR-CO-16"] = ["cbc:PayableAmount",
                        "xs:decimal(cbc:TaxInclusiveAmount) - sum(" +
                        "cbc:PrepaidAmount/xs:decimal(.)) + sum(cbc:PayableRoundingAmount/" +
                        "xs:decimal(.))"],
        ["BR-CO-17"] = ["cbc:TaxAmount", "round(abs(xs:decimal(cbc:TaxableAmount)) * " +
                        "xs:decimal(cac:TaxCategory/cbc:Percent)) div 100"],
        ["BR-DEC-01"] = ["cbc:Amount"],
        ["BR-DEC-02"] = ["cbc:BaseAmount"],
        ["BR-DEC-05"] = ["cbc:Amount"],
        ["BR-DEC-06"] = ["cbc:BaseAmount"],
        ["BR-DEC-09"] = ["cbc:LineExtensionAmount"],
        ["BR-DEC-10"] = ["cbc:AllowanceTotalAmount"],
        ["BR-DEC-11"] = ["cbc:ChargeTotalAmount"],
        ["BR-DEC-12"] = ["cbc:TaxExclusiveAmount"],
        ["BR-DEC-14"] = ["cbc:TaxInclusiveAmount"],
        ["BR-DEC-16"] = ["cbc:PrepaidAmount"],
        ["BR-DEC-17"] = ["cbc:PayableRoundingAmount"],
        ["BR-DEC-18"] = ["cbc:PayableAmount"],
        ["BR-DEC-19"] = ["cbc:TaxableAmount"],
        ["BR-DEC-20"] = ["cbc:TaxAmount"],
        ["BR-DEC-23"] = ["cbc:LineExtensionAmount"],
        ["BR-DEC-24"] = ["cbc:Amount"],
        ["BR-DEC-25"] = ["cbc:BaseAmount"],
        ["BR-DEC-27"] = ["cbc:Amount"],
        ["BR-DEC-28"] = ["cbc:BaseAmount"],
        ["BR-S-08"] =
        [
            "../cbc:TaxableAmount",
            "for $s in xs:decimal(cbc:Percent) return sum(" + UblZeilen +
              "[cac:Item/cac:ClassifiedTaxCategory/normalize-space(cbc:ID) = 'S']" +
              "[cac:Item/cac:ClassifiedTaxCategory/xs:decimal(cbc:Percent) = $s]/xs:decimal(cbc:LineExtensionAmount))" +
              " + sum(/*/cac:AllowanceCharge[cbc:ChargeIndicator = true()][cac:TaxCategory/normalize-space(cbc:ID) = 'S']" +
              "[cac:TaxCategory/xs:decimal(cbc:Percent) = $s]/xs:decimal(cbc:Amount))" +
              " - sum(/*/cac:AllowanceCharge[cbc:ChargeIndicator = false()][cac:TaxCategory/normalize-space(cbc:ID) = 'S']" +
              "[cac:TaxCategory/xs:decimal(cbc:Percent) = $s]/xs:decimal(cbc:Amount))",
        ],
        ["BR-S-09"] =
        [
            "../cbc:TaxAmount",
            "round(abs(xs:decimal(../cbc:TaxableAmount)) * xs:decimal(cbc:Percent)) div 100",
        ],
        ["BR-Z-08"] = ["../cbc:TaxableAmount", UblKategorie("Z")],
        ["BR-E-08"] = ["../cbc:TaxableAmount", UblKategorie("E")],
        ["BR-AE-08"] = ["../cbc:TaxableAmount", UblKategorie("AE")],
        ["BR-IC-08"] = ["../cbc:TaxableAmount", UblKategorie("K")],
        ["BR-G-08"] = ["../cbc:TaxableAmount", UblKategorie("G")],
        ["BR-O-08"] = ["../cbc:TaxableAmount", UblKategorie("O")],
        ["BR-AF-08"] = ["../cbc:TaxableAmount", UblKategorie("L")],
        ["BR-AG-08"] = ["../cbc:TaxableAmount", UblKategorie("M")],
        ["BR-Z-09"] = ["../cbc:TaxAmount"],
        ["BR-E-09"] = ["../cbc:TaxAmount"],
        ["BR-AE-09"] = ["../cbc:TaxAmount"],
        ["BR-IC-09"] = ["../cbc:TaxAmount"],
        ["BR-G-09"] = ["../cbc:TaxAmount"],
        ["BR-O-09"] = ["../cbc:TaxAmount"],
        ["BR-AF-09"] = ["../cbc:TaxAmount", "round(abs(xs:decimal(../cbc:TaxableAmount)) * xs:decimal(cbc:Percent)) div 100"],
        ["BR-AG-09"] = ["../cbc:TaxAmount", "round(abs(xs:decimal(../cbc:TaxableAmount)) * xs:decimal(cbc:Percent)) div 100"],
        ["BR-CL-01"] = ["."],
        ["BR-CL-03"] = ["@currencyID"],
        ["BR-CL-04"] = ["."],
        ["BR-CL-05"] = ["."],
        ["BR-CL-06"] = ["."],
        ["BR-CL-07"] = ["@schemeID"],
        ["BR-CL-08"] = ["substring-before(substring-after(., '\u0023'), '\u0023')"],
        ["BR-CL-10"] = ["@schemeID"],
        ["BR-CL-11"] = ["@schemeID"],
        ["BR-CL-13"] = ["@listID"],
        ["BR-CL-14"] = ["."],
        ["BR-CL-15"] = ["."],
        ["BR-CL-16"] = ["."],
        ["BR-CL-17"] = ["."],
        ["BR-CL-18"] = ["."],
        ["BR-CL-19"] = ["."],
        ["BR-CL-20"] = ["."],
        ["BR-CL-21"] = ["@schemeID"],
        ["BR-CL-22"] = ["."],
        ["BR-CL-23"] = ["@unitCode"],
        ["BR-CL-24"] = ["@mimeCode"],
        ["BR-CL-25"] = ["@schemeID"],
        ["BR-CL-26"] = ["@schemeID"],
    };

    // Regeln, fuer die nur die Position der gemeldeten Zeile gezeigt wird.
    private static readonly HashSet<string> NurPosition = new(StringComparer.Ordinal)
    {
        "BR-21",
        "BR-22",
        "BR-23",
        "BR-24",
        "BR-25",
        "BR-26",
        "BR-54", "BR-64", "BR-65",
        "BR-41",
        "BR-42",
        "BR-43",
        "BR-44",
        "BR-CO-23",
        "BR-CO-24",
        "BR-CO-04",
        "BR-CO-20",
        "BR-S-05", "BR-Z-05", "BR-E-05", "BR-AE-05", "BR-IC-05", "BR-G-05", "BR-O-05", "BR-AF-05", "BR-AG-05",
    };

    // Übersetzt (lazy, einmal je Syntax + Regel).
    private static readonly Dictionary<(En16931Syntax, string), XPath.XpAusdruck?[]> Uebersetzt = [];

    // Summe der Positionen und Zu-/Abschlaege je Steuerkategorie (CII).
    private static string Kategorie(string code) =>
        "round((sum(/rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:IncludedSupplyChainTradeLineItem/" +
        "ram:SpecifiedLineTradeSettlement[ram:ApplicableTradeTax/ram:CategoryCode = '" + code +
        "']/ram:SpecifiedTradeSettlementLineMonetarySummation/xs:decimal(ram:LineTotalAmount))" +
        " + sum(" + CiiHts + "/ram:SpecifiedTradeAllowanceCharge[ram:ChargeIndicator/udt:Indicator = 'true'" +
        " and ram:CategoryTradeTax/ram:CategoryCode = '" + code + "']/xs:decimal(ram:ActualAmount))" +
        " - sum(" + CiiHts + "/ram:SpecifiedTradeAllowanceCharge[ram:ChargeIndicator/udt:Indicator = 'false'" +
        " and ram:CategoryTradeTax/ram:CategoryCode = '" + code + "']/xs:decimal(ram:ActualAmount))) * 100) div 100";

    // Summe der Positionen und Zu-/Abschlaege je Steuerkategorie (UBL).
    private static string UblKategorie(string code) =>
        "sum(" + UblZeilen + "[cac:Item/cac:ClassifiedTaxCategory/normalize-space(cbc:ID) = '" + code +
        "']/xs:decimal(cbc:LineExtensionAmount))" +
        " + sum(/*/cac:AllowanceCharge[cbc:ChargeIndicator = true()][cac:TaxCategory/normalize-space(cbc:ID) = '" + code + "']/" +
        "xs:decimal(cbc:Amount))" +
        " - sum(/*/cac:AllowanceCharge[cbc:ChargeIndicator = false()][cac:TaxCategory/normalize-space(cbc:ID) = '" + code + "']/" +
        "xs:decimal(cbc:Amount))";

    /// <summary>Bis zu vier Werte zur gemeldeten Regel; nicht ermittelbare Werte sind «—».</summary>
    public static object[] Fuer(string regel, En16931Syntax syntax, XPath.XpDokument dokument, XObject knoten, int? position)
    {
        // Four slots, each starting as an em dash. Every return path hands back this array, and
        // any expression past the fourth is never evaluated because the loop stops at the array
        // length.
        var b = new object[] { "\u2014", "\u2014", "\u2014", "\u2014" };
        // Position-only rules are checked before the tables, so such a rule shows only the
        // position in slot 0, with dashes in the other slots.
        if (NurPosition.Contains(regel))
        {
            // A null position keeps the dash; position 3 becomes "3".
            b[0] = position?.ToString() ?? "\u2014";
            return b;
        }
        // Any syntax other than Cii uses the UBL table. An unlisted rule returns four dashes
        // without parsing anything.
        if (!(syntax == En16931Syntax.Cii ? Cii : Ubl).TryGetValue(regel, out var teilstrings)) return b;

        XPath.XpAusdruck?[] ausdruecke;
        // Uebersetzt is a plain Dictionary shared by all calls, so the lookup and the insert both
        // happen under its lock. Evaluation below runs outside the lock on the cached array.
        lock (Uebersetzt)
        {
            // Parsing happens only on the first request for this syntax and rule; later calls
            // reuse the stored array.
            if (!Uebersetzt.TryGetValue((syntax, regel), out ausdruecke!))
            {
                // The namespace set of the same syntax is passed to the parser so that the
                // prefixes in the strings can be resolved.
                var ns = (syntax == En16931Syntax.Cii ? En16931Regelsatz.Cii : En16931Regelsatz.Ubl).Namensraeume;
                // The placeholder is compared by value and stored as null, so the cached array
                // keeps the slot order of the table entry.
                ausdruecke = teilstrings.Select(a => a == P
                    ? null
                    : XpParser.Lies(a, ns)).ToArray();
                // If Lies throws, the exception leaves the lock before this line, nothing is
                // stored and the next call parses again.
                Uebersetzt[(syntax, regel)] = ausdruecke;
            }
        }
        // Context position and size are both 1 and no variables are bound, so the line position
        // argument is invisible to the expressions and only fills placeholder slots.
        var kontext = new XpKontext(knoten, 1, 1, dokument, null, false);
        for (var i = 0; i < ausdruecke.Length && i < b.Length; i++)
        {
            // A null entry is the placeholder: it takes the line position, or a dash when none was
            // given.
            if (ausdruecke[i] is null) { b[i] = position?.ToString() ?? "—"; continue; }
            // Only XpFehler is caught: it sets this slot to a dash and the remaining slots are
            // still evaluated, while other exceptions leave the method.
            try
            {
                // Each result item is atomized, turned into text and normalized, and items that
                // end up empty are dropped, so an element without content counts as no value.
                var werte = ausdruecke[i]!.Werte(kontext)
                    .Select(w => Xp.Normal(Xp.AlsText(Xp.Atom(w))))
                    .Where(a => a.Length > 0)
                    .ToList();
                // Several values are joined with a comma and a space, so two currency codes give
                // "EUR, USD"; with none the slot keeps the dash.
                b[i] = werte.Count == 0 ? "\u2014" : string.Join(", ", werte);
            }
            catch (XpFehler) { b[i] = "\u2014"; }
        }
        // Every slot holds a string even though the array type is object.
        return b;
    }
}
