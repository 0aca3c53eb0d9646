/*
 * Declares the asynchronous data-access contract for workshop orders and, loaded per auftragId,
 * their times, materials, third-party services and revenues, plus employee cost rates. Orders,
 * times and cost rates can be updated, while materials, third-party services and revenues only
 * offer add and delete.
 */
using System.Collections.ObjectModel;
using BribeRio.SharedModels.Werkstatt;

namespace BribeRio.Database;

public interface IWerkstattRepository
{
    // Aufträge
    Task<ObservableCollection<WerkstattAuftrag>> GetAuftraegeAsync();
    /// <summary>
    /// The nullable result covers an id with no order.
    /// </summary>
    Task<WerkstattAuftrag?> GetAuftragByIdAsync(int id);
    Task<WerkstattAuftrag> AddAuftragAsync(WerkstattAuftrag a);
    Task<WerkstattAuftrag> UpdateAuftragAsync(WerkstattAuftrag a);
    Task DeleteAuftragAsync(int id);

    // Zeiten
    Task<List<WerkstattZeit>> GetZeitenAsync(int auftragId);
    Task<WerkstattZeit> AddZeitAsync(WerkstattZeit z);
    Task<WerkstattZeit> UpdateZeitAsync(WerkstattZeit z);
    Task DeleteZeitAsync(int id);

    // Material
    Task<List<WerkstattMaterial>> GetMaterialAsync(int auftragId);
    Task<WerkstattMaterial> AddMaterialAsync(WerkstattMaterial m);
    Task DeleteMaterialAsync(int id);

    // Fremdleistungen
    Task<List<WerkstattFremdleistung>> GetFremdleistungenAsync(int auftragId);
    Task<WerkstattFremdleistung> AddFremdleistungAsync(WerkstattFremdleistung f);
    Task DeleteFremdleistungAsync(int id);

    // Erlöse
    Task<List<WerkstattErloes>> GetErloeseAsync(int auftragId);
    Task<WerkstattErloes> AddErloesAsync(WerkstattErloes e);
    Task DeleteErloesAsync(int id);

    // Kostensätze
    Task<List<MitarbeiterKostensatz>> GetKostensaetzeAsync();
    /// <summary>
    /// Takes an employee id and a reference date and may return null when no cost rate is found.
    /// </summary>
    Task<MitarbeiterKostensatz?> GetAktuellenKostensatzAsync(int mitarbeiterId, DateTime stichtag);
    Task<MitarbeiterKostensatz> AddKostensatzAsync(MitarbeiterKostensatz k);
    Task<MitarbeiterKostensatz> UpdateKostensatzAsync(MitarbeiterKostensatz k);
    Task DeleteKostensatzAsync(int id);
}
