using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Zählung vom Mobilgerät: schreibt eine Inventurposition nur, wenn ihre Seriennummern noch dem
/// erwarteten Stand entsprechen und keine jüngere Quellzeit gespeichert ist.
/// </summary>
public interface IInventurMobileZaehlRepository
{
    Task<bool> TryUpdateInventurPositionMobilAsync(InventurPosition position, string? erwarteteSeriennummernJson);
}
