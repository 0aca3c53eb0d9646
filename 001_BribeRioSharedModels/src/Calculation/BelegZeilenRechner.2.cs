/*
 * Turns one invoice or quote line into rounded amounts. It takes the unit price from the field
 * that matches the price mode, or from the other field when the preferred one is not positive, and
 * converts between net and gross using the line's rate. It then rounds the line totals, applies
 * the percentage discount and derives VAT. The raw-value overload and the display extension both
 * delegate to or read this result.
 */
using System;

namespace BribeRio.SharedModels.Calculation;

/// <summary>
/// Kanonischer Rechner für Beleg- und Angebotszeilen.
/// </summary>
public static class BelegZeilenRechner
{
    public static BelegZeilenBetrag Berechne(InvoiceCalculationLine line, bool nettoPreise)
    {
        if (line == null) throw new ArgumentNullException(nameof(line));

        decimal menge = line.Menge;
        decimal steuersatz = line.UmsatzsteuerProzent / 100m;

        decimal netto;
        decimal brutto;

        // For VAT-free lines no conversion happens; the mode only picks which price field is used,
        // and net equals gross.
        if (TaxCategoryHelper.IsVatFree(line.Category, line.UmsatzsteuerProzent))
        {
            netto = nettoPreise ? line.EinzelpreisNetto : line.EinzelpreisBrutto;
            brutto = netto;
        }
        else if (nettoPreise)
        {
            // Im Netto-Modus stammt der Preis bevorzugt aus EinzelpreisNetto.
            // Nur wenn netto fehlt, aber brutto vorhanden ist, wird brutto in netto zurückgerechnet.
            if (line.EinzelpreisNetto > 0 || line.EinzelpreisBrutto <= 0)
            {
                netto = line.EinzelpreisNetto;
                brutto = netto * (1m + steuersatz);
            }
            else
            {
                brutto = line.EinzelpreisBrutto;
                netto = brutto / (1m + steuersatz);
            }
        }
        else
        {
            // Im Brutto-Modus stammt der Preis bevorzugt aus EinzelpreisBrutto.
            // Nur wenn brutto fehlt, aber netto vorhanden ist, wird netto in brutto hochgerechnet.
            if (line.EinzelpreisBrutto > 0 || line.EinzelpreisNetto <= 0)
            {
                brutto = line.EinzelpreisBrutto;
                netto = brutto / (1m + steuersatz);
            }
            else
            {
                netto = line.EinzelpreisNetto;
                brutto = netto * (1m + steuersatz);
            }
        }

        // Totals are rounded to cents before the discount and again after it, so the discount
        // works on rounded amounts.
        decimal lineTotal = Math.Round(netto * menge, 2);
        decimal totalAmount = Math.Round(brutto * menge, 2);

        decimal b4Discount = totalAmount;
        decimal nDiscount = lineTotal;

        // Example: quantity 3, net 10, rate 19%, 10% discount gives gross unit 11.9, totals
        // 30.00/35.70, discounted 27.00/32.13, VAT 5.13.
        decimal discountMultiplier = 1m - (line.RabattProzent / 100m);

        lineTotal = Math.Round(lineTotal * discountMultiplier, 2);
        totalAmount = Math.Round(totalAmount * discountMultiplier, 2);

        // VAT is the difference of the rounded totals, so net plus VAT always equals gross
        // exactly.
        decimal vat = totalAmount - lineTotal;

        return new BelegZeilenBetrag(
            net: lineTotal,
            vat: vat,
            brutto: totalAmount,
            nettoVorRabatt: nDiscount - lineTotal,
            rabatt: b4Discount - totalAmount,
            einzelNetto: netto,
            einzelBrutto: brutto);
    }

    public static BelegZeilenBetrag Berechne(decimal menge, decimal einzelpreisNetto, decimal einzelpreisBrutto, decimal rabattProzent, decimal steuersatz, bool nettoPreise)
    {
        // Builds a line whose category is resolved from the rate alone and tags it with a fixed
        // source label.
        return Berechne(new InvoiceCalculationLine
        {
            Menge = menge,
            EinzelpreisNetto = einzelpreisNetto,
            EinzelpreisBrutto = einzelpreisBrutto,
            RabattProzent = rabattProzent,
            UmsatzsteuerProzent = steuersatz,
            Category = InvoiceLineMapper.ResolveCategoryFromRate(steuersatz),
            Quelle = "Korrekturrechner"
        }, nettoPreise);
    }

    /// <summary>
    /// Picks the gross or net total for display according to the mode flag.
    /// </summary>
    public static decimal Anzeigebetrag(this BelegZeilenBetrag betrag, bool bruttoModus)
    {
        return bruttoModus ? betrag.Brutto : betrag.Netto;
    }
}
