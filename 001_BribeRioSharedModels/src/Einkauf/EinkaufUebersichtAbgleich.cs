using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Eine Zeile aus einer Lieferantenrechnung.
/// </summary>
public sealed class EinkaufRechnungsZeile
{
    /// <summary>Beleg der Rechnung, aus der die Zeile stammt.</summary>
    public string Beleg { get; set; } = string.Empty;

    public string Bezeichnung { get; set; } = string.Empty;

    public string ArtikelNr { get; set; }

    public decimal Menge { get; set; } = 1m;

    /// <summary>Stückpreis netto, wie ihn die Rechnung angibt.</summary>
    public decimal EkPreisNetto { get; set; }

    public decimal MwstSatz { get; set; } = 19m;
}

/// <summary>Abdeckung einer einzelnen geführten Bestellung durch die Rechnungen.</summary>
public sealed class EinkaufPositionsDeckung
{
    public int Index { get; init; }

    public EinkaufUebersichtStatus Status { get; init; }

    public decimal Bestellt { get; init; }

    public decimal Berechnet { get; init; }

    public decimal UebersichtPreis { get; init; }

    public decimal? RechnungsPreis { get; init; }

    /// <summary>Belegnummern, aus denen die Menge nachweislich kommt.</summary>
    public IReadOnlyList<string> Belege { get; init; } = Array.Empty<string>();
}

/// <summary>Gesamtergebnis des Übersicht-Abgleichs.</summary>
public sealed class EinkaufUebersichtAbgleichErgebnis
{
    public IReadOnlyList<EinkaufPositionsDeckung> Positionen { get; init; }
        = Array.Empty<EinkaufPositionsDeckung>();

    public IReadOnlyList<EinkaufRechnungsZeile> Zusaetzlich { get; init; }
        = Array.Empty<EinkaufRechnungsZeile>();

    public int Abgedeckt => Zaehle(EinkaufUebersichtStatus.Abgedeckt);

    public int Fehlt => Zaehle(EinkaufUebersichtStatus.Fehlt);

    public int Teilweise => Zaehle(EinkaufUebersichtStatus.Teilweise);

    public int MehrBerechnet => Zaehle(EinkaufUebersichtStatus.MehrBerechnet);

    public int Preisabweichungen => Zaehle(EinkaufUebersichtStatus.PreisWeichtAb);

    public int UngeprueftePreise => Zaehle(EinkaufUebersichtStatus.PreisNichtGeprueft);

    /// <summary>Alle Bestellpositionen sind abgedeckt und es kommt nichts hinzu.</summary>
    public bool IstVollstaendig => Positionen.Count > 0
        && Abgedeckt == Positionen.Count && Zusaetzlich.Count == 0;

    private int Zaehle(EinkaufUebersichtStatus status)
        => Positionen.Count(p => p.Status == status);
}

/// <summary>
/// Übersicht-Abgleich. Prüft, ob die geführte Lieferantenbestellung von den
/// Rechnungen gedeckt ist. Der Lieferant rechnet nach seinen eigenen Artikelnummern ab,
/// deshalb wird auch über die Bezeichnung zugeordnet; eine Handzuordnung geht für
/// einzelne Rechnungszeilen vor.
/// </summary>
public static class EinkaufUebersichtAbgleich
{
    /// <summary>Preisabweichung, ab der eine Rechnungszeile als abweichend gilt.</summary>
    public const decimal PreisToleranz = 0.05m;

    /// <summary>
    /// Absorbs decimal noise in quantities, for example from fractional units, when comparing
    /// billed and ordered amounts.
    /// </summary>
    private const decimal MengenToleranz = 0.001m;

    /// <summary>
    /// Mindestlänge des kürzeren Vergleichsnamens für eine Zuordnung über den gleichen Anfang.
    /// </summary>
    public const int MindestlaengeAnfang = 20;

    /// <summary>
    /// Brackets, pipes, semicolons, colons and commas not between digits become spaces. Spaces
    /// around hyphens are removed, so "A - B" and "A-B" match, while decimal commas such as "2,5"
    /// are kept.
    /// </summary>
    private static string Vergleichsname(string text)
        => Regex.Replace(
            Regex.Replace(
                Regex.Replace(EinkaufTextVergleich.Normal(text), @"[|;:()\[\]]|(?<!\d),|,(?!\d)", " "),
                @"\s*-\s*",
                "-"),
            @"\s+",
            " ")
            .Trim();

    /// <summary>Schlüssel einer Rechnungszeile (Beleg und Bezeichnung) für die Handzuordnung.</summary>
    public static string Schluessel(EinkaufRechnungsZeile zeile)
        => EinkaufTextVergleich.Normal(zeile?.Beleg) + "|" + EinkaufTextVergleich.Normal(zeile?.Bezeichnung);

    /// <summary>
    /// Ordnet jeder relevanten Bestellposition die zusammengetragenen Mengen und Preise zu.
    /// Relevant sind Positionen mit Bezeichnung oder Artikelnummer.
    /// </summary>
    /// <param name="positionen">Die geführten Bestellpositionen.</param>
    /// <param name="zeilen">Alle Rechnungszeilen, die übernommen wurden, in Übernahmereihenfolge.</param>
    /// <param name="handzuordnung">
    /// Pro Rechnungszeile (Schlüssel aus Beleg/Bezeichnung) die Bezeichnung der vom Anwender
    /// gewählten Bestellposition. Findet sich keine Position mit dieser Bezeichnung, wird
    /// automatisch zugeordnet.
    /// </param>
    public static EinkaufUebersichtAbgleichErgebnis Berechne(
        IReadOnlyList<EinkaufBestellPosition> positionen,
        IEnumerable<EinkaufRechnungsZeile> zeilen,
        IReadOnlyDictionary<string, string> handzuordnung = null)
    {
        // A null position list gives an empty result; invoice lines would all end up as
        // additional.
        var liste = positionen ?? Array.Empty<EinkaufBestellPosition>();

        // Positions are tracked by index into the original list, so Index in the result points
        // back to the caller's list including null entries.
        var relevant = Enumerable.Range(0, liste.Count)
            .Where(i => liste[i] != null
                        && (!string.IsNullOrWhiteSpace(liste[i].Bezeichnung)
                            || !string.IsNullOrWhiteSpace(liste[i].ArtikelNr)))
            .ToList();

        var zugeordnet = relevant.ToDictionary(
            i => i,
            _ => new List<EinkaufRechnungsZeile>());

        var zusaetzlich = new List<EinkaufRechnungsZeile>();

        // Order matters: ErsteOffene fills earlier positions first, so earlier invoice lines take
        // the open quantities.
        foreach (var zeile in zeilen ?? Enumerable.Empty<EinkaufRechnungsZeile>())
        {
            // Lines with neither description nor item number cannot be matched and are not listed
            // as additional either.
            if (zeile == null
                || (string.IsNullOrWhiteSpace(zeile.Bezeichnung)
                    && string.IsNullOrWhiteSpace(zeile.ArtikelNr)))
                continue;

            int? ziel = FindeZiel(liste, relevant, zugeordnet, zeile, handzuordnung);

            if (ziel.HasValue)
                zugeordnet[ziel.Value].Add(zeile);
            else
                zusaetzlich.Add(zeile);
        }

        var uebersicht = relevant
            .Select(i => Bewerte(i, liste[i], zugeordnet[i]))
            .ToList();

        return new EinkaufUebersichtAbgleichErgebnis
        {
            Positionen = uebersicht,
            Zusaetzlich = zusaetzlich
        };
    }

    private static int? FindeZiel(
        IReadOnlyList<EinkaufBestellPosition> liste,
        List<int> relevant,
        Dictionary<int, List<EinkaufRechnungsZeile>> bisher,
        EinkaufRechnungsZeile zeile,
        IReadOnlyDictionary<string, string> handzuordnung)
    {
        // 1. Handzuordnung: der Anwender hat die Zuordnung bestätigt.
        if (handzuordnung != null
            && handzuordnung.TryGetValue(Schluessel(zeile), out var gewaehlt))
        {
            // A mapping to an empty description or to one no longer present falls through to
            // automatic matching.
            var gewaehltNormal = EinkaufTextVergleich.Normal(gewaehlt);
            if (gewaehltNormal.Length > 0)
            {
                // Gleiche Bezeichnung auf mehreren Bestellpositionen ist der Normalfall
                // und die untereinander austauschbar: die erste noch offene reicht.
                var passend = relevant
                    .Where(i => EinkaufTextVergleich.Normal(liste[i].Bezeichnung) == gewaehltNormal)
                    .ToList();

                if (passend.Count > 0)
                    return ErsteOffene(liste, passend, bisher);
            }
        }

        // 2. Exakte, auf der Rechnung eingetragene Artikelnummer. Der Anfang ist bewusst
        //    kein Treffer, weil sich Artikelnummern gegenseitig enthalten (72527 / 725272).
        //    Eine Artikelnummer kann zu mehreren Bestellpositionen gehören; dann kann die
        //    Rechnung nicht eindeutig zugeordnet werden. Die nächste Stufe (Bezeichnung)
        //    entscheidet, sonst gilt die Zeile als zusätzlich und muss bewusst von Hand
        //    zugewiesen werden.
        var nr = EinkaufTextVergleich.Normal(zeile.ArtikelNr);
        // An item number with several matching positions is not a hit; the line falls through to
        // the description step.
        if (nr.Length > 0)
        {
            var nachNummer = relevant
                .Where(i => EinkaufTextVergleich.Normal(liste[i].ArtikelNr) == nr)
                .ToList();

            if (nachNummer.Count == 1)
                return nachNummer[0];
        }

        // 3. Bezeichnung ohne Unterschiede in Satzzeichen und Leerraum.
        var name = Vergleichsname(zeile.Bezeichnung);
        // Without a usable description, a line not matched by number becomes additional.
        if (name.Length == 0)
            return null;

        var treffer = relevant
            .Where(i => Vergleichsname(liste[i].Bezeichnung) == name)
            .ToList();

        // An exact name match beats a prefix match even when several positions share the name.
        if (treffer.Count > 0)
            return ErsteOffene(liste, treffer, bisher);

        // 4. Gleicher Anfang ab MindestlaengeAnfang Zeichen, nur wenn genau eine
        //    Position passt.
        var anfang = relevant
            .Where(i => GleicherAnfang(Vergleichsname(liste[i].Bezeichnung), name))
            .ToList();

        // A prefix that fits more than one position is ambiguous and leaves the line additional.
        return anfang.Count == 1 ? anfang[0] : null;
    }

    /// <summary>
    /// Erste gefundene Position, die noch Menge offen hat; hat keine offene, die erste.
    /// Damit überzählige Rechnungsmengen nicht stattdessen einer erledigten Position
    /// als Mehrbetrag anhängen, sondern dort sichtbar werden, wo noch etwas fehlt.
    /// </summary>
    private static int ErsteOffene(
        IReadOnlyList<EinkaufBestellPosition> liste,
        List<int> kandidaten,
        Dictionary<int, List<EinkaufRechnungsZeile>> bisher)
    {
        foreach (var k in kandidaten)
        {
            // Counts only lines already assigned in earlier loop passes, so the result depends on
            // the invoice line order.
            var berechnet = bisher[k].Sum(z => z.Menge);
            if (berechnet < liste[k].Menge - MengenToleranz)
                return k;
        }

        // When all candidates are covered, the surplus goes to the first one, where it shows up as
        // MehrBerechnet.
        return kandidaten[0];
    }

    private static bool GleicherAnfang(string a, string b)
    {
        // An empty name never matches by prefix.
        if (a.Length == 0 || b.Length == 0)
            return false;

        var (kurz, lang) = a.Length <= b.Length ? (a, b) : (b, a);

        // Both names must already be comparison names; the check is case-sensitive, which is fine
        // because Normal lowercases.
        return kurz.Length >= MindestlaengeAnfang
               && lang.StartsWith(kurz, StringComparison.Ordinal)
               // Der Anfang muss an einer Wortgrenze enden: „TN-PV PX 5-11-19“ liegt im
               // längeren „TN-PV PX 5-11-192/32“ nur als Mitte, nicht als Wort.
               && (kurz.Length == lang.Length
                   || !char.IsLetterOrDigit(kurz[kurz.Length - 1])
                   || !char.IsLetterOrDigit(lang[kurz.Length]));
    }

    private static EinkaufPositionsDeckung Bewerte(
        int index,
        EinkaufBestellPosition position,
        List<EinkaufRechnungsZeile> zeilen)
    {
        // Quantities from all assigned lines are added up, across several invoices.
        var berechnet = zeilen.Sum(z => z.Menge);

        // Fehlt der Preis auf einer Seite, lässt er sich nicht prüfen.
        bool preisUngeprueft = position.EkPreisNetto == 0
                               || zeilen.Any(z => z.EkPreisNetto == 0);

        // Passt die Menge, der Preis aber nicht, wird das nicht als Rechnung bestätigt.
        var abweichung = position.EkPreisNetto == 0
            ? null
            : zeilen.FirstOrDefault(z => z.EkPreisNetto != 0
                                         && Math.Abs(z.EkPreisNetto - position.EkPreisNetto) > PreisToleranz);

        // Priority: missing, price mismatch, over-billed, under-billed, unchecked price, covered.
        // A price mismatch hides any quantity problem.
        var status = zeilen.Count == 0
            ? EinkaufUebersichtStatus.Fehlt
            : abweichung != null
                ? EinkaufUebersichtStatus.PreisWeichtAb
                : berechnet > position.Menge + MengenToleranz
                    ? EinkaufUebersichtStatus.MehrBerechnet
                    : berechnet < position.Menge - MengenToleranz
                        ? EinkaufUebersichtStatus.Teilweise
                        : preisUngeprueft
                            ? EinkaufUebersichtStatus.PreisNichtGeprueft
                            : EinkaufUebersichtStatus.Abgedeckt;

        // RechnungsPreis holds only the first deviating invoice price and stays null when prices
        // match or were not checked.
        return new EinkaufPositionsDeckung
        {
            Index = index,
            Status = status,
            Bestellt = position.Menge,
            Berechnet = berechnet,
            UebersichtPreis = position.EkPreisNetto,
            RechnungsPreis = abweichung?.EkPreisNetto,
            Belege = zeilen
                .Select(z => z.Beleg)
                .Where(b => !string.IsNullOrWhiteSpace(b))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
        };
    }
}
