/*
 * Stands in for the Beleg-Gestaltung repository without throwing: reading reports NichtVerfuegbar,
 * and every save returns a NichtEingerichtet result with no second value, whatever area, JSON,
 * expected version or author is passed.
 */
using BribeRio.SharedModels.Beleg;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Stellt dar, dass die Gestaltung für diese Datenbank bisher nicht zur
/// Verfügung steht.
/// </summary>
public sealed class BelegGestaltungNichtVerfuegbar : IBelegGestaltungRepository
{
    public static BelegGestaltungNichtVerfuegbar Instanz { get; } =
        new BelegGestaltungNichtVerfuegbar();

    /// <summary>
    /// Private, leaving Instanz as the single stateless object.
    /// </summary>
    private BelegGestaltungNichtVerfuegbar()
    {
    }

    /// <inheritdoc />
    public Task<BelegGestaltungStand> LiesAlleAsync(CancellationToken ct = default) =>
        Task.FromResult(BelegGestaltungStand.NichtVerfuegbar);

    /// <inheritdoc />
    public Task<BelegGestaltungSpeicherErgebnis> SchreibeAsync(
        string bereich,
        string datenJson,
        int erwarteteVersion,
        string? wer,
        CancellationToken ct = default) =>
        Task.FromResult(new BelegGestaltungSpeicherErgebnis(
            BelegGestaltungSpeicherArt.NichtEingerichtet, null));
}
