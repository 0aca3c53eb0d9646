using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Lädt und speichert einen Beleg mit seinem Bearbeitungsstand in einem Schritt; gespeichert wird
/// nur, wenn die erwartete Version noch gilt.
/// </summary>
public interface IBelegBearbeitungAtomarRepository
{
    Task<BelegBearbeitungsStand> LadenAsync(int belegId);
    Task<BelegBearbeitungsStand> SpeichernAsync(BelegModel beleg, string erwarteteVersion);
}
