/*
 * Keyset pagination helpers that call a page loader again and again with a cursor ID, check each
 * page and collect the results. LadeNeuesteAsync walks downward from the newest IDs until it
 * reaches a maximum. The other two walk upward from 0 until they get an empty page. A page that
 * breaks the ordering rules throws InvalidOperationException instead of returning partial data.
 */
namespace BribeRio.Database
{
    public static class ExportSeitenLader
    {
        public static async Task<List<T>> LadeNeuesteAsync<T>(Func<int?, int, Task<List<T>>> seiteVorId, Func<T, int> id, int maximum)
        {
            List<T> alle = new List<T>(); int? vorId = null;
            while (alle.Count < maximum)
            {
                // Each request asks for at most 500 rows, cut down for the last one. A maximum of
                // 1200 gives requests for 500, 500 and 200.
                int anzahl = Math.Min(500, maximum - alle.Count);
                List<T> seite = await seiteVorId(vorId, anzahl);
                if (seite.Count == 0) break;
                List<int> ids = seite.Select(id).ToList();
                // A page is rejected if it holds more rows than requested, has an ID that is not
                // positive or not below the previous cursor, repeats an ID, or is not in
                // descending order.
                if (seite.Count > anzahl || ids.Any(i => i <= 0 || (vorId.HasValue && i >= vorId.Value)) || ids.Distinct().Count() != ids.Count || !ids.SequenceEqual(ids.OrderByDescending(i => i))) throw new InvalidOperationException("Das Lagerjournal konnte nicht vollständig geladen werden (ungültige Datenseite).");
                // The cursor moves to the page's last, smallest ID, so the next page starts below
                // it.
                alle.AddRange(seite); vorId = ids[^1];
            }
            return alle;
        }

        public static async Task<List<T>> LadeAlleNachLongIdAsync<T>(Func<long, Task<List<T>>> seiteNachId, Func<T, long> id, string fehlertext)
        {
            List<T> alle = new List<T>();
            // Starting at 0 with the check i <= letzteId means every ID must be positive.
            long letzteId = 0;
            while (true)
            {
                List<T> seite = await seiteNachId(letzteId);
                if (seite.Count == 0) return alle;
                List<long> ids = seite.Select(id).ToList();
                // Order within a page is not checked, only that IDs are unique and above the
                // cursor. The cursor becomes the page maximum, so it rises with every page.
                if (ids.Any(i => i <= letzteId) || ids.Distinct().Count() != ids.Count)
                    throw new InvalidOperationException(fehlertext);
                alle.AddRange(seite);
                letzteId = ids.Max();
            }
        }

        public static async Task<List<T>> LadeAlleAsync<T>(Func<int, Task<List<T>>> seiteNachId, Func<T, int> id)
        {
            List<T> alle = new List<T>();
            int letzteId = 0;
            while (true)
            {
                List<T> seite = await seiteNachId(letzteId);
                if (seite.Count == 0) return alle;
                List<int> ids = seite.Select(id).ToList();
                // This is the same check as the long variant, for int IDs with a fixed error text.
                if (ids.Any(i => i <= letzteId) || ids.Distinct().Count() != ids.Count)
                    throw new InvalidOperationException("Die Exportdaten konnten nicht vollständig geladen werden (ungültige Datenseite).");
                alle.AddRange(seite);
                letzteId = ids.Max();
            }
        }
    }
}
