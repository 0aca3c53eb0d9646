/*
 * Builds an unsaved preview of a customer-list view from a tool call's JSON arguments. Columns are
 * read first: field columns are checked one by one against ErlaubteFeldSpalten, while metric
 * columns are held back and validated together against the user's rights. Sort and filter entries
 * are then accepted only if they name a column already in the view. Any invalid input returns the
 * Fehler result before anything is added to Darstellungen, so a failed call leaves no partial
 * preview. On success a preview entry with per-column explanations is appended, and a JSON reply
 * is returned stating that nothing was stored.
 */
using System.Text.Json;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Ansichten;
using BribeRio.SharedModels.Services;

namespace BribeRio.Database.Analyse.Ki;

public sealed partial class AnalyseKiTools
{
    private string AnsichtVorschlagenTool(JsonElement args)
    {
        if (!args.TryGetProperty("spalten", out var spaltenEl) || spaltenEl.ValueKind != JsonValueKind.Array) return Fehler("spalten fehlt.");

        ModulAnsichtDefinition def = new();
        List<(string Spalte, string So)> erklaerungen = [];
        List<KundenKennzahlAnforderung> kennzahlAnforderungen = [];
        // Metric columns wait here until validation passes. Field columns go straight into def, so
        // def ends up with all field columns first and metric columns after them, whatever order
        // the input used.
        List<ModulAnsichtSpalte> kennzahlSpalten = [];

        foreach (var s in spaltenEl.EnumerateArray())
        {
            var art = s.TryGetProperty("art", out var a) ? a.GetString() ?? "" : "";
            if (string.Equals(art, "feld", StringComparison.OrdinalIgnoreCase))
            {
                var feldElement = s.TryGetProperty("feld", out var f) ? f.GetString() ?? "" : "";
                // Matching ignores case but stores the spelling from ErlaubteFeldSpalten, so
                // "name" and "NAME" both become the listed form.
                var feld = ErlaubteFeldSpalten.FirstOrDefault(x => string.Equals(x, feldElement, StringComparison.OrdinalIgnoreCase));
                if (feld is null) return Fehler($"Unbekannte Feld-Spalte '{feldElement}'. Erlaubt: {string.Join(", ", ErlaubteFeldSpalten)}.");
                def.Spalten.Add(new ModulAnsichtSpalte { Art = "feld", Feld = feld });
                erklaerungen.Add((feld, "Stammdatenfeld der Kundenliste"));
            }
            else if (string.Equals(art, "kennzahl", StringComparison.OrdinalIgnoreCase))
            {
                var kz = s.TryGetProperty("kennzahl", out var k) ? k.GetString() ?? "" : "";
                var label = s.TryGetProperty("label", out var l) ? l.GetString() : null;
                Dictionary<string, string> parameter = [];
                if (s.TryGetProperty("parameter", out var p) && p.ValueKind == JsonValueKind.Object)
                    foreach (var prop in p.EnumerateObject())
                        parameter[prop.Name] = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? "" : prop.Value.ToString();
                // The key falls back to the metric name when the label is missing, empty or
                // whitespace. This key later links the column to its validation result and to sort
                // and filter entries.
                var spaltenKey = string.IsNullOrWhiteSpace(label) ? kz : label!;
                kennzahlAnforderungen.Add(new KundenKennzahlAnforderung { Kennzahl = kz, Parameter = parameter, SpaltenKey = spaltenKey });
                kennzahlSpalten.Add(new ModulAnsichtSpalte { Art = "kennzahl", Kennzahl = kz, Parameter = parameter, SpaltenKey = spaltenKey, Label = label });
            }
            else return Fehler("Jede Spalte braucht art=feld oder art=kennzahl.");
        }

        if (kennzahlAnforderungen.Count > 0)
        {
            var pruefung = KundenKennzahlValidator.Pruefe(kennzahlAnforderungen, _daten.Rechte);
            if (pruefung.Fehler.Count > 0) return Fehler(string.Join(" ", pruefung.Fehler.Values) + " Verfuegbare Keys via kennzahlen_katalog.");
            foreach (var g in pruefung.Gueltig)
            {
                // Finds the pending column through its key, then overwrites its metric and
                // parameters with the validator's values instead of the raw input.
                var spalte = kennzahlSpalten.First(x => (x.SpaltenKey ?? x.Kennzahl) == g.SpaltenKey);
                spalte.Kennzahl = g.Kennzahl;
                spalte.Parameter = new(g.Parameter);
                def.Spalten.Add(spalte);
                var katalog = KundenKennzahlKatalog.Finde(g.Kennzahl);
                // A zeitraum parameter of "12m" adds " · Gewaehlte Interpretation: Zeitraum 12m"
                // to the catalogue explanation. Without that parameter nothing is added.
                var interpretation = g.Parameter.TryGetValue("zeitraum", out var zr) ? $" · Gewaehlte Interpretation: Zeitraum {zr}" : "";
                erklaerungen.Add((spalte.Label ?? katalog.Titel, $"{katalog.VorschauErklaerung}{interpretation}"));
            }
        }

        if (def.Spalten.Count == 0) return Fehler("Keine gueltigen Spalten.");

        // These keys are the only names sort and filter entries may use: the field name for field
        // columns and the column key for metric columns. Matching ignores case.
        var erlaubt = new HashSet<string>(def.Spalten.Select(s => s.Art == "feld" ? s.Feld! : s.SpaltenKey ?? s.Kennzahl!), StringComparer.OrdinalIgnoreCase);

        if (args.TryGetProperty("sortierung", out var sortEl) && sortEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var s in sortEl.EnumerateArray())
            {
                var spaltenKey = s.TryGetProperty("spaltenKey", out var k) ? k.GetString() ?? "" : "";
                if (!erlaubt.Contains(spaltenKey)) return Fehler($"Sortier-Spalte '{spaltenKey}' ist nicht Teil der Ansicht.");
                def.Sortierung.Add(new ModulAnsichtSortierung
                {
                    SpaltenKey = spaltenKey,
                    Richtung = s.TryGetProperty("richtung", out var r) ? r.GetString() ?? "aufsteigend" : "aufsteigend"
                });
            }
        }

        if (args.TryGetProperty("filter", out var fEl) && fEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var f in fEl.EnumerateArray())
            {
                var spaltenKey = f.TryGetProperty("spaltenKey", out var k) ? k.GetString() ?? "" : "";
                if (!erlaubt.Contains(spaltenKey)) return Fehler($"Filter-Spalte '{spaltenKey}' ist nicht Teil der Ansicht.");
                def.Filter.Add(new ModulAnsichtFilter
                {
                    SpaltenKey = spaltenKey,
                    Op = f.TryGetProperty("op", out var o) ? o.GetString() ?? "=" : "=",
                    Wert = f.TryGetProperty("wert", out var w) && w.ValueKind != JsonValueKind.String ? w.ToString() : (f.TryGetProperty("wert", out w) ? w.GetString() ?? "" : "")
                });
            }
        }

        var name = TryString(args, "name") ?? "Neue Kundenansicht";
        var beschreibung = TryString(args, "beschreibung");
        Darstellungen.Add(new AnalyseKiDarstellung
        {
            Art = AnalyseKiDarstellungArt.AnsichtVorschau,
            Titel = name,
            Beschreibung = beschreibung,
            DefinitionJson = def.ZuJson(),
            SpaltenErklaerungen = erklaerungen
        });
        return JsonSerializer.Serialize(new { ok = true, hinweis = "Vorschau-Karte wird angezeigt. NICHTS ist gespeichert - der Benutzer entscheidet in der Karte. Erklaere kurz die gewaehlte Interpretation (Zeitraum, netto/brutto) und wiederhole die Spalten nicht im Detail." }, Json);
    }

    /// <summary>
    /// True only for documents of type "Rechnung", in any letter case, that BelegentwurfRegel.Ist
    /// does not match.
    /// </summary>
    private static bool IstRechnung(Dokument d) => string.Equals(d.DokumentTyp, "Rechnung", StringComparison.OrdinalIgnoreCase)
        && !BelegentwurfRegel.Ist(d);
}
