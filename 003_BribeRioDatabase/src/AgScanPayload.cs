namespace BribeRio.Database
{
    /// <summary>
    /// Inhalt des Laufkarten-Scans (PRAEFIX-JAHR-NUMMER): hier die Regel fuer das Praefix.
    /// </summary>
    public static class AgScanPayload
    {
        /// <summary>Ein gueltiges Praefix besteht aus 2–5 Buchstaben oder Ziffern.</summary>
        public static bool IstGueltigesPraefix(string? praefix)
            => praefix is { Length: >= 2 and <= 5 } && praefix.All(char.IsAsciiLetterOrDigit);
    }
}
