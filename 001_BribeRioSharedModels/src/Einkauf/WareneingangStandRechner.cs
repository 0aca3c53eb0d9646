/*
 * Sums the ordered, booked, cancelled and open quantities over the order lines, and the received
 * quantity over the receipt lines, into one WareneingangStand. Null collections and null entries
 * are skipped.
 */
using BribeRio.SharedModels.Eingang;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Rechnet den WareneingangStand aus den Bestellmengen und den bereits
/// vorhandenen Annahmen.
/// </summary>
public static class WareneingangStandRechner
{
    public static WareneingangStand Berechne(
        IEnumerable<EinkaufBestellPosition> bestellPositionen,
        IEnumerable<Eingangsposition> angenommenePositionen)
    {
        var posten = (bestellPositionen ?? [])
            .Where(p => p != null)
            .ToList();
        var angenommen = (angenommenePositionen ?? [])
            .Where(p => p != null)
            .Sum(p => p.Menge);

        // Leer is returned only when there are no order lines and the received sum is zero or
        // less. Receipts without any order line still yield a state with zero ordered quantity.
        if (posten.Count == 0 && angenommen <= 0) return WareneingangStand.Leer;

        return new WareneingangStand(
            bestellt: posten.Sum(p => p.Menge),
            gebucht: posten.Sum(p => p.GelieferteMenge),
            storniert: posten.Sum(p => p.StornierteMenge),
            offen: posten.Sum(p => p.OffeneMenge),
            angenommen: angenommen);
    }
}
