using System;

namespace BribeRio.SharedModels.Calculation
{
    /// <summary>
    /// Ergebnis der Zeilenberechnung: Netto, Umsatzsteuer und Brutto der Position, die
    /// Rabattbeträge netto und brutto sowie die Einzelpreise netto und brutto.
    /// </summary>
    public readonly record struct BelegZeilenBetrag(
        decimal Netto,
        decimal Ust,
        decimal Brutto,
        decimal RabattNetto,
        decimal RabattBrutto,
        decimal StueckNetto,
        decimal StueckBrutto);

    /// <summary>
    /// Reine Rechenfunktionen für Belegzeilen, ohne Seiteneffekte.
    /// </summary>
    public static class BelegZeilenRechner
    {
        /// <summary>
        /// Berechnet die Beträge einer Zeile. Bei umsatzsteuerfreien Zeilen gilt der Preis
        /// der erfassten Seite für Netto und Brutto. Sonst wird der Preis der erfassten Seite
        /// verwendet, sofern er positiv ist oder die andere Seite keinen positiven Preis hat,
        /// und die andere Seite über den Steuersatz hergeleitet.
        /// </summary>
        /// <returns>Netto/Ust/Brutto der Position nach Rabatt, die Rabattbeträge und die
        /// Einzelpreise.</returns>
        public static BelegZeilenBetrag Berechne(InvoiceCalculationLine line, bool nettoPreise)
        {
            if (line == null)
            {
                throw new ArgumentNullException(nameof(line));
            }

            var menge = line.Menge;
            // Percent to fraction: 19 becomes 0.19.
            var ratioFon = line.UmsatzsteuerProzent / 100m;

            decimal einzelpreisNetto;
            decimal einzelpreisBrutto;
            // Only the side chosen by nettoPreise is read here. A zero on that side stays zero
            // even if the other side is filled.
            if (TaxCategoryHelper.IsVatFree(line.Category, line.UmsatzsteuerProzent))
            {
                // Die Preisseite des eingegebenen Feldes gewinnt (keine hergeleiteten Werte).
                einzelpreisNetto = nettoPreise ? line.EinzelpreisNetto : line.EinzelpreisBrutto;
                einzelpreisBrutto = einzelpreisNetto;
            }
            else if (nettoPreise)
            {
                // The entered side wins unless it is zero or negative and the other side is
                // positive. Example at 19%: net 0 and gross 119 give net 100.
                if (line.EinzelpreisNetto > 0m || line.EinzelpreisBrutto <= 0m)
                {
                    einzelpreisNetto = line.EinzelpreisNetto;
                    einzelpreisBrutto = einzelpreisNetto * (1m + ratioFon);
                }
                else
                {
                    einzelpreisBrutto = line.EinzelpreisBrutto;
                    // Needs a rate other than -100, which would make the divisor zero and throw.
                    einzelpreisNetto = einzelpreisBrutto / (1m + ratioFon);
                }
            }
            else
            {
                if (line.EinzelpreisBrutto > 0m || line.EinzelpreisNetto <= 0m)
                {
                    einzelpreisBrutto = line.EinzelpreisBrutto;
                    einzelpreisNetto = einzelpreisBrutto / (1m + ratioFon);
                }
                else
                {
                    einzelpreisNetto = line.EinzelpreisNetto;
                    einzelpreisBrutto = einzelpreisNetto * (1m + ratioFon);
                }
            }

            // Positionssummen vor Rabatt, auf zwei Stellen gerundet.
            var stueckNetto = Math.Round(einzelpreisNetto * menge, 2);
            // Math.Round on decimal rounds half to even, so 2.345 becomes 2.34. Net and gross are
            // rounded separately.
            var stueckBrutto = Math.Round(einzelpreisBrutto * menge, 2);

            // Rabattbeträge als Differenz zwischen den Summen vor und nach Rabatt.
            var rabattNetto = stueckNetto;
            var rabattBrutto = stueckBrutto;
            var ratioFakt = decimal.One - line.RabattProzent / 100m;
            // The discount applies to the rounded totals. Example: 100.00 at 10% gives factor 0.9,
            // a total of 90.00 and a discount of 10.00. A discount over 100% makes the totals
            // negative.
            stueckNetto = Math.Round(stueckNetto * ratioFakt, 2);
            stueckBrutto = Math.Round(stueckBrutto * ratioFakt, 2);

            // VAT is the difference of the rounded totals, so Netto + Ust equals Brutto exactly.
            // Unit prices are returned unrounded: gross 10 at 19% gives a net of 8.4033…
            return new BelegZeilenBetrag(stueckNetto, stueckBrutto - stueckNetto, stueckBrutto,
                rabattNetto - stueckNetto, rabattBrutto - stueckBrutto, einzelpreisNetto, einzelpreisBrutto);
        }

        /// <summary>
        /// Berechnet eine Zeile aus Einzelwerten; die Kategorie wird aus dem Steuersatz
        /// abgeleitet.
        /// </summary>
        public static BelegZeilenBetrag Berechne(decimal menge, decimal einzelpreisNetto, decimal einzelpreisBrutto, decimal rabattProzent, decimal steuersatz, bool nettoPreise)
        {
            // Quelle is the same fixed value for every line built here.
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
        /// Der anzuzeigende Betrag: Brutto im Bruttomodus, sonst Netto.
        /// </summary>
        public static decimal Anzeigebetrag(this BelegZeilenBetrag betrag, bool bruttoModus)
            => bruttoModus ? betrag.Brutto : betrag.Netto;
    }
}
