namespace BribeRio.SharedModels;

/// <summary>
/// Sichtbarkeit von Produktzeilen in der Hauptliste — gemeinsam für WinForms-Grid
/// und Avalonia-Liste.
/// </summary>
public static class ProduktListenSichtbarkeit
{
    /// <summary>
    /// Null is never shown. With an active search, every row is listed, fathers included.
    /// </summary>
    public static bool GehoertInHauptliste(Produkt produkt, bool sucheAktiv)
    {
        if (produkt == null)
            return false;
        // Kind-Artikel erst mit aktiver Suche (Treffer einzeln) — im Baum unter dem Vater.
        return sucheAktiv || !produkt.IstKindArtikel;
    }
}
