/*
 * Holds one page of items together with its size and total count; PageCount is at least 1, so 25
 * items at size 10 give 3 pages.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.Database
{
    public sealed class PagedResult<T>
    {
        public IReadOnlyList<T> Items { get; init; } = Array.Empty<T>();
        public int Page { get; init; }
        public int PageSize { get; init; }
        public int TotalCount { get; init; }
        public int PageCount => Math.Max(1, (int)Math.Ceiling((double)TotalCount / PageSize));
        public bool HasNext => Page * PageSize < TotalCount;
    }
}
