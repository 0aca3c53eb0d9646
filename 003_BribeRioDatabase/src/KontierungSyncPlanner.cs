using System.Collections.Generic;
using System.Linq;

namespace BribeRio.Database
{
    /// <summary>
    /// Plant den Abgleich der Zeilen-Kontierungen eines Belegs: gespeicherte Zeilen, deren Id unter
    /// den eingehenden Zeilen fehlt, werden geloescht.
    /// </summary>
    public static class KontierungSyncPlanner
    {
        public sealed record SyncPlan(IReadOnlyList<int> ToDeleteIds);

        public static SyncPlan Plan(IEnumerable<int> bestehendeIds, IEnumerable<int> eingehendeIds)
        {
            var bleiben = eingehendeIds.Where(id => id > 0).ToHashSet();
            return new SyncPlan(bestehendeIds.Where(id => !bleiben.Contains(id)).Distinct().ToList());
        }
    }
}
