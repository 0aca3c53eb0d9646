using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Die Vorbereitungsprüfung einer Inventur. Meldet genau das, was den Zählauftrag stillschweigend verfälscht: gleiche Kennung an mehreren Artikeln, offene
/// Reservierungen/Bestellungen, eine Artikelart, die die Inventur nicht zählen kann. Bewusst ohne Datenbank und ohne UI — der Aufrufer füttert sie mit den Positionen und
/// zeigt den Rückgabewert an.
/// </summary>
public static class InventurVorbereitung
{
    /// <summary>
    /// Der Hinweis, der jedem Ergebnis mitgeht: welche Artikel geprüft wurden und was diese Prüfung nicht sieht.
    /// </summary>
    public static string ReichweiteBestand(int zeilen, bool produktdatenVorhanden = true)
    {
        // Only the row count goes into the text; rows with zero stock never arrive here, so this
        // sentence describes the caller's query, not a filter applied in this class.
        var vergleich = $"Geprüft wurden {zeilen} Artikel mit Bestand größer 0. " +
                        "Artikel mit Bestand 0 kommen in dieser Prüfung nicht vor — der Vergleichsbestand filtert sie bereits in der Abfrage weg. " +
                        "Als offene Bewegung gelten nur von Hand gesetzte Reservierungs- und Bestellmengen; einen echten Schwebezustand führt BribeRio nicht.";
        return produktdatenVorhanden
            ? vergleich
            : vergleich + " Ohne Artikelstammdaten konnten Kennungen, Mengeneinheit und Artikelart diesmal NICHT geprüft werden.";
    }

    /// <summary>
    /// A null sequence counts as empty and null rows are dropped, so an empty input yields no
    /// findings and a count of 0, never an exception.
    /// </summary>
    public static InventurVorbereitungErgebnis Pruefe(IEnumerable<InventurVorbereitungZeile> zeilen, bool produktdatenVorhanden = true)
    {
        var liste = (zeilen ?? Enumerable.Empty<InventurVorbereitungZeile>()).Where(z => z != null).ToList();
        var befunde = new List<InventurBefund>();

        // Ohne Stammdaten sind weder EAN noch Barcode bekannt; eine Dublettenprüfung würde dann nur Falschmeldungen liefern.
        if (produktdatenVorhanden)
        {
            // EAN and barcode are checked separately, so a code used once as EAN and once as
            // barcode on another item is not reported as a duplicate.
            Dubletten(liste, z => z.Ean, "EAN", befunde);
            Dubletten(liste, z => z.Barcode, "Barcode", befunde);
        }

        foreach (var z in liste)
        {
            // Open reservations and orders are reported independently of the other checks, even
            // when master data is missing.
            if (z.ReserviertMenge > 0 || z.BestelltMenge > 0)
            {
                var teile = new List<string>();
                if (z.ReserviertMenge > 0) teile.Add($"{z.ReserviertMenge} reserviert");
                if (z.BestelltMenge > 0) teile.Add($"{z.BestelltMenge} bestellt");
                befunde.Add(new InventurBefund(InventurBefundArt.OffeneBewegung, z.ProduktId,
                    $"{z.Anzeige}: {string.Join(", ", teile)}. Diese Menge liegt noch nicht im Regal."));
            }

            // Whitespace-only units count as missing; without master data the unit is unknown, so
            // no unit finding is raised at all.
            if (produktdatenVorhanden && string.IsNullOrWhiteSpace(z.Einheit))
                befunde.Add(new InventurBefund(InventurBefundArt.FehlendeEinheit, z.ProduktId,
                    $"{z.Anzeige}: keine Mengeneinheit hinterlegt. Der Zähler weiß nicht, ob er Stück, Meter oder Kartons melden soll."));

            // A parent item takes precedence: a parent that is also a service gets only the parent
            // finding, not both.
            if (z.HatKindArtikel)
                // Der Vater ist nur der Container der Variationen und führt keinen eigenen Bestand; diese Meldung kommt VOR dem Start.
                befunde.Add(new InventurBefund(InventurBefundArt.NichtUnterstuetzteArt, z.ProduktId,
                    $"{z.Anzeige}: Vaterartikel. Er führt keinen eigenen Bestand und wird beim Anlegen übersprungen."));
            else if (produktdatenVorhanden && z.IstDienstleistung)
                // Eine Dienstleistung hat zwar eine Bestandszeile, ihre Stückzahl ist aber kein Warenbestand. Immer melden, nie still einschließen.
                befunde.Add(new InventurBefund(InventurBefundArt.NichtUnterstuetzteArt, z.ProduktId,
                    $"{z.Anzeige}: Dienstleistung. Sie hat eine Bestandszeile, ist aber nicht zählbar — bitte vor dem Start klären."));
        }

        // The checked count is taken after null rows are removed, so it can be smaller than the
        // number of rows passed in.
        return new InventurVorbereitungErgebnis(befunde, liste.Count, ReichweiteBestand(liste.Count, produktdatenVorhanden));
    }

    private static void Dubletten(IReadOnlyList<InventurVorbereitungZeile> zeilen, Func<InventurVorbereitungZeile, string?> kennung,
        string name, List<InventurBefund> ziel)
    {
        // Nach der getrimmten Kennung gruppieren und Groß-/Kleinschreibung ignorieren: „EAN-100", „ean-100" und „ EAN-100" sind beim Scannen derselbe Code.
        var mitKennung = zeilen.Where(z => !string.IsNullOrWhiteSpace(kennung(z)));
        // A group only counts as a duplicate when it spans at least two distinct product ids; the
        // same product appearing twice with one code is not reported.
        foreach (var gruppe in mitKennung.GroupBy(z => kennung(z)!.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Select(z => z.ProduktId).Distinct().Count() > 1))
        {
            var beteiligt = gruppe.Select(z => z.Anzeige).Distinct().OrderBy(x => x, StringComparer.Ordinal);
            // Mit einer Dublette trifft ein Scan still den ersten Artikel — der Nutzer hält ihn aber für den gemeldeten.
            var text = $"{name} {gruppe.Key} gehört zu mehreren Artikeln: {string.Join(", ", beteiligt)}. " +
                       "Ein Scan trifft davon still den ersten.";
            // One finding per product, not per row: if a product appears in two rows of the group
            // it still gets the shared text only once.
            foreach (var einz in gruppe.GroupBy(z => z.ProduktId).Select(x => x.First()))
                ziel.Add(new InventurBefund(InventurBefundArt.DoppelteKennung, einz.ProduktId, text));
        }
    }
}
