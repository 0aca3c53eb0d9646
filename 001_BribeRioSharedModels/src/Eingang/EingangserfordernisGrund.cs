namespace BribeRio.SharedModels.Eingang
{
    /// <summary>
    /// Grund, aus dem eine Eingangserfassung für einen Vorgang fachlich erforderlich ist.
    /// Ein externer Werkauftrag ist nur in dem ausdrücklich benannten Fall erforderlich.
    /// </summary>
    public enum EingangserfordernisGrund
    {
        /// <summary>
        /// Keiner is 0 and therefore the default when no reason has been determined.
        /// </summary>
        Keiner = 0,
        ErwartungOderPositionVorhanden = 10,
        InternerVorgang = 20,
        Aussendienst = 30,
        /// <summary>
        /// Only this explicitly named case makes an external work order require intake.
        /// </summary>
        ExternerWerkauftragOhneVerbindlicheErwartung = 40
    }
}
