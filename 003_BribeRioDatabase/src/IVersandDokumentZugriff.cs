using BribeRio.SharedModels;

namespace BribeRio.Database
{
    /// <summary>
    /// Der Teil von IDokumenteRepository, den der Versand braucht: ein Beleg lesen, Sendungsnummer
    /// und Auftragsstatus schreiben.
    /// </summary>
    public interface IVersandDokumentZugriff
    {
        /// <summary>
        /// Liefert ein Dokument mit der gegebenen Id oder <c>null</c>, falls es
        /// nicht existiert. Im Gegensatz zu <see cref="IDokumenteRepository.GetDokumenteAsync"/> lädt
        /// diese Methode nur den einen Datensatz – wichtig für Aufrufer, die per
        /// Id gezielt einen einzelnen Dokument-Eintrag brauchen.
        /// </summary>
        Task<Dokument> GetDokumentByIdAsync(int id);
        Task UpdateTrackingNummerAsync(int dokumentId, string trackingNummer);
        Task UpdateAuftragStatusAsync(int dokumentId, int neuerStatus);
    }
}
