/*
 * Stands in as the payment-type source when the database lacks the setup: the read calls answer
 * with the not-set-up state, an empty recent list or zero usage, while creating, changing,
 * deleting and renaming customers all return faulted tasks carrying
 * ZahlungsartenNichtEingerichtetException.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Zahlungsarten;

/// <summary>Ohne eingerichtete Zahlungsarten: das Verzeichnis meldet sich als nicht eingerichtet.</summary>
public sealed class ZahlungsartenNichtVerfuegbar : IZahlungsartenQuelle
{
    /// <summary>
    /// The private constructor leaves Instanz as the only instance.
    /// </summary>
    private ZahlungsartenNichtVerfuegbar() { }

    public static ZahlungsartenNichtVerfuegbar Instanz { get; } = new();

    /// <remarks><see cref="ZahlungsartenStand.NichtEingerichtet"/>, <b>nicht</b> eine leere Liste.</remarks>
    public Task<ZahlungsartenStand> LadeAsync(CancellationToken ct = default) =>
        Task.FromResult(ZahlungsartenStand.NichtEingerichtet);

    /// <summary>
    /// The exception comes back inside the returned task rather than being thrown at the call, so
    /// callers see it only when they await.
    /// </summary>
    public Task<ZahlungsartZeile> AnlegenAsync(
        ZahlungsartZeile zeile, CancellationToken ct = default) =>
        Task.FromException<ZahlungsartZeile>(new ZahlungsartenNichtEingerichtetException());

    public Task AendernAsync(
        Guid id, int gelesenerStand, string neuerName, bool? ausgeblendet, CancellationToken ct = default) =>
        Task.FromException(new ZahlungsartenNichtEingerichtetException());

    public Task LoeschenAsync(Guid id, int gelesenerStand, CancellationToken ct = default) =>
        Task.FromException(new ZahlungsartenNichtEingerichtetException());

    /// <remarks>Ohne die Migration gibt es nichts Zuletzt-Verwendetes — kein Fehler.</remarks>
    public Task<IReadOnlyList<string>> ZuletztVerwendetAsync(
        ZahlungsartKontext kontext, int anzahl, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    /// <summary>
    /// Zero usage makes Unbenutzt true, so any caller that checks Unbenutzt sees the value as
    /// unused here.
    /// </summary>
    public Task<ZahlungsartVerwendung> VerwendungAsync(string name, CancellationToken ct = default) =>
        Task.FromResult(new ZahlungsartVerwendung(0, 0));

    /// <summary>
    /// Unlike the read calls, this fails rather than reporting zero renamed customers.
    /// </summary>
    public Task<int> KundenUmbenennenAsync(string alt, string neu, CancellationToken ct = default) =>
        Task.FromException<int>(new ZahlungsartenNichtEingerichtetException());
}
