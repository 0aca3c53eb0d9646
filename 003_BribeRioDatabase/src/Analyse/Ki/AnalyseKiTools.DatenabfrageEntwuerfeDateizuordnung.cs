/*
 * Handles the tools the language model calls for data analysis, drafts and file import. A data
 * query is checked against the catalog and the user's rights, then run. The result table is stored
 * in Ergebnisse under an id, which the display and export tools take later, so daten_abfrage must
 * run first. File import works on an AiDateiImportSitzung: a sheet must be chosen before positions
 * are matched, and matching must come before single decisions are set. Handlers mostly turn
 * failures into a Fehler(...) string for the model instead of throwing, and let cancellation
 * escape.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.Database.Analyse.Ki.Import;

namespace BribeRio.Database.Analyse.Ki
{
    /// <summary>
    /// Die Werkzeuge, mit denen das Sprachmodell Betriebsdaten untersucht.
    ///
    /// Das Modell HAT keinen direkten Datenbankzugriff. Es kann nur diese
    /// Werkzeuge aufrufen - und jede Abfrage wird gegen den Katalog und die
    /// Rechte des Benutzers geprueft.
    /// </summary>
    public sealed partial class AnalyseKiTools
    {
        /// <summary>
        /// Schreibt jede ausgefuehrte Abfrage ins SQL-Protokoll.
        /// </summary>
        public void AktiviereAbfrageAudit(AnalyseKiAbfrageAudit audit)
        {
            // While this has not been called and the field stays null, DatenAbfrageAsync skips
            // logging through its null-conditional call.
            _abfrageAudit = audit;
        }

        /// <summary>
        /// True as soon as at least one catalog view is permitted for the current user's rights.
        /// </summary>
        private bool HatIrgendeineAnsicht => _katalog.Ansichten.Any(a => a.Erlaubt(_daten.Rechte));

        private async Task<string> SchemaKatalogAsync(CancellationToken ct)
        {
            await Task.CompletedTask;

            // Only views the user's rights allow are listed, so the model sees no view it could
            // not query; each field type is sent as its enum member name in lower case.
            var ansichten = _katalog.Ansichten
                .Where(a => a.Erlaubt(_daten.Rechte))
                .Select(a => new
                {
                    name = a.Name,
                    beschreibung = a.Beschreibung,
                    felder = a.Felder.Select(f => new
                    {
                        name = f.Name,
                        typ = f.Typ.ToString().ToLowerInvariant(),
                        beschreibung = f.Beschreibung,
                    }),
                });

            // Unavailable domains are listed regardless of rights, each with its alternative, so
            // the model can say no and point elsewhere.
            var nichtVorhanden = _katalog.NichtVorhanden.Select(d => new
            {
                domaene = d.Domaene,
                alternative = d.Alternative,
            });

            object sqlModus = await SqlModusInfoAsync(ct);

            // The LINQ projections above are lazy and only run while the serializer walks them
            // here.
            return JsonSerializer.Serialize(new
            {
                ansichten,
                nichtVorhanden,
                hinweis = "Fragen zu nicht vorhandenen Domaenen ehrlich verneinen und die Alternative anbieten - niemals Daten dazu erfinden.",
                sqlModus,
            }, Json);
        }

        private async Task<string> DatenAbfrageAsync(JsonElement args, CancellationToken ct)
        {
            AnalyseKiAbfrage abfrage;
            try
            {
                // A JSON null argument gives null, which is replaced by a default query; that
                // query still goes through the validator like any other.
                abfrage = JsonSerializer.Deserialize<AnalyseKiAbfrage>(args, Json) ?? new AnalyseKiAbfrage();
            }
            catch (JsonException ex)
            {
                return Fehler("Abfrage-JSON ungueltig: " + ex.Message);
            }

            // The validator returns the query to run, the resolved view and a filter description;
            // on failure all its messages are joined with spaces into one error.
            var v = AnalyseKiAbfrageValidator.Pruefe(abfrage, _katalog, _daten.Rechte, _daten.Jetzt);
            if (!v.Ok)
                return Fehler(string.Join(" ", v.Fehler));

            // The stopwatch covers only the data access call, not validation or serialization, and
            // its time goes to the audit.
            var uhr = Stopwatch.StartNew();
            AnalyseKiTabelle tabelle;
            // NotSupportedException text reaches the model unchanged, other exceptions get the
            // "Abfrage fehlgeschlagen" prefix, and cancellation is rethrown so an abort is not
            // reported as a query error.
            try
            {
                tabelle = await _daten.DatenAbfrageAsync(v.Abfrage, v.Ansicht, v.FilterBeschreibung, ct);
            }
            catch (NotSupportedException ex)
            {
                return Fehler(ex.Message);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return Fehler("Abfrage fehlgeschlagen: " + ex.Message);
            }
            uhr.Stop();
            // Runs only after a successful query, since every failure path returned above; it logs
            // the source, filter, row count and milliseconds.
            _abfrageAudit?.Schreibe(tabelle.Quelle, tabelle.FilterBeschreibung, tabelle.Zeilen.Count, uhr.ElapsedMilliseconds);

            // The full table is kept under this id; the answer below carries at most part of its
            // rows.
            var ergebnisId = Ergebnisse.Ablegen(tabelle);
            var antwort = new Dictionary<string, object?>
            {
                ["ergebnisId"] = ergebnisId,
                ["zeilenGesamt"] = tabelle.Zeilen.Count,
                ["spalten"] = tabelle.Spalten,
                ["stand"] = tabelle.Stand.ToString("o"),
                ["filterBeschreibung"] = tabelle.FilterBeschreibung,
            };

            // A row count equal to the limit means the result may be cut off: with Limit 100 and
            // 100 rows back, the hint stops the model from calling 100 the total.
            if (tabelle.Zeilen.Count >= v.Abfrage.Limit)
            {
                antwort["hinweisLimit"] = $"Genau {v.Abfrage.Limit} Zeilen zurueck - das ist das Limit dieser Abfrage. Die tatsaechliche "
                    + "Menge ist vermutlich groesser. Nenne diese Zahl NICHT als Gesamtzahl; erhoehe das Limit oder ermittle die Anzahl ueber gruppierung mit fn=anzahl.";
            }

            // Results up to InlineMaxZeilen rows are sent in full; larger ones send only the first
            // VorschauZeilen rows, while zeilenGesamt always gives the full count.
            if (tabelle.Zeilen.Count <= InlineMaxZeilen)
            {
                antwort["zeilen"] = ZeilenAlsObjekte(tabelle, tabelle.Zeilen.Count);
            }
            else
            {
                antwort["vorschau"] = ZeilenAlsObjekte(tabelle, VorschauZeilen);
                antwort["hinweis"] = $"Nur Vorschau ({VorschauZeilen} von {tabelle.Zeilen.Count} Zeilen). "
                    + "Fuer die vollstaendige Liste tabelle_anzeigen oder export_erstellen mit dieser ergebnisId nutzen; zitiere keine Zeilen ausserhalb der Vorschau.";
            }

            return JsonSerializer.Serialize(antwort, Json);
        }

        private string TabelleAnzeigenTool(JsonElement args)
        {
            var ergebnisId = TryString(args, "ergebnisId") ?? "";
            var titel = TryString(args, "titel") ?? "Datenabfrage";

            // Hole yields null for an unknown id, which includes the empty string used when the
            // argument is missing.
            var tabelle = Ergebnisse.Hole(ergebnisId);
            if (tabelle == null)
                return Fehler("Unbekannte ergebnisId '" + ergebnisId + "'. Erst daten_abfrage aufrufen.");

            // Only a reference to the stored result is recorded, not the rows; the model gets just
            // the row count and is told not to repeat rows.
            Darstellungen.Add(new AnalyseKiDarstellung
            {
                Art = AnalyseKiDarstellungArt.Tabelle,
                ErgebnisId = ergebnisId,
                Titel = titel,
            });

            return JsonSerializer.Serialize(new
            {
                ok = true,
                hinweis = $"Die Tabelle '{titel}' ({tabelle.Zeilen.Count} Zeilen) wird im Chat angezeigt - "
                    + "Zeilen nicht wiederholen, nur kurz einordnen.",
            }, Json);
        }

        private string ExportErstellenTool(JsonElement args)
        {
            var ergebnisId = TryString(args, "ergebnisId") ?? "";
            // Lower-casing accepts "CSV" or "Xlsx"; a missing format becomes "" and fails the
            // check, which runs before the id lookup.
            var format = (TryString(args, "format") ?? "").ToLowerInvariant();
            var titel = TryString(args, "titel") ?? "Datenexport";

            if (format != "csv" && format != "xlsx")
                return Fehler("format muss csv oder xlsx sein.");

            var tabelle = Ergebnisse.Hole(ergebnisId);
            if (tabelle == null)
                return Fehler("Unbekannte ergebnisId '" + ergebnisId + "'. Erst daten_abfrage aufrufen.");

            // No file is written here; an export card is recorded, and the file is made only on
            // the user's click.
            Darstellungen.Add(new AnalyseKiDarstellung
            {
                Art = AnalyseKiDarstellungArt.Export,
                ErgebnisId = ergebnisId,
                Titel = titel,
                ExportFormat = format,
            });

            return JsonSerializer.Serialize(new
            {
                ok = true,
                hinweis = $"Export-Karte ({format}, {tabelle.Zeilen.Count} Zeilen) wird angezeigt; "
                    + "die Datei entsteht erst nach Klick des Benutzers.",
            }, Json);
        }

        /// <summary>
        /// Pairs values with columns by position for each of the first max rows; a row shorter than
        /// the column list gives null for the missing columns, and extra values are dropped.
        /// </summary>
        private static List<Dictionary<string, object?>> ZeilenAlsObjekte(AnalyseKiTabelle t, int max) =>
            t.Zeilen
                .Take(max)
                .Select(z => t.Spalten
                    .Select((s, i) => (Spalte: s, Wert: i < z.Count ? z[i] : null))
                    .ToDictionary(p => p.Spalte, p => (object?)p.Wert))
                .ToList();

        /// <summary>
        /// Ohne aktive Entwuerfe gibt es die lesenden Werkzeuge und nur sie.
        /// Ein Modell, das nicht schreiben kann, ist harmlos, und zwar erzwungen.
        /// </summary>
        public void AktiviereEntwuerfe(AnalyseKiEntwurfVerwaltung verwaltung,
            Func<AnalyseKiEntwurf, System.Threading.CancellationToken, System.Threading.Tasks.Task<AnalyseKiEntwurf>>? vorbereiten = null)
        {
            // With a callback, drafts are created through it instead of directly through the
            // manager.
            _entwuerfe = verwaltung;
            _entwurfVorbereiten = vorbereiten;
        }

        private System.Threading.Tasks.Task<AnalyseKiEntwurf> LegeEntwurfAnAsync(AnalyseKiEntwurf entwurf, CancellationToken ct)
        {
            // The delegate is read once into a local, so the check and the call see the same one;
            // without it, Anlegen runs synchronously, which needs AktiviereEntwuerfe to have set
            // the manager.
            var vorbereiten = _entwurfVorbereiten;
            return vorbereiten == null
                ? System.Threading.Tasks.Task.FromResult(_entwuerfe!.Anlegen(entwurf))
                : vorbereiten(entwurf, ct);
        }

        public AnalyseKiEntwurfVerwaltung? Entwuerfe => _entwuerfe;

        /// <summary>
        /// A manager that reports no actions counts the same as no manager, so the draft tools stay
        /// off.
        /// </summary>
        private bool EntwuerfeAktiv => _entwuerfe is { HatAktionen: true };

        /// <summary>
        /// Tells the model the draft is only shown as a confirm/discard card and nothing has been
        /// carried out, so it does not call again.
        /// </summary>
        private static string EntwurfErgebnis(AnalyseKiEntwurf e) =>
            JsonSerializer.Serialize(new
            {
                status = "entwurf_erstellt",
                entwurfId = e.Id,
                typ = e.Typ.ToString(),
                zusammenfassung = e.Zusammenfassung,
                hinweis = "Der Entwurf wird dem Benutzer als Karte mit Bestätigen/Verwerfen angezeigt. "
                    + "Die fachliche Aktion wurde noch nicht ausgeführt: nichts versendet oder gebucht. "
                    + "Nicht erneut aufrufen.",
            }, Json);

        // Datei-Import fuer die KI

        private async Task<string> DateiPositionenZuordnenAsync(AiDateiImportSitzung s, JsonElement args, CancellationToken ct)
        {
            if (s.GewaehltesBlatt == null)
                return Fehler("Es ist noch kein Tabellenblatt gewaehlt (datei_blatt_waehlen).");

            // Columns still needing a user decision are captured and returned as unklareSpalten
            // with their alternatives.
            var offene = s.Spalten.Where(sp => sp.BenutzerEntscheidungNoetig).ToList();
            var positionen = s.Zeilen.Where(z => z.Typ == Import.AiImportZeilenTyp.Position).ToList();

            if (positionen.Count == 0)
                return Fehler("Keine Positionszeilen erkannt.");

            // Every position row is matched anew, and the result replaces all earlier assignments,
            // so decisions set before by datei_zuordnung_festlegen are dropped on a rerun.
            var matcher = new Import.AiProduktMatching(_daten);
            var ergebnisse = await matcher.MatcheAsync(positionen, ct);

            s.Zuordnungen.Clear();
            s.Zuordnungen.AddRange(ergebnisse);
            // The check runs before status, audit and response, so what they read from the session
            // comes after it.
            await new Import.AiImportPruefung(_daten).PruefeAsync(s, ct);
            s.Status = Import.AiImportStatus.Zugeordnet;
            // The session store must have been set, as the null-forgiving operator assumes; the
            // audit counts exact, similar and no-match results plus price and stock findings.
            _importSitzungen!.Audit(s, "positionen_zugeordnet", new
            {
                exakt = ergebnisse.Count(e => e.ProduktId.HasValue),
                aehnlich = ergebnisse.Count(e => e.BenutzerEntscheidungNoetig),
                keine = ergebnisse.Count(e => e.Typ == Import.AiProduktMatchTyp.Keine),
                preise = s.PreisAbweichungen.Count,
                lager = s.LagerWarnungen.Count,
            });

            // Since && binds tighter than ||, ohneTreffer counts no-match rows needing no
            // decision, plus any row the user marked free; inline lists are capped at
            // KennzahlLimitStandard and InlineMaxZeilen.
            return JsonSerializer.Serialize(new
            {
                importId = s.Id,
                positionen = positionen.Count,
                exakt = ergebnisse.Count(e => e.ProduktId.HasValue),
                zuEntscheiden = ergebnisse.Count(e => e.BenutzerEntscheidungNoetig && !e.IstEntschieden),
                ohneTreffer = ergebnisse.Count(e => e.Typ == Import.AiProduktMatchTyp.Keine && !e.BenutzerEntscheidungNoetig || e.BenutzerFreiePosition),
                unklareSpalten = offene.Select(sp => new
                {
                    spalte = sp.SpaltenName,
                    alternativen = sp.Alternativen.Select(a => a.ToString()),
                }),
                zuordnungen = ergebnisse.Take(KennzahlLimitStandard).Select(e => ZuordnungKompakt(s, e)),
                preisAbweichungen = s.PreisAbweichungen.Take(InlineMaxZeilen).Select(p => new
                { zeile = p.QuellZeilenNr, bezeichnung = p.Bezeichnung, dateiNetto = p.DateiPreisNetto,
                  bribeRioNetto = p.BribeRioPreisNetto, differenz = p.DifferenzJeEinheit }),
                lagerWarnungen = s.LagerWarnungen.Take(InlineMaxZeilen).Select(l => new
                { zeile = l.QuellZeilenNr, bezeichnung = l.Bezeichnung, verfuegbar = l.Verfuegbar,
                  benoetigt = l.Benoetigt, fehlmenge = l.Fehlmenge }),
                inHarterBelegpruefungGeprueft = s.Warnungen.Select(w => w.Text),
                drittesAehnlich = "Aehnliche Treffer NIE automatisch uebernehmen - dem Benutzer die Kandidaten zeigen und via datei_zuordnung_festlegen entscheiden lassen.",
            }, Json);
        }

        /// <summary>
        /// Die Zuordnung für die KI schmal: Top-3-Kandidaten mit Artikelnummer.
        /// </summary>
        private static object ZuordnungKompakt(Import.AiDateiImportSitzung s, Import.AiProduktMatchErgebnis e)
        {
            // If no source row has this number, description and amount go out as null.
            var zeile = s.Zeilen.FirstOrDefault(z => z.QuellZeilenNr == e.QuellZeilenNr);
            // produktId prefers the user's choice over the match; candidates are null when there
            // are none, otherwise the first three in stored order.
            return new
            {
                zeile = e.QuellZeilenNr,
                bezeichnung = zeile?.Bezeichnung, menge = zeile?.Menge,
                treffer = e.Typ.ToString(), confidence = e.Confidence,
                produktId = e.BenutzerProduktId ?? e.ProduktId,
                bezeichnungInBribeRio = e.ProduktBezeichnung, artikelNr = e.ProduktArtikelNr,
                entscheidenLassen = e.BenutzerEntscheidungNoetig && !e.IstEntschieden,
                freiePosition = e.BenutzerFreiePosition || (e.Typ == Import.AiProduktMatchTyp.Keine && !e.BenutzerEntscheidungNoetig),
                kandidaten = e.Kandidaten.Count == 0 ? null :
                    e.Kandidaten.Take(3).Select(k => new { k.ProduktId, artikelNr = k.ArtikelNr, bezeichnung = k.Bezeichnung, preisNetto = k.PreisNetto, score = k.Score, lagerVerfuegbar = k.LagerVerfuegbar }),
            };
        }

        private async Task<string> DateiZuordnungFestlegenAsync(AiDateiImportSitzung s, JsonElement args, CancellationToken ct)
        {
            // The source row number is required, and a non-integer counts as missing.
            if (!TryInt(args, "zeile", out var zeileNr))
                return Fehler("Parameter 'zeile' (Quellzeilennummer) fehlt.");

            // Only rows that got an assignment in the last matching run can be decided.
            var zuordnung = s.Zuordnungen.FirstOrDefault(z => z.QuellZeilenNr == zeileNr);
            if (zuordnung == null)
                return Fehler($"Fuer Zeile {zeileNr} gibt es keine Zuordnung (erst datei_positionen_zuordnen).");

            // freiePosition true wins over produktId; otherwise the id must be above zero, and
            // each branch clears the other choice so only one holds.
            if (TryBool(args, "freiePosition"))
            {
                zuordnung.BenutzerFreiePosition = true;
                zuordnung.BenutzerProduktId = null;
            }
            else if (TryIntOpt(args, "produktId") is { } pid and > 0)
            {
                zuordnung.BenutzerProduktId = pid;
                zuordnung.BenutzerFreiePosition = false;
            }
            else
                return Fehler("Entweder 'produktId' oder 'freiePosition': true angeben.");

            // The whole session is checked again after each single decision, then the change is
            // audited.
            await new Import.AiImportPruefung(_daten).PruefeAsync(s, ct);
            _importSitzungen!.Audit(s, "zuordnung_festgelegt", new { zeile = zeileNr, produktId = zuordnung.BenutzerProduktId, freiePosition = zuordnung.BenutzerFreiePosition });

            // verbleibendZuEntscheiden counts open decisions across all rows, so the model can
            // tell when none remain.
            return JsonSerializer.Serialize(new
            {
                ok = true,
                zeile = zeileNr,
                produktId = zuordnung.BenutzerProduktId,
                freiePosition = zuordnung.BenutzerFreiePosition,
                verbleibendZuEntscheiden = s.Zuordnungen.Count(z => z.BenutzerEntscheidungNoetig && !z.IstEntschieden),
            }, Json);
        }
    }
}
