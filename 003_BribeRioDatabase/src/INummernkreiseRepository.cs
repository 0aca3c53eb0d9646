using System.Collections.ObjectModel;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Repository-Interface für Nummernkreise
/// </summary>
public interface INummernkreiseRepository
{
    /// <summary>
    /// Alle Nummernkreise abrufen
    /// </summary>
    Task<ObservableCollection<Nummernkreis>> GetNummernkreiseAsync();

    /// <summary>
    /// Nummernkreis anhand der ID abrufen
    /// </summary>
    Task<Nummernkreis?> GetNummernkreisByIdAsync(int id);

    /// <summary>
    /// Neuen Nummernkreis hinzufügen
    /// </summary>
    Task<Nummernkreis> AddNummernkreisAsync(Nummernkreis nummernkreis);

    /// <summary>
    /// Nummernkreis aktualisieren oder hinzufügen
    /// </summary>
    Task<Nummernkreis> UpdateOrInsertNummernkreisAsync(Nummernkreis? model);
}
