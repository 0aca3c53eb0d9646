namespace BribeRio.SharedModels.Eingang
{
    /// <summary>
    /// Listenart einer Anfrage — eine Anfrage ist immer genau einer dieser Listen zugeordnet.
    /// </summary>
    public enum ServiceanfrageListenart
    {
        /// <summary>
        /// Each request sits in exactly one list, so the list rules must never place it in two
        /// lists or in none.
        /// </summary>
        Offen = 0,
        HeuteFaellig = 10,
        Ueberfaellig = 20,
        /// <summary>
        /// WiedervorlageFaellig (25) and ZweiteErinnerungFaellig (27) fill gaps between the
        /// existing steps.
        /// </summary>
        WiedervorlageFaellig = 25,
        ZweiteErinnerungFaellig = 27,
        WartetAufKunde = 30,
        WartetAufEinsendung = 40,
        AbschlussVorgeschlagen = 50,
        Historie = 90
    }
}
