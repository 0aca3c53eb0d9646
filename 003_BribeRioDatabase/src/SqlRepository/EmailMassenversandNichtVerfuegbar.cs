/*
 * Stands in for the mass-mail repository while it is not set up in this database, as one stateless
 * object shared through Instanz. IstVerfuegbarAsync answers false and SpeichereAsync returns a
 * NichtEingerichtet result; every other member throws MassenversandNichtVerfuegbarException.
 * Callers that check IstVerfuegbarAsync first can therefore skip the members that would throw.
 */
using BribeRio.SharedModels.Email.Massenversand;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Der Massenversand, solange er in dieser Datenbank nicht eingerichtet ist:
/// meldet sich als nicht verfuegbar und weist alle Zugriffe ab.
/// </summary>
public sealed class EmailMassenversandNichtVerfuegbar : IEmailMassenversandRepository
{
    public static EmailMassenversandNichtVerfuegbar Instanz { get; } = new();
    private EmailMassenversandNichtVerfuegbar() { }

    /// <summary>
    /// Builds a new exception on every call, so each throw gets its own stack trace and the
    /// exception type is chosen in one place.
    /// </summary>
    private static Exception Fehlt() => new MassenversandNichtVerfuegbarException();

    /// <summary>
    /// A cheap check that never throws, whatever token is passed.
    /// </summary>
    public Task<bool> IstVerfuegbarAsync(CancellationToken ct = default) => Task.FromResult(false);

    public Task<IReadOnlyList<EmailAussendung>> LiesAussendungenAsync(CancellationToken ct = default)
        => throw Fehlt();

    public Task<EmailAussendung> LiesAussendungAsync(long id, CancellationToken ct = default)
        => throw Fehlt();

    public Task<EmailAussendung> LegeAnAsync(EmailAussendung neu, CancellationToken ct = default)
        => throw Fehlt();

    /// <summary>
    /// Unlike the other writes, saving reports the missing setup as a result value with a null
    /// second value instead of an exception.
    /// </summary>
    public Task<MassenversandSpeicherErgebnis> SpeichereAsync(
        EmailAussendung stand, CancellationToken ct = default)
        => Task.FromResult(new MassenversandSpeicherErgebnis(MassenversandSpeicherArt.NichtEingerichtet, null));

    public Task<bool> LoescheEntwurfAsync(long id, CancellationToken ct = default) => throw Fehlt();

    /// <summary>
    /// Claiming, heartbeats and release all throw, so no dispatch can be claimed, kept alive or
    /// released here.
    /// </summary>
    public Task<string> BeanspruchenAsync(
        long id, string wer, DateTime jetztUtc, TimeSpan frist, CancellationToken ct = default)
        => throw Fehlt();

    public Task<bool> LebenszeichenAsync(
        long id, string wer, DateTime jetztUtc, AussendungZaehler zaehler, CancellationToken ct = default)
        => throw Fehlt();

    public Task<bool> FreigebenAsync(
        long id, string wer, string status, AussendungZaehler zaehler,
        DateTime? beendetAmUtc, CancellationToken ct = default)
        => throw Fehlt();

    public Task<bool> SchreibeZaehlerAsync(
        long id, string status, AussendungZaehler zaehler, CancellationToken ct = default)
        => throw Fehlt();

    public Task<IReadOnlyList<EmailAussendungEmpfaenger>> LiesEmpfaengerAsync(
        long aussendungId, CancellationToken ct = default)
        => throw Fehlt();

    /// <summary>
    /// Not async: the exception leaves at the call, before a task exists.
    /// </summary>
    public Task FuegeEmpfaengerHinzuAsync(
        long aussendungId, IReadOnlyList<EmailAussendungEmpfaenger> zeilen, CancellationToken ct = default)
        => throw Fehlt();

    public Task<bool> AendereEmpfaengerAsync(
        EmailAussendungEmpfaenger zeile, string erwarteterStatus, CancellationToken ct = default)
        => throw Fehlt();

    public Task<IReadOnlyList<EmailAbmeldung>> LiesAbmeldungenAsync(CancellationToken ct = default)
        => throw Fehlt();

    public Task<EmailAbmeldung> TrageAbmeldungEinAsync(
        EmailAbmeldung abmeldung, CancellationToken ct = default)
        => throw Fehlt();

    public Task<bool> EntferneAbmeldungAsync(long id, CancellationToken ct = default) => throw Fehlt();

    /// <summary>
    /// Throws rather than returning an empty dictionary, so a count of zero replies is never
    /// reported for the given message ids.
    /// </summary>
    public Task<IReadOnlyDictionary<string, int>> ZaehleAntwortenAsync(
        IReadOnlyCollection<string> messageIds, CancellationToken ct = default)
        => throw Fehlt();

    /// <summary>
    /// Throws for any message ids, subject words or start date.
    /// </summary>
    public Task<IReadOnlyList<EmpfangeneMailKurz>> LiesAbmeldeKandidatenAsync(
        IReadOnlyCollection<string> messageIds, IReadOnlyCollection<string> betreffWoerter,
        DateTime ab, CancellationToken ct = default)
        => throw Fehlt();
}
