/*
 * Turns a JSON tool call from the chat assistant into a preview of a customer list view and stores
 * nothing. The spalten array is read first. Field columns are checked against an allow-list on the
 * spot, while key-figure columns are collected and then checked together against the current
 * user's rights. Sort and filter entries may only name keys of columns that made it into the view.
 * The finished definition is serialized into a preview entry appended to the shared Darstellungen
 * list, and the reply tells the assistant that the user still decides.
 */
using System.Text.Json;
using BribeRio.Database.Logistik;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Ansichten;

namespace BribeRio.Database.Analyse.Ki
{
    /// <summary>
    /// Die Client-Tools des Claude-Chats im Modul Dokumente/Analyse.
    /// Claude HOERT und ARBEITET: Er schlaegt Platzhalter und Filter vor, aber fragt jeden nur
    /// erdenklichen Klick an - jede neue Sicht ist zunaechst nur eine Vorschau, gespeichert wird
    /// erst nach Zusage des Benutzers.
    /// </summary>
    public sealed partial class AnalyseKiTools
    {
        /// <summary>
        /// AnsichtVorschlagenTool: baut aus erlaubten Feld- und Kennzahl-Spalten eine
        /// Vorschau-Ansicht samt Sortierung und Filter; gespeichert wird nichts.
        /// </summary>
        private string AnsichtVorschlagenTool(JsonElement args)
        {
            // A missing or non-array spalten aborts at once; an empty array passes here and is
            // rejected at the Count check further down.
            if (!args.TryGetProperty("spalten", out var spaltenJson)
                || spaltenJson.ValueKind != JsonValueKind.Array)
                return Fehler("spalten fehlt.");

            // Field columns are added during the loop in input order, but key-figure columns only
            // after validation, so they always end up behind all field columns.
            var definition = new ModulAnsichtDefinition();
            var erklaerungen = new List<(string Spalte, string Bedeutung)>();
            var kennzahlSpalten = new List<KundenKennzahlAnforderung>();
            // Holds the pending key-figure columns with their labels so validated requests can be
            // mapped back to them later.
            var kundenSpalten = new List<ModulAnsichtSpalte>();

            foreach (var spalte in spaltenJson.EnumerateArray())
            {
                // A missing or null art becomes an empty string and falls into the error branch;
                // the comparison ignores case, so "Feld" is accepted too.
                var art = spalte.TryGetProperty("art", out var a) ? a.GetString() ?? "" : "";
                if (string.Equals(art, "feld", StringComparison.OrdinalIgnoreCase))
                {
                    var feld = spalte.TryGetProperty("feld", out var f) ? f.GetString() ?? "" : "";
                    // The casing from ErlaubteFeldSpalten is stored, not the caller's.
                    var erlaubt = ErlaubteFeldSpalten.FirstOrDefault(f =>
                        string.Equals(f, feld, StringComparison.OrdinalIgnoreCase));
                    if (erlaubt is null)
                        return Fehler($"Unbekannte Feld-Spalte '{feld}'. Erlaubt: {string.Join(", ", ErlaubteFeldSpalten)}.");
                    definition.Spalten.Add(new ModulAnsichtSpalte { Art = "feld", Feld = erlaubt });
                    erklaerungen.Add((erlaubt, "Stammdatenfeld der Kundenliste"));
                }
                else if (string.Equals(art, "kennzahl", StringComparison.OrdinalIgnoreCase))
                {
                    var kennzahl = spalte.TryGetProperty("kennzahl", out var k) ? k.GetString() ?? "" : "";
                    var label = spalte.TryGetProperty("label", out var l) ? l.GetString() : null;
                    // String values are kept as text and other kinds as their JSON text, e.g. the
                    // number 12 becomes "12"; a parameter that is not an object is ignored.
                    var para = new Dictionary<string, string>();
                    if (spalte.TryGetProperty("parameter", out var p) && p.ValueKind == JsonValueKind.Object)
                        foreach (var prop in p.EnumerateObject())
                            para[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                                ? prop.Value.GetString() ?? ""
                                : prop.Value.ToString();
                    // The column key is the label if it is not blank, otherwise the key-figure
                    // name: umsatz labelled "Umsatz netto" gets key "Umsatz netto", and without a
                    // label it gets "umsatz". Sorting and filtering refer to this key.
                    var key = string.IsNullOrWhiteSpace(label) ? kennzahl : label!;
                    kennzahlSpalten.Add(new KundenKennzahlAnforderung { Kennzahl = kennzahl, Parameter = para, SpaltenKey = key });
                    kundenSpalten.Add(new ModulAnsichtSpalte
                    {
                        Art = "kennzahl",
                        Kennzahl = kennzahl,
                        Parameter = para,
                        SpaltenKey = key,
                        Label = label,
                    });
                }
                else
                {
                    // Any other art aborts the whole call, so no preview is added.
                    return Fehler("Jede Spalte braucht art=feld oder art=kennzahl.");
                }
            }

            if (kennzahlSpalten.Count > 0)
            {
                // All key-figure requests are validated in one pass; a single error rejects the
                // whole view, with all messages joined by spaces.
                var pruefung = KundenKennzahlValidator.Pruefe(kennzahlSpalten, _daten.Rechte);
                if (pruefung.Fehler.Count > 0)
                    return Fehler(string.Join(" ", pruefung.Fehler.Values)
                        + " Verfuegbare Keys via kennzahlen_katalog.");

                foreach (var kennzahlSpalte in pruefung.Gueltig)
                {
                    // Each validated request is matched back to its pending column by key, with
                    // Kennzahl as the fallback when SpaltenKey is null. The validator's Kennzahl
                    // and a copy of its parameters then replace the raw input values.
                    var ziel = kundenSpalten.First(s => (s.SpaltenKey ?? s.Kennzahl) == kennzahlSpalte.SpaltenKey);
                    ziel.Kennzahl = kennzahlSpalte.Kennzahl;
                    ziel.Parameter = new Dictionary<string, string>(kennzahlSpalte.Parameter);
                    definition.Spalten.Add(ziel);
                    var info = KundenKennzahlKatalog.Finde(kennzahlSpalte.Kennzahl);
                    var intp = kennzahlSpalte.Parameter.TryGetValue("zeitraum", out var z)
                        ? $" · Gewaehlte Interpretation: Zeitraum {z}" : "";
                    // The explanation is titled with the label if one was given, otherwise with
                    // the catalogue title.
                    erklaerungen.Add((ziel.Label ?? info!.Titel, $"{info!.VorschauErklaerung}{intp}"));
                }
            }

            if (definition.Spalten.Count == 0) return Fehler("Keine gueltigen Spalten.");

            // Field columns contribute their field name and key-figure columns contribute
            // SpaltenKey or Kennzahl. Matching ignores case, so a sort on "UMSATZ" finds the key
            // "umsatz".
            var spaltenKeys = new HashSet<string>(definition.Spalten
                .Select(s => s.Art == "feld" ? s.Feld! : (s.SpaltenKey ?? s.Kennzahl!)),
                StringComparer.OrdinalIgnoreCase);
            if (args.TryGetProperty("sortierung", out var sort) && sort.ValueKind == JsonValueKind.Array)
                foreach (var s in sort.EnumerateArray())
                {
                    // A missing spaltenKey becomes an empty string and must still match a column
                    // key.
                    var sk = s.TryGetProperty("spaltenKey", out var e) ? e.GetString() ?? "" : "";
                    if (!spaltenKeys.Contains(sk))
                        return Fehler($"Sortier-Spalte '{sk}' ist nicht Teil der Ansicht.");
                    // Richtung defaults to "aufsteigend" and is not checked here.
                    definition.Sortierung.Add(new ModulAnsichtSortierung
                    {
                        SpaltenKey = sk,
                        Richtung = s.TryGetProperty("richtung", out var r) ? r.GetString() ?? "aufsteigend" : "aufsteigend",
                    });
                }
            if (args.TryGetProperty("filter", out var filter) && filter.ValueKind == JsonValueKind.Array)
                foreach (var f in filter.EnumerateArray())
                {
                    var sk = f.TryGetProperty("spaltenKey", out var e) ? e.GetString() ?? "" : "";
                    if (!spaltenKeys.Contains(sk))
                        return Fehler($"Filter-Spalte '{sk}' ist nicht Teil der Ansicht.");
                    // Op defaults to "="; a missing wert becomes empty, and non-string values keep
                    // their JSON text.
                    definition.Filter.Add(new ModulAnsichtFilter
                    {
                        SpaltenKey = sk,
                        Op = f.TryGetProperty("op", out var o) ? o.GetString() ?? "=" : "=",
                        Wert = f.TryGetProperty("wert", out var w)
                            ? (w.ValueKind == JsonValueKind.String ? w.GetString() ?? "" : w.ToString())
                            : "",
                    });
                }

            var name = TryString(args, "name") ?? "Neue Kundenansicht";
            var beschreibung = TryString(args, "beschreibung");
            // This append is the only side effect, and it is reached only after every check has
            // passed.
            Darstellungen.Add(new AnalyseKiDarstellung
            {
                Art = AnalyseKiDarstellungArt.AnsichtVorschau,
                Titel = name,
                Beschreibung = beschreibung,
                DefinitionJson = definition.ZuJson(),
                SpaltenErklaerungen = erklaerungen,
            });
            return JsonSerializer.Serialize(new
            {
                ok = true,
                hinweis = "Vorschau-Karte wird angezeigt. NICHTS ist gespeichert - der Benutzer entscheidet in "
                          + "der Karte. Erklaere kurz die gewaehlte Interpretation (Zeitraum, netto/brutto) und "
                          + "wiederhole die Spalten nicht im Detail.",
            }, Json);
        }

        /// <summary>
        /// Matches the document type "Rechnung" regardless of case.
        /// </summary>
        private static bool IstRechnung(Dokument d) =>
            string.Equals(d.DokumentTyp, "Rechnung", StringComparison.OrdinalIgnoreCase);
    }
}
