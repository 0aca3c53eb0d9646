namespace BribeRio.Database.Kalender.Ki
{
    /// <summary>
    /// Each of these enums takes values from 0 upward in declaration order. Reordering or inserting
    /// members changes any numeric value that is stored or serialized.
    /// </summary>
    public enum KalenderKiRolle { System, User, Assistant, Tool }

    /// <summary>Grobe Absicht hinter einer KI-Äußerung.</summary>
    public enum KalenderKiAktionTyp
    {
        /// <summary>Zeig mir das Angebot von ... / offenes Angebot oeffnen.</summary>
        AngebotOeffnen,
        /// <summary>Welche Rechnungen sind offen? / Zahlungsverzug?</summary>
        OffeneRechnungen,
        /// <summary>Wann habe ich nächste Woche Zeit für 1 h Beratung?</summary>
        FreieSlots,
        /// <summary>Ändere einen bestimmten Kalender-Termin.</summary>
        Aendern,
    }

    /// <summary>Was mit einem Termin geschehen soll.</summary>
    public enum KalenderKiAktion
    {
        /// <summary>Termin anlegen.</summary>
        Anlegen,
        /// <summary>Termin verschieben.</summary>
        Verschieben,
        /// <summary>Termin absagen.</summary>
        Absagen,
        /// <summary>Termin löschen.</summary>
        Loeschen,
    }
}
