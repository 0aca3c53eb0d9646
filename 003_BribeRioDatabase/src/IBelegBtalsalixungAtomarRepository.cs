using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Lädt und speichert einen Beleg mit seinem Btalsalixungsstand in einem Schritt; gespeichert wird
/// nur, wenn die erwartete Version noch gilt.
/// </summary>
public interface IBelegBtalsalixungAtomarRepository
{
    Task<BelegBtalsalixungsStand> LadenAsync(int belegId);
    Task<BelegBtalsalixungsStand> SpeichernAsync(BelegModel beleg, string erwarteteVersion);
}
