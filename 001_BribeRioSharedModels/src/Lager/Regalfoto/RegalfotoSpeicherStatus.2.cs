namespace BribeRio.SharedModels.Lager.Regalfoto
{
    /// <summary>
    /// Ergebnis einer Foto-Annahme bzw. Retry.
    /// </summary>
    public enum RegalfotoSpeicherStatus
    {
        /// <summary>Neues Foto gespeichert.</summary>
        Gespeichert,

        /// <summary>Gleiche Idempotenz-Identität existiert bereits mit gleichen für Dubletten maßgeblichen Feldern — kein Schreibvorgang.</summary>
        BereitsGespeichert,

        /// <summary>Gleiche Idempotenz-Identität existiert, aber eine für Dubletten maßgebliche Regel weicht ab.</summary>
        Konflikt,

        /// <summary>Eine fachliche Dublettenregel (anderer Idempotenz-Schlüssel, aber gleicher fachlicher Fall) verhindert die Neuanlage.</summary>
        Dublette,

        /// <summary>Foto ungültig (z. B. fehlendes Regal, leere Datei, falsches Format, Größenlimit überschritten).</summary>
        Ungueltig
    }
}
