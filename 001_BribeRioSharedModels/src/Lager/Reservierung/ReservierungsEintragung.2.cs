using System.Collections.Generic;
using System.Linq;
using System.Globalization;


namespace BribeRio.SharedModels.Lager.Reservierung;

/// <summary>
/// Rechenregel der Reservierungs-Anzeige am Eintragungspunkt je Oberfläche.
/// </summary>
public static class ReservierungsEintragung
{
    /// <summary>
    /// Summiert die Zuteilungsmengen je Produkt × Lagerort und setzt
    /// <see cref="Lagerbestand.AuftragsReserviertMenge"/> der passenden Zeilen. Je Schlüssel
    /// erhält höchstens <b>eine</b> Zeile die Reservierung – bei Dubletten die mit der
    /// kleinsten Lagerbestand-ID; alle übrigen Zeilen erhalten 0.
    /// </summary>
    public static void Eintragen(
        IEnumerable<Lagerbestand>? zeilen,
        IEnumerable<AuftragReservierungZuteilung>? zuteilungen)
    {
        // Without rows there is nothing to set; null allocations still fall through and zero every
        // row.
        if (zeilen is null) return;

        // Null allocations are dropped so the grouping key never dereferences null.
        var aktiv = (zuteilungen ?? Enumerable.Empty<AuftragReservierungZuteilung>()).Where(z => z is not null);
        var summiert = aktiv
            .GroupBy(z => (z.ProduktId, z.LagerortId))
            .ToDictionary(g => g.Key, g => g.Sum(z => z.Menge));

        // Tracks keys already served, so the first row per key in ascending ID order gets the sum
        // and later duplicates get 0.
        var zugewiesen = new HashSet<(int ProduktId, int LagerOrtId)>();
        // Dubletten: die Zeile mit der kleinsten Bestands-ID erhält die Reservierung.
        foreach (var zeile in (zeilen ?? Enumerable.Empty<Lagerbestand>())
            .Where(z => z is not null)
            .OrderBy(z => z.Id))
        {
            var schluessel = (zeile.ProduktId, zeile.LagerOrtId);
            // Add runs first, so a key is marked used even when it has no allocation; rows whose
            // key has no sum get 0.
            zeile.AuftragsReserviertMenge = zugewiesen.Add(schluessel) && summiert.TryGetValue(schluessel, out var menge)
                ? Normalisiert(menge)
                : 0;
        }
    }

    /// <summary>
    /// Bringt den Wert in die kanonische Form ohne nachlaufende Nullen,
    /// z. B. <c>530.000000000</c> → <c>530</c>.
    /// </summary>
    public static decimal Normalisiert(decimal wert) => wert / 1.0000000000000000000000000000m;

    /// <summary>
    /// Anzeige der normalisierten Menge mit höchstens drei Nachkommastellen.
    /// </summary>
    public static string Anzeige(decimal wert, CultureInfo? kultur = null)
        => Normalisiert(wert).ToString("0.###", kultur ?? CultureInfo.CurrentCulture);
}
