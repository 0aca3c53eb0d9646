/*
 * Holds a yearly business evaluation. Each BwaPosition keeps twelve monthly amounts for one
 * category or account. BwaReport sums the positions in its income and expense lists into yearly
 * totals, an operating result and a return on sales. Every total is recomputed on each read, so
 * changing one month changes every figure built on it.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels
{
    public class BwaPosition
    {
        public string Kategorie { get; set; } = string.Empty;
        public string Kontonummer { get; set; } = string.Empty;
        public bool IstEinnahme { get; set; }

        public decimal[] Monate { get; set; } = new decimal[12];

        public decimal JahrGesamt
        {
            get
            {
                decimal summe = 0;
                for (int i = 0; i < 12; i++) summe += Monate[i];
                return summe;
            }
        }

        /// <summary>
        /// Months are 1-based: monat 1 reads index 0, and 0 or 13 throws IndexOutOfRangeException.
        /// </summary>
        public decimal GetMonat(int monat) => Monate[monat - 1];
        public void AddMonat(int monat, decimal betrag) => Monate[monat - 1] += betrag;
    }

    public class BwaMonatsSumme
    {
        public int Monat { get; set; }
        public decimal Einnahmen { get; set; }
        public decimal Ausgaben { get; set; }
        public decimal Ergebnis => Einnahmen - Ausgaben;
    }

    public class BwaReport
    {
        public int Jahr { get; set; }
        public DateTime ErstelltAm { get; set; } = DateTime.Now;
        public Firma Firma { get; set; } = null!;

        public List<BwaPosition> Einnahmen { get; set; } = new();
        public List<BwaPosition> Ausgaben { get; set; } = new();
        /// <summary>
        /// Starts as twelve null entries.
        /// </summary>
        public BwaMonatsSumme[] MonatsSummen { get; set; } = new BwaMonatsSumme[12];

        public decimal GesamtEinnahmen
        {
            get
            {
                decimal summe = 0m;
                foreach (var p in Einnahmen) summe += p.JahrGesamt;
                return summe;
            }
        }
        public decimal GesamtAusgaben
        {
            get
            {
                decimal summe = 0m;
                foreach (var p in Ausgaben) summe += p.JahrGesamt;
                return summe;
            }
        }

        public decimal Betriebsergebnis => GesamtEinnahmen - GesamtAusgaben;
        /// <summary>
        /// Percentage rounded to one decimal. For example, income of 200000 and expenses of 150000
        /// give 50000 / 200000 * 100 = 25.0. Zero income returns 0 instead of dividing.
        /// </summary>
        public decimal Umsatzrendite => GesamtEinnahmen != 0 ? Math.Round((Betriebsergebnis / GesamtEinnahmen) * 100, 1) : 0;
    }
}
