using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Tax;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Returns are found by int year and quarter, but their lines by the return's long id, taken
    /// from a stored return.
    /// </summary>
    public interface IOssMeldungRepository
    {
        Task<OssReturn> GetMeldungAsync(int jahr, int quartal);
        Task<IReadOnlyList<OssReturn>> GetMeldungenAsync(int jahr);
        Task<IReadOnlyList<OssReturnLine>> GetZeilenAsync(long meldungId);

        /// <summary>
        /// Speichert eine neue Meldung samt allen Zeilen.
        /// </summary>
        Task<OssReturn> AddMeldungAsync(OssReturn meldung, IReadOnlyList<OssReturnLine> zeilen);

        /// <summary>
        /// Setzt den neuen Status einer Meldung.
        /// </summary>
        Task<OssReturn> SetzeStatusAsync(OssReturn meldung, OssReturnStatus nach, string benutzer, DateTime? zeitpunktUtc = null);
    }
}
