namespace BribeRio.SharedModels.Steuerberater
{
    /// <summary>
    /// Die vier Bereiche, die ein Mandant dem Steuerberater einzeln freigeben kann.
    /// Belege gibt es nicht als Schalter: jede Freigabe schließt es ein.
    /// </summary>
    public sealed record SteuerberaterFreigaben(
        bool Zahlungen,
        bool Bank,
        bool Auswertungen,
        bool Datev)
    {
        /// <summary>Die Werkseinstellung: Zahlungen, Auswertungen und DATEV sind vorangekreuzt,
        /// Bank nicht.</summary>
        public static SteuerberaterFreigaben Vorgabe { get; } = new(true, false, true, true);

        /// <summary>Ob eine Freigabe das angeforderte Paket mit abdeckt. Belege ist immer erlaubt,
        /// alles andere liest der Berater nur mit einem eigenen Schalter.</summary>
        public bool Erlaubt(string bereich) => bereich switch
        {
            SteuerberaterBereich.Belege => true,
            SteuerberaterBereich.Zahlungen => Zahlungen,
            SteuerberaterBereich.Bank => Bank,
            SteuerberaterBereich.Auswertungen => Auswertungen,
            SteuerberaterBereich.Datev => Datev,
            _ => false,
        };
    }
}
