/*
 * Declares the shipping core storage: shipments with their linked documents, positions, parcels,
 * status history and customs data, plus carriers with services and tariff entries, sender
 * profiles, shipping rules and pickup orders. Child data is read per shipment id, while parcels
 * and status history also have batch reads over many shipment ids.
 */
using System.Collections.ObjectModel;
using BribeRio.SharedModels.Versand;

namespace BribeRio.Database
{
    /// <summary>
    /// Der Kern des Versands, den IVersandRepository erweitert: Sendungen, ihre Dokumente,
    /// Positionen, Pakete, Status-Historie, Carrier, Absender, Regeln und Abholungen.
    /// </summary>
    public interface IVersandKernRepository
    {
        // Shipments
        Task<ObservableCollection<Shipment>> GetShipmentsAsync();
        /// <summary>
        /// The result is nullable, so callers must handle an id with no shipment.
        /// </summary>
        Task<Shipment?> GetShipmentByIdAsync(int id);
        Task<Shipment> AddShipmentAsync(Shipment shipment);
        Task<Shipment> UpdateShipmentAsync(Shipment shipment);

        // ShipmentDokument (N:M link)
        Task<List<ShipmentDokument>> GetShipmentDokumenteAsync(int shipmentId);
        Task<ShipmentDokument> AddShipmentDokumentAsync(ShipmentDokument link);

        // ShipmentPosition
        Task<List<ShipmentPosition>> GetShipmentPositionenAsync(int shipmentId);
        Task<ShipmentPosition> AddShipmentPositionAsync(ShipmentPosition position);

        // Paket
        Task<List<Paket>> GetPaketeAsync(int shipmentId);
        /// <summary>
        /// Batch form of GetPaketeAsync: one call covers a whole collection of shipment ids instead
        /// of one call per shipment.
        /// </summary>
        Task<List<Paket>> GetPaketeByShipmentIdsAsync(IReadOnlyCollection<int> shipmentIds);
        Task<Paket> UpdatePaketAsync(Paket paket);

        // Status History
        Task<List<ShipmentStatusHistorie>> GetStatusHistorieAsync(int shipmentId);
        /// <summary>
        /// Batch form of GetStatusHistorieAsync over many shipment ids, matching the parcel batch
        /// read.
        /// </summary>
        Task<List<ShipmentStatusHistorie>> GetStatusHistorieByShipmentIdsAsync(IReadOnlyCollection<int> shipmentIds);
        Task<ShipmentStatusHistorie> AddStatusHistorieAsync(ShipmentStatusHistorie eintrag);

        // Zolldaten
        Task<ShipmentZolldaten?> GetZolldatenAsync(int shipmentId);

        // Carrier
        Task<List<Carrier>> GetCarriersAsync();
        /// <summary>
        /// Nullable like GetShipmentByIdAsync; services and tariff entries below are read by the
        /// same carrier id.
        /// </summary>
        Task<Carrier?> GetCarrierByIdAsync(int id);
        // VersandService
        Task<List<VersandServiceModel>> GetVersandServicesAsync(int carrierId);
        // CarrierTarifEintrag
        Task<List<CarrierTarifEintrag>> GetTarifEintraegeAsync(int carrierId);

        // Absender-Profile
        Task<List<AbsenderProfil>> GetAbsenderProfileAsync();

        // Versand-Regeln
        Task<List<VersandRegel>> GetVersandRegelnAsync();
        /// <summary>
        /// Pickup orders are only added here; this interface has no method to read them back.
        /// </summary>
        Task<PickupAuftrag> AddPickupAuftragAsync(PickupAuftrag auftrag);
    }
}
