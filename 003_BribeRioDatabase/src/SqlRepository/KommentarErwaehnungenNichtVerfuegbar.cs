namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Platzhalter, wenn die Datenbank keine Erwähnungen führt.
///
/// Lesen liefert den Stand „nicht eingerichtet"; Abgleichen und Erledigt-Setzen werfen
/// <see cref="ErwaehnungenNichtEingerichtetException"/>, statt die Erwähnung still zu verschlucken.
/// </summary>
public sealed class KommentarErwaehnungenNichtVerfuegbar : IKommentarErwaehnungenRepository
{
    /// <summary>
    /// The constructor is private, so Instanz is the only instance.
    /// </summary>
    private KommentarErwaehnungenNichtVerfuegbar() { }

    public static KommentarErwaehnungenNichtVerfuegbar Instanz { get; } = new();

    /// <summary>
    /// Both reads return the shared NichtEingerichtet instance, whatever the limit or ids.
    /// </summary>
    public Task<ErwaehnungsStand> OffeneFuerMichAsync(int hoechstens = 50, CancellationToken ct = default) =>
        Task.FromResult(ErwaehnungsStand.NichtEingerichtet);

    public Task<ErwaehnungsStand> ZuKommentarenAsync(IReadOnlyCollection<long> kommentarIds,
                                                     CancellationToken ct = default) =>
        Task.FromResult(ErwaehnungsStand.NichtEingerichtet);

    /// <summary>
    /// The method is not async, so the exception is thrown at the call and not through the returned
    /// task.
    /// </summary>
    public Task<int> AbgleichenAsync(long kommentarId, KommentarOrt ort, string kommentarText,
                                     IReadOnlyCollection<Guid> erwaehnte, CancellationToken ct = default) =>
        throw new ErwaehnungenNichtEingerichtetException();

    public Task<bool> ErledigtSetzenAsync(long id, bool erledigt,
                                          CancellationToken ct = default) =>
        throw new ErwaehnungenNichtEingerichtetException();
}
