namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Was an der Erwartung geschehen ist. Statt eines nicht zurückführbaren Nichts.
    /// </summary>
    public enum ErwartungsAktionArt
    {
        /// <summary>Neu angelegt, etwa als Vormerkung.</summary>
        Anlegen = 0,

        /// <summary>Am Bezug nachgezogen.</summary>
        Aktualisieren = 10,

        /// <summary>Weggefallen — alleinstehend Storno, an der Bestellung Ausgleich.</summary>
        Stornieren = 20
    }
}
