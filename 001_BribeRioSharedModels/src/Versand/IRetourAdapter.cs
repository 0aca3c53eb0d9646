/*
 * Contract for returns: it creates a return label from a RetourLabelRequest and queries tracking
 * by number, returning ICarrierAdapter's TrackingResult type. Unlike that tracking call, it takes
 * no Carrier configuration.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Versand
{
    /// <summary>
    /// Vertrag des Retourenkreislaufs.
    /// </summary>
    public interface IRetourAdapter
    {
        string CarrierCode { get; }

        Task<RetourLabelResult> ErstelleRetourLabelAsync(
            RetourLabelRequest request,
            CancellationToken ct = default);

        Task<TrackingResult> HoleRetourTrackingAsync(
            string trackingNummer,
            CancellationToken ct = default);
    }
}
