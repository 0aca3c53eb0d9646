/*
 * Totals for one account. Endsaldo is computed on each read as debit minus credit, so Soll 500 and
 * Haben 200 give 300.
 */
namespace BribeRio.SharedModels
{
    public class KontoSaldo
    {
        public string Kontonummer { get; set; } = string.Empty;
        public string Bezeichnung { get; set; } = string.Empty;
        public decimal SollSumme { get; set; }
        public decimal HabenSumme { get; set; }

        // Endsaldo = Soll − Haben
        public decimal Endsaldo => SollSumme - HabenSumme;

        // Aktivkonto oder Erfolgskonto
        public bool IstAktivkonto { get; set; }
    }
}
