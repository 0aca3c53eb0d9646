/*
 * Sorts payment records by payment date, then creation time, then Id. Ordne returns that order for
 * LetzteZahlung and LetzteMitBemerkung, which take the last match while skipping entries whose
 * Zahlungsart is "Rechnungskorrektur". Einfuegestelle uses the same comparer to place a new record
 * into a list that is already sorted.
 */
using BribeRio.SharedModels;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Reihenfolge von Zahlungen unabhängig vom Datensatz-Index.
/// </summary>
public static class ZahlungenChronologisch
{
    private const string KorrekturText = "Rechnungskorrektur";

    private static readonly IComparer<ZahlungseingangModel> Folge = Comparer<ZahlungseingangModel>.Create((a, b) =>
    {
        int vergleich = a.Zahlungsdatum.CompareTo(b.Zahlungsdatum);
        if (vergleich != 0)
        {
            return vergleich;
        }

        vergleich = a.ErstelltAm.CompareTo(b.ErstelltAm);
        return vergleich != 0 ? vergleich : Nummer(a).CompareTo(Nummer(b));
    });

    public static List<ZahlungseingangModel> Ordne(IEnumerable<ZahlungseingangModel> zahlungen)
    {
        return zahlungen?
            .Where(z => z != null)
            .OrderBy(z => z, Folge)
            .ToList() ?? new List<ZahlungseingangModel>();
    }

    public static int Einfuegestelle(IList<ZahlungseingangModel> geordnet, ZahlungseingangModel neu)
    {
        ArgumentNullException.ThrowIfNull(geordnet);
        ArgumentNullException.ThrowIfNull(neu);

        int index = geordnet.Count;
        // Walks back from the end while the previous entry sorts after the new one, so equal
        // entries stay in front of it. For dates 1, 3, 5 and a new record dated 3, index drops
        // from 3 to 2 and stops there.
        while (index > 0 && Folge.Compare(geordnet[index - 1], neu) > 0)
        {
            index--;
        }

        return index;
    }

    public static ZahlungseingangModel LetzteZahlung(IEnumerable<ZahlungseingangModel> zahlungen)
    {
        return Ordne(zahlungen).LastOrDefault(z => !IstKorrektur(z));
    }

    public static ZahlungseingangModel LetzteMitBemerkung(IEnumerable<ZahlungseingangModel> zahlungen)
    {
        return Ordne(zahlungen).LastOrDefault(z => !IstKorrektur(z) && !string.IsNullOrWhiteSpace(z.Bemerkung));
    }

    public static bool IstKorrektur(ZahlungseingangModel zahlung)
    {
        return zahlung != null
            && string.Equals(zahlung.Zahlungsart?.Trim(), KorrekturText, StringComparison.OrdinalIgnoreCase);
    }

    private static long Nummer(ZahlungseingangModel zahlung)
    {
        // An Id of zero or below maps to long.MaxValue, so such records sort after saved ones that
        // have the same date and creation time.
        return zahlung.Id > 0 ? zahlung.Id : long.MaxValue;
    }
}
