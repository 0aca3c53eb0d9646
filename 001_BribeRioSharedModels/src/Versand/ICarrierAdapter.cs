using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Versand
{
    /// <summary>
    /// Vertrag zwischen Versandmodul und Transportanbieter. Das Modul hält nur
    /// Anfragen und Ergebnisse in der Form der jeweiligen Ergebnisklasse –
    /// Anbieterfelder, Pflichtfelder je Land, Fehlercodes und Wiederholungsregeln
    /// stecken ausschließlich im Adapter.
    /// </summary>
    public interface ICarrierAdapter
    {
        /// <summary><see cref="CarrierCodes"/>, auf den dieser Adapter eingetragen wird.</summary>
        string CarrierCode { get; }

        /// <summary>
        /// Erzeugt ein Label.
        /// </summary>
        Task<LabelResult> ErstelleLabelAsync(LabelRequest request, CancellationToken ct = default);

        /// <summary>
        /// Storniert ein Label über den Anbieter.
        /// </summary>
        Task<StornoResult> StorniereLabelAsync(string carrierReferenz, Carrier carrierKonfig, CancellationToken ct = default);

        /// <summary>Fragt den Tracking-Stand ab.</summary>
        Task<TrackingResult> HoleTrackingStatusAsync(string trackingNummer, Carrier carrierKonfig, CancellationToken ct = default);

        /// <summary>
        /// Tarife für die angefragte Sendung.
        /// </summary>
        Task<RateResult> HoleTarifeAsync(RateRequest request, CancellationToken ct = default);
    }
}
