/*
 * Init-only filter for expectation queries that defaults to the first 100 active entries.
 */
namespace BribeRio.SharedModels.Eingang;

public sealed class EingangserwartungFilter
{
    public string? Suchtext { get; init; }

    public EingangserwartungStatus? Status { get; init; }

    public int? ReparaturId { get; init; }

    public int? KundeId { get; init; }

    public string? Sendungsnummer { get; init; }

    public int Limit { get; init; } = 100;

    public int Offset { get; init; }

    public bool NurAktiv { get; init; } = true;

    /// <summary>
    /// Only Limit and Offset are checked, via the shared paging check; the other criteria pass
    /// unvalidated.
    /// </summary>
    public void Validiere() => EingangRepositoryVertrag.PruefePagination(Limit, Offset);
}
