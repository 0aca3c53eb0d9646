using System.Collections.Generic;
using System;

namespace BribeRio.SharedModels.Ebay
{
    /// <summary>
    /// Wiederholungsunterdrueckung ueber alle Suchsegmente je Suche:
    /// ein Artikel, der in mehreren Segmenten erscheint, wird nur einmal geliefert.
    /// </summary>
    public static class EbayProduktDedup
    {
        /// <summary>
        /// Deduplication is lazy; the set of seen keys lives per enumeration, so each new pass
        /// starts empty again.
        /// </summary>
        public static IEnumerable<T> Deduplicate<T>(IEnumerable<T> items, Func<T, string> keySelector)
        {
            HashSet<string> seen = new(System.StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                var key = keySelector(item);
                // Items without a key can never be matched, so they are all passed through, even
                // repeated ones.
                if (string.IsNullOrEmpty(key))
                {
                    yield return item; // Key-less items pass through
                }
                else if (seen.Add(key))
                {
                    yield return item;
                }
            }
        }
    }
}
