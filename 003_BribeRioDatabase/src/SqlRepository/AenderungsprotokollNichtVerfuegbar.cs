using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Eingang;
using BribeRio.SharedModels.Reklamationen;

namespace BribeRio.Database.SqlRepository;
/// <summary>
/// Ein Protokoll, dessen Tabelle in der gewaehlten Datenbank nicht eingerichtet ist.
/// </summary>
public sealed class AenderungsquelleFehltException : Exception
{
    /// <summary>
    /// The inner exception is optional. The source name is kept in Quelle so a handler can tell
    /// which log is missing without parsing the message.
    /// </summary>
    public AenderungsquelleFehltException(string quelle, Exception? innen = null)
        : base("Protokoll „" + quelle + "“ ist in dieser Datenbank nicht eingerichtet.", innen)
    {
        Quelle = quelle;
    }

    public string Quelle { get; }
}

public sealed class AenderungsprotokollNichtVerfuegbar : IAenderungsprotokollRepository
{
    /// <summary>
    /// The private constructor keeps every caller on the shared Instanz. The object holds no state,
    /// so one instance is enough.
    /// </summary>
    private AenderungsprotokollNichtVerfuegbar()
    {
    }

    public static AenderungsprotokollNichtVerfuegbar Instanz { get; } = new();

    /// <summary>
    /// Each call builds a new exception, so a thrown object never carries a stack trace from an
    /// earlier call.
    /// </summary>
    private static Exception Fehlt() => new AenderungsquelleFehltException("activity_logs");

    /// <summary>
    /// This is the only member that does not throw, so callers can ask it first without a try
    /// block.
    /// </summary>
    public Task<bool> AktivitaetsprotokollBereitAsync(CancellationToken ct = default)
        => Task.FromResult(false);

    public Task SchreibeAktivitaetAsync(ActivityLog eintrag, CancellationToken ct = default) => throw Fehlt();

    public Task<IReadOnlyList<ActivityLog>> LiesAktivitaetenAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default) => throw Fehlt();

    public Task<IReadOnlyList<LoggerModel>> LiesLoggerAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default) => throw Fehlt();

    public Task<IReadOnlyList<BelegHistorie>> LiesBelegchronikAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default) => throw Fehlt();

    public Task<IReadOnlyList<Lagerbewegung>> LiesLagerbewegungenAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default) => throw Fehlt();

    public Task<IReadOnlyList<LagerplatzHistorie>> LiesLagerplatzHistorieAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default) => throw Fehlt();

    public Task<IReadOnlyList<EingangHistorie>> LiesEingangHistorieAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default) => throw Fehlt();

    public Task<IReadOnlyList<ReklamationHistorie>> LiesReklamationHistorieAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default) => throw Fehlt();
}
