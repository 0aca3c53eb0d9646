/*
 * Stands in for the claims-analysis repository when the database lacks it, so callers keep one
 * code path. Readiness is false, reads yield an empty list or null, and each method returning
 * ForderungsSchreibergebnis answers ForderungsSchreibart.NichtVerfuegbar with a null value. The
 * class holds no state, so the shared Instanz serves all callers, and nothing here touches the
 * database.
 */
using BribeRio.SharedModels.Forderungsanalyse;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Platzhalter, wenn die Datenbank keine Forderungsanalyse führt.
///
/// Die Bereitschaft ist <c>false</c>, Lesen liefert leere Ergebnisse oder NULL, und jedes
/// Schreiben meldet, dass nichts geschrieben wurde.
/// </summary>
public sealed class ForderungsanalyseNichtVerfuegbar : IForderungsanalyseRepository
{
    /// <summary>
    /// Private so that Instanz stays the only object; with no fields, one is enough.
    /// </summary>
    private ForderungsanalyseNichtVerfuegbar()
    {
    }

    public static ForderungsanalyseNichtVerfuegbar Instanz { get; } = new();

    /// <summary>
    /// Callers can test this first and skip the analysis; false comes back as an already completed
    /// task.
    /// </summary>
    public Task<bool> IstBereitAsync(CancellationToken ct = default) =>
        Task.FromResult(false);

    /// <summary>
    /// The result's value is null, so callers must check the Schreibart before reading it; the same
    /// holds for every method here returning ForderungsSchreibergebnis.
    /// </summary>
    public Task<ForderungsSchreibergebnis<ForderungsSitzung>> LegeSitzungAnAsync(
        ForderungsSitzung neu, CancellationToken ct = default) =>
        Task.FromResult(new ForderungsSchreibergebnis<ForderungsSitzung>(ForderungsSchreibart.NichtVerfuegbar, null));

    /// <summary>
    /// Any id yields null, as if no such session existed.
    /// </summary>
    public Task<ForderungsSitzung> SitzungAsync(long id, CancellationToken ct = default) =>
        Task.FromResult<ForderungsSitzung>(null);

    public Task<IReadOnlyList<ForderungsSitzung>> SitzungenAsync(int hoechstens,
        CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ForderungsSitzung>>([]);

    /// <summary>
    /// erwarteteVersion is ignored, so no version conflict can be reported; the answer is always
    /// NichtVerfuegbar.
    /// </summary>
    public Task<ForderungsSchreibergebnis<ForderungsSitzung>> SchreibeSitzungAsync(
        ForderungsSitzung neu, int erwarteteVersion, CancellationToken ct = default) =>
        Task.FromResult(new ForderungsSchreibergebnis<ForderungsSitzung>(ForderungsSchreibart.NichtVerfuegbar, null));

    public Task<IReadOnlyList<ForderungsFall>> FaelleAsync(long sitzungId,
        CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ForderungsFall>>([]);

    /// <summary>
    /// Reports 0 cases created, whatever neue holds.
    /// </summary>
    public Task<int> LegeFaelleAnAsync(long sitzungId, IReadOnlyList<ForderungsFall> neue,
        CancellationToken ct = default) =>
        Task.FromResult(0);

    public Task<ForderungsSchreibergebnis<ForderungsFall>> SchreibeFallAsync(
        ForderungsFall neu, int erwarteteVersion, CancellationToken ct = default) =>
        Task.FromResult(new ForderungsSchreibergebnis<ForderungsFall>(ForderungsSchreibart.NichtVerfuegbar, null));

    public Task<ForderungsExtrakt> ExtraktAsync(string sha256, int extraktorVersion,
        CancellationToken ct = default) =>
        Task.FromResult<ForderungsExtrakt>(null);

    /// <summary>
    /// Completes at once without storing the extract and without any result, so unlike the other
    /// writes it does not report NichtVerfuegbar; a later ExtraktAsync still returns null.
    /// </summary>
    public Task SpeichereExtraktAsync(ForderungsExtrakt eintrag,
        CancellationToken ct = default) =>
        Task.CompletedTask;

    public Task<IReadOnlyList<ForderungVermerk>> VermerkeAsync(
        IReadOnlyCollection<int> rechnungIds, IReadOnlyCollection<int> kundeIds,
        CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ForderungVermerk>>([]);

    public Task<ForderungsSchreibergebnis<ForderungVermerk>> SchlageVermerkVorAsync(
        ForderungVermerk neu, CancellationToken ct = default) =>
        Task.FromResult(new ForderungsSchreibergebnis<ForderungVermerk>(ForderungsSchreibart.NichtVerfuegbar, null));

    public Task<ForderungsSchreibergebnis<ForderungVermerk>> LegeVermerkAnAsync(
        ForderungVermerk neu, CancellationToken ct = default) =>
        Task.FromResult(new ForderungsSchreibergebnis<ForderungVermerk>(ForderungsSchreibart.NichtVerfuegbar, null));

    public Task<ForderungsSchreibergebnis<ForderungVermerk>> SchreibeVermerkAsync(
        ForderungVermerk neu, int erwarteteVersion, CancellationToken ct = default) =>
        Task.FromResult(new ForderungsSchreibergebnis<ForderungVermerk>(ForderungsSchreibart.NichtVerfuegbar, null));
}
