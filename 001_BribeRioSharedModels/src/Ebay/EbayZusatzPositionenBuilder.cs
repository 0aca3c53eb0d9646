#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Positionen;

namespace BribeRio.SharedModels.Ebay;

/// <summary>
/// Baut aus einem eBay-Auftrag die zusätzlichen Positionen, die nicht im
/// Warenkorb liegen: Versandkosten und die von eBay einbehaltenen Steuern.
/// </summary>
public static class EbayZusatzPositionenBuilder
{
    /// <summary>
    /// Anzeigename der von eBay einbehaltenen Collect-and-Remit-Tax.
    /// </summary>
    public const string EbayUstBezeichnung = "Von eBay einbehaltene USt";

    /// <summary>
    /// Baut die Liste der eBay-Zusatzpositionen.
    /// </summary>
    /// <param name="order">Der eBay-Auftrag, aus dem die Zusatzpositionen extrahiert werden.</param>
    /// <param name="versandBrutto">Vom Aufrufer aufgelöste Brutto-Versandkosten.</param>
    /// <param name="waren">
    /// Die echten Auftragspositionen, auf die die Versandkosten anteilig
    /// aufgeteilt werden.
    /// </param>
    /// <param name="belegUst">Steuersatz des Belegs.</param>
    /// <param name="shippingService">Versandart.</param>
    public static List<Produkt> Build(
        OrderModel order,
        decimal versandBrutto,
        IEnumerable<Produkt> waren,
        decimal belegUst,
        string shippingService)
    {
        var result = new List<Produkt>();

        if (versandBrutto != 0m)
        {
            result.AddRange(VersandPositionBuilder.ErzeugeAnteile(
                waren, versandBrutto, belegUst, shippingService));
        }

        // The zero shipping amount makes the other overload add only the tax line. The shipping
        // shares above are therefore not added twice.
        result.AddRange(Build(order, decimal.Zero, belegUst, shippingService));

        return result;
    }

    /// <summary>
    /// This overload adds one undivided shipping line at its own rate. The collected tax line
    /// always comes after shipping.
    /// </summary>
    public static List<Produkt> Build(
        OrderModel order,
        decimal versandBrutto,
        decimal versandUst,
        string shippingService)
    {
        var result = new List<Produkt>();

        // Nur anlegen, wenn Versandkosten anfallen.
        if (versandBrutto != 0m)
        {
            result.Add(VersandPositionBuilder.Erzeuge(
                versandBrutto, versandUst, shippingService));
        }

        // US-Sales-Tax (Collect-and-Remit) ist eine durchlaufende Position
        // mit 0 % USt; IstMarkiert wird explizit gesetzt.
        decimal ebayUst = SumCollectAndRemitTaxes(order);
        // A zero or negative total adds no line.
        if (ebayUst > 0m)
        {
            // Gross equals net because the rate is 0 %.
            result.Add(new Produkt
            {
                ProduktID = 0,
                SelectedAnzahl = 1m,
                Einheit = "",
                ZeilentypEnum = Zeilentyp.Normal,
                Bezeichnung = EbayUstBezeichnung,
                UmsatzsteuerProzent = 0m,
                VerkaufspreisBrutto = ebayUst,
                VerkaufspreisNetto = ebayUst,
                IstMarkiert = true,
            });
        }

        return result;
    }

    /// <summary>
    /// Summiert alle Collect-and-Remit-Tax-Beträge über alle Auftragspositionen.
    /// Steuerjurisdiktion spielt für die Anzeige keine Rolle.
    /// </summary>
    public static decimal SumCollectAndRemitTaxes(OrderModel? order)
    {
        // A null order or null line list gives 0.
        if (order?.LineItems == null) return 0m;

        decimal total = 0m;
        foreach (var li in order.LineItems)
        {
            // Null entries are skipped at both levels.
            if (li?.EbayCollectAndRemitTaxes == null) continue;
            foreach (var t in li.EbayCollectAndRemitTaxes)
            {
                // Unreadable amounts count as 0, so they drop out of the sum silently.
                total += ParseMoney(t?.Amount?.Value);
            }
        }
        return total;
    }

    /// <summary>
    /// Liest einen Betrag aus einem eBay-Dezimalstring kulturunabhängig.
    /// Ein einzelnes Komma ohne Punkt wird als Dezimaltrennzeichen behandelt.
    /// Nicht lesbare Werte ergeben 0.
    /// </summary>
    private static decimal ParseMoney(string? s)
    {
        // Blank or null input gives 0.
        if (string.IsNullOrWhiteSpace(s)) return 0m;
        s = s.Trim();
        // Komma einzeln → als Dezimaltrennzeichen gegen Punkt tauschen
        if (s.IndexOf(',') >= 0 && s.IndexOf('.') < 0)
            s = s.Replace(",", ".");
        // A lone comma is always treated as the decimal separator: "12,50" becomes 12.50 and
        // "1,234" becomes 1.234. NumberStyles.Any also accepts a sign, surrounding white space and
        // thousands separators.
        return decimal.TryParse(s,
            System.Globalization.NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var out_) ? out_ : 0m;
    }
}
