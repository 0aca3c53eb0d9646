/*
 * Stores one text document per company, user and kind for the bank autopilot; SpeichernAsync takes
 * an expected version and returns a nullable long.
 */
using BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.Database;

/// <summary>
/// Ablage des Bank-Autopiloten.
/// </summary>
public interface IBankAutopilotAblageRepository
{
    Task<bool> IstBereitAsync(CancellationToken ct = default);
    Task<BankAutopilotAblageDokument?> LadenAsync(int firmaId, Guid benutzerId, string art, CancellationToken ct = default);
    Task<long?> SpeichernAsync(int firmaId, Guid benutzerId, string art, string inhalt, long erwarteteVersion, string? von, CancellationToken ct = default);
}
