/*
 * Sums the invoice totals detected on the page texts of several receipts, counting each invoice
 * number only once across all receipts. Receipts with no detected invoice and invoices without a
 * positive gross are counted as well, so IstVollstaendig can tell whether the sum is complete.
 */
using BribeRio.SharedModels.Common;

namespace BribeRio.SharedModels.Einkauf;

public sealed class EinkaufRechnungssumme
{
    public decimal Summe { get; init; }
    public int Rechnungen { get; init; }
    public int RechnungenOhneBetrag { get; init; }
    public int BelegeOhneRechnung { get; init; }

    public bool IstVollstaendig => Rechnungen > 0
        && RechnungenOhneBetrag == 0
        && BelegeOhneRechnung == 0;

    public static EinkaufRechnungssumme Aus(IEnumerable<IReadOnlyList<string>> seitenJeBeleg)
    {
        var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        decimal summe = 0m;
        int mitBetrag = 0, ohneBetrag = 0, ohneRechnung = 0;

        foreach (var seiten in seitenJeBeleg ?? Enumerable.Empty<IReadOnlyList<string>>())
        {
            var gefunden = MehrfachRechnungErkennung.Finde(seiten);
            if (gefunden.Count == 0)
            {
                ohneRechnung++;
                continue;
            }
            foreach (var r in gefunden)
            {
                // Invoice numbers are compared case-insensitively, and a repeat is skipped without
                // touching any counter. Rechnungen counts every distinct invoice, including those
                // with a missing or non-positive gross.
                if (!gesehen.Add(r.Rechnungsnummer)) continue;
                mitBetrag++;
                if (r.Brutto is decimal b && b > 0) summe += b; else ohneBetrag++;
            }
        }

        return new EinkaufRechnungssumme
        {
            Summe = summe,
            Rechnungen = mitBetrag,
            RechnungenOhneBetrag = ohneBetrag,
            BelegeOhneRechnung = ohneRechnung
        };
    }
}
