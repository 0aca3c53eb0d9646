namespace BribeRio.Database;

/// <summary>
/// Ergebnis einer seitenweisen Abfrage. <see cref="TotalCount"/> ist die Gesamtanzahl aller
/// passenden Eintraege, nicht nur die der aktuellen Seite.
/// </summary>
public sealed class PagedResult<T>
{
    public IReadOnlyList<T> Items { get; init; } = Array.Empty<T>();

    public int Page { get; init; }

    public int PageSize { get; init; }

    public int TotalCount { get; init; }

    /// <summary>
    /// Never below 1, so an empty result still shows one page; a PageSize of 0 also gives 1,
    /// because the division yields infinity or NaN.
    /// </summary>
    public int PageCount => Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));

    /// <summary>
    /// Page is treated as 1-based: page 2 of size 10 with 25 entries gives 20 &lt; 25, so there is
    /// a next page.
    /// </summary>
    public bool HasNext => Page * PageSize < TotalCount;
}
