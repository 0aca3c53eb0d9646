namespace BribeRio.SharedModels.Licensing
{
    /// <summary>
    /// Rechenregeln, welche Anfragengrenze der MCP-Server je Tarif vergibt. Bewusst frei
    /// von der Datenbank, damit sie geprueft werden kann.
    /// </summary>
    public static class McpTarifgrenzen
    {
        /// <summary>Die Grenze je Kalendermonat fuer den Tarif Enterprise.</summary>
        public const int EnterpriseMinimum = 2000;

        /// <summary>
        /// Anfragengrenze je Kalendermonat fuer den Tarif (Rechnung und Trial 50, Standard 200,
        /// Professional 1000, Enterprise 2000). Unbekannte Tarife bekommen 0.
        /// </summary>
        public static int Fuer(string? lizenztyp)
        {
            // The type is trimmed once here, and every comparison below ignores case.
            string? t = lizenztyp?.Trim();
            if (PaketFunktionsRegeln.IstRechnung(t) ||
                string.Equals(t, "Trial", System.StringComparison.OrdinalIgnoreCase))
                return 50;
            // Standard is matched through TarifStufen.Starter, so renaming that constant changes
            // this limit as well.
            if (string.Equals(t, TarifStufen.Starter, System.StringComparison.OrdinalIgnoreCase))
                return 200;
            if (string.Equals(t, "Professional", System.StringComparison.OrdinalIgnoreCase))
                return 1000;
            if (IstEnterprise(t))
                return EnterpriseMinimum;
            // Any type that matches none of the checks above gets 0 requests.
            return 0;
        }

        /// <summary>True fuer den Tarif Enterprise.</summary>
        public static bool IstEnterprise(string? lizenztyp) =>
            string.Equals(lizenztyp?.Trim(), "Enterprise", System.StringComparison.OrdinalIgnoreCase);
    }
}
