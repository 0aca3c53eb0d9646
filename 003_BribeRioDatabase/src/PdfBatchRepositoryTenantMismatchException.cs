namespace BribeRio.Database
{
    /// <summary>
    /// Pin-Mismatch zwischen angeforderter Repository-Instanz und aktueller Firma/Benutzer im Datenbank-Zustand.
    /// </summary>
    public sealed class PdfBatchRepositoryTenantMismatchException : InvalidOperationException
    {
        /// <summary>
        /// Erzeugt die Ausnahme für fehlende oder nicht passende Mandantenangabe im Pin-Modus.
        /// </summary>
        public PdfBatchRepositoryTenantMismatchException()
            : base("Firma oder Benutzer stimmen nicht mit dem gepinnten PDF-Batch-Repository überein.")
        {
        }
    }
}
