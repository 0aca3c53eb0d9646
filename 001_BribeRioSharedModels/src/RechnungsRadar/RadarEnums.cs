namespace BribeRio.SharedModels.RechnungsRadar
{
    /// <summary>Zustand einer Abholung aus einem Portal.</summary>
    public enum RadarAbholZustand
    {
        Offen = 0,
        AnmeldungNoetig = 1,
        LaeuftAutomatisch = 2,
        Geholt = 3,
        Fehlgeschlagen = 4,
        VonHandErledigt = 5,
        Verworfen = 6
    }

    /// <summary>Filter der Ablage nach Adressat.</summary>
    public enum RadarAblageFilter
    {
        /// <summary>
        /// The default 0 is NurAnUns, so an unset filter shows only documents addressed to us, not
        /// all of them.
        /// </summary>
        NurAnUns = 0,
        Alle = 1,
        NurFremde = 2
    }

    /// <summary>An wen ein erkanntes Dokument gerichtet ist.</summary>
    public enum RadarAdressat
    {
        /// <summary>
        /// Unklar is 0, so an unset addressee reads as unclear.
        /// </summary>
        Unklar = 0,
        AnUns = 1,
        VonUns = 2,
        AnDritte = 3
    }

    /// <summary>Entscheidung zu einem erkannten Dokument.</summary>
    public enum RadarEntscheidung
    {
        Offen = 0,
        Ablegen = 1,
        AblegenAlsFremd = 2,
        KeineRechnung = 3,
        Spaeter = 4
    }

    /// <summary>Art eines Postfach-Ordners.</summary>
    public enum RadarOrdnerArt
    {
        /// <summary>
        /// Values step by 10, so a new kind can take a value in between, e.g. 15, without
        /// renumbering the others.
        /// </summary>
        Posteingang = 0,
        Eigener = 10,
        Archiv = 20,
        Gesendet = 30,
        Entwuerfe = 40,
        Papierkorb = 50,
        Spam = 60
    }

    /// <summary>Modus der Portalabholung.</summary>
    public enum RadarPortalModus
    {
        Manuell = 0,
        Automatisch = 1,
        AutomatischMitLogin = 2
    }

    /// <summary>Quelle eines erkannten Dokuments.</summary>
    public enum RadarQuelle
    {
        Anhang = 0,
        Mail = 1,
        Portal = 2
    }

    /// <summary>Sicherheit der Einstufung als Rechnung.</summary>
    public enum RechnungsStufe
    {
        /// <summary>
        /// The default value 0 is SicherRechnung, the strongest classification, not Unsicher.
        /// </summary>
        SicherRechnung = 0,
        Unsicher = 1,
        KeineRechnung = 2
    }
}
