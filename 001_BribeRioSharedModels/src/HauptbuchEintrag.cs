/*
 * Two ledger data classes: one journal line with debit, credit, counter account and a stored
 * running balance, and per-account debit and credit totals with a derived balance.
 */
using System;

namespace BribeRio.SharedModels
{
    public class HauptbuchEintrag
    {
        public int BelegId { get; set; }
        public string BelegNr { get; set; } = string.Empty;
        public DateTime Datum { get; set; }
        public string Beschreibung { get; set; } = string.Empty;
        
        public string Konto { get; set; } = string.Empty;
        public string KontoBezeichnung { get; set; } = string.Empty;
        
        public string Gegenkonto { get; set; } = string.Empty;
        public string GegenkontoBezeichnung { get; set; } = string.Empty;
        
        public decimal Soll { get; set; }
        public decimal Haben { get; set; }
        
        /// <summary>
        /// Stored as given; it is not accumulated from Soll and Haben here.
        /// </summary>
        public decimal LaufenderSaldo { get; set; }
        
        public bool IstEinnahme { get; set; }
    }

    public class KontoSaldo
    {
        public string Kontonummer { get; set; } = string.Empty;
        public string Bezeichnung { get; set; } = string.Empty;
        public decimal SollSumme { get; set; }
        public decimal HabenSumme { get; set; }
        /// <summary>
        /// Debit minus credit, for example 500 - 200 = 300. The result is negative when credits
        /// dominate, whatever IstAktivkonto says.
        /// </summary>
        public decimal Endsaldo => SollSumme - HabenSumme;
        public bool IstAktivkonto { get; set; }
    }
}
