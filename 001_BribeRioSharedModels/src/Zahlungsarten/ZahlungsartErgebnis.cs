namespace BribeRio.SharedModels.Zahlungsarten {
    /// <summary>Das Ergebnis des Speicher-Gesetzes (VISION 5): die fertige Zahlungsart, den zu verwendenden Namen oder den Abbruch.</summary>
    public sealed record ZahlungsartErgebnis(ZahlungsartErgebnisArt Art, string Wert = null, ZahlungsartNamePruefung? Pruefung = null);
}
