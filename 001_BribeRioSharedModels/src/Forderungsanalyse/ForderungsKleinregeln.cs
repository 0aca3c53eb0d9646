namespace BribeRio.SharedModels.Forderungsanalyse
{
    public static class ForderungsPdfLeser
    {
        /// <summary>Eine Rechnungsnummer in Vergleichsform: nur Buchstaben und Ziffern, groß geschrieben.</summary>
        public static string NormalisiereKennung(string? kennung) =>
            new string((kennung ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }

    public static class ForderungsBetragsviertel
    {
        /// <summary>
        /// Punkte für den offenen Betrag: die Zahl der Viertelgrenzen (aufsteigend), die er
        /// übersteigt; ohne Grenzen 0.
        /// </summary>
        public static int Punkte(decimal betrag, IReadOnlyList<decimal>? viertel) =>
            viertel is null ? 0 : viertel.Count(grenze => betrag > grenze);
    }
}
