using BribeRio.SharedModels.Versand;

namespace BribeRio.Database
{
    /// <summary>
    /// Extends IVersandKernRepository, so an implementation must also provide that interface's
    /// members. Only UpdatePickupStatusAsync has a default body here. It returns a faulted task, so
    /// its NotSupportedException shows up on await, not at the call.
    /// </summary>
    public interface IVersandRepository : IVersandKernRepository
    {
        Task<List<Shipment>> GetShipmentsByStatusAsync(int status);
        /// <summary>
        /// Alle Sendungen, die auf das angegebene Dokument verweisen (Basis- oder
        /// Vorversand-Dokument).
        /// </summary>
        Task<List<Shipment>> GetShipmentsByDokumentIdAsync(int dokumentId);
        /// <summary>
        /// Alle Sendungen eines Kunden — für die Versandliste im Kundenbereich, anhand
        /// der Kunden-Id oder der Kundennummer.
        /// </summary>
        Task<List<Shipment>> GetShipmentsByKundeIdAsync(int kundeId, string kundenNr);
        Task DeleteShipmentAsync(int id);
        /// <summary>
        /// Loads the documents of several shipments in one call, so callers holding a list of
        /// shipments need not query each one separately.
        /// </summary>
        Task<List<ShipmentDokument>> GetShipmentDokumenteByShipmentIdsAsync(IReadOnlyCollection<int> shipmentIds);
        Task DeleteShipmentDokumentAsync(int id);
        Task<ShipmentPosition> UpdateShipmentPositionAsync(ShipmentPosition position);
        Task DeleteShipmentPositionAsync(int id);
        Task<Paket> GetPaketByTrackingAsync(string trackingNummer);
        Task<Paket> AddPaketAsync(Paket paket);
        Task UpdatePaketMasseAsync(Paket paket);
        Task DeletePaketAsync(int id);
        /// <summary>
        /// The single add and delete calls for packages and package positions each change one row.
        /// To replace a shipment's whole package assignment, ErsetzePaketInhaltAsync does it in a
        /// single call instead of a series of deletes and adds.
        /// </summary>
        Task<List<PaketPosition>> GetPaketPositionenAsync(int paketId);
        Task<PaketPosition> AddPaketPositionAsync(PaketPosition pos);
        Task DeletePaketPositionAsync(int id);
        /// <summary>
        /// Paket-/Positions-Zuordnung einer Sendung in einem Zuge ersetzen.
        /// </summary>
        /// <param name="shipmentId">Sendung, deren Paketinhalt ersetzt wird.</param>
        /// <param name="zuordnung">Neue Paketpositionen der Sendung.</param>
        Task ErsetzePaketInhaltAsync(int shipmentId, IReadOnlyList<PaketPosition> zuordnung);
        /// <summary>
        /// Versandstatus-Historie einer Sendung löschen.
        /// </summary>
        /// <param name="shipmentId">Sendung, deren Historie entfernt wird.</param>
        Task DeleteStatusHistorieByShipmentIdAsync(int shipmentId);
        Task<ShipmentZolldaten> UpsertZolldatenAsync(ShipmentZolldaten daten);
        Task<Carrier> AddCarrierAsync(Carrier carrier);
        Task<Carrier> UpdateCarrierAsync(Carrier carrier);
        Task DeleteCarrierAsync(int id);
        Task<VersandServiceModel> AddVersandServiceAsync(VersandServiceModel service);
        Task<VersandServiceModel> UpdateVersandServiceAsync(VersandServiceModel service);
        Task DeleteVersandServiceAsync(int id);
        /// <summary>
        /// Tariff entries have no general update. Only the price can be changed afterwards, through
        /// UpdateTarifEintragPreisAsync, which returns false for an unknown ID.
        /// </summary>
        Task<CarrierTarifEintrag> AddTarifEintragAsync(CarrierTarifEintrag eintrag);
        /// <summary>
        /// Preis eines bestehenden Tarifeintrags ändern.
        /// Return false bei unbekannter ID.
        /// </summary>
        Task<bool> UpdateTarifEintragPreisAsync(int id, decimal preis);
        /// <summary>
        /// Alle Tarifeinträge eines Carriers löschen.
        /// </summary>
        Task DeleteTarifEintraegeByCarrierAsync(int carrierId);
        Task<AbsenderProfil> AddAbsenderProfilAsync(AbsenderProfil profil);
        Task<AbsenderProfil> UpdateAbsenderProfilAsync(AbsenderProfil profil);
        Task DeleteAbsenderProfilAsync(int id);
        Task<List<Verpackungsvorlage>> GetVerpackungsvorlagenAsync();
        Task<Verpackungsvorlage> AddVerpackungsvorlageAsync(Verpackungsvorlage vorlage);
        Task<Verpackungsvorlage> UpdateVerpackungsvorlageAsync(Verpackungsvorlage vorlage);
        Task DeleteVerpackungsvorlageAsync(int id);
        /// <summary>
        /// Nutzungszähler je Vorlage — in einem Zuge über alle angegebenen IDs.
        /// </summary>
        Task<List<VerpackungsNutzung>> GetVerpackungsNutzungAsync(IReadOnlyCollection<int> vorlageIds);
        Task<VersandRegel> AddVersandRegelAsync(VersandRegel regel);
        Task<VersandRegel> UpdateVersandRegelAsync(VersandRegel regel);
        Task DeleteVersandRegelAsync(int id);
        Task<List<DruckEinstellung>> GetDruckEinstellungenAsync();
        Task<DruckEinstellung> AddDruckEinstellungAsync(DruckEinstellung einstellung);
        Task<DruckEinstellung> UpdateDruckEinstellungAsync(DruckEinstellung einstellung);
        Task DeleteDruckEinstellungAsync(int id);
        /// <summary>
        /// Takes the firm explicitly, while the preset lists further down work on the own firm.
        /// </summary>
        Task<List<RetourShipment>> GetRetourShipmentsAsync(int firmaId);
        /// <summary>Eine Retoure über ihre ID mit allen Feldern.</summary>
        Task<RetourShipment> GetRetourShipmentByIdAsync(int id);
        /// <summary>
        /// Retouren, die zu einer bestimmten <c>original_shipment_id</c> existieren.
        /// </summary>
        Task<List<RetourShipment>> GetRetourShipmentsByOriginalIdAsync(int originalShipmentId);
        /// <summary>
        /// AddRetourShipmentMitNaechsterNummerAsync creates the record and assigns its running
        /// number in the same call. Use it when the return needs a number.
        /// </summary>
        Task<RetourShipment> AddRetourShipmentAsync(RetourShipment retour);
        /// <summary>
        /// For status changes that depend on the current status, RetourStatusSetzenWennAsync
        /// applies the change only while the status is still one of the allowed ones, and reports
        /// whether it did.
        /// </summary>
        Task<RetourShipment> UpdateRetourShipmentAsync(RetourShipment retour);
        Task DeleteRetourShipmentAsync(int id);
        /// <summary>
        /// Legt einen Retourensatz an und vergibt dabei zugleich eine
        /// laufende Nummer mit dem angegebenen Präfix.
        /// </summary>
        /// <param name="retour">Anzulegender Retourensatz.</param>
        /// <param name="nummernPraefix">Präfix der neu zu vergebenden Nummer.</param>
        /// <returns>Gespeicherter Retourensatz mit Id und vergebener Nummer.</returns>
        Task<RetourShipment> AddRetourShipmentMitNaechsterNummerAsync(RetourShipment retour, string nummernPraefix);
        /// <summary>
        /// Reserviert die Label-Erstellung einer Retoure. Liefert false, wenn die
        /// Reservierung nicht gelang.
        /// </summary>
        Task<bool> RetourLabelReservierenAsync(int id);
        /// <summary>
        /// Label flow for a return: reserve with RetourLabelReservierenAsync, then enter the label,
        /// or release an unfinished reservation with RetourLabelFreigebenAsync. This overload takes
        /// just the tracking number and the raw PDF bytes. The RetourLabelEintrag overload carries
        /// all tracking details.
        /// </summary>
        Task<bool> RetourLabelEintragenAsync(int id, string trackingNummer, byte[] labelPdf);
        /// <summary>
        /// Trägt das Label mit allen Tracking-Angaben ein.
        /// </summary>
        Task<bool> RetourLabelEintragenAsync(int id, RetourLabelEintrag eintrag);
        /// <summary>Gibt eine unfertige Reservierung frei. <c>false</c>, wenn kein Anspruch bestand.</summary>
        Task<bool> RetourLabelFreigebenAsync(int id);
        /// <summary>
        /// Bedingter Status-Uebergang. Aendert den Status der angegebenen Retoure nur dann
        /// auf den neuen Status, solange er noch eine der erlaubten Stufen traegt, und
        /// liefert, ob das gegriffen hat.
        /// </summary>
        Task<bool> RetourStatusSetzenWennAsync(int id, RetourStatus neuerStatus, IReadOnlyCollection<RetourStatus> erlaubteVorher);
        /// <summary>
        /// Wareneingang einer Retoure: Lagerbewegungszeilen einfuegen und den
        /// Retourenstatus auf eingegangen setzen.
        /// </summary>
        /// <remarks>
        /// Liefert <c>true</c>, wenn der Status tatsaechlich gesetzt wurde; sonst <c>false</c>.
        /// </remarks>
        Task<bool> RetourWareneingangBuchenAtomarAsync(int id, IReadOnlyList<BribeRio.SharedModels.Lagerbewegung> zeilen, DateTime zeitpunktUtc);
        /// <summary>
        /// Positions belong to one return through retourShipmentId. Receiving goods is booked
        /// separately through RetourWareneingangBuchenAtomarAsync, which inserts the stock
        /// movements, sets the received status and returns true only if that status was set.
        /// </summary>
        Task<List<RetourPosition>> GetRetourPositionenAsync(int retourShipmentId);
        Task<RetourPosition> AddRetourPositionAsync(RetourPosition position);
        Task DeleteRetourPositionAsync(int id);
        /// <summary>
        /// Loads every pickup order of the firm. For a single order, GetPickupAuftragByIdAsync
        /// avoids fetching the whole list.
        /// </summary>
        Task<List<PickupAuftrag>> GetPickupAuftraegeAsync(int firmaId);
        /// <summary>
        /// Einzelnen Abholauftrag per Id laden, ohne die gesamte Liste der Firma zu holen.
        /// </summary>
        Task<PickupAuftrag> GetPickupAuftragByIdAsync(int id);
        /// <summary>
        /// Writes the whole order. A change of status and pickup date alone can go through
        /// UpdatePickupStatusAsync where the database supports it.
        /// </summary>
        Task<PickupAuftrag> UpdatePickupAuftragAsync(PickupAuftrag auftrag);
        Task DeletePickupAuftragAsync(int id);
        /// <summary>
        /// Versandvorlagen der eigenen Firma.
        /// </summary>
        Task<List<ShippingPresetEntity>> GetShippingPresetsAsync();
        /// <summary>
        /// Ersetzt die Versandvorlagen der eigenen Firma.
        /// </summary>
        Task SaveShippingPresetsAsync(List<ShippingPresetEntity> presets);
        /// <summary>Skonto-Vorgaben der eigenen Firma — das Gegenstück zu
        /// <see cref="SaveSkontoPresetsAsync"/> für die Einstellungsmaske.</summary>
        Task<List<SkontoPresetEntity>> GetSkontoPresetsAsync();
        /// <summary>Ersetzt die Skonto-Vorgaben der eigenen Firma geschlossen.</summary>
        Task SaveSkontoPresetsAsync(List<SkontoPresetEntity> presets);
        /// <summary>
        /// Liefert die Rabattstaffeln der eigenen Firma in Anzeigereihenfolge.
        /// </summary>
        /// <returns>Liste der Rabattstaffel-Entitäten.</returns>
        Task<List<RabattStaffelEntity>> GetRabattStaffelnAsync();

        /// <summary>Ersetzt die Rabattstaffeln der eigenen Firma geschlossen.</summary>
        Task SaveRabattStaffelnAsync(List<RabattStaffelEntity> staffeln);

        /// <summary>
        /// Reiner Statuswechsel eines Abholauftrags samt Abholdatum.
        /// </summary>
        Task UpdatePickupStatusAsync(int id, string status, DateTime abholdatum)
            => Task.FromException(new NotSupportedException("UpdatePickupStatusAsync wird von dieser Datenbank nicht unterstuetzt."));
    }
}
