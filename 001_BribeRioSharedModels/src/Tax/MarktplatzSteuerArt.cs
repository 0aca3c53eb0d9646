namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Art einer von einem Marktplatz erhobenen Steuer oder Abgabe.
    /// </summary>
    public enum MarktplatzSteuerArt
    {
        /// <summary>
        /// Zero is the default, so an unclassified platform amount is never read as VAT.
        /// </summary>
        Unbekannt = 0,

        /// <summary>Echte, von der Plattform ausgewiesene Umsatzsteuer.</summary>
        Umsatzsteuer = 1,

        /// <summary>
        /// Von der Plattform erhobene Einfuhrumsatzsteuer.
        /// Sie ist keine Vorsteuer und keine deutsche Umsatzsteuer.
        /// </summary>
        EinfuhrUmsatzsteuer = 2,

        /// <summary>
        /// Eine vergleichbare Steuer oder Abgabe – niemals als Umsatzsteuerquote.
        /// </summary>
        SonstigeAbgabe = 3,
    }
}
