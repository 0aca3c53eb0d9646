/*
 * One ledger line seen from a main account: date, voucher, description, account and counter
 * account, debit and credit amounts, running balance and an income flag. Nothing is computed here;
 * LaufenderSaldo has to be filled in by whoever orders the entries.
 */
using System;

namespace BribeRio.SharedModels
{
    public class HauptbuchEintrag
    {
        public DateTime Datum { get; set; }
        public int BelegId { get; set; }
        public string BelegNr { get; set; } = string.Empty;
        public string Beschreibung { get; set; } = string.Empty;

        // Hauptkonto (= das Konto, dessen Sicht hier gezeigt wird)
        public string Konto { get; set; } = string.Empty;
        public string KontoBezeichnung { get; set; } = string.Empty;

        // Gegenkonto
        public string Gegenkonto { get; set; } = string.Empty;
        public string GegenkontoBezeichnung { get; set; } = string.Empty;

        /// <summary>
        /// Soll and Haben are separate values, and nothing here forces one of them to be zero.
        /// </summary>
        public decimal Soll { get; set; }
        public decimal Haben { get; set; }

        public decimal LaufenderSaldo { get; set; }

        // Einnahme (true) oder Ausgabe (false)
        public bool IstEinnahme { get; set; }
    }
}
