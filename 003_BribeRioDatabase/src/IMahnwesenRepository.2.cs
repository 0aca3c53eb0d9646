using System.Collections.ObjectModel;
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Payment reminders linked to documents by document ID.
/// </summary>
public interface IMahnwesenRepository
{
    Task<ObservableCollection<MahnungModel>> GetMahnungenAsync();
    Task<MahnungModel> AddMahnungAsync(MahnungModel m);
    /// <summary>
    /// Returns no updated object, unlike AddMahnungAsync.
    /// </summary>
    Task UpdateMahnungAsync(MahnungModel m);
    /// <summary>
    /// Removes a reminder by its ID.
    /// </summary>
    Task DeleteMahnungAsync(int id);

    /// <summary>
    /// Gibt alle Beleg-IDs zurück, für die mindestens eine Mahnung existiert.
    /// </summary>
    Task<List<int>> GetBelegeWithMahnungenAsync();
}
