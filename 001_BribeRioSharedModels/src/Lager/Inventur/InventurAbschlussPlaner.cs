using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Plant den Abschluss einer Lagerplatz-Inventur.
///
/// Der Abschluss ist bewusst eine geplante, freigegebene Sammelbuchung und kein
/// direkter Datenbankzugriff. Ein Platz ist nur abschließbar, wenn jede
/// Position einen sachlich korrekten Zählzustand hat, keine Nachzählung offen
/// ist und jede abweichende Position einen Grund (und ggf. einen Kommentar) hat.
/// </summary>
public static class InventurAbschlussPlaner
{
    /// <summary>
    /// Hinweis für den Leerplatz-Fall: Gibt es keine Positionen, darf
    /// der Platz nur mit „leer“ abgeschlossen werden.
    /// </summary>
    public const string KeinePositionen = "Die Inventur enthält keine Positionen.";

    /// <summary>
    /// Returns a plan that collects every blocking reason instead of stopping at the first one, so
    /// Abschliessbar is true only when the list of Fehler stays empty. A null positionen sequence
    /// counts as an empty location.
    /// </summary>
    public static InventurAbschlussPlan Erstelle(
        LagerplatzInventur inventur,
        IEnumerable<InventurPosition> positionen,
        Func<int, bool>? istVaterArtikel = null,
        bool platzLeer = false,
        IReadOnlyDictionary<int, int>? buchbestand = null)
    {
        ArgumentNullException.ThrowIfNull(inventur);
        // Null entries are dropped before any check, so a sequence holding only nulls is handled
        // like a location without positions.
        var pos = positionen?.Where(p => p is not null).ToList() ?? new List<InventurPosition>();
        var zusammenfassung = InventurZusammenfassung.Aus(pos);
        var fehler = new List<string>();

        // -----------------------------------------------------------
        // Harte Voraussetzungen
        // -----------------------------------------------------------
        var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.Abschliessen);
        if (!uebergang.Erlaubt)
        {
            fehler.Add(uebergang.Grund);
        }

        // Ein Platz ohne Positionen ist nur abschließbar, wenn er ausdrücklich
        // als „leer“ bestätigt wurde (Leerplatz-Fall).
        if (!LeererPlatzZulaessig(pos, platzLeer))
        {
            fehler.Add(KeinePositionen);
        }

        var ungezaehlt = pos.Where(p => !InventurZaehlRegeln.IstGezaehlt(p)).ToList();
        if (ungezaehlt.Count > 0)
        {
            fehler.Add($"{ungezaehlt.Count} Position(en) wurden noch nicht gezählt. " +
                       "Eine Inventur kann erst abgeschlossen werden, wenn jede Position einen Zählwert hat.");
        }

        var widersprüchlich = pos.Where(InventurZaehlRegeln.IstWidersprüchlich).ToList();
        if (widersprüchlich.Count > 0)
        {
            fehler.Add($"{widersprüchlich.Count} Position(en) haben einen widersprüchlichen Zählzustand " +
                       "(Kennzeichen und Menge passen nicht zusammen).");
        }

        var offeneNachzaehlung = pos.Where(p => p.NachzaehlungErforderlich && !p.NachzaehlungErledigt).ToList();
        if (offeneNachzaehlung.Count > 0)
        {
            fehler.Add($"{offeneNachzaehlung.Count} Position(en) sind zur Nachzählung markiert und noch nicht nachgezählt.");
        }

        // Only counted positions with a nonzero difference are discrepancies. Uncounted positions
        // are reported above and never reach the reason, comment, parent-article or correction
        // checks.
        var abweichend = pos.Where(p => InventurZaehlRegeln.IstGezaehlt(p) && InventurZaehlRegeln.Differenz(p) != 0).ToList();

        var ohneGrund = abweichend.Where(p => p.AbweichungsGrund is null).ToList();
        if (ohneGrund.Count > 0)
        {
            fehler.Add($"{ohneGrund.Count} abweichende Position(en) haben keinen Abweichungsgrund.");
        }

        var sonstigeOhneKommentar = abweichend
            .Where(p => p.AbweichungsGrund is { } g
                        && InventurZaehlRegeln.BrauchtKommentar(g)
                        && string.IsNullOrWhiteSpace(p.Kommentar))
            .ToList();
        if (sonstigeOhneKommentar.Count > 0)
        {
            fehler.Add($"{sonstigeOhneKommentar.Count} Position(en) mit „Sonstige Abweichung\" haben keinen Kommentar.");
        }

        // -----------------------------------------------------------
        // Blockade: Artikel mit Vaterartikel-Hierarchie
        //
        // Vaterartikel führen keinen eigenen Bestand. Darum blockiert der
        // Abschluss, sobald eine abweichende Position einen solchen Artikel
        // enthält.
        // -----------------------------------------------------------
        if (istVaterArtikel is not null)
        {
            // The reason counts distinct product ids and not positions. Two differing positions of
            // the same parent article add one to the count.
            var vaterArtikel = abweichend
                .Where(p => istVaterArtikel(p.ProduktId))
                .Select(p => p.ProduktId)
                .Distinct()
                .ToList();
            if (vaterArtikel.Count > 0)
            {
                fehler.Add($"{vaterArtikel.Count} abweichende Position(en) gehören zu Vaterartikeln mit Kindartikeln. " +
                           "Vaterartikel führen keinen eigenen Bestand — solche Positionen können nicht gebucht werden.");
            }
        }

        // -----------------------------------------------------------
        // Blockade: der Buchbestand hat sich verändert
        //
        // Gezählte, nicht korrigierte Positionen ohne Abweichung werden mit dem
        // aktuellen Buchbestand verglichen. Weicht der Buchbestand vom Soll der
        // Position ab, wurde seit dem Inventurstart gebucht, und ohne Buchung
        // bliebe der Bestand falsch stehen.
        // -----------------------------------------------------------
        if (buchbestand is not null)
        {
            // A product missing from buchbestand is read as book stock 0. A matching position with
            // SollMenge 5 and no entry is therefore reported as changed.
            var veraendert = pos
                .Where(p => !p.BestandKorrigiert
                            && InventurZaehlRegeln.IstGezaehlt(p)
                            && InventurZaehlRegeln.Differenz(p) == 0)
                .Select(p => (Position: p, IstBestand: buchbestand.TryGetValue(p.ProduktId, out var b) ? b : 0))
                .Where(x => x.IstBestand != x.Position.SollMenge)
                .ToList();
            if (veraendert.Count > 0)
            {
                // The message names only the first changed position as an example. The count
                // covers all of them.
                var erste = veraendert[0];
                fehler.Add($"{veraendert.Count} Position(en) ohne Abweichung: der Buchbestand hat sich seit dem " +
                           $"Inventurstart verändert (z. B. Produkt #{erste.Position.ProduktId}: Soll {erste.Position.SollMenge}, " +
                           $"Buchbestand {erste.IstBestand}). Ohne Buchung bliebe er falsch stehen. Bitte an der Position " +
                           "„Nachzählung anfordern“ wählen (der Soll wird dabei neu eingelesen), neu zählen und erneut abschließen.");
            }
        }

        // -----------------------------------------------------------
        // Plan aufbauen
        // -----------------------------------------------------------
        var ausgeschlossen = pos.Where(p => p.BestandKorrigiert).Select(p => p.Id).ToList();

        // Vaterartikel werden nicht korrigiert (ihr Bestand führen die Kindartikel).
        var korrekturen = abweichend
            .Where(p => !p.BestandKorrigiert)
            .Where(p => istVaterArtikel is null || !istVaterArtikel(p.ProduktId))
            .OrderBy(p => p.LagerortId)
            .ThenBy(p => p.ProduktId)
            .Select(p => new InventurKorrektur(
                PositionId: p.Id,
                LagerortId: p.LagerortId,
                ProduktId: p.ProduktId,
                SollMenge: p.SollMenge,
                IstMenge: p.IstMenge!.Value,
                Differenz: InventurZaehlRegeln.Differenz(p)!.Value,
                Grund: p.AbweichungsGrund ?? Enums.InventurAbweichungsGrund.SonstigeAbweichung,
                Kommentar: p.Kommentar ?? ""))
            .ToList();

        return new InventurAbschlussPlan(
            Abschliessbar: fehler.Count == 0,
            Fehler: fehler,
            Korrekturen: korrekturen,
            AusgeschlosseneKorrekturPositionen: ausgeschlossen,
            Zusammenfassung: zusammenfassung);
    }

    /// <summary>
    /// Die Hindernisse für die Prüfungsfreigabe einer Lagerplatz-Inventur,
    /// als lesbare Sätze — leer bedeutet: frei.
    ///
    /// Geprüft werden der richtige Zustand, der Leerplatz-Fall, eine
    /// vollständig gezählte Mappe und keine offenen Nachzählungen.
    /// </summary>
    public static IReadOnlyList<string> HindernisseFuerPruefungsfreigabe(
        LagerplatzInventur inventur,
        IEnumerable<InventurPosition>? positionen,
        bool platzLeer = false)
    {
        ArgumentNullException.ThrowIfNull(inventur);
        var fehler = new List<string>();

        // This check uses the step ZurPruefungGeben rather than Abschliessen. It leaves out the
        // discrepancy, comment, parent-article and book-stock checks, so release for review can
        // succeed where closing still fails.
        var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.ZurPruefungGeben);
        if (!uebergang.Erlaubt)
        {
            fehler.Add(uebergang.Grund);
        }

        // Unlike Erstelle, the state is checked before the positions are materialised. The errors
        // come out in the same order as in Erstelle.
        var pos = positionen?.Where(p => p is not null).ToList() ?? new List<InventurPosition>();

        if (!LeererPlatzZulaessig(pos, platzLeer))
        {
            fehler.Add(KeinePositionen);
        }

        var ungezaehlt = pos.Count(p => !InventurZaehlRegeln.IstGezaehlt(p));
        if (ungezaehlt > 0)
        {
            fehler.Add($"{ungezaehlt} Position(en) wurden noch nicht gezählt.");
        }

        var nachzaehlung = pos.Count(p => p.NachzaehlungErforderlich && !p.NachzaehlungErledigt);
        if (nachzaehlung > 0)
        {
            fehler.Add($"{nachzaehlung} Position(en) warten auf ihre Nachzählung.");
        }

        return fehler;
    }

    /// <summary>
    /// Ein Platz mit Positionen verlangt keine Bestätigung. Ein leerer Platz
    /// (ohne Positionen) ist erst abschließbar, wenn er ausdrücklich als „leer“
    /// bestätigt wird — so bleibt der Leerplatz-Fall von der
    /// „alle-Positionen-gezählt“-Regel getrennt.
    /// </summary>
    public static bool LeererPlatzZulaessig(IReadOnlyCollection<InventurPosition> positionen, bool platzLeer)
        => positionen.Count > 0 || platzLeer;
}
