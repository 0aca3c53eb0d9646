/*
 * Declares reading, inserting and updating a company's departments. The list comes back as an
 * ObservableCollection, and insert and update each return an Abteilung.
 */
using BribeRio.SharedModels;
using System.Collections.ObjectModel;

namespace BribeRio.Database;

/// <summary>
/// Abteilungen der Firma.
/// </summary>
public interface IAbteilungenRepository
{
    Task<ObservableCollection<Abteilung>> GetAbteilungenAsync();
    Task<Abteilung> InsertAbteilungAsync(Abteilung abt);
    Task<Abteilung> UpdateAbteilungAsync(Abteilung abt);
}
