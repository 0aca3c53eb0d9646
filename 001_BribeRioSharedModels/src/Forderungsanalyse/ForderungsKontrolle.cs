using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>
/// Rein rechnende Kontroll- und Abstimmungslogik der Forderungsanalyse.
///
/// WAS HIER NICHT PASSIERT:
///   - keine Datenbankzugriffe, keine Dateizugriffe, kein Postgrest,
///   - kein Beschreiben eines Berichts oder einer Offenposten-Zeile.
///
/// ABSTIMMUNG:
///   Je Währung werden die ausgewerteten Offen-Beträge den Beträgen laut Liste
///   gegenübergestellt; Abweichungen bis 0,0005 (Rundungsreste) zählen nicht.
/// </summary>
public static class ForderungsKontrolle
{
    /// <summary>Ausschlussgrund für nicht gefundene Rechnungen.</summary>
    public const string GrundNichtGefunden = "nicht_gefunden";

    /// <summary>Ausschlussgrund, wenn kein Grund angegeben ist.</summary>
    public const string GrundUnbekannt = "unbekannt";

    /// <summary>
    /// Toleranz der Summenabstimmung (0,0005).
    /// </summary>
    private static readonly decimal Toleranz = 0.0005m;

    /// <summary>
    /// Zaehlt den vollstaendigen Offenposten-Bestand fuer die Kontrollzaehlung
    /// und die Abstimmung.
    /// </summary>
    public static ForderungsZusammenfassung Zaehle(
        IReadOnlyList<ForderungsFall>? faelle,
        int erwartet,
        IReadOnlyList<string>? ladeLuecken = null,
        int gegenbelege = 0,
        int neuSeitAnlage = 0)
    {
        var zeilen = (faelle ?? Array.Empty<ForderungsFall>())
            .Where(f => f is not null)
            .ToList();

        // States are compared ordinally and case-sensitively; any other value falls into
        // unbekannterStand.
        int fls(string stand) => zeilen.Count(f => f.Bearbeitungsstand == stand);
        var offen = fls("offen");
        var ausgewertet = fls("ausgewertet");
        var ungeklaert = fls("ungeklaert");
        var ausgeschlossen = fls("ausgeschlossen");
        var fehler = fls("fehler");
        var geprueft = offen + ausgewertet + ungeklaert + ausgeschlossen + fehler;
        // E.g. 10 rows, 8 of them with a known state, give unbekannterStand 2.
        var unbekannterStand = zeilen.Count - geprueft;

        var eindeutige = zeilen.Select(f => f.RechnungId).Distinct().Count();
        // Both conditions are needed: with erwartet 5 and 5 checked rows, two rows for the same
        // invoice still make this false.
        var kontrollzaehlungStimmt = erwartet == geprueft && eindeutige == zeilen.Count;

        // Luecken der Bestandszählung bekommen immer einen Text
        var bestandLuecken = new List<string>();
        if (erwartet != geprueft)
        {
            // Checked count first, then expected, e.g. "kontrollzaehlung:4/5".
            bestandLuecken.Add("kontrollzaehlung:" + Text(geprueft) + "/" + Text(erwartet));
        }
        if (unbekannterStand > 0)
        {
            bestandLuecken.Add("unbekannter_stand:" + Text(unbekannterStand));
        }

        // Doppelte Rechnungszeilen werden als Luecke ausgewiesen.
        if (eindeutige != zeilen.Count)
        {
            // E.g. 6 rows over 4 distinct invoices give "doppelt:2".
            bestandLuecken.Add("doppelt:" + Text(zeilen.Count - eindeutige));
        }
        if (offen > 0)
        {
            bestandLuecken.Add("offen:" + Text(offen));
        }
        if (fehler > 0)
        {
            bestandLuecken.Add("fehler:" + Text(fehler));
        }
        // Load gaps are trimmed and blank ones skipped, and the completeness check below likewise
        // ignores blank entries.
        foreach (var luecke in ladeLuecken ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(luecke))
            {
                bestandLuecken.Add(luecke.Trim());
            }
        }

        // Nur ausgewertete und ungeklärte Fälle gehören zu den Quellen.
        var quellenFaelle = zeilen.Where(f => f.Bearbeitungsstand is "ausgewertet" or "ungeklaert").ToList();
        // Geladen counts rows with AusgewertetAm set plus exclusions for any reason except not
        // found. With offen at 0 and no source cases, QuellenVollstaendigGeprueft is true.
        // Exclusions are grouped by trimmed reason, with blank reasons as "unbekannt", and their
        // OffenLautListe is summed with null as 0.
        var zusammenfassung = new ForderungsZusammenfassung
        {
            Erwartet = erwartet,
            Geladen = zeilen.Count(f => f.AusgewertetAm is not null
                || (f.Bearbeitungsstand == "ausgeschlossen" && f.Grund != GrundNichtGefunden)),
            Offen = offen,
            Ausgewertet = ausgewertet,
            Ungeklaert = ungeklaert,
            Ausgeschlossen = ausgeschlossen,
            Fehler = fehler,
            KontrollzaehlungStimmt = kontrollzaehlungStimmt,
            BestandVollstaendigErfasst = kontrollzaehlungStimmt && offen == 0 && fehler == 0 && unbekannterStand == 0
                && (ladeLuecken ?? Array.Empty<string>()).All(string.IsNullOrWhiteSpace),
            BestandLuecken = bestandLuecken,
            QuellenVollstaendigGeprueft = offen == 0 && quellenFaelle.All(f => f.Quellenstand == "vollstaendig"),
            QuellenVollstaendig = quellenFaelle.Count(f => f.Quellenstand == "vollstaendig"),
            QuellenTeilweise = quellenFaelle.Count(f => f.Quellenstand == "teilweise"),
            QuellenNichtGeprueft = quellenFaelle.Count(f => f.Quellenstand == "nicht_geprueft"),
            Veraltet = zeilen.Count(f => f.Veraltet),
            Datenluecken = quellenFaelle.Count(f => IstDatenluecke(f)),
            Gruppen = Gruppen(zeilen),
            Abstimmung = Abstimmung(quellenFaelle),
            Ausgeschlossene = zeilen
                .Where(f => f.Bearbeitungsstand == "ausgeschlossen")
                .GroupBy(f => string.IsNullOrWhiteSpace(f.Grund) ? GrundUnbekannt : f.Grund.Trim(), StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new ForderungsAusschlusssumme(
                    g.Key,
                    g.Count(),
                    g.Sum(f => f.OffenLautListe ?? 0m)))
                .ToList(),
            Gegenbelege = gegenbelege,
            NeuSeitAnlage = neuSeitAnlage,
        };
        return zusammenfassung;
    }

    /// <summary>
    /// Eine Datenluecke liegt vor, wenn die Quellen nicht vollständig sind oder
    /// Datenluecken vermerkt sind.
    /// </summary>
    public static bool IstDatenluecke(string? quellenstand, IReadOnlyCollection<string>? datenluecken) =>
        quellenstand != "vollstaendig" || (datenluecken is not null && datenluecken.Count > 0);

    /// <summary>
    /// Datenluecke nur bei ausgewerteten oder ungeklärten Fällen. Fehlen die Rohdaten,
    /// werden sie aus DatenJson gelesen.
    /// </summary>
    public static bool IstDatenluecke(ForderungsFall? f, ForderungsFallDaten? daten = null)
    {
        // Only source cases can have a data gap; null and all other states never do.
        if (f is null || f.Bearbeitungsstand is not ("ausgewertet" or "ungeklaert"))
        {
            return false;
        }

        if (f.Quellenstand != "vollstaendig")
        {
            return true;
        }

        // Empty or unreadable JSON gives null data. The source state is "vollstaendig" at this
        // point, so no gap is reported then.
        daten ??= ForderungsJson.Lies<ForderungsFallDaten>(f.DatenJson);
        return IstDatenluecke(f.Quellenstand, daten?.Datenluecken);
    }

    /// <summary>
    /// Summen je Fallgruppe in der festgelegten Rangfolge; unbekannte Gruppen folgen
    /// ordinal sortiert dahinter.
    /// </summary>
    private static List<ForderungsGruppensumme> Gruppen(List<ForderungsFall> zeilen)
    {
        // Each group may appear only once in Rangfolge, since ToDictionary throws on a duplicate
        // key.
        var rang = ForderungsFallgruppe.Rangfolge
            .Select((g, i) => (g, i))
            .ToDictionary(x => x.g, x => x.i, StringComparer.Ordinal);

        // A null group is grouped as the empty string.
        return zeilen
            .GroupBy(f => f.Fallgruppe ?? "")
            .OrderBy(g => rang.TryGetValue(g.Key, out var r) ? r : int.MaxValue)
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new ForderungsGruppensumme(g.Key, g.Count(), g.Sum(f => f.Offen ?? 0m)))
            .ToList();
    }

    /// <summary>
    /// Summe der ausgewerteten Offen-Beträge je normalisierter Währung im Vergleich zu den
    /// Beträgen laut Liste, samt Anzahl der Zeilen, die über die Toleranz hinaus abweichen.
    /// Verschiedene Währungen werden nicht zusammengerechnet.
    /// </summary>
    private static List<ForderungsAbstimmung> Abstimmung(List<ForderungsFall> eingeteilt)
    {
        return eingeteilt
            .GroupBy(f => ForderungsWaehrung.Normalisiere(f.Waehrung), StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g =>
            {
                var menge = g.Sum(f => f.Offen ?? 0m);
                var summe = g.Sum(f => f.OffenLautListe ?? 0m);
                // Null amounts count as 0. E.g. Offen 100.0004 against 100 in the list stays
                // within tolerance, while 100.001 counts as a deviating row.
                var zeilen = g.Count(f => Math.Abs((f.Offen ?? 0m) - (f.OffenLautListe ?? 0m)) > Toleranz);
                // The difference is Offen minus list, so it is positive when the evaluated amount
                // is higher.
                return new ForderungsAbstimmung(g.Key, menge, summe, menge - summe, zeilen);
            })
            .ToList();
    }

    private static string Text(int wert) => wert.ToString(CultureInfo.InvariantCulture);
}
