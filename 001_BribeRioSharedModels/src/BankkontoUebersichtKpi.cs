/*
 * Plain sealed holder for figures tied to one BankverbindungId: counts, decimal sums and a
 * nullable last-payment date, with no table mapping and no logic of its own.
 */
using System;

namespace BribeRio.SharedModels
{
    public sealed class BankkontoUebersichtKpi
    {
        public int BankverbindungId { get; set; }
        public int AnzahlRechnungen { get; set; }
        public decimal SummeOffen { get; set; }
        public decimal SummeBezahlt { get; set; }
        public decimal SummeUeberfaellig { get; set; }
        public int AnzahlUeberfaellig { get; set; }
        public DateTime? LetzteZahlung { get; set; }
        public decimal SummeZahlungenLaufenderMonat { get; set; }
    }
}
