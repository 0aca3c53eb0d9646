using System;
using System.Linq;

namespace BribeRio.SharedModels.Licensing
{
    /// <summary>
    /// Aufgeschluesselte Kosten einer Lizenz je Abbuchung, als Ergebnis von <see cref="KostenRechner.Berechne"/>.
    /// </summary>
    public sealed class Kostenaufstellung
    {
        /// <summary>Die Anzahl Benutzer, fuer die die Kosten berechnet wurden.</summary>
        public int AnzahlBenutzer { get; init; }

        /// <summary>Die im Tarif inklusiven Benutzer, die kostenfrei sind.</summary>
        public int InklusiveBenutzer { get; init; }

        /// <summary>Die Anzahl Benutzer, die mehr genutzt werden als inklusiv.</summary>
        public int ZusatzBenutzer { get; init; }

        /// <summary>Der Grundpreis des Tarifs.</summary>
        public decimal Grundpreis { get; init; }

        /// <summary>Die Kosten der Zusatzbenutzer.</summary>
        public decimal Zusatzkosten { get; init; }

        /// <summary>Die Gesamtkosten je Monat.</summary>
        public decimal GesamtMonatlich { get; init; }

        /// <summary>Die Gesamtkosten je Jahr.</summary>
        public decimal GesamtJaehrlich { get; init; }

        /// <summary>Die Waehrung.</summary>
        public string Waehrung { get; init; } = "EUR";

        /// <summary>True bei einem individuellen Tarif, fuer den ein Angebot angefordert wird.</summary>
        public bool IstIndividuell { get; init; }
    }

    /// <summary>
    /// Reine Rechenregel, wie sich die Kosten einer Lizenz aus Grundpreis, inklusiven Benutzern
    /// und Aufpreis fuer Zusatzbenutzer ergeben. Bewusst frei von der Datenbank, damit sie
    /// geprueft werden kann.
    /// </summary>
    public static class KostenRechner
    {
        /// <summary>
        /// Berechnet die Kosten einer Lizenz je Abbuchung.
        ///
        /// Die Regel: Zusatzbenutzer sind die Benutzer, die das Inklusiv-Kontingent des Tarifs
        /// uebersteigen, sie werden mit dem Aufpreis je Stueck berechnet, und die Kosten ergeben
        /// sich aus Grundpreis plus Zusatzbenutzern mal Aufpreis. Liegt die Benutzerzahl unter
        /// dem Inklusiv-Kontingent oder sind keine Benutzer angegeben, ist es Grundpreis, ohne
        /// Zusatzkosten.
        ///
        /// Ein individueller Tarif hat keine feste Preisformel; fuer ihn
        /// liefert der Rechner keine Kosten, stattdessen ist <see cref="Kostenaufstellung.IstIndividuell"/> gesetzt.
        /// </summary>
        /// <param name="tarif">Der Umfang des Tarifs.</param>
        /// <param name="anzahlBenutzer">Die genutzten Benutzer.</param>
        public static Kostenaufstellung Berechne(BribeRio.SharedModels.Licensing.Dtos.LizenzUmfangDto tarif, int anzahlBenutzer)
        {
            if (tarif == null)
                throw new ArgumentNullException(nameof(tarif));

            // A negative user count is treated as zero.
            var benutzer = Math.Max(0, anzahlBenutzer);
            // A blank currency falls back to EUR, matching the Kostenaufstellung default.
            var waehrung = string.IsNullOrWhiteSpace(tarif.Waehrung) ? "EUR" : tarif.Waehrung;

            // Every amount is 0 here. Callers must check IstIndividuell rather than show 0 as a
            // price.
            if (tarif.IstIndividuell)
            {
                return new Kostenaufstellung
                {
                    AnzahlBenutzer = benutzer,
                    InklusiveBenutzer = tarif.InklusiveBenutzer,
                    ZusatzBenutzer = 0,
                    Grundpreis = 0m,
                    Zusatzkosten = 0m,
                    GesamtMonatlich = 0m,
                    GesamtJaehrlich = 0m,
                    Waehrung = waehrung,
                    IstIndividuell = true,
                };
            }

            // Only users above the included quota cost extra. At or below the quota, zusatz is 0.
            var zusatz = Math.Max(0, benutzer - tarif.InklusiveBenutzer);

            // Each step is rounded to cents. With a base of 29.90, 3 included users, 5 users and
            // 9.95 each, the result is zusatz 2, 19.90 extra, 49.80 monthly and 597.60 yearly.
            var grundpreis = Runde(tarif.GrundpreisMonatlich);
            var zusatzkosten = Runde(zusatz * tarif.PreisJeWeiteremBenutzer);
            var monatlich = Runde(grundpreis + zusatzkosten);
            // Yearly is derived from the rounded monthly total, so it is always exactly twelve
            // times the monthly figure shown.
            var jaehrlich = Runde(monatlich * 12m);

            return new Kostenaufstellung
            {
                AnzahlBenutzer = benutzer,
                InklusiveBenutzer = tarif.InklusiveBenutzer,
                ZusatzBenutzer = zusatz,
                Grundpreis = grundpreis,
                Zusatzkosten = zusatzkosten,
                GesamtMonatlich = monatlich,
                GesamtJaehrlich = jaehrlich,
                Waehrung = waehrung,
                IstIndividuell = false,
            };
        }

        /// <summary>
        /// AwayFromZero turns 0.005 into 0.01, whereas the default banker's rounding would give
        /// 0.00.
        /// </summary>
        private static decimal Runde(decimal wert) => Math.Round(wert, 2, MidpointRounding.AwayFromZero);
    }
}
