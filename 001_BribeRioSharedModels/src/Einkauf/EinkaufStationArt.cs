namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Stationsschlüssel des Einkauf-Lebenslaufs — der Zustand hinter Voran/Fortschritt/
    /// Abwaertsmeldung.
    /// </summary>
    public enum EinkaufStationArt
    {
        /// <summary>Endzustand Storniert — selten; Untersuchung nur bei Verdacht.</summary>
        Storniert = 0,
        /// <summary>
        /// The values mostly rise along the lifecycle, with Storniert at 0 outside that order.
        /// </summary>
        Entwurf = 10,
        Angefragt = 20,
        Bestellt = 30,
        InLieferung = 40,
        Zugestellt = 50,
        Warenannahme = 60,
        /// <summary>Gesetzte Pruefung-Garantie-Erinnerung (Frist offen oder erledigt).</summary>
        Pruefung = 70,
        /// <summary>Behalten trotz Besonderheit — aber das Erreichte ist abgeschlossen.</summary>
        Behalten = 75,
        /// <summary>
        /// The return stations from 80 to 100 sit between Behalten and BereitZumBuchen.
        /// </summary>
        RetoureUnterwegs = 80,
        RetoureBeimLieferanten = 90,
        RetoureErledigt = 100,
        /// <summary>Legacy-Begriffsklaerung ab 17.6.: alter Schlüssel Warenannahme.Pruefung bleibt unveraendert.</summary>
        Qualitaetspruefung = 65,
        /// <summary>
        /// Qualitaetspruefung is declared after RetoureErledigt but is numbered 65, so the numbers,
        /// not the declaration order, give the position in the lifecycle.
        /// </summary>
        BereitZumBuchen = 110,
        /// <summary>
        /// RechnungDa (122), BuchhaltungFreigegeben (125), InBuchhaltungGebucht (127) and Bezahlt
        /// (128) fill the gap between Gebucht (120) and Abgeschlossen (130).
        /// </summary>
        Gebucht = 120,
        /// <summary>Endstation Ereignis, der kein Weg folgt.</summary>
        RechnungDa = 122,
        /// <summary>Buchhaltung hat sich bereits erklärt — eine zweite Freigabe ist fachlich nicht zulässig.</summary>
        BuchhaltungFreigegeben = 125,
        /// <summary>
        /// Stored numbers must stay fixed, because sorting or comparing by number depends on these
        /// gaps.
        /// </summary>
        InBuchhaltungGebucht = 127,
        Bezahlt = 128,
        /// <summary>
        /// Abgeschlossen is the highest value, so a check of "at least Abgeschlossen" matches only
        /// this station.
        /// </summary>
        Abgeschlossen = 130
    }
}
