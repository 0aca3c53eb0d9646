namespace BribeRio.SharedModels.Eingang
{
    /// <summary>
    /// Art des protokollierten Vorgangs. Entspricht im API-DTO einem expliziten String für die
    /// letzte belastbare Bedienung auf genau diesem Objekt. OPERATION_ID_PFLICHT bleibt ein
    /// eigener Code und wird nicht als Erfolg ausgegeben.
    /// </summary>
    public enum EingangHistorieEreignis
    {
        /// <summary>
        /// Values are spaced by 10, with Reaktiviert at 95 placed between Storniert and Geloescht.
        /// </summary>
        Erstellt = 0,
        /// <summary>
        /// Keep the numbers fixed, because history entries are stored with them and would otherwise
        /// change meaning.
        /// </summary>
        Geaendert = 10,
        StatusGeaendert = 20,
        EingangErfasst = 30,
        PositionDisponiert = 40,
        WerkstattBereitgesetzt = 50,
        AnWerkstattUebergeben = 60,
        ErinnerungErzeugt = 70,
        /// <summary>
        /// LegacyEingangOhneDetailnachweis marks an entry without a detailed record, not a user
        /// action.
        /// </summary>
        LegacyEingangOhneDetailnachweis = 80,
        Storniert = 90,
        Reaktiviert = 95,
        Geloescht = 100,
        Nachbearbeitet = 110
    }
}
