namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Was mit einem schon erreichten Gerät geschieht, wenn die Bestellung wegfällt.
    /// </summary>
    public enum EinkaufAusgleichArt
    {
        /// <summary>Nichts zu tun — die Bestellung lag noch nicht an der Tür.</summary>
        Keiner = 0,
        /// <summary>Vorhanden, aber wird nicht mehr verwendet.</summary>
        Storno = 10,
        /// <summary>Schon angekommen und geht zurück an den Lieferanten.</summary>
        Ruecksendung = 20,
        /// <summary>Geht bewusst ohne Bestellung — eine Bestellung gab es nie.</summary>
        Behalten = 30
    }
}
