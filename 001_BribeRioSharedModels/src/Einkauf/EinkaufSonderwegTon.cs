namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Farbwert eines Sonderwegpunkts. Errechnet steht unter den Punkten; die Farbe bleibt wieder wie
    /// bei Eingang.Cluster.Punkt.Ton der Zahl, die sie zeigt.
    /// </summary>
    public enum EinkaufSonderwegTon
    {
        /// <summary>
        /// Neutral is 0 and therefore the default; the tones carry no order of severity beyond
        /// their numbers.
        /// </summary>
        Neutral = 0,
        Warnung = 1,
        Alarm = 2,
        Erledigt = 3
    }
}
