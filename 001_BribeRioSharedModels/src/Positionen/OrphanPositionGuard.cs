/*
 * Collects positions whose positive product id is absent from a set of catalog ids, then checks
 * which of those collected objects are no longer in a current position list. The result of
 * CollectOrphanProdukte serves as the snapshot passed to FindMissing. A null position list or
 * snapshot yields an empty list.
 */
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Positionen;

public static class OrphanPositionGuard
{
    public static List<Produkt> CollectOrphanProdukte(
        IEnumerable<Produkt>? positionen,
        ISet<int>? katalogProduktIds)
    {
        var orphans = new List<Produkt>();
        if (positionen == null)
        {
            return orphans;
        }

        foreach (var produkt in positionen)
        {
            if (produkt == null ||
                produkt.IstDienstleistung ||
                produkt.IstLvSnapshot)
            {
                continue;
            }

            // A null ProduktID becomes 0 and is skipped, so only positive ids are checked against
            // the catalog.
            var produktId = produkt.ProduktID ?? 0;
            if (produktId <= 0)
            {
                continue;
            }

            // With a null id set, every remaining eligible position counts as an orphan.
            if (katalogProduktIds == null || !katalogProduktIds.Contains(produktId))
            {
                orphans.Add(produkt);
            }
        }

        return orphans;
    }

    public static List<Produkt> FindMissing(
        IEnumerable<Produkt>? orphanSnapshot,
        IEnumerable<Produkt>? currentPositionen)
    {
        var missing = new List<Produkt>();
        if (orphanSnapshot == null)
        {
            return missing;
        }

        // Materialised once so each orphan scans a list rather than re-enumerating the source; a
        // null current list marks every orphan as missing.
        var currentList = currentPositionen as IList<Produkt> ?? currentPositionen?.ToList();

        foreach (var orphan in orphanSnapshot)
        {
            if (orphan == null)
            {
                continue;
            }

            var found = false;
            if (currentList != null)
            {
                foreach (var p in currentList)
                {
                    // Compared by reference, so an equal but distinct copy of a position still
                    // counts as missing.
                    if (ReferenceEquals(p, orphan))
                    {
                        found = true;
                        break;
                    }
                }
            }

            if (!found)
            {
                missing.Add(orphan);
            }
        }

        return missing;
    }
}
