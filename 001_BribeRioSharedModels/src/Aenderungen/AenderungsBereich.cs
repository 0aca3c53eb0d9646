namespace BribeRio.SharedModels.Aenderungen
{
    /// <summary>
    /// Kunden is 0; inserting a member shifts every later number.
    /// </summary>
    public enum AenderungsBereich
    {
        Kunden,
        Artikel,
        Einkauf,
        Versand,
        Belege,
        Geld,
        Ebay,
        System,
        Lager,
        Service,
        Personal
    }
}
