using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Versand
{
    /// <summary>
    /// Vertrag für die Suche nach Abgabestellen und Paketshops.
    /// </summary>
    public interface IDropOffAdapter
    {
        /// <summary>
        /// Must match the code the carrier adapter is registered under.
        /// </summary>
        string CarrierCode { get; }

        /// <summary>
        /// Search parameters and results travel in the request and result types; carrier-specific
        /// details stay in the adapter.
        /// </summary>
        Task<DropOffSucheResult> SucheDropOffPunkteAsync(
            DropOffSucheRequest request,
            CancellationToken ct = default);
    }
}
