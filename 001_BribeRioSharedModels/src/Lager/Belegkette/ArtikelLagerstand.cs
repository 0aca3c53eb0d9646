namespace BribeRio.SharedModels.Lager.Belegkette;

/// <summary>
/// Menge eines Artikels an Lagerwirkungen einer Belegkette — alle nach Vorzeichen
/// (Abgang/Zurueck/Rueckgabe <c>&gt;= 0</c>), die Richtung kommt vom Typ. Kosten nicht
/// enthalten.
/// </summary>
/// <param name="ProduktId">Lagerführende Artikel-Nr. (<c>Produkt.Id</c>).</param>
/// <param name="Soll">Kunden-/Bestell-Soll in Bestelleinheiten (Sicht 1; Sicht 2 per Quantität gewandelt).</param>
/// <param name="Abgang">Geliefert (Lieferscheine der Kette; je Beleg die großte Endfassung bei Ungleichnr.).</param>
/// <param name="Zurueck">Storniert — die Lieferung ging nicht hinaus.</param>
/// <param name="Rueckgabe">Von einem Kunden eingelost (Ruecknahme-/Einlöseschein)</param>
public sealed record ArtikelLagerstand(int ProduktId, int Soll, int Abgang, int Zurueck, int Rueckgabe = 0)
{
    /// <summary>Was tatsaechlich geliefert wurde minus das, was nicht hinausging.</summary>
    public int Netto => Abgang - Zurueck;
    /// <summary>Soll minus Rückgabe.</summary>
    public int Erwartet => Soll - Rueckgabe;
}
