/*
 * Checks a query supplied by the AI against a data catalog, given the caller's permissions and a
 * reference time. An unknown source or a missing permission returns a single error at once.
 * Otherwise Pruefe walks the fields, filters, sorting and grouping and collects every problem as
 * message text instead of stopping at the first. Date filters with "zeitraum" become concrete
 * bounds through LoeseZeitraum, and filters on closed-value fields become canonical values through
 * LoeseWerteAuf and PassendeWerte. Only when no error was collected does it clamp the limit,
 * possibly add a default sort, and build the cleaned query plus a description joined from the
 * per-filter texts in satz.
 */
using System.Globalization;
using System.Text.Json;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Validiert die von der KI gelieferte Abfrage gegen den <see cref="AnalyseKiDatenKatalog"/>.
/// Unbekannte Quellen, Felder, Operatoren, Werte und Zeitraeume werden als Fehlerliste
/// zurueckgegeben, die die KI lesen und im selben Gespraech korrigieren kann. Ist alles
/// gueltig, liefert die Validierung eine bereinigte Abfrage samt lesbarer Filterbeschreibung.
/// </summary>
public static class AnalyseKiAbfrageValidator
{
    /// <summary>
    /// Operator whitelist, matched case-sensitively by Contains, so "IN" is rejected; the same
    /// array is echoed in the error message.
    /// </summary>
    private static readonly string[] Ops = { "=", "!=", "<", "<=", ">", ">=", "enthaelt", "beginnt_mit", "in", "zeitraum" };
    /// <summary>
    /// Allowed aggregate names; of these only "anzahl" works without a field.
    /// </summary>
    private static readonly string[] Fns = { "summe", "anzahl", "mittelwert", "min", "max" };

    /// <summary>
    /// Upper bound for Limit; reaching it also switches off the default sort in
    /// ErgaenzeStandardsortierung.
    /// </summary>
    public const int MaxZeilen = 5000;

    /// <summary>
    /// Named periods are computed relative to jetzt, not to the system clock.
    /// </summary>
    public static AnalyseKiValidierung Pruefe(AnalyseKiAbfrage abfrage, AnalyseKiDatenKatalog katalog,
        AnalyseKiBerechtigungen rechte, DateTime jetzt)
    {
        var fehler = new List<string>();
        var ansicht = katalog.Ansicht(abfrage.Quelle);
        if (ansicht is null)
        {
            // The suggestion list names only views the caller may use, so forbidden views never
            // appear in the message.
            var offen = katalog.Ansichten.Where(a => a.Erlaubt(rechte)).Select(a => a.Name);
            return new AnalyseKiValidierung
            {
                Fehler = new[] { $"Unbekannte Quelle '{abfrage.Quelle}'. Verfuegbare Ansichten: {string.Join(", ", offen)}. Nutze zuerst schema_katalog." }
            };
        }

        // Permission is checked before any field check, so FeldFehler never lists the fields of a
        // forbidden view.
        if (!ansicht.Erlaubt(rechte))
            return new AnalyseKiValidierung
            {
                Fehler = new[] { $"Keine Berechtigung fuer die Ansicht '{ansicht.Name}'." }
            };

        // An empty Felder list is not an error; the cleaned query later expands it to all fields
        // of the view.
        foreach (var feldName in abfrage.Felder)
            if (ansicht.Feld(feldName) is null) fehler.Add(FeldFehler(ansicht, feldName));

        // satz gets one readable fragment per accepted filter; ErgaenzeStandardsortierung may
        // append one more, and the fragments are joined with " · " at the end.
        var satz = new List<string>();
        var filter = new List<AnalyseKiFilter>();
        foreach (var fi in abfrage.Filter)
        {
            var feld = ansicht.Feld(fi.Feld);
            if (feld is null) { fehler.Add(FeldFehler(ansicht, fi.Feld)); continue; }
            // The continue statements mean each filter adds at most one error.
            if (!Ops.Contains(fi.Op)) { fehler.Add($"Unbekannter Operator '{fi.Op}'. Erlaubt: {string.Join(", ", Ops)}."); continue; }

            // Zeitraum: benannter Zeitraum oder {von,bis} -> konkreter Bereich.
            if (fi.Op == "zeitraum")
            {
                // Only Datum fields may use "zeitraum".
                if (feld.Typ != AnalyseKiFeldTyp.Datum)
                {
                    fehler.Add($"'zeitraum' ist nur auf Datumsfeldern erlaubt ('{fi.Feld}' ist {feld.Typ}).");
                    continue;
                }
                var (von, bis, zeitraumFehler) = LoeseZeitraum(fi.Wert, jetzt);
                if (zeitraumFehler is not null) { fehler.Add(zeitraumFehler); continue; }
                // The original Wert is kept next to the resolved Von and Bis bounds.
                filter.Add(new AnalyseKiFilter { Feld = fi.Feld, Op = "zeitraum", Wert = fi.Wert, Von = von, Bis = bis });
                satz.Add($"{fi.Feld} {von:dd.MM.yyyy}–{bis:dd.MM.yyyy}");
                continue;
            }

            // Vokabular-/Werteliste-Feld: der Filterwert muss zu deren Kanon passen.
            if (feld.WerteSindAbschliessend && fi.Op is "=" or "!=" or "in")
            {
                // Only "=", "!=" and "in" on closed-value fields are resolved; operators such as
                // "enthaelt" fall through to the plain pass-through below.
                var (paar, werteFehler) = LoeseWerteAuf(feld, fi);
                if (werteFehler is not null) { fehler.Add(werteFehler); continue; }
                // When "!=" resolves to several canonical values, LoeseWerteAuf returns an "in"
                // filter holding a List<object>; it is split here into one "!=" filter per value.
                if (fi.Op == "!=" && paar!.Wert is List<object> ausgeschlossen)
                    foreach (var w in ausgeschlossen)
                        filter.Add(new AnalyseKiFilter { Feld = paar.Feld, Op = "!=", Wert = w });
                else
                    filter.Add(paar);
                // The text keeps "!=" even though the resolved filter says "in", and WertText
                // joins list values with " oder ", giving for example "Feld != A oder B".
                satz.Add($"{fi.Feld} {(fi.Op == "!=" ? "!=" : paar!.Op)} {WertText(paar!.Wert)}");
                continue;
            }

            // Other filters are passed on unchanged; their value is not checked against the field
            // type.
            filter.Add(fi);
            satz.Add($"{fi.Feld} {fi.Op} {WertText(fi.Wert)}");
        }

        foreach (var s in abfrage.Sortierung)
        {
            // A sort key may also name an aggregate alias (compared case-insensitively), which
            // only exists when a grouping is present.
            var grouped = abfrage.Gruppierung?.Aggregate.Any(a => string.Equals(a.Als, s.Feld, StringComparison.OrdinalIgnoreCase)) == true;
            if (ansicht.Feld(s.Feld) is null && !grouped)
                fehler.Add(FeldFehler(ansicht, s.Feld));
            // Directions must match exactly in lower case.
            if (s.Richtung is not ("aufsteigend" or "absteigend"))
                fehler.Add($"Sortier-Richtung '{s.Richtung}' unbekannt (aufsteigend|absteigend).");
        }

        if (abfrage.Gruppierung is { } g)
        {
            foreach (var n in g.Nach)
                if (ansicht.Feld(n) is null) fehler.Add(FeldFehler(ansicht, n));
            // A grouping needs at least one aggregate.
            if (g.Aggregate.Count == 0) fehler.Add("Gruppierung ohne Aggregate ist nicht erlaubt.");
            foreach (var ag in g.Aggregate)
            {
                if (!Fns.Contains(ag.Fn))
                { fehler.Add($"Unbekannte Aggregatfunktion '{ag.Fn}'. Erlaubt: {string.Join(", ", Fns)}."); continue; }
                // "anzahl" skips the field, type and alias checks.
                if (ag.Fn == "anzahl") continue;
                // A missing Feld and an unknown Feld produce the same error.
                var aggFeld = ag.Feld is null ? null : ansicht.Feld(ag.Feld);
                if (aggFeld is null)
                { fehler.Add($"Aggregat '{ag.Fn}' braucht ein bekanntes Feld."); continue; }
                // There is no continue after the type check, so one aggregate can report both a
                // type error and a missing alias.
                if (aggFeld.Typ != AnalyseKiFeldTyp.Zahl)
                    fehler.Add($"Aggregat '{ag.Fn}' nur auf Zahl-Feldern ('{ag.Feld}' ist {aggFeld.Typ}).");
                if (string.IsNullOrWhiteSpace(ag.Als))
                    fehler.Add($"Aggregat '{ag.Fn}({ag.Feld})' braucht 'als' (Alias).");
            }
        }

        // All collected errors go back together, so every problem can be corrected in one round.
        if (fehler.Count > 0)
            return new AnalyseKiValidierung { Fehler = fehler };

        // Limit wird hart gedeckelt — Kosten- und Speicher-Schutz unabhaengig von der KI.
        var limit = Math.Clamp(abfrage.Limit, 1, MaxZeilen);

        // Ohne Sortierung wird eine ausgewiesene Standardsortierung ergaenzt.
        var resultat = ErgaenzeStandardsortierung(abfrage, ansicht, limit, satz);

        // Quelle takes the catalog's spelling of the view name and Filter holds the resolved
        // filters; the limit was clamped above, so 0 becomes 1 and 10000 becomes 5000.
        var getReinigt = new AnalyseKiAbfrage
        {
            Quelle = ansicht.Name,
            Felder = abfrage.Felder.Count > 0 ? abfrage.Felder : ansicht.Felder.Select(f => f.Name).ToList(),
            Filter = filter,
            Sortierung = resultat,
            Gruppierung = abfrage.Gruppierung,
            Limit = limit
        };

        // With no filter and no added sort, the text reads "<view> · ohne Filter".
        var filterBeschreibung = satz.Count == 0
            ? $"{ansicht.Name} · ohne Filter"
            : $"{ansicht.Name} · {string.Join(" · ", satz)}";

        return new AnalyseKiValidierung { Abfrage = getReinigt, Ansicht = ansicht, FilterBeschreibung = filterBeschreibung };
    }

    /// <summary>
    /// The message lists every field name of the view so the caller can pick a valid one.
    /// </summary>
    private static string FeldFehler(AnalyseKiAnsicht a, string feld) =>
        $"Unbekanntes Feld '{feld}' in '{a.Name}'. Verfuegbar: {string.Join(", ", a.Felder.Select(f => f.Name))}.";

    /// <summary>
    /// Gleichheits-/Mengen-Filter auf einem Vokabular-/Werteliste-Feld: jede Eingabe muss in
    /// kanonische Werte aufgeloest werden koennen (<see cref="PassendeWerte"/>), sonst wird ein
    /// Fehler geliefert. Mehrere kanonische Werte werden zu einem 'in'-Filter zusammengefasst.
    /// </summary>
    private static (AnalyseKiFilter? Filter, string? Fehler) LoeseWerteAuf(AnalyseKiFeld feld, AnalyseKiFilter fi)
    {
        // For "=" and "!=" the value is one text; only "in" is split into a list. An empty JSON
        // array gives zero inputs and fails below.
        var eingaben = fi.Op == "in" ? RohListe(fi.Wert) : new List<string> { AlsText(fi.Wert) };
        if (eingaben.Count == 0)
            return (null, $"Filter auf '{feld.Name}' braucht mindestens einen Wert.");

        var kanonisch = new List<object>();
        foreach (var eingabe in eingaben)
        {
            // A single input that cannot be resolved fails the whole filter.
            var werte = PassendeWerte(feld, eingabe);
            if (werte is null)
                return (null, WertFehler(feld, eingabe));
            // Duplicates are dropped in first-seen order; Contains uses Equals, so the strings
            // compare ordinally.
            foreach (var w in werte)
                if (!kanonisch.Contains(w)) kanonisch.Add(w);
        }

        // For "!=" a single canonical value stays "!="; several values are returned as a list
        // that the caller turns into one "!=" filter per value.
        if (fi.Op == "!=" && kanonisch.Count == 1)
            return (new AnalyseKiFilter { Feld = fi.Feld, Op = "!=", Wert = kanonisch[0] }, null);
        // An "in" with one canonical value collapses to "="; an "=" whose input resolves to two
        // canonical values becomes "in".
        return kanonisch.Count == 1
            ? (new AnalyseKiFilter { Feld = fi.Feld, Op = "=", Wert = kanonisch[0] }, null)
            : (new AnalyseKiFilter { Feld = fi.Feld, Op = "in", Wert = kanonisch }, null);
    }

    /// <summary>
    /// Belegart-Felder loesen ueber <see cref="AnalyseKiBelegartVokabular"/> auf. Alle anderen
    /// Werteliste-Felder treffen nur einen erlaubten Wert, der ohne Ruecksicht auf
    /// Gross-/Kleinschreibung gleich der getrimmten Eingabe ist.
    /// </summary>
    private static IReadOnlyList<string>? PassendeWerte(AnalyseKiFeld feld, string eingabe)
    {
        // Blank input, including a null from AlsText, counts as unknown and leads to WertFehler.
        if (string.IsNullOrWhiteSpace(eingabe)) return null;
        if (feld.Vokabular == AnalyseKiWertVokabular.Belegart)
            return AnalyseKiBelegartVokabular.Schreibweisen(eingabe);

        // The match ignores case after trimming and returns the catalog spelling: input " abc "
        // against allowed "ABC" yields "ABC".
        var tipp = feld.ErlaubteWerte.FirstOrDefault(w => string.Equals(w, eingabe.Trim(), StringComparison.OrdinalIgnoreCase));
        return tipp is null ? null : new[] { tipp };
    }

    /// <summary>
    /// Fehler mit dem geschlossenen Wertekatalog des Feldes, damit die KI den Wert exakt
    /// uebernehmen kann.
    /// </summary>
    private static string WertFehler(AnalyseKiFeld feld, string eingabe) =>
        $"Unbekannter Wert '{eingabe}' fuer '{feld.Name}'. Erlaubt sind: {string.Join(", ", feld.ErlaubteWerte)}. " +
        "Nimm den Wert genau so aus schema_katalog (erlaubteWerte) - rate die Schreibweise nicht.";

    /// <summary>
    /// Werte-Eingabe als Liste: ein JSON-Array oder eine Aufzaehlung wird elementweise in Text
    /// umgewandelt, jeder andere Wert wird zu einer einelementigen Liste.
    /// </summary>
    private static List<string> RohListe(object? wert) => wert switch
    {
        JsonElement je when je.ValueKind == JsonValueKind.Array =>
            je.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetRawText()).ToList(),
        IEnumerable<object?> seq => seq.Select(AlsText).ToList(),
        _ => new List<string> { AlsText(wert) },
    };

    /// <summary>
    /// JSON strings are unwrapped; any other JSON value becomes its raw text, so the number 5 gives
    /// "5" and true gives "true".
    /// </summary>
    private static string? AlsText(object? wert) => wert switch
    {
        JsonElement { ValueKind: JsonValueKind.String } je => je.GetString(),
        JsonElement je => je.GetRawText(),
        null => null,
        _ => wert.ToString(),
    };

    /// <summary>
    /// Ergaenzt bei einer unsortierten, ungruppierten Abfrage unterhalb von <see cref="MaxZeilen"/>
    /// eine absteigende Sortierung nach der Zeitachse der Ansicht (ersatzweise nach 'id') und
    /// weist diese Annahme in der Filterbeschreibung aus.
    /// </summary>
    private static IReadOnlyList<AnalyseKiSortierung> ErgaenzeStandardsortierung(AnalyseKiAbfrage abfrage,
        AnalyseKiAnsicht ansicht, int limit, List<string> filterTexte)
    {
        if (abfrage.Sortierung.Count > 0) return abfrage.Sortierung;
        if (abfrage.Gruppierung is not null) return abfrage.Sortierung; // Gruppen, kein Spalten-Merge
        if (limit >= MaxZeilen) return abfrage.Sortierung;              // kein Seiten-Nachladen
        // The view's time axis is preferred, otherwise a field named "id"; if neither exists, no
        // sort is added and no text is appended.
        var zeitachse = ansicht.Zeitachse ?? ansicht.Feld("id");
        if (zeitachse is null) return abfrage.Sortierung;
        // This adds to the caller's satz list, so the assumed sort shows up in the filter
        // description.
        filterTexte.Add($"sortiert nach {zeitachse.Name} absteigend (Standardannahme)");
        return new[] { new AnalyseKiSortierung { Feld = zeitachse.Name, Richtung = "absteigend" } };
    }

    /// <summary>
    /// The list case comes before IFormattable, and strings fall to the last case. Numbers use
    /// German formatting, so 1234.5 is shown as "1234,5".
    /// </summary>
    private static string WertText(object? wert) => wert switch
    {
        null => "null",
        JsonElement { ValueKind: JsonValueKind.String } je => je.GetString() ?? "",
        JsonElement { ValueKind: JsonValueKind.True } => "ja",
        JsonElement { ValueKind: JsonValueKind.False } => "nein",
        JsonElement je => je.GetRawText(),
        bool b => b ? "ja" : "nein",
        IReadOnlyList<object?> liste => string.Join(" oder ", liste.Select(WertText)),
        IFormattable fo => fo.ToString(null, De),
        _ => wert.ToString() ?? ""
    };

    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Loest einen Zeitraum in einen konkreten Bereich auf: entweder ein benannter Zeitraum
    /// ("heute", "gestern", "diese_woche", "letzte_woche", "dieser_monat", "letzter_monat",
    /// "dieses_jahr", "letztes_jahr", "letzte_N_tage" mit N in 1..3660) oder ein Objekt
    /// <c>{von, bis}</c>. Alles andere liefert einen Fehler.
    /// </summary>
    private static (DateTime Von, DateTime Bis, string? Fehler) LoeseZeitraum(object? wert, DateTime jetzt)
    {
        // Only the calendar day of jetzt is used; all ranges run from midnight to the last tick of
        // their final day.
        var heute = jetzt.Date;
        // Anything other than a string or a JSON string leaves name null, and that ends in the
        // unknown-period error unless the value is a JSON object.
        var name = wert is JsonElement { ValueKind: JsonValueKind.String } je ? je.GetString() : wert as string;

        if (wert is JsonElement { ValueKind: JsonValueKind.Object } obj)
        {
            // Both bounds are required and parsed with DateTime.TryParse; their time parts are
            // dropped.
            DateTime? von = obj.TryGetProperty("von", out var v) && DateTime.TryParse(v.GetString(), out var dV) ? dV : null;
            DateTime? bis = obj.TryGetProperty("bis", out var b) && DateTime.TryParse(b.GetString(), out var dB) ? dB : null;
            if (von is null || bis is null) return (default, default, "zeitraum-Objekt braucht 'von' und 'bis' (ISO-Datum).");
            // bis is extended to one tick before the next midnight, so the bound day is fully
            // included.
            return (von.Value.Date, bis.Value.Date.AddDays(1).AddTicks(-1), null);
        }

        // The prefix and suffix are matched case-insensitively.
        if (name is not null &&
            name.StartsWith("letzte_", StringComparison.OrdinalIgnoreCase) &&
            name.EndsWith("_tage", StringComparison.OrdinalIgnoreCase))
        {
            const int praefixLaenge = 7;     // "letzte_"
            const int suffixLaenge = 5;      // "_tage"
            // For "letzte_7_tage" the slice name[7..^5] is "7", so the range runs from heute minus
            // 6 days to the end of today, seven days including today. An N outside 1..3660 or a
            // non-numeric N falls through to the switch and fails there.
            if (name.Length > praefixLaenge + suffixLaenge &&
                int.TryParse(name[praefixLaenge..^suffixLaenge], out var n) && n is > 0 and <= 3660)
                return (heute.AddDays(-(n - 1)), heute.AddDays(1).AddTicks(-1), null);
        }

        // Names are compared in lower case, so "Heute" also matches.
        switch (name?.ToLowerInvariant())
        {
            case "heute":
                return (heute, heute.AddDays(1).AddTicks(-1), null);
            case "gestern":
                // Gestern ends one tick before today's midnight.
                return (heute.AddDays(-1), heute.AddTicks(-1), null);
            case "diese_woche":
            {
                // Weeks start on Monday, so diese_woche covers Monday through Sunday.
                var montag = Montag(heute);
                return (montag, montag.AddDays(7).AddTicks(-1), null);
            }
            case "letzte_woche":
            {
                var montag = Montag(heute);
                return (montag.AddDays(-7), montag.AddTicks(-1), null);
            }
            case "dieser_monat":
            {
                var monat = new DateTime(heute.Year, heute.Month, 1);
                return (monat, monat.AddMonths(1).AddTicks(-1), null);
            }
            case "letzter_monat":
            {
                var aktuell = new DateTime(heute.Year, heute.Month, 1);
                // AddMonths(-1) rolls from January back to December of the previous year.
                return (aktuell.AddMonths(-1), aktuell.AddTicks(-1), null);
            }
            case "dieses_jahr":
                return (new DateTime(heute.Year, 1, 1), new DateTime(heute.Year + 1, 1, 1).AddTicks(-1), null);
            case "letztes_jahr":
                return (new DateTime(heute.Year - 1, 1, 1), new DateTime(heute.Year, 1, 1).AddTicks(-1), null);
            default:
                return (default, default,
                    $"Unbekannter Zeitraum '{name}'. Erlaubt: heute, gestern, diese_woche, letzte_woche, " +
                    "dieser_monat, letzter_monat, dieses_jahr, letztes_jahr, letzte_N_tage oder " +
                    "{von,bis}.");
        }
    }

    /// <summary>
    /// DayOfWeek counts Sunday as 0, so Sunday steps back (0+6)%7 = 6 days and Monday steps back 0
    /// days.
    /// </summary>
    private static DateTime Montag(DateTime d) => d.AddDays(-(((int)d.DayOfWeek + 6) % 7));
}
