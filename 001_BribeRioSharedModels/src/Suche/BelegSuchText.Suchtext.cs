namespace BribeRio.SharedModels.Suche;

public static partial class BelegSuchText
{
    /// <summary>
    /// Ob ein Eintrag in den gespeicherten Suchtext gehört: er trägt einen Wert und hat einen
    /// Text- oder Nummernabschnitt.
    /// </summary>
    private static bool ImSuchtext(BelegSuchEintrag eintrag, Dokument beleg)
        => !string.IsNullOrWhiteSpace(eintrag.Wert)
           && (Abschnitt(eintrag.Feld, IstBestellung(beleg?.DokumentTyp), eintrag.Zusatz).HasValue
               || NummernAbschnitt(eintrag.Feld, eintrag.Zusatz).HasValue);
}
