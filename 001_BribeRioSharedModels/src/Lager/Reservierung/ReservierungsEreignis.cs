namespace BribeRio.SharedModels.Lager.Reservierung;

/// <summary>
/// Welches Reservierungsereignis eine Zeile im Protokoll hinterlässt.
/// </summary>
public enum ReservierungsEreignis : short
{
    /// <summary>Reservierung angelegt.</summary>
    Reserviert = 1,
    /// <summary>Reservierung freigegeben.</summary>
    Freigegeben = 2,
    /// <summary>Offene Nachfrage durch einen echten Abgang verbraucht.</summary>
    Verbraucht = 3,
    /// <summary>Reservierung durch einen Lieferabgang verbraucht.</summary>
    Geliefert = 4,
    /// <summary>Ein gebuchter Lieferabgang ist verworfen worden.</summary>
    LieferungZurueckgenommen = 5,
    /// <summary>Auftrag neu angelegt.</summary>
    BedarfAngelegt = 6,
    /// <summary>Änderung eines bestätigten Auftrags, die den Bedarf berührt.</summary>
    BedarfGeaendert = 7,
    /// <summary>Artikelbezug oder Lagerbewertung am Auftrag geändert.</summary>
    ArtikelGeaendert = 8,
}
