namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Das Feld, nach dem beim Anlegen auf ein vorhandenes Dokument geprüft wird.
    /// </summary>
    public enum EinkaufDuplikatFeld
    {
        /// <summary>Ein Unikat nach dem eingetragenen Lieferanten.</summary>
        Sendungsnummer = 0,

        /// <summary>Den Schlüssel „Lieferant + Bestellnr.“.</summary>
        LieferantBestellNr = 1,

        /// <summary>Den Schlüssel „Lieferant + Rechnungsnr.“.</summary>
        RechnungsNr = 2
    }
}
