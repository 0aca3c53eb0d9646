using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Lesezugriffe auf das Zahlungs-Ledger.
    /// </summary>
    public interface IZahlungsledgerRepository
    {
        /// <summary>
        /// Die EÜR-Daten eines Zeitraums.
        /// </summary>
        Task<EuerLedgerDaten> GetEuerDatenAsync(DateTime von, DateTime bis);

        /// <summary>
        /// Alle vorhandenen Umsatzsteuer-Zeiträume mit ihrem Status.
        /// </summary>
        Task<List<BribeRio.SharedModels.Tax.Euer.UmsatzsteuerStatusZeitraum>> GetUmsatzsteuerStatusAsync();

        /// <summary>
        /// Alle Wirtschaftsjahr-Zeiträume.
        /// </summary>
        Task<List<BribeRio.SharedModels.Tax.Euer.WirtschaftsjahrZeitraum>> GetWirtschaftsjahrAsync();
    }
}
