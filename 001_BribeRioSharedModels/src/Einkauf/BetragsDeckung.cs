namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Wie die Rechnung den Bestellwert deckt.
    /// </summary>
    public enum BetragsDeckung
    {
        /// <summary>Zu der Bestellung kam keine Rechnung.</summary>
        OhneRechnung = 0,
        /// <summary>Die Rechnung trägt keinen Gesamtbetrag, über den sich vergleichen ließe.</summary>
        Unvergleichbar = 1,
        /// <summary>Rechnung und Bestellung weichen nicht merklich voneinander ab.</summary>
        Passt = 2,
        /// <summary>Die Rechnung ist niedriger als der Bestellwert.</summary>
        Weniger = 3,
        /// <summary>Die Rechnung ist höher als der Bestellwert.</summary>
        Mehr = 4,
        /// <summary>
        /// Es ist nur die Erwartung hinterlegt, keine Rechnung; an der Gesamtsumme liegt nichts.
        /// </summary>
        NurErwartung = 5
    }
}
