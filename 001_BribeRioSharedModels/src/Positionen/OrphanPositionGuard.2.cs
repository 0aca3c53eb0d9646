/*
 * Finds positions whose product id is not in a given catalogue set, then later reports which of
 * those objects are no longer in the current list. FindMissing should be given the objects
 * CollectOrphanProdukte returned, since it matches by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Positionen
{
    /// <summary>
    /// Findet Positionen, deren Produkt nicht im Katalog steht, und prüft, welche davon aus der Liste verschwunden sind.
    /// </summary>
    public static class OrphanPositionGuard
    {
        public static List<Produkt> CollectOrphanProdukte(
            IEnumerable<Produkt>? positionen,
            ISet<int>? katalogProduktIds)
        {
            var orphans = new List<Produkt>();
            if (positionen is null)
                return orphans;

            foreach (var p in positionen)
            {
                if (p is null) continue;
                // Services and LV snapshots are never orphans, nor are positions without a
                // positive product id.
                if (p.IstDienstleistung || p.IstLvSnapshot) continue;

                var produktId = p.ProduktID ?? 0;
                if (produktId <= 0) continue;

                // A null catalogue set makes every remaining position an orphan.
                if (katalogProduktIds is null || !katalogProduktIds.Contains(produktId))
                    orphans.Add(p);
            }

            return orphans;
        }

        public static List<Produkt> FindMissing(
            IEnumerable<Produkt>? orphanSnapshot,
            IEnumerable<Produkt>? currentPositionen)
        {
            var missing = new List<Produkt>();
            if (orphanSnapshot is null)
                return missing;

            // An existing IList is reused as is; anything else is enumerated once into a list so
            // the inner loop can rescan it.
            var current = currentPositionen as IList<Produkt>
                          ?? currentPositionen?.ToList();

            foreach (var o in orphanSnapshot)
            {
                if (o is null) continue;
                bool found = false;
                if (current is not null)
                {
                    foreach (var c in current)
                    {
                        // This uses reference identity, not equality, so an equal copy of a
                        // snapshot entry still counts as missing. With no current list, every
                        // snapshot entry is missing.
                        if (ReferenceEquals(c, o))
                        {
                            found = true;
                            break;
                        }
                    }
                }

                if (!found)
                    missing.Add(o);
            }

            return missing;
        }
    }
}
