/*
 * Asks about a retroactive stock outgo only for an existing, non-replacement document that books
 * stock, has a row with a product and positive quantity, and whose journal holds no product
 * movements.
 */
namespace BribeRio.SharedModels.Lager.Reservierung;

public static class NachtraeglicherLagerabgang
{
    public static bool MussFragen(
        bool bestehenderBeleg,
        bool bestandBuchen,
        bool ersatzrechnung,
        IReadOnlyCollection<VerkaufsBuchungsZeile>? lagerzeilen,
        IEnumerable<Lagerbewegung>? journal)
    {
        if (bestehenderBeleg && bestandBuchen && !ersatzrechnung)
        {
            var abgang = (lagerzeilen ?? Array.Empty<VerkaufsBuchungsZeile>())
                .Any(z => z != null && z.ProduktId > 0 && z.LagerMenge > 0);
            var journalLeer = !(journal ?? Enumerable.Empty<Lagerbewegung>())
                .Any(b => b is { ProduktId: > 0 });
            return abgang && journalLeer;
        }
        return false;
    }
}
