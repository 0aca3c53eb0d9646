using BribeRio.SharedModels.Forderungsanalyse;

namespace BribeRio.SharedModels.Beleg
{
    /// <summary>
    /// Bezug einer Gutschrift auf Rechnungsnummern. Gespeichert und gesucht wird jede Nummer in
    /// derselben Vergleichsform, die auch die Forderungsanalyse nutzt.
    /// </summary>
    public static class GutschriftBezugErkennung
    {
        /// <summary>Rechnungsnummer in Vergleichsform: nur Buchstaben und Ziffern, groß geschrieben.</summary>
        public static string Norm(string? rechnungsnr) => ForderungsPdfLeser.NormalisiereKennung(rechnungsnr);
    }
}
