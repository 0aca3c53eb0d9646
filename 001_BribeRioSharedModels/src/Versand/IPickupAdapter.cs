/*
 * Carrier contract for pickups. PickupAnfordernAsync requests one from a PickupRequest, and
 * PickupStornierenAsync cancels one by pickup reference using the Carrier configuration. Both
 * return PickupResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Versand
{
    /// <summary>
    /// Vertrag des Abholdienstes.
    /// </summary>
    public interface IPickupAdapter
    {
        string CarrierCode { get; }

        Task<PickupResult> PickupAnfordernAsync(
            PickupRequest request,
            CancellationToken ct = default);

        Task<PickupResult> PickupStornierenAsync(
            string pickupReferenz,
            Carrier carrierKonfig,
            CancellationToken ct = default);
    }
}
