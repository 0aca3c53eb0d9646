using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Die Verknuepfung von Lieferanten-Belegen mit einer Bestellung.
/// </summary>
public static class EingangsrechnungVerknuepfung
{
    /// <summary>
    /// Die Belege, die zu einer Bestellung passen koennen: kein Storno und an keiner anderen
    /// Bestellung. Ohne Bestellung: leer.
    /// </summary>
    public static IReadOnlyList<BelegModel> Kandidaten(IEnumerable<BelegModel> belege, int bestellungId)
    {
        if (bestellungId <= 0)
            return Array.Empty<BelegModel>();

        // Invoices already linked to this order stay in the list, so the current link is still
        // shown as an option.
        return (belege ?? Enumerable.Empty<BelegModel>())
            .Where(b => b != null)
            .Where(b => !b.IstStorniert)
            // Schon an einer anderen Bestellung — die bleibt, wer loesen will, geht dorthin.
            .Where(b => b.EinkaufBestellungId == null || b.EinkaufBestellungId == bestellungId)
            // Die neueste Rechnung zuerst.
            .OrderByDescending(b => b.Rechnungsdatum)
            .ToList();
    }

    /// <summary>Haengt der Beleg schon genau an dieser Bestellung?</summary>
    public static bool IstVerknuepft(BelegModel? beleg, int bestellungId)
    {
        return beleg != null && bestellungId > 0 && beleg.EinkaufBestellungId == bestellungId;
    }

    /// <summary>
    /// Die Rechnung, die zur Nummer passt — wenn es genau EINE gibt.
    /// Verglichen wird ohne Leerraum und ohne Gross-/Kleinschreibung.
    ///
    /// <para>
    /// <b>Im Zweifel nichts.</b> Passen zwei Rechnungen, nimmt das Programm keine.
    /// </para>
    /// </summary>
    public static BelegModel? Vorschlag(IEnumerable<BelegModel> kandidaten, string? rechnungsNr)
    {
        // An empty number or one of spaces only never suggests anything.
        var nummer = Normal(rechnungsNr);
        if (nummer.Length == 0)
            return null;

        // Two hits are enough to know the match is not unique, so the search stops there.
        var treffer = (kandidaten ?? Enumerable.Empty<BelegModel>())
            .Where(b => b != null && Normal(b.ExterneRechnungsNr) == nummer)
            .Take(2)
            .ToList();

        return treffer.Count == 1 ? treffer[0] : null;
    }

    /// <summary>Setzt die Verknuepfung. <paramref name="bestellungId"/> = null loest sie.</summary>
    public static bool Verknuepfe(BelegModel? beleg, int? bestellungId)
    {
        if (beleg == null)
            return false;

        // Zero or negative ids count as null, so passing 0 removes the link.
        var neu = bestellungId is > 0 ? bestellungId : null;
        // Returns false when nothing changes, so the caller can skip saving.
        if (beleg.EinkaufBestellungId == neu)
            return false;

        beleg.EinkaufBestellungId = neu;
        return true;
    }

    private static string Normal(string? text)
        => string.IsNullOrWhiteSpace(text)
            ? string.Empty
            : new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
}
