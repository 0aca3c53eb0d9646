namespace BribeRio.SharedModels.Mcp
{
    /// <summary>
    /// Der Grund, aus dem eine Zeile ihren Zustand hat.
    /// </summary>
    public enum McpGrund
    {
        /// <summary>Der Baustein ist sauber.</summary>
        Keiner,
        /// <summary>Der Dienst ist nicht erreichbar.</summary>
        DienstNichtErreichbar,
        /// <summary>Der Baustein wird nicht angeboten.</summary>
        NichtAngeboten,
        /// <summary>Fassung nicht lesbar.</summary>
        FassungUnlesbar,
        /// <summary>
        /// From here on the values are implicit and continue from FassungUnlesbar (3): ZuAlt is 4
        /// and Abgebrochen is 10.
        /// </summary>
        ZuAlt,
        FremdeQuelle,
        OhnePruefsumme,
        LadenFehlgeschlagen,
        InstallationFehlgeschlagen,
        StartetNicht,
        Abgebrochen
    }

    /// <summary>Gewünschte Aktion an einem Baustein.</summary>
    public enum McpWunschAktion
    {
        /// <summary>
        /// Einrichten is 0 and therefore the default action.
        /// </summary>
        Einrichten,
        Entfernen
    }
}
