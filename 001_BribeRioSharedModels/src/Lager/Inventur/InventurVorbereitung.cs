/*
 * Checks a warehouse's stock rows before a count starts and collects findings instead of stopping
 * at the first problem. Pruefe drops null rows, then runs the EAN and barcode duplicate checks if
 * master data is present. It then walks each row for open reservations or orders, a missing unit,
 * and parent or service articles. The result holds the findings, the number of rows checked and a
 * scope text from ReichweiteBestand, so an empty list is not read as more than was checked.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>Das Ergebnis der Vorbereitung. Leer heißt: es gab nichts zu beanstanden — nicht, dass
/// alles geprüft wurde, was sich prüfen ließe.</summary>
public sealed record InventurVorbereitungErgebnis(
    IReadOnlyList<InventurBefund> Befunde,
    int GepruefteZeilen,
    string Reichweite)
{
    /// <summary>
    /// One row can yield several findings, so these counts can add up to more than GepruefteZeilen.
    /// </summary>
    public int Anzahl(InventurBefundArt art) => Befunde.Count(b => b.Art == art);

    /// <summary>
    /// True on zero findings even when checks were skipped for lack of master data; Reichweite
    /// states which ones.
    /// </summary>
    public bool Sauber => Befunde.Count == 0;
}

/// <summary>
/// Prüft die Artikel eines Lagers vor dem Start einer Inventur: doppelte Kennungen, fehlende
/// Mengeneinheiten, offene Reservierungen und Bestellungen sowie nicht zählbare Artikelarten.
/// </summary>
public static class InventurVorbereitung
{
    /// <summary>
    /// Beschreibt, was die Vorbereitung geprüft hat — damit ein leerer Bericht nicht für mehr
    /// gehalten wird, als er zusagt.
    /// </summary>
    public static string ReichweiteBestand(int zeilen, bool produktdatenVorhanden = true)
    {
        var text = $"Geprüft wurden {zeilen} Artikel mit Bestand größer 0. " +
                   "Artikel mit Bestand 0 kommen in dieser Prüfung nicht vor — der Vergleichsbestand filtert sie bereits in der Abfrage weg. Als offene Bewegung gelten nur von Hand gesetzte Reservierungs- und Bestellmengen; einen echten Schwebezustand führt BribeRio nicht.";

        // This note matches the checks that Pruefe leaves out when produktdatenVorhanden is false.
        if (!produktdatenVorhanden)
        {
            text += " Ohne Artikelstammdaten konnten Kennungen, Mengeneinheit und Artikelart diesmal NICHT geprüft werden.";
        }

        return text;
    }

    /// <summary>
    /// Prüft die übergebenen Zeilen. Ohne Produktdaten entfallen die Prüfungen auf doppelte
    /// Kennungen, fehlende Mengeneinheit und Dienstleistungen.</summary>
    public static InventurVorbereitungErgebnis Pruefe(
        IEnumerable<InventurVorbereitungZeile> zeilen,
        bool produktdatenVorhanden = true)
    {
        // A null sequence counts as empty and null rows are dropped, so GepruefteZeilen counts
        // only real rows.
        var liste = (zeilen ?? Enumerable.Empty<InventurVorbereitungZeile>()).Where(z => z != null).ToList();
        var befunde = new List<InventurBefund>();

        if (produktdatenVorhanden)
        {
            // Duplicate findings are added before any per-row finding, so they come first in the
            // list.
            Dubletten(liste, z => z.Ean, "EAN", befunde);
            Dubletten(liste, z => z.Barcode, "Barcode", befunde);
        }

        foreach (var zeile in liste)
        {
            // Only positive quantities count. Example: 3 reserved and 0 ordered gives the text "3
            // reserviert".
            if (zeile.ReserviertMenge > 0 || zeile.BestelltMenge > 0)
            {
                var teil = new List<string>();
                if (zeile.ReserviertMenge > 0) teil.Add($"{zeile.ReserviertMenge} reserviert");
                if (zeile.BestelltMenge > 0) teil.Add($"{zeile.BestelltMenge} bestellt");

                befunde.Add(new InventurBefund(
                    InventurBefundArt.OffeneBewegung, zeile.ProduktId,
                    $"{zeile.Anzeige}: {string.Join(", ", teil)}. Diese Menge liegt noch nicht im Regal."));
            }

            if (produktdatenVorhanden && string.IsNullOrWhiteSpace(zeile.Einheit))
            {
                befunde.Add(new InventurBefund(
                    InventurBefundArt.FehlendeEinheit, zeile.ProduktId,
                    $"{zeile.Anzeige}: keine Mengeneinheit hinterlegt. Der Zähler weiß nicht, ob er Stück, Meter oder Kartons melden soll."));
            }

            // The parent-article check also runs without master data; the else-if gives a parent
            // service only one finding.
            if (zeile.HatKindArtikel)
            {
                befunde.Add(new InventurBefund(
                    InventurBefundArt.NichtUnterstuetzteArt, zeile.ProduktId,
                    $"{zeile.Anzeige}: Vaterartikel. Er führt keinen eigenen Bestand und wird beim Anlegen übersprungen."));
            }
            else if (produktdatenVorhanden && zeile.IstDienstleistung)
            {
                befunde.Add(new InventurBefund(
                    InventurBefundArt.NichtUnterstuetzteArt, zeile.ProduktId,
                    $"{zeile.Anzeige}: Dienstleistung. Sie hat eine Bestandszeile, ist aber nicht zählbar — bitte vor dem Start klären."));
            }
        }

        return new InventurVorbereitungErgebnis(befunde, liste.Count, ReichweiteBestand(liste.Count, produktdatenVorhanden));
    }

    private static void Dubletten(IReadOnlyList<InventurVorbereitungZeile> zeilen,
        Func<InventurVorbereitungZeile, string?> kennung, string name, List<InventurBefund> ziel)
    {
        // Blank values are skipped, and keys are trimmed and compared ignoring case, so " abc" and
        // "ABC" clash. A group counts only with more than one distinct ProduktId, so one product
        // listed twice is not a duplicate.
        foreach (var gruppe in zeilen
                     .Where(z => !string.IsNullOrWhiteSpace(kennung(z)))
                     .GroupBy(z => kennung(z)!.Trim(), StringComparer.OrdinalIgnoreCase)
                     .Where(g => g.Select(z => z.ProduktId).Distinct().Count() > 1))
        {
            // Distinct, ordinally sorted names keep the text the same whatever the row order.
            var beteiligte = gruppe.Select(z => z.Anzeige).Distinct().OrderBy(x => x, StringComparer.Ordinal);
            var hinweis = $"{name} {gruppe.Key} gehört zu mehreren Artikeln: {string.Join(", ", beteiligte)}. " +
                          "Ein Scan trifft davon still den ersten.";

            // One finding per product, all with the same text. Example: three rows from two
            // products give two findings.
            foreach (var zeile in gruppe.GroupBy(z => z.ProduktId).Select(x => x.First()))
            {
                ziel.Add(new InventurBefund(InventurBefundArt.DoppelteKennung, zeile.ProduktId, hinweis));
            }
        }
    }
}
