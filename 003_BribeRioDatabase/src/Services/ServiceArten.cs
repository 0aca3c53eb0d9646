namespace BribeRio.Database.Services
{
    /// <summary>
    /// Erfolg is 0 and is therefore the default value of an unset field.
    /// </summary>
    public enum PasswortPerPinErgebnisArt
    {
        Erfolg,
        Weiter,
        EingabeFehlt,
        KennungOderPinUnbekannt,
        PasswortUngueltig,
        KeineLokaleDatenbank,
        Fehler,
    }

    /// <summary>
    /// An unset field of this type reads as BribeRio (0), not Ungeprueft.
    /// </summary>
    public enum SqlDatenbankArt
    {
        BribeRio,
        Leer,
        Fremd,
        KeinZugriff,
        NichtOnline,
        Ungeprueft,
    }

    public enum SqlPruefFehler
    {
        Keiner,
        Eingabe,
        NichtErreichbar,
        AnmeldungAbgelehnt,
        FremdeDomaene,
        Zeitueberschreitung,
        Unbekannt,
    }
}
