using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Schreibt das Zahlungs-Ledger als Spiegel der Alt-Tabelle <c>zahlungeingang</c>.
    /// </summary>
    public interface IZahlungsledgerSchreiber
    {
        /// <summary>
        /// Spiegelt eine angelegte Zahlung ins Ledger.
        /// </summary>
        Task SpiegleAnlageAsync(ZahlungseingangModel alt, CancellationToken ct = default);

        /// <summary>
        /// Spiegelt die Bearbeitung einer Zahlung ins Ledger.
        /// </summary>
        Task SpiegleAenderungAsync(ZahlungseingangModel alt, CancellationToken ct = default);

        /// <summary>
        /// Spiegelt die Löschung einer Zahlung ins Ledger.
        /// </summary>
        Task SpiegleLoeschungAsync(int altZahlungId, CancellationToken ct = default);

        /// <summary>
        /// Schreibt die Alt-<c>zahlungeingang</c>-Zeilen ins Ledger nach.
        /// </summary>
        /// <returns>Anzahl der gespiegelten Zeilen.</returns>
        Task<int> NachlaufAsync(CancellationToken ct = default);
    }
}
