/*
 * Declares the asynchronous data-access contract for shipping: shipments with their document
 * links, positions, packages, package positions, status history and customs data, plus carrier
 * master data and the settings, returns, pickup orders and preset lists around them. Most groups
 * follow a get, add, update and delete pattern in which add and update hand back the entity. The
 * full shipment list comes as an ObservableCollection, while the other lists are plain Lists.
 * Several child groups also offer batch getters that take a collection of shipment ids, so data
 * for many shipments can be loaded in one call.
 */
using System.Collections.ObjectModel;
using BribeRio.SharedModels.Versand;

namespace BribeRio.Database
{
    /// <summary>
    /// Every method returns a Task, and none takes a CancellationToken, so callers cannot cancel a
    /// running call through this interface.
    /// </summary>
    public interface IVersandRepository
    {
        // Shipments
        Task<ObservableCollection<Shipment>> GetShipmentsAsync();
        /// <summary>
        /// The nullable result means callers must handle an id that matches no shipment.
        /// </summary>
        Task<Shipment?> GetShipmentByIdAsync(int id);
        /// <summary>
        /// Status is passed as a plain int, so the caller supplies the stored numeric code.
        /// </summary>
        Task<List<Shipment>> GetShipmentsByStatusAsync(int status);
        Task<List<Shipment>> GetShipmentsByDokumentIdAsync(int dokumentId);
        /// <summary>
        /// Both the numeric customer id and the customer number are required arguments.
        /// </summary>
        Task<List<Shipment>> GetShipmentsByKundeIdAsync(int kundeId, string kundenNr);
        /// <summary>
        /// Add and update return a Shipment rather than nothing, so callers can continue with the
        /// returned instance.
        /// </summary>
        Task<Shipment> AddShipmentAsync(Shipment shipment);
        Task<Shipment> UpdateShipmentAsync(Shipment shipment);
        Task DeleteShipmentAsync(int id);

        // ShipmentDokument (N:M link)
        Task<List<ShipmentDokument>> GetShipmentDokumenteAsync(int shipmentId);
        /// <summary>
        /// Batch form of the per-shipment getter: one call covers all ids in the collection instead
        /// of one call per shipment.
        /// </summary>
        Task<List<ShipmentDokument>> GetShipmentDokumenteByShipmentIdsAsync(IReadOnlyCollection<int> shipmentIds);
        Task<ShipmentDokument> AddShipmentDokumentAsync(ShipmentDokument link);
        Task DeleteShipmentDokumentAsync(int id);

        // ShipmentPosition
        Task<List<ShipmentPosition>> GetShipmentPositionenAsync(int shipmentId);
        Task<ShipmentPosition> AddShipmentPositionAsync(ShipmentPosition position);
        Task<ShipmentPosition> UpdateShipmentPositionAsync(ShipmentPosition position);
        Task DeleteShipmentPositionAsync(int id);

        // Paket
        Task<List<Paket>> GetPaketeAsync(int shipmentId);
        Task<List<Paket>> GetPaketeByShipmentIdsAsync(IReadOnlyCollection<int> shipmentIds);
        /// <summary>
        /// Lookup by tracking number; the nullable result covers a number with no package.
        /// </summary>
        Task<Paket?> GetPaketByTrackingAsync(string trackingNummer);
        Task<Paket> AddPaketAsync(Paket paket);
        Task<Paket> UpdatePaketAsync(Paket paket);
        Task DeletePaketAsync(int id);

        // PaketPosition
        Task<List<PaketPosition>> GetPaketPositionenAsync(int paketId);
        Task<PaketPosition> AddPaketPositionAsync(PaketPosition pos);
        /// <summary>
        /// Package positions can only be added and deleted; there is no update method.
        /// </summary>
        Task DeletePaketPositionAsync(int id);

        // Status History
        Task<List<ShipmentStatusHistorie>> GetStatusHistorieAsync(int shipmentId);
        Task<List<ShipmentStatusHistorie>> GetStatusHistorieByShipmentIdsAsync(IReadOnlyCollection<int> shipmentIds);
        Task<ShipmentStatusHistorie> AddStatusHistorieAsync(ShipmentStatusHistorie eintrag);
        /// <summary>
        /// Unlike the other deletes, this removes history by shipment id, that is, all entries of
        /// one shipment at once.
        /// </summary>
        Task DeleteStatusHistorieByShipmentIdAsync(int shipmentId);

        // Zolldaten
        Task<ShipmentZolldaten?> GetZolldatenAsync(int shipmentId);
        /// <summary>
        /// Get exposes at most one customs record per shipment, and Upsert stands in for separate
        /// add and update methods.
        /// </summary>
        Task<ShipmentZolldaten> UpsertZolldatenAsync(ShipmentZolldaten daten);

        // Carrier
        Task<List<Carrier>> GetCarriersAsync();
        Task<Carrier?> GetCarrierByIdAsync(int id);
        Task<Carrier> AddCarrierAsync(Carrier carrier);
        Task<Carrier> UpdateCarrierAsync(Carrier carrier);
        Task DeleteCarrierAsync(int id);
        // VersandService
        Task<List<VersandServiceModel>> GetVersandServicesAsync(int carrierId);
        Task<VersandServiceModel> AddVersandServiceAsync(VersandServiceModel service);
        Task<VersandServiceModel> UpdateVersandServiceAsync(VersandServiceModel service);
        Task DeleteVersandServiceAsync(int id);
        // CarrierTarifEintrag
        Task<List<CarrierTarifEintrag>> GetTarifEintraegeAsync(int carrierId);
        Task<CarrierTarifEintrag> AddTarifEintragAsync(CarrierTarifEintrag eintrag);
        /// <summary>
        /// Changes only the price of one tariff entry and returns a bool instead of the updated
        /// entry.
        /// </summary>
        Task<bool> UpdateTarifEintragPreisAsync(int id, decimal preis);
        /// <summary>
        /// Tariff entries can only be removed per carrier, all at once; there is no delete for a
        /// single entry.
        /// </summary>
        Task DeleteTarifEintraegeByCarrierAsync(int carrierId);

        // Absender-Profile
        Task<List<AbsenderProfil>> GetAbsenderProfileAsync();
        Task<AbsenderProfil> AddAbsenderProfilAsync(AbsenderProfil profil);
        Task<AbsenderProfil> UpdateAbsenderProfilAsync(AbsenderProfil profil);
        Task DeleteAbsenderProfilAsync(int id);

        // Verpackungsvorlagen
        Task<List<Verpackungsvorlage>> GetVerpackungsvorlagenAsync();
        Task<Verpackungsvorlage> AddVerpackungsvorlageAsync(Verpackungsvorlage vorlage);
        Task<Verpackungsvorlage> UpdateVerpackungsvorlageAsync(Verpackungsvorlage vorlage);
        Task DeleteVerpackungsvorlageAsync(int id);

        // Versand-Regeln
        Task<List<VersandRegel>> GetVersandRegelnAsync();
        Task<VersandRegel> AddVersandRegelAsync(VersandRegel regel);
        Task<VersandRegel> UpdateVersandRegelAsync(VersandRegel regel);
        Task DeleteVersandRegelAsync(int id);

        // Drucker-Einstellungen
        Task<List<DruckEinstellung>> GetDruckEinstellungenAsync();
        Task<DruckEinstellung> AddDruckEinstellungAsync(DruckEinstellung einstellung);
        Task<DruckEinstellung> UpdateDruckEinstellungAsync(DruckEinstellung einstellung);
        Task DeleteDruckEinstellungAsync(int id);

        // Retoure
        Task<List<RetourShipment>> GetRetourShipmentsAsync(int firmaId);
        Task<RetourShipment?> GetRetourShipmentByIdAsync(int id);
        /// <summary>
        /// Returns a list, so one original shipment can have several return shipments.
        /// </summary>
        Task<List<RetourShipment>> GetRetourShipmentsByOriginalIdAsync(int originalShipmentId);
        Task<RetourShipment> AddRetourShipmentAsync(RetourShipment retour);
        Task<RetourShipment> UpdateRetourShipmentAsync(RetourShipment retour);
        Task DeleteRetourShipmentAsync(int id);

        // RetourPosition
        Task<List<RetourPosition>> GetRetourPositionenAsync(int retourShipmentId);
        Task<RetourPosition> AddRetourPositionAsync(RetourPosition position);
        Task DeleteRetourPositionAsync(int id);

        // PickupAuftrag
        Task<List<PickupAuftrag>> GetPickupAuftraegeAsync(int firmaId);
        Task<PickupAuftrag?> GetPickupAuftragByIdAsync(int id);
        Task<PickupAuftrag> AddPickupAuftragAsync(PickupAuftrag auftrag);
        Task<PickupAuftrag> UpdatePickupAuftragAsync(PickupAuftrag auftrag);
        Task DeletePickupAuftragAsync(int id);

        // Shipping Presets
        Task<List<ShippingPresetEntity>> GetShippingPresetsAsync();
        /// <summary>
        /// Presets are saved as a whole list in one call; no per-entry add, update or delete exists
        /// for them.
        /// </summary>
        Task SaveShippingPresetsAsync(List<ShippingPresetEntity> presets);

        // Skonto Presets
        Task<List<SkontoPresetEntity>> GetSkontoPresetsAsync();
        /// <summary>
        /// Skonto presets follow the same whole-list load and save scheme.
        /// </summary>
        Task SaveSkontoPresetsAsync(List<SkontoPresetEntity> presets);

        // Rabatt-Staffeln
        Task<List<RabattStaffelEntity>> GetRabattStaffelnAsync();
        /// <summary>
        /// Rabatt-Staffeln likewise are replaced as a complete list.
        /// </summary>
        Task SaveRabattStaffelnAsync(List<RabattStaffelEntity> staffeln);
    }
}
