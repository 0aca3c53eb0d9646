/*
 * Computes a line's quantity, unit price, net, tax and gross from one anchor value, rounding
 * totals to cents and the unit price to four places. AusZeile and the checks below infer from a
 * stored line whether its gross or its net was the leading value, then recompute through Rechne.
 */
namespace BribeRio.SharedModels.Buchhaltung
{
    public static class BelegZeilenBetrag
    {
        private static decimal Round2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
        private static decimal Round4(decimal v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Out-of-range rates are pinned, so -5 computes as 0 and 150 as 100.
        /// </summary>
        private static decimal Klemme(decimal ustProzent) =>
            ustProzent < 0m ? 0m :
            ustProzent > 100m ? 100m :
            ustProzent;

        public static BelegZeilenWerte Rechne(
            BelegZeilenAnker anker,
            decimal ankerWert,
            decimal menge,
            decimal ustProzent)
        {
            // Negative quantities compute as 0.
            var m = menge < 0m ? 0m : menge;
            var satz = Klemme(ustProzent);
            decimal zeilenNetto;
            decimal zeilenUst;
            // The tax is the remainder, so net plus tax equals the rounded gross exactly; e.g.
            // 119.00 at 19 % gives net 100.00 and tax 19.00.
            if (anker == BelegZeilenAnker.ZeilenBrutto)
            {
                var brutto = Round2(ankerWert);
                zeilenNetto = Round2(brutto / (1m + satz / 100m));
                zeilenUst = brutto - zeilenNetto;
            }
            else
            {
                // E.g. unit net 2.50 × 3 = 7.50; 19 % tax 1.425 rounds to 1.43, gross 8.93.
                zeilenNetto = anker == BelegZeilenAnker.EinzelNetto
                    ? Round2(ankerWert * m)
                    : Round2(ankerWert);
                zeilenUst = Round2(zeilenNetto * satz / 100m);
            }

            // With zero quantity the unit price is 0, avoiding division by zero.
            var einzel = anker == BelegZeilenAnker.EinzelNetto
                ? Round4(ankerWert)
                : m > 0m ? Round4(zeilenNetto / m) : 0m;
            return new BelegZeilenWerte(m, einzel, zeilenNetto, satz, zeilenUst, zeilenNetto + zeilenUst);
        }

        /// <summary>
        /// A null line yields all-zero values.
        /// </summary>
        public static BelegZeilenWerte AusZeile(BelegEntryLine? zeile)
        {
            if (zeile is null)
            {
                return Rechne(BelegZeilenAnker.ZeilenNetto, 0m, 0m, 0m);
            }

            return IstBruttogefuehrt(zeile)
                ? Rechne(BelegZeilenAnker.ZeilenBrutto, zeile.Brutto, zeile.menge, zeile.UstProzent)
                : Rechne(BelegZeilenAnker.ZeilenNetto, zeile.Netto, zeile.menge, zeile.UstProzent);
        }

        public static bool NettoAusBruttoAbgeleitet(BelegEntryLine? zeile)
        {
            if (zeile is null)
            {
                return false;
            }

            // Bei 0 % stimmen Netto und Brutto ohnehin überein, das sagt also nichts über den Ursprung aus
            var satz = zeile.UstProzent;
            // Rates outside (0, 100] never count as derived.
            if (satz <= 0m || satz > 100m)
            {
                return false;
            }

            // True when the stored net matches the gross with tax divided out, rounded to cents.
            return Round2(zeile.Brutto / (1m + satz / 100m)) == Round2(zeile.Netto);
        }

        public static bool IstBruttogefuehrt(BelegEntryLine zeile)
        {
            if (!NettoAusBruttoAbgeleitet(zeile))
            {
                return false;
            }

            var netto = Round2(zeile.Netto);
            // Gross-led only if recomputing gross from net would change it. E.g. gross 0.09 at 19
            // %: net 0.08, tax 0.0152 rounds to 0.02, giving 0.10, so the line is gross-led. Gross
            // 10.00 gives 8.40 + 1.60 = 10.00 and stays net-led.
            return zeile.Brutto != netto + Round2(netto * zeile.UstProzent / 100m);
        }

        public static bool BruttoPasstZuNettoUndSatz(BelegEntryLine? zeile)
        {
            // Null counts as consistent; otherwise the stored gross must equal the recomputed
            // gross exactly, so a gross-led line with at most two decimals passes.
            return zeile is null || zeile.Brutto == AusZeile(zeile).ZeilenBrutto;
        }
    }
}
