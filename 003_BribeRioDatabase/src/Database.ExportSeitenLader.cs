/*
 * Loads every record page by page: each request passes the highest ID seen so far, starting at 0,
 * and an empty page ends the loop.
 */
namespace BribeRio.Database;

public static class ExportSeitenLader
{
    /// <summary>
    /// Lädt alle Datensätze anhand der numerischen Schlüssel-ID.
    /// </summary>
    public static async Task<List<T>> LadeAlleAsync<T>(
        Func<int, Task<List<T>>> seiteNachId,
        Func<T, int> id)
    {
        List<T> alle = new();
        int letzteId = 0;

        while (true)
        {
            List<T> seite = await seiteNachId(letzteId);
            if (seite.Count == 0)
            {
                return alle;
            }

            List<int> ids = seite.Select(id).ToList();
            // An ID at or below the cursor, or a duplicate within a page, would stall or repeat
            // the cursor, so loading aborts instead.
            if (ids.Any(i => i <= letzteId) || ids.Distinct().Count() != ids.Count)
            {
                throw new InvalidOperationException(
                    "Die Exportdaten konnten nicht vollständig geladen werden (ungültige Datenseite).");
            }

            alle.AddRange(seite);
            // Example: a page with IDs 3, 7 and 5 makes 7 the next cursor.
            letzteId = ids.Max();
        }
    }
}
