/*
 * Walks the JSON result of each tool call object by object. It turns recognised objects into
 * linkable AnalyseKiQuelle entries and collects periods, hints, estimates, data state, filters and
 * SQL into the shared Transparenz object. Erfasse parses one result and starts Durchlaufe with a
 * fresh per-tool budget. Durchlaufe records transparency data first, then tries to classify the
 * object as a source, then descends into nested objects and into objects inside arrays. _quellen,
 * _gesehen and Transparenz are never reset, so the total cap, duplicate suppression and hint dedup
 * apply across every Erfasse call on one instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Sammelt die zu einer KI-Antwort verlinkbaren Quellen mitsamt Kurzvorschau
/// sowie die Herkunftsangaben — durchsucht rekursiv die JSON-Ergebnisse der
/// Auswertungs-Tools einer Antwort.
///
///   * Je Tool und insgesamt ist die Zahl der Quellen gedeckelt.
///   * Beleg-, Kunden- und Produktquellen brauchen eine gültige ID.
///
/// Die rekursive Durchsuchung ist in der Tiefe begrenzt.
/// </summary>
public sealed class AnalyseKiQuellenSammler
{
    /// <summary>
    /// Budget for a single Erfasse call, shared by reference through the whole recursive walk and
    /// decremented only when a new source is added.
    /// </summary>
    private const int MaxQuellenJeTool = 5;
    /// <summary>
    /// Cap on _quellen across all calls; once reached, objects are still walked for transparency
    /// data but yield no more sources.
    /// </summary>
    private const int MaxQuellenGesamt = 10;
    /// <summary>
    /// The root has depth 0, so objects on depths 0 to 6 are visited and anything deeper is ignored
    /// entirely, including its transparency data.
    /// </summary>
    private const int MaxRekursionsTiefe = 6;

    private readonly List<AnalyseKiQuelle> _quellen = new();
    /// <summary>
    /// Holds keys of the form "Art|LinkZiel|Titel", compared case-insensitively; two e-mail rows
    /// whose truncated subjects differ only in case collapse into one source.
    /// </summary>
    private readonly HashSet<string> _gesehen = new(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<AnalyseKiQuelle> Quellen => _quellen;

    /// <summary>Herkunftsangaben aus allen erfassten Tool-Ergebnissen der Antwort.</summary>
    public AnalyseKiTransparenz Transparenz { get; } = new();
    /// <summary>
    /// Invariant culture keeps date parsing and number/date formatting independent of the machine's
    /// locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Durchsucht rekursiv das JSON-Ergebnis eines Auswertungs-Tools nach Quellen und Herkunftsangaben.</summary>
    public void Erfasse(string toolName, string ergebnisJson)
    {
        if (string.IsNullOrWhiteSpace(ergebnisJson)) return;
        try
        {
            using var doc = JsonDocument.Parse(ergebnisJson);
            // Only an object root is walked; a result whose root is an array or scalar contributes
            // nothing, even if the array holds objects.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            var label = AnalyseKiTools.FreundlichesLabel(toolName);
            // With 8 matching rows in one result, only the first 5 in depth-first document order
            // become sources.
            var budget = MaxQuellenJeTool;
            Durchlaufe(doc.RootElement, label, 0, ref budget);
        }
        catch { }
    }

    private void Durchlaufe(JsonElement obj, string toolLabel, int tiefe, ref int budget)
    {
        if (tiefe > MaxRekursionsTiefe || obj.ValueKind != JsonValueKind.Object) return;
        // Transparency is recorded before the budget check in ErfasseObjektAlsQuelle, so hints and
        // periods are still gathered after the caps are hit.
        ErfasseTransparenz(obj, toolLabel);
        ErfasseObjektAlsQuelle(obj, ref budget);
        // Properties are visited in document order, depth-first, so earlier rows win the limited
        // budget.
        foreach (var p in obj.EnumerateObject())
        {
            switch (p.Value.ValueKind)
            {
                case JsonValueKind.Object:
                    Durchlaufe(p.Value, toolLabel, tiefe + 1, ref budget);
                    break;
                case JsonValueKind.Array:
                    // Only object elements are descended into; arrays nested directly in arrays
                    // are skipped.
                    foreach (var el in p.Value.EnumerateArray())
                        if (el.ValueKind == JsonValueKind.Object) Durchlaufe(el, toolLabel, tiefe + 1, ref budget);
                    break;
            }
        }
    }

    private void ErfasseObjektAlsQuelle(JsonElement o, ref int budget)
    {
        if (budget <= 0 || _quellen.Count >= MaxQuellenGesamt) return;

        // The first matching test wins, and a builder returning null does not fall through to
        // later tests. So any object with empfaenger becomes a Sendung, and {id, nr, bezeichnung}
        // becomes a Beleg because the id-based product test requires nr to be absent.
        AnalyseKiQuelle? quelle =
            HatProp(o, "empfaenger") ? SendungsQuelle(o) :
            HatProp(o, "bestellNr") ? BestellQuelle(o) :
            HatProp(o, "betreff") ? EmailQuelle(o) :
            (HatProp(o, "produktId") && (HatProp(o, "artikel") || HatProp(o, "bezeichnung") || HatProp(o, "artikelNr"))) ? ProduktQuelle(o, "produktId") :
            (HatProp(o, "id") && (HatProp(o, "artikelNr") || HatProp(o, "bezeichnung")) && !HatProp(o, "nr")) ? ProduktQuelle(o, "id") :
            (HatProp(o, "id") && HatProp(o, "nr")) ? BelegQuelle(o) :
            (HatProp(o, "id") && HatProp(o, "kundenNr")) ? KundenQuelle(o, "id") :
            (!HatProp(o, "id") && HatProp(o, "kundeId") && HatProp(o, "kunde")) ? KundenQuelle(o, "kundeId") :
            null;
        if (quelle == null) return;
        var key = $"{quelle.Art}|{quelle.LinkZiel}|{quelle.Titel}";
        // Duplicates are dropped before the budget is touched, so they cost nothing.
        if (!_gesehen.Add(key)) return;
        _quellen.Add(quelle);
        budget--;
    }

    private static AnalyseKiQuelle? BelegQuelle(JsonElement o)
    {
        // id must be a JSON number in Int32 range; a string or fractional id yields no source.
        var id = GanzZahl(o, "id");
        // nr may be a string or an integer, e.g. nr 1042 gives the title "Beleg Nr. 1042" when typ
        // is missing.
        var nr = Text(o, "nr") ?? GanzZahl(o, "nr")?.ToString(Inv);
        if (!id.HasValue || string.IsNullOrWhiteSpace(nr)) return null;
        var typ = Text(o, "typ");
        if (string.IsNullOrWhiteSpace(typ)) typ = "Beleg";
        var teile = new List<string>();
        // datum is preferred and faelligkeit is used only when datum is not a string; the subtitle
        // becomes "vom <date> · <kunde>", dropping either missing part.
        var datum = DatumDeutsch(Text(o, "datum") ?? Text(o, "faelligkeit"));
        if (datum != null) teile.Add("vom " + datum);
        var kunde = Text(o, "kunde");
        if (!string.IsNullOrWhiteSpace(kunde)) teile.Add(kunde!);
        return new AnalyseKiQuelle
        {
            Art = "Beleg",
            Titel = $"{typ} Nr. {nr}",
            Untertitel = string.Join(" · ", teile),
            LinkZiel = $"beleg:{id.Value}",
            Icon = "FileDocumentOutline",
        };
    }

    private static AnalyseKiQuelle? KundenQuelle(JsonElement o, string idProp)
    {
        var id = GanzZahl(o, idProp);
        // name is preferred, with kunde as fallback, so the kundeId branch can use the customer
        // name from a document row.
        var name = Text(o, "name") ?? Text(o, "kunde");
        // Unlike Beleg, the id must be positive here.
        if (!id.HasValue || id.Value <= 0 || string.IsNullOrWhiteSpace(name)) return null;
        var teile = new List<string>();
        var nr = Text(o, "kundenNr");
        if (!string.IsNullOrWhiteSpace(nr)) teile.Add("Kundennr. " + nr);
        var ort = Text(o, "ort");
        if (!string.IsNullOrWhiteSpace(ort)) teile.Add(ort!);
        return new AnalyseKiQuelle
        {
            Art = "Kunde",
            Titel = name!,
            Untertitel = string.Join(" · ", teile),
            LinkZiel = $"kunde:{id.Value}",
            Icon = "AccountOutline",
        };
    }

    private static AnalyseKiQuelle? ProduktQuelle(JsonElement o, string idProp)
    {
        var id = GanzZahl(o, idProp);
        // bezeichnung is preferred over artikel as the title text.
        var bez = Text(o, "bezeichnung") ?? Text(o, "artikel");
        if (!id.HasValue || id.Value <= 0 || string.IsNullOrWhiteSpace(bez)) return null;
        var artNr = Text(o, "artikelNr");
        return new AnalyseKiQuelle
        {
            Art = "Produkt",
            Titel = Kuerze(bez!, 46),
            Untertitel = string.IsNullOrWhiteSpace(artNr) ? "" : "Art-Nr. " + artNr,
            LinkZiel = $"produkt:{id.Value}",
            Icon = "PackageVariantClosed",
        };
    }

    /// <summary>
    /// Quelle aus einer E-Mail-Zeile (betreff, kontakt bzw. von, datum). Ohne
    /// eigene ID — verlinkt wird auf das E-Mail-Modul.
    /// </summary>
    private static AnalyseKiQuelle? EmailQuelle(JsonElement o)
    {
        var betreff = Text(o, "betreff");
        if (string.IsNullOrWhiteSpace(betreff)) return null;
        var teile = new List<string>();
        // kontakt is preferred, with von as fallback for the sender.
        var kontakt = Text(o, "kontakt") ?? Text(o, "von");
        if (!string.IsNullOrWhiteSpace(kontakt)) teile.Add(kontakt!);
        var datum = DatumDeutsch(Text(o, "datum"));
        if (datum != null) teile.Add(datum);
        return new AnalyseKiQuelle
        {
            Art = "E-Mail",
            Titel = "E-Mail: " + Kuerze(betreff!, 40),
            Untertitel = string.Join(" · ", teile),
            LinkZiel = "modul:radioButtonEmail",
            Icon = "EmailOutline",
        };
    }

    /// <summary>
    /// Quelle aus einer Sendungszeile (nr, status, empfaenger). Verlinkt wird
    /// auf das Versand-Modul.
    /// </summary>
    private static AnalyseKiQuelle? SendungsQuelle(JsonElement o)
    {
        var nr = Text(o, "nr");
        var empf = Text(o, "empfaenger");
        // The branch is entered whenever empfaenger is non-null, but a non-string empfaenger
        // without nr still yields null here.
        if (string.IsNullOrWhiteSpace(nr) && string.IsNullOrWhiteSpace(empf)) return null;
        var teile = new List<string>();
        var status = Text(o, "status");
        if (!string.IsNullOrWhiteSpace(status)) teile.Add(status!);
        if (!string.IsNullOrWhiteSpace(empf)) teile.Add(empf!);
        return new AnalyseKiQuelle
        {
            Art = "Sendung",
            Titel = string.IsNullOrWhiteSpace(nr) ? "Sendung" : $"Sendung {nr}",
            Untertitel = string.Join(" · ", teile),
            LinkZiel = "modul:radioButtonVersand",
            Icon = "TruckDeliveryOutline",
        };
    }

    /// <summary>
    /// Quelle aus einer Bestellzeile (bestellNr, lieferant, bestelldatum).
    /// Verlinkt wird auf die Bestellungenübersicht (`radioButtonLieferanten`).
    /// </summary>
    private static AnalyseKiQuelle? BestellQuelle(JsonElement o)
    {
        var bestellNr = Text(o, "bestellNr");
        // Without a string bestellNr there is nothing to title, so no source is created.
        if (string.IsNullOrWhiteSpace(bestellNr)) return null;
        var teile = new List<string>();
        var lief = Text(o, "lieferant");
        if (!string.IsNullOrWhiteSpace(lief)) teile.Add(lief!);
        var datum = DatumDeutsch(Text(o, "bestelldatum"));
        if (datum != null) teile.Add("vom " + datum);
        return new AnalyseKiQuelle
        {
            Art = "Bestellung",
            Titel = $"Bestellung {bestellNr}",
            Untertitel = string.Join(" · ", teile),
            LinkZiel = "modul:radioButtonLieferanten",
            Icon = "CartOutline",
        };
    }

    private void ErfasseTransparenz(JsonElement o, string toolLabel)
    {
        // A nested zeitraum object takes precedence; otherwise the object itself counts as a
        // period when it has von plus bis or tage.
        if (o.TryGetProperty("zeitraum", out var zr) && zr.ValueKind == JsonValueKind.Object)
        {
            MerkeZeitraum(zr, toolLabel);
        }
        else if (HatProp(o, "von") && (HatProp(o, "bis") || HatProp(o, "tage")))
        {
            MerkeZeitraum(o, toolLabel);
        }
        if (o.TryGetProperty("datenlage", out var datenlage) && datenlage.ValueKind == JsonValueKind.Array)
            foreach (var h in datenlage.EnumerateArray())
                if (h.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(h.GetString()))
                    MerkeHinweis($"{toolLabel}: {h.GetString()}");
        // Hints are prefixed with the tool label so identical texts from different tools stay
        // separate.
        if (o.TryGetProperty("hinweis", out var hinweis) && hinweis.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(hinweis.GetString()))
            MerkeHinweis($"{toolLabel}: {hinweis.GetString()}");
        // Only a JSON true counts; a string "true" is ignored. The flag is never cleared once set.
        if (o.TryGetProperty("geschaetzt", out var geschaetzt) && geschaetzt.ValueKind == JsonValueKind.True)
        {
            Transparenz.EnthaeltSchaetzung = true;
            var basis = Text(o, "basis");
            if (!string.IsNullOrWhiteSpace(basis) && !Transparenz.SchaetzungsBasis.Contains(basis!))
                Transparenz.SchaetzungsBasis.Add(basis!);
        }
        if (o.TryGetProperty("fehlendeBereiche", out var fehlend) && fehlend.ValueKind == JsonValueKind.Array)
        {
            var liste = fehlend.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();
            // Missing areas are joined into one unprefixed hint, e.g. ["Finanzen","Lager"] gives
            // "Ohne Berechtigung nicht ausgewertet: Finanzen, Lager.", so identical lists from two
            // tools collapse.
            if (liste.Count > 0)
                MerkeHinweis("Ohne Berechtigung nicht ausgewertet: " + string.Join(", ", liste) + ".");
        }
        var stand = Text(o, "stand");
        // Each parseable stand overwrites the previous one, so the last one seen across all tools
        // wins; unparseable values leave the earlier value in place, and the time is formatted as
        // given, without zone conversion.
        if (stand != null && DateTime.TryParse(stand, Inv, System.Globalization.DateTimeStyles.RoundtripKind, out var standDt))
            Transparenz.Stand = standDt.ToString("dd.MM.yyyy HH:mm", Inv);
        var sql = Text(o, "sql");
        // SQL texts are deduplicated by exact, case-sensitive match and stored without a tool
        // label.
        if (sql != null && !string.IsNullOrWhiteSpace(sql) && !Transparenz.SqlAbfragen.Contains(sql))
            Transparenz.SqlAbfragen.Add(sql);
        var filterBeschr = Text(o, "filterBeschreibung");
        if (filterBeschr != null && !string.IsNullOrWhiteSpace(filterBeschr))
        {
            var key = $"{toolLabel}: {filterBeschr}";
            if (!Transparenz.FilterBeschreibungen.Contains(key)) Transparenz.FilterBeschreibungen.Add(key);
        }
        if (o.TryGetProperty("fehler", out var fehler2) && fehler2.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(fehler2.GetString()))
            MerkeHinweis($"{toolLabel}: {fehler2.GetString()}");
    }

    private void MerkeZeitraum(JsonElement o, string toolLabel)
    {
        var von = DatumDeutsch(Text(o, "von"));
        // Without a von date no period is recorded, even if bis or tage exist.
        if (von == null) return;
        var bis = DatumDeutsch(Text(o, "bis"));
        string txt;
        if (bis != null) txt = $"{toolLabel}: {von} – {bis}";
        else if (GanzZahl(o, "tage") is { } n) txt = $"{toolLabel}: ab {von} ({n} Tag{(n == 1 ? "" : "e")})";
        else txt = $"{toolLabel}: ab {von}";
        if (!Transparenz.Zeitraeume.Contains(txt)) Transparenz.Zeitraeume.Add(txt);
    }

    private void MerkeHinweis(string text)
    {
        // Truncation happens before dedup, so two long hints sharing their first 220 characters
        // are stored once.
        var k = Kuerze(text, 220);
        if (!Transparenz.Hinweise.Contains(k)) Transparenz.Hinweise.Add(k);
    }

    private static bool HatProp(JsonElement o, string name)
        => o.TryGetProperty(name, out var p) && p.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null;

    private static string? Text(JsonElement o, string name)
        => o.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    private static int? GanzZahl(JsonElement o, string name)
        => o.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : null;

    private static string? DatumDeutsch(string? isoDatum)
    {
        if (string.IsNullOrWhiteSpace(isoDatum)) return null;
        // Parseable input is shown as dd.MM.yyyy without its time part; unparseable input comes
        // back unchanged, so callers get null only for empty input.
        return DateTime.TryParse(isoDatum, Inv, System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString("dd.MM.yyyy", Inv)
            : isoDatum;
    }

    private static string Kuerze(string text, int max)
    {
        var t = text.Trim();
        // The result can be max + 1 characters long, because the ellipsis is appended after
        // cutting and trimming trailing whitespace.
        return t.Length > max ? t[..max].TrimEnd() + "…" : t;
    }
}
