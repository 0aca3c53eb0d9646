using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Nummernkreis für Rechnungskorrekturen: eigener Bereich ab 1.000.000 für registrierte Firmen
    /// (siehe <see cref="Firmennamen"/>).
    /// </summary>
    public static class RechnungskorrekturNummerRegel
    {
        /// <summary>
        /// Firmen mit dedizierten Nummernkreisen für Rechnungskorrekturen.
        /// Eintrag = normalisierter Name (trim, kleingeschrieben, mehrfache Leerzeichen reduziert).
        /// </summary>
        private static readonly string[] Firmennamen =
        {
            "muster ag",
        };

        /// <summary>Grenzwert für die Nr bei Ausreisser-Firmen (Nummernkreis 1.000.000…).</summary>
        public const int AusreisserAbNr = 1_000_000;

        /// <summary>
        /// Ermittelt die Nr-Grenze für die Vollständigkeitsprüfung einer Rechnungskorrektur.
        /// Nur bei registrierter Firma wird <see cref="AusreisserAbNr"/> geliefert; sonst <c>null</c>.
        /// </summary>
        public static int? NrObergrenze(string? firmenName, DokumentArt art)
        {
            // Only invoice corrections have their own number range; every other document type
            // yields null.
            if (art != DokumentArt.Rechnungskorrektur)
                return null;

            var normalisiert = Normalisiere(firmenName);
            if (normalisiert.Length == 0)
                return null;

            foreach (var eintrag in Firmennamen)
            {
                // An ordinal comparison only matches if each entry in Firmennamen is already
                // stored in normalised form.
                if (string.Equals(normalisiert, eintrag, StringComparison.Ordinal))
                    return AusreisserAbNr;
            }

            return null;
        }

        /// <summary>Trim + Kleinbuchstaben + Mehrfach-Leerzeichen → ein Leerzeichen.</summary>
        private static string Normalisiere(string? wert)
        {
            if (string.IsNullOrWhiteSpace(wert))
                return "";

            // A null separator splits on any whitespace, including tabs and line breaks, and
            // RemoveEmptyEntries collapses runs. Example: "  Muster   AG " becomes "muster ag".
            var teile = wert.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", teile).ToLowerInvariant();
        }
    }
}
