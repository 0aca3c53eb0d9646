using System;

namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>
    /// Abgeleitete Werte einer Beleg-Erfassungszeile – netto, brutto und USt sind nach
    /// kaufmännischer Rundung gerechnet, jeder Lauf ergibt dieselben Werte.
    /// </summary>
    /// <param name="Menge">Wirksame Menge (eine negative Menge wird zu 0 geklemmt).</param>
    /// <param name="StueckpreisNetto">Netto-Stückpreis, auf vier Stellen gerundet.</param>
    /// <param name="ZeilenNetto">Zeilennetto, auf zwei Stellen gerundet.</param>
    /// <param name="UstProzent">Zeilensatz, auf den Bereich 0–100 geklemmt.</param>
    /// <param name="UstBetrag">USt-Betrag, auf zwei Stellen gerundet.</param>
    /// <param name="ZeilenBrutto">ZeilenNetto + UstBetrag.</param>
    public readonly record struct BelegZeilenWerte(
        decimal Menge,
        decimal StueckpreisNetto,
        decimal ZeilenNetto,
        decimal UstProzent,
        decimal UstBetrag,
        decimal ZeilenBrutto);

    /// <summary>
    /// Amounts are rounded half away from zero to cents and unit prices to four places.
    /// ZeilenBrutto is always the sum of the rounded net and VAT.
    /// </summary>
    public static class BelegZeilenBetrag
    {
        /// <summary>
        /// Kaufmännische Rundung auf zwei Stellen (Beträge, USt) und vier Stellen (Stückpreis).
        /// </summary>
        private static decimal Round2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

        private static decimal Round4(decimal v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);

        private static decimal Klemme(decimal ustProzent) => Math.Min(100m, Math.Max(0m, ustProzent));

        /// <summary>
        /// Rechnet Netto/USt/Brutto je Zeile aus der führenden Spalte <paramref name="anker"/>
        /// und der Menge: beim Stückpreis ist Netto = Stückpreis × Menge, bei
        /// <see cref="BelegZeilenAnker.ZeilenNetto"/> ist der Stückpreis Netto ÷ Menge, bei
        /// <see cref="BelegZeilenAnker.ZeilenBrutto"/> wird das Netto aus dem Brutto zurückgerechnet.
        /// </summary>
        public static BelegZeilenWerte Rechne(
            BelegZeilenAnker anker,
            decimal ankerWert,
            decimal menge,
            decimal ustProzent)
        {
            // A negative quantity becomes 0, so a unit-price-led line then has a net of 0.
            decimal mengeArbeit = menge < 0 ? 0m : menge;
            // A rate of 120 becomes 100, and one of -5 becomes 0.
            decimal ustSatz = Klemme(ustProzent);
            decimal netto;
            decimal ust;
            if (anker == BelegZeilenAnker.ZeilenBrutto)
            {
                // Brutto führt: Netto wird aus dem gerundeten Brutto zurückgerechnet, die USt
                // ergibt sich als Rest, damit Netto + USt das Brutto auf den Cent trifft.
                decimal brutto = Round2(ankerWert);
                // At 19 %, gross 10.00 gives 10.00 / 1.19 = 8.4033…, so the net is 8.40 and the
                // VAT 1.60. After clamping the divisor is at least 1.
                netto = Round2(brutto / (1m + ustSatz / 100m));
                ust = brutto - netto;
            }
            else
            {
                // When the line net leads, quantity does not touch the net; it only shapes the
                // derived unit price.
                netto = anker == BelegZeilenAnker.Stueckpreis
                    ? Round2(ankerWert * mengeArbeit)
                    : Round2(ankerWert);
                // VAT is rounded from the already rounded net: 8.40 at 19 % is 1.596, booked as
                // 1.60.
                ust = Round2(netto * ustSatz / 100m);
            }

            // Without a positive quantity the unit price is 0 instead of a division by zero. Net
            // 10.00 over quantity 3 gives 3.3333.
            decimal stueckpreis = anker == BelegZeilenAnker.Stueckpreis
                ? Round4(ankerWert)
                : mengeArbeit > 0m ? Round4(netto / mengeArbeit) : 0m;

            return new BelegZeilenWerte(mengeArbeit, stueckpreis, netto, ustSatz, ust, netto + ust);
        }

        /// <summary>Rechnet die Werte einer Erfassungszeile; ohne Zeile ergeben sich Nullwerte.</summary>
        public static BelegZeilenWerte AusZeile(BelegEntryLine? zeile)
        {
            if (zeile == null)
            {
                // All values are then zero.
                return Rechne(BelegZeilenAnker.ZeilenNetto, 0m, 0m, 0m);
            }

            // This check comes before the gross-led check, so an accepted printed VAT always makes
            // the line net-led.
            if (HatUstLautBeleg(zeile))
            {
                // Eine als im Beleg gedruckt geltende USt gilt vor der Neurechnung.
                return MitUstLautBeleg(zeile.Netto, zeile.menge, zeile.UstProzent, zeile.Ust);
            }

            return IstBruttogefuehrt(zeile)
                ? Rechne(BelegZeilenAnker.ZeilenBrutto, zeile.Brutto, zeile.menge, zeile.UstProzent)
                : Rechne(BelegZeilenAnker.ZeilenNetto, zeile.Netto, zeile.menge, zeile.UstProzent);
        }

        /// <summary>
        /// True, wenn das Netto der Erfassungszeile dem auf zwei Stellen gerundeten Wert
        /// Brutto ÷ (1 + Satz/100) entspricht, bei einem Satz über 0 bis 100 %. Zeilen ohne
        /// Satz und Zeilen mit einer USt laut Beleg gelten nie als abgeleitet.
        /// </summary>
        public static bool NettoAusBruttoAbgeleitet(BelegEntryLine? zeile)
        {
            if (zeile == null)
            {
                return false;
            }

            // Eine zugelassene USt laut Beleg führt das Feld.
            if (HatUstLautBeleg(zeile))
            {
                return false;
            }

            decimal satz = zeile.UstProzent;
            // The rate is not clamped here. Outside the range above 0 up to 100 the line never
            // counts as gross-derived.
            if (satz <= 0m || satz > 100m)
            {
                return false;
            }

            return Round2(zeile.Brutto / (1m + satz / 100m)) == Round2(zeile.Netto);
        }

        /// <summary>
        /// True, wenn das Netto aus dem Brutto abgeleitet ist und das gespeicherte Brutto
        /// nicht schon dem gerundeten Netto zuzüglich der daraus gerechneten USt entspricht –
        /// nur dann ergibt die Rechnung vom Brutto her andere Werte als vom Netto her.
        /// </summary>
        public static bool IstBruttogefuehrt(BelegEntryLine? zeile)
        {
            // Abgeleitetes Netto ist notwendig, nicht hinreichend.
            if (!NettoAusBruttoAbgeleitet(zeile))
            {
                return false;
            }

            // The null-forgiving access holds because NettoAusBruttoAbgeleitet returns false for
            // null. At 100 %, gross 0.03 gives net 0.015, rounded to 0.02, and VAT 0.02. The
            // net-led gross would then be 0.04, so the line is gross-led. The stored gross is
            // compared unrounded.
            decimal netto = Round2(zeile!.Netto);
            return zeile.Brutto != netto + Round2(netto * zeile.UstProzent / 100m);
        }

        /// <summary>
        /// True, wenn das gespeicherte Brutto dem aus der Zeile gerechneten Brutto entspricht;
        /// ohne Zeile ebenfalls true.
        /// </summary>
        public static bool BruttoPasstZuNettoUndSatz(BelegEntryLine zeile)
        {
            // This is an exact decimal comparison, so a stored gross off by one cent does not
            // match.
            return zeile == null || zeile.Brutto == AusZeile(zeile).ZeilenBrutto;
        }

        /// <summary>
        /// Spielraum, in dem die eingetragene USt noch als im Beleg gedruckt gilt: mindestens
        /// 50 Cent, bei größeren Beträgen 5 % der gerechneten USt.
        /// </summary>
        public static decimal UstLautBelegSpielraum(decimal berechneteUst)
        {
            // The 5 % share only exceeds the 50-cent floor above a computed VAT of 10.00. For
            // example, 19.00 allows 0.95.
            return Math.Max(0.50m, Math.Abs(berechneteUst) * 0.05m);
        }

        /// <summary>
        /// True, wenn die eingetragene USt als im Beleg gedruckt gelten kann: der Satz liegt
        /// über 0 bis 100 %, der Betrag hat höchstens zwei Nachkommastellen, dasselbe Vorzeichen
        /// wie das Netto und weicht von der Rechnung aus Netto und Satz höchstens einen Cent
        /// oder innerhalb von <see cref="UstLautBelegSpielraum"/> ab, wobei der daraus
        /// gerechnete Satz höchstens zwei Prozentpunkte vom eingetragenen Satz abweicht.
        /// </summary>
        public static bool UstLautBelegZulaessig(decimal netto, decimal ustProzent, decimal ust)
        {
            if (ustProzent <= 0m || ustProzent > 100m)
            {
                return false;
            }

            // Mehr als zwei Nachkommastellen sind kein gedruckter Betrag.
            if (Round2(ust) != ust)
            {
                return false;
            }

            decimal nettoArbeit = Round2(netto);

            // Dasselbe Vorzeichen, wo beides vorhanden ist: USt = Netto x Satz ist nie
            // umgekehrt.
            if (ust != 0m && nettoArbeit != 0m && Math.Sign(ust) != Math.Sign(nettoArbeit))
            {
                return false;
            }

            // Net 100.00 at 19 % computes 19.00. A printed 19.50 deviates by 0.50, within 0.95,
            // and implies 19.5 %, so it is accepted. A printed 20.00 deviates by 1.00 and is
            // rejected.
            decimal gerechnet = Round2(nettoArbeit * ustProzent / 100m);
            decimal abweichung = Math.Abs(ust - gerechnet);

            // Bis zu einem Cent Abweichung gelten gedruckt und gerechnet gleich.
            if (abweichung <= 0.01m)
            {
                return true;
            }

            // A zero net would leave the implied rate below undefined, so then only a one-cent
            // deviation is accepted.
            if (abweichung > UstLautBelegSpielraum(gerechnet) || nettoArbeit == 0m)
            {
                return false;
            }

            // Die Abweichung, in einen Satz umgerechnet, darf höchstens zwei Prozentpunkte betragen.
            decimal ustProzentAusUst = ust / nettoArbeit * 100m;
            return Math.Abs(ustProzentAusUst - ustProzent) <= 2m;
        }

        /// <summary>True, wenn die Erfassungszeile eine als im Beleg gedruckt geltende USt trägt.</summary>
        public static bool HatUstLautBeleg(BelegEntryLine zeile)
        {
            // Only entries flagged UstManuell are considered. Without the flag, AusZeile
            // recomputes the VAT.
            return zeile != null && zeile.UstManuell && UstLautBelegZulaessig(zeile.Netto, zeile.UstProzent, zeile.Ust);
        }

        /// <summary>
        /// Wie <see cref="Rechne(BelegZeilenAnker,decimal,decimal,decimal)"/> vom Zeilennetto
        /// aus, nur ersetzt der eingetragene Betrag die gerechnete USt – Brutto ist dann Netto
        /// zuzüglich des gedruckten Betrags.
        /// </summary>
        public static BelegZeilenWerte MitUstLautBeleg(decimal netto, decimal menge, decimal ustProzent, decimal ust)
        {
            BelegZeilenWerte werte = Rechne(BelegZeilenAnker.ZeilenNetto, netto, menge, ustProzent);
            // The result keeps the entered rate, clamped, not the rate implied by the printed VAT.
            decimal arbeitUst = Round2(ust);
            return werte with { UstBetrag = arbeitUst, ZeilenBrutto = werte.ZeilenNetto + arbeitUst };
        }
    }
}
