using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Verknüpfung von Lieferantenbestellung und Eingangsrechnung.
/// </summary>
public static class EingangsrechnungVerknuepfung
{
    /// <summary>
    /// Nicht stornierte Belege, die noch keiner oder genau dieser Bestellung
    /// zugeordnet sind, die neuesten zuerst.
    /// </summary>
    public static IReadOnlyList<BelegModel> Kandidaten(IEnumerable<BelegModel> belege, int bestellungId)
    {
        // With no valid order there are no candidates.
        if (bestellungId <= 0)
        {
            return Array.Empty<BelegModel>();
        }

        // Receipts linked to another order are excluded. Without a value the order key sorts first
        // when descending.
        return (belege ?? Enumerable.Empty<BelegModel>())
            .Where(b => b != null && !b.IstStorniert)
            .Where(b => !b.EinkaufBestellungId.HasValue || b.EinkaufBestellungId == bestellungId)
            .OrderByDescending(b => b.Rechnungsdatum)
            .ToList();
    }

    /// <summary>
    /// <c>BelegModel.EinkaufBestellungId</c> ist nullable: eine ungesetzte
    /// Zuordnung verbindet mit nichts.
    /// </summary>
    public static bool IstVerknuepft(BelegModel beleg, int bestellungId)
    {
        // An unset link never equals a positive ID.
        return beleg != null && bestellungId > 0 && beleg.EinkaufBestellungId == bestellungId;
    }

    /// <summary>
    /// Nur bei eindeutigem Treffer: zwei Belege mit derselben Nummer liefern
    /// <b>keinen</b> Vorschlag.
    /// </summary>
    public static BelegModel Vorschlag(IEnumerable<BelegModel> kandidaten, string rechnungsNr)
    {
        var nummer = Normal(rechnungsNr);
        if (nummer.Length == 0)
        {
            return null;
        }

        // Two hits are enough to tell a unique match from an ambiguous one.
        var trefferliste = (kandidaten ?? Enumerable.Empty<BelegModel>())
            .Where(b => b != null && Normal(b.ExterneRechnungsNr) == nummer)
            .Take(2)
            .ToList();
        return trefferliste.Count == 1 ? trefferliste[0] : null;
    }

    /// <summary>
    /// Setzt die Bestellung am Beleg; eine ID von 0 oder kleiner löst die
    /// Zuordnung. Liefert, ob sich etwas geändert hat.
    /// </summary>
    public static bool Verknuepfe(BelegModel beleg, int? bestellungId)
    {
        if (beleg == null)
        {
            return false;
        }

        // 0 or a negative value becomes null, so both unlink. A return of false means nothing was
        // written.
        var neu = bestellungId > 0 ? bestellungId : null;
        if (beleg.EinkaufBestellungId == neu)
        {
            return false;
        }

        beleg.EinkaufBestellungId = neu;
        return true;
    }

    private static string Normal(string text) =>
        string.IsNullOrWhiteSpace(text) ? string.Empty : new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
}
