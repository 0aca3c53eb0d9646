using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BribeRio.SharedModels.Calculation;

namespace BribeRio.SharedModels.Positionen
{
    /// <summary>
    /// Formate für die Anzeigeschicht; die Texte selbst liefert die Oberfläche.
    /// </summary>
    public static class BelegKonditionenText
    {
        /// <summary>
        /// Shown when there is nothing to display, instead of an empty string.
        /// </summary>
        public const string Leer = "—";

        /// <summary>15 → „15 %", 7,5 → „7,5 %".</summary>
        public static string Satz(decimal satz, CultureInfo kultur) =>
            satz.ToString("0.##", kultur) + " %";

        /// <summary>Betrag mit zwei Nachkommastellen und Eurozeichen.</summary>
        public static string Betrag(decimal betrag, CultureInfo kultur) =>
            betrag.ToString("N2", kultur) + " €";

        /// <summary>Rabatt als Abzug: „−30,00 €".</summary>
        public static string Abzug(decimal betrag, CultureInfo kultur) => "−" + Betrag(Math.Abs(betrag), kultur);

        /// <summary>Einzelner steuerfreier Satz → „0 % · Kategorie"; alles andere verdichtet auf die Sätze.</summary>
        public static string MwStKurz(IReadOnlyList<MwStAnteil>? anteile, Func<TaxCategory, string?> kategorieKurz, CultureInfo kultur)
        {
            // Null and empty both yield the placeholder.
            if (anteile is null || anteile.Count == 0)
                return Leer;

            // The category suffix is added only when the category callback returns text; null
            // falls through to the plain rate list.
            if (anteile.Count == 1 && anteile[0].IstSteuerfrei
                && kategorieKurz(anteile[0].Kategorie) is { } kurz)
            {
                return Satz(anteile[0].Satz, kultur) + " · " + kurz;
            }

            return string.Join(" · ", anteile.Select(a => Satz(a.Satz, kultur)));
        }
    }
}
