namespace BribeRio.SharedModels.Eingang
{
    /// <summary>
    /// Fachlicher Grund eines manuellen Abschlussvorschlags.
    ///
    /// Der Abschlussvorschlag ist nur ein Vorschlag und ändert nie den Serviceanfragestatus —
    /// der Abschlusszweig bleibt weiter eine persönliche Fachentscheidung. Der Grund dokumentiert,
    /// warum der Vorschlag gemacht wurde.
    /// </summary>
    public enum ServiceanfrageAbschlussgrund
    {
        /// <summary>Noch kein Grund angegeben.</summary>
        Keiner = 0,
        /// <summary>
        /// None of these reasons changes the request status; they only record why a closure was
        /// proposed.
        /// </summary>
        NurInformation = 10,
        KeineRueckmeldung = 20,
        KundeHatVerzichtet = 30,
        GeraetNichtEingesendet = 40,
        ProblemAnderweitigGeloest = 50,
        NichtZustaendig = 60,
        AnfrageAbgelehnt = 70,
        /// <summary>
        /// Doppelmeldung and VorhandenemVorgangZugeordnet both mean the request is covered by
        /// another record.
        /// </summary>
        Doppelmeldung = 80,
        VorhandenemVorgangZugeordnet = 90
    }
}
