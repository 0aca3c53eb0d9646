namespace BribeRio.SharedModels.Eingang
{
    /// <summary>
    /// Fachliche Operation, die einer Mutation bzw. einem Lese-Endpunkt zugeordnet wird.
    /// Der Praesentationszustand bleibt davon strikt getrennt.
    /// </summary>
    public enum EingangOperationTyp
    {
        /// <summary>
        /// Unbekannt (0) is the default, so an operation that was never assigned stays recognizable
        /// as such.
        /// </summary>
        Unbekannt = 0,
        /// <summary>
        /// Values run in steps of 10, so new operations can be slotted in between existing ones.
        /// </summary>
        ServiceanfrageErstellen = 10,
        ServiceanfrageAendern = 20,
        EingangserwartungErstellen = 30,
        EingangserwartungAendern = 40,
        EingangErfassen = 50,
        EingangAendern = 60,
        PositionDisponieren = 70,
        WerkstattBereitsetzen = 80,
        AnWerkstattUebergeben = 90,
        AnhangHinzufuegen = 100,
        AnhangLoeschen = 110,
        ErinnerungErzeugen = 120,
        AbschlussvorschlagErzeugen = 130,
        EingangStornieren = 140,
        EingangReaktivieren = 150,
        EingangLoeschen = 160,
        /// <summary>
        /// PositionZustandSetzen (170) and EingangNachbearbeiten (180) come after EingangLoeschen
        /// only by their numbers; the numbers are not a workflow order.
        /// </summary>
        PositionZustandSetzen = 170,
        EingangNachbearbeiten = 180,
        PositionServiceZuordnen = 190
    }
}
