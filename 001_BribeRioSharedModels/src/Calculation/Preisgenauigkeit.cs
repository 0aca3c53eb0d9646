using System;
using System.Globalization;

namespace BribeRio.SharedModels.Calculation
{
    /// <summary>
    /// Preisgenauigkeit 4 Stellen: zentrale Rundungs- und
    /// Anzeigedisziplin für Stammsatzpreise. <see cref="AufCent"/> ist der kaufmännische
    /// Rundungspunkt auf zwei Nachkommastellen.
    /// </summary>
    public static class Preisgenauigkeit
    {
        /// <summary>Stammsatzpreise der Kundenpreisliste/Produktliste.</summary>
        public const int Stellen = 4;

        /// <summary>Anzeigeformat: min. Zwei, max. Vier Nachkommastellen.</summary>
        public const string AnzeigeFormat = "#,##0.00##";

        /// <summary>Eingabeformat im Kopieren/Einfügen-Slot (Parser der Feldeingabe).</summary>
        public const string EingabeFormat = "0.00##";

        /// <summary>Rundet auf 4 Nachkommastellen, kaufmännisch (Money-Rundung im Sinne
        /// der Rechenregel).</summary>
        public static decimal RundePreis(decimal wert)
        {
            // Midpoints round away from zero in both directions. Example: 1.23455 gives 1.2346,
            // and -1.23455 gives -1.2346.
            return decimal.Round(wert, Stellen, MidpointRounding.AwayFromZero);
        }

        /// <summary>Rundet auf Cent — Formel unverändert: vorhandene
        /// Preise nicht umtriggern.</summary>
        public static decimal AufCent(decimal wert)
        {
            // Example: 2.345 gives 2.35.
            return decimal.Round(wert, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>Formatiert einen Preis für die Anzeige mit mindestens zwei und
        /// höchstens vier Nachkommastellen, gebunden an
        /// den <paramref name="kultur"/> als Dezimaltrennzeichen-Quelle.</summary>
        public static string Formatiere(decimal wert, IFormatProvider kultur)
        {
            // The value is rounded first so the "##" part of the format never rounds on its own.
            // Example: 1234.5 shows as 1,234.50 with the invariant culture.
            decimal wertGerundet = RundePreis(wert);

            // A null culture falls back to the invariant culture, which uses a period as the
            // decimal separator.
            return wertGerundet.ToString(
                AnzeigeFormat,
                kultur ?? CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Präzisions-Wahl: formatiert den über <see cref="RundeFuerZeile"/>
        /// gewählten Preis im Anzeigeformat.
        /// </summary>
        public static string FormatiereFuerZeile(decimal wert, decimal menge, IFormatProvider kultur)
        {
            decimal wertGerundet = RundeFuerZeile(wert, menge);

            return wertGerundet.ToString(
                AnzeigeFormat,
                kultur ?? CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Der auf die <b>wenigsten</b> Nachkommastellen (2 oder 3) gerundete
        /// Preis, bei dem <c>Round(kandidat × menge, 2)</c> denselben Zeilenbetrag liefert wie
        /// der ungerundete Preis; sonst der auf 4 Stellen gerundete Preis.
        /// </summary>
        public static decimal RundeFuerZeile(decimal wert, decimal menge)
        {
            // This two-argument overload rounds midpoints to even. The comparison in the loop uses
            // the same overload, so both sides match.
            decimal zielBetrag = decimal.Round(wert * menge, 2);
            // Only 2 and 3 decimal places are tried, because Stellen is 4.
            for (int stellen = 2; stellen < Stellen; stellen++)
            {
                decimal kandidat = decimal.Round(wert, stellen, MidpointRounding.AwayFromZero);
                // Example: 1.2345 × 2 gives a target of 2.47. 1.23 gives 2.46, but 1.235 gives
                // 2.47, so 1.235 is returned. With a quantity of 0, the two-decimal price always
                // matches.
                if (decimal.Round(kandidat * menge, 2) == zielBetrag)
                {
                    return kandidat;
                }
            }

            return RundePreis(wert);
        }
    }
}
