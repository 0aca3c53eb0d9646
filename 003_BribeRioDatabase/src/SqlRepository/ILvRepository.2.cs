using BribeRio.SharedModels.Lv;
using Newtonsoft.Json;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Repository für LV-Modul.
/// Verwaltet LV-Projekte, Elemente (Positionen/Titel) und Textbausteine.
/// </summary>
public interface ILvRepository
{
    /// <summary>Alle LV-Projekte für die aktuelle Firma.</summary>
    Task<List<LvProjekt>> GetAllProjekteAsync(CancellationToken ct = default);

    /// <summary>Einzelnes LV-Projekt nach ID.</summary>
    Task<LvProjekt?> GetProjektByIdAsync(int id, CancellationToken ct = default);

    /// <summary>Neues LV-Projekt anlegen. Gibt die neue ID zurück.</summary>
    Task<int> InsertProjektAsync(LvProjekt projekt, CancellationToken ct = default);

    /// <summary>LV-Projekt aktualisieren.</summary>
    Task UpdateProjektAsync(LvProjekt projekt, CancellationToken ct = default);

    /// <summary>LV-Projekt löschen.</summary>
    Task DeleteProjektAsync(int id, CancellationToken ct = default);

    /// <summary>Alle Elemente eines LV-Projekts.</summary>
    Task<List<LvElement>> GetElementeByProjektAsync(int lvProjektId, CancellationToken ct = default);

    /// <summary>Neues Element anlegen. Gibt die neue ID zurück.</summary>
    Task<int> InsertElementAsync(LvElement element, CancellationToken ct = default);

    /// <summary>Element aktualisieren.</summary>
    Task UpdateElementAsync(LvElement element, CancellationToken ct = default);

    /// <summary>Einzelnes Element löschen.</summary>
    Task DeleteElementAsync(int id, CancellationToken ct = default);

    /// <summary>Alle Elemente eines LV-Projekts löschen.</summary>
    Task DeleteElementeByProjektAsync(int lvProjektId, CancellationToken ct = default);

    /// <summary>Textbausteine (optional gefiltert nach Gewerk).</summary>
    Task<List<LvTextbaustein>> GetTextbausteineAsync(
        string? gewerk = null, CancellationToken ct = default);

    /// <summary>Textbaustein anlegen. Gibt die neue ID zurück.</summary>
    Task<int> InsertTextbausteinAsync(LvTextbaustein baustein, CancellationToken ct = default);

    /// <summary>Textbaustein aktualisieren.</summary>
    Task UpdateTextbausteinAsync(LvTextbaustein baustein, CancellationToken ct = default);

    /// <summary>Textbaustein löschen.</summary>
    Task DeleteTextbausteinAsync(int id, CancellationToken ct = default);
}
