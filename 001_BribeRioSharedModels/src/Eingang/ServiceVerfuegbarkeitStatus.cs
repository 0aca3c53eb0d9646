namespace BribeRio.SharedModels.Eingang
{
    /// <summary>
    /// Abgeleiteter Serviceverfügbarkeitsstatus. Wird zur Anzeige und Filterung
    /// berechnet; er ist kein rohes Eingangsdatum und wird nicht gespeichert.
    /// Ausgeschlossen von der Berechnung: Werkstattkapazität, fachliche Dringlichkeit,
    /// Reparaturstatus, Werkauftragsstatus, Serienversand und Versandverfolgung.
    /// </summary>
    public enum ServiceVerfuegbarkeitStatus
    {
        /// <summary>
        /// This value is computed and never stored, so the numbers only matter for display and
        /// filtering order.
        /// </summary>
        NichtErforderlich = 0,
        /// <summary>Eingang erforderlich, aber noch nicht disponiert oder noch nicht entscheidbar.</summary>
        EingangUngeklaert = 5,
        /// <summary>
        /// Values grow along the normal flow from announcement to handover.
        /// </summary>
        EinsendungAngekuendigt = 10,
        Unterwegs = 20,
        EingetroffenAufnahmeOffen = 30,
        KlaerungErforderlich = 40,
        BereitFuerWerkstatt = 50,
        AnWerkstattUebergeben = 60,
        ZurRueckgabeBereit = 70,
        VersendetOderUebergeben = 80,
        /// <summary>
        /// EinsendungAbgelaufen (85) and EinsendungStorniert (90) are the final states, kept apart
        /// from the normal flow.
        /// </summary>
        EinsendungAbgelaufen = 85,
        EinsendungStorniert = 90
    }
}
