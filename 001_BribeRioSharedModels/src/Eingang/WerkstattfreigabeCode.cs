namespace BribeRio.SharedModels.Eingang
{
    /// <summary>
    /// Backend-fachlicher Code des Freigabeergebnisses für den Eingang einer Reparatur.
    /// Beide Freigabepfade (Companion-Gate und Server-Events) lesen denselben Nachweis.
    /// </summary>
    public enum WerkstattfreigabeCode
    {
        /// <summary>
        /// Freigegeben is 0 and every other code names exactly one blocking cause.
        /// </summary>
        Freigegeben = 0,
        PhysischerEingangNichtBereit = 10,
        BlockierendeKlaerung = 20,
        AusfuehrungsmediumFehlt = 30,
        AuftragNichtAktiv = 40,
        /// <summary>
        /// A missing order and an order of another company give the same code, so the two cases
        /// cannot be told apart.
        /// </summary>
        AuftragNichtGefundenOderFremdeFirma = 50
    }
}
