/*
 * Implements the tool handlers an AI assistant calls: matching the position rows of an imported
 * file to products, recording the user's decision for a single row, describing the permitted query
 * catalogue, running validated data queries, and turning stored results into table or export
 * cards. Every handler returns a JSON string, and expected failures come back as Fehler text
 * rather than as exceptions. State is shared through the import session's Zuordnungen and Status,
 * the Ergebnisse store, the Darstellungen list, and the optional _abfrageAudit and _entwuerfe set
 * by the Aktiviere methods. The calls depend on order: a sheet must be chosen before positions are
 * matched, matching must happen before any decision, and daten_abfrage must run before a table or
 * export can use its ergebnisId.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.Database.Analyse.Ki.Import;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Die schreibgeschützten Analyse-Ki-Werkzeuge.
/// </summary>
public sealed partial class AnalyseKiTools
{
    private async Task<string> DateiPositionenZuordnenAsync(AiDateiImportSitzung s, JsonElement args, CancellationToken ct)
    {
        if (s.GewaehltesBlatt is null)
            return Fehler("Es ist noch kein Tabellenblatt gewaehlt (datei_blatt_waehlen).");

        // Columns that still need a user decision are collected before matching, so their
        // alternatives can be shown in the response next to the match results.
        var offeneSpalten = s.Spalten.Where(sp => sp.BenutzerEntscheidungNoetig).ToList();

        var positionen = s.Zeilen.Where(z => z.Typ == AiImportZeilenTyp.Position).ToList();
        if (positionen.Count is 0)
            return Fehler("Keine Positionszeilen erkannt.");

        var matcher = new AiProduktMatching(_daten);
        var ergebnisse = await matcher.MatcheAsync(positionen, ct);

        // Clear followed by AddRange replaces the whole list, so a repeated call does not add
        // duplicate rows, and entries from an earlier run are gone from the session.
        s.Zuordnungen.Clear();
        s.Zuordnungen.AddRange(ergebnisse);

        // The check runs after Zuordnungen is filled and before the audit and the response, so the
        // PreisAbweichungen and LagerWarnungen counts both of them read come after this check.
        await new AiImportPruefung(_daten).PruefeAsync(s, ct);

        s.Status = AiImportStatus.Zugeordnet;
        _importSitzungen.Audit(s, "positionen_zugeordnet", new { Erkannt = ergebnisse.Count(e => e.ProduktId.HasValue), Kandidaten = ergebnisse.Count(e => e.BenutzerEntscheidungNoetig), Keine = ergebnisse.Count(e => e.Typ == AiProduktMatchTyp.Keine), PreisAbweichungen = s.PreisAbweichungen.Count, LagerWarnungen = s.LagerWarnungen.Count });

        // In NichtZugeordnet, && binds tighter than ||, so a row counts if it is Keine and needs
        // no decision, or if the user marked it as a free position. The zuordnungen,
        // preisabweichungen and lagerwarnungen lists are capped by KennzahlLimitStandard and
        // InlineMaxZeilen, while the counts cover every result.
        return JsonSerializer.Serialize(new
        {
            s.Id,
            PositionenErkannt = positionen.Count,
            Zugeordnet = ergebnisse.Count(e => e.ProduktId.HasValue),
            IhrePruefung = ergebnisse.Count(e => e.BenutzerEntscheidungNoetig && !e.IstEntschieden),
            NichtZugeordnet = ergebnisse.Count(e => e.Typ == AiProduktMatchTyp.Keine && !e.BenutzerEntscheidungNoetig || e.BenutzerFreiePosition),
            spaltenUndAlternativen = offeneSpalten.Select(sp => new { spalte = sp.SpaltenName, du = sp.Alternativen.Select(a => a.ToString()) }),
            zuordnungen = ergebnisse.Take(KennzahlLimitStandard).Select(e => ZuordnungKompakt(s, e)),
            preisabweichungen = s.PreisAbweichungen.Take(InlineMaxZeilen).Select(p => new { zeile = p.QuellZeilenNr, bezeichnung = p.Bezeichnung, dateiNetto = p.DateiPreisNetto, omNetto = p.BribeRioPreisNetto, differenzJeEinheit = p.DifferenzJeEinheit }),
            lagerwarnungen = s.LagerWarnungen.Take(InlineMaxZeilen).Select(l => new { zeile = l.QuellZeilenNr, bezeichnung = l.Bezeichnung, verfuegbar = l.Verfuegbar, benoetigt = l.Benoetigt, fehlmenge = l.Fehlmenge }),
            warnungen = s.Warnungen.Select(w => w.Text),
            Hinweis = "Aehnliche Treffer NIE automatisch uebernehmen - dem Benutzer die Kandidaten zeigen und via datei_zuordnung_festlegen entscheiden lassen."
        }, Json);
    }

    /// <summary>Kompakte Zuordnung fuer den Kontext (die volle Liste liegt in der Sitzung).</summary>
    private static object ZuordnungKompakt(AiDateiImportSitzung s, AiProduktMatchErgebnis e)
    {
        // The source row is found by QuellZeilenNr, and the first hit wins. If no row matches,
        // bezeichnung and menge are serialized as null.
        var zeile = s.Zeilen.FirstOrDefault(z => z.QuellZeilenNr == e.QuellZeilenNr);
        // produktId prefers the user's choice over the matcher's. kandidaten is null when the list
        // is empty, and otherwise holds the first three candidates in their stored order.
        return new
        {
            zeile = e.QuellZeilenNr,
            bezeichnung = zeile?.Bezeichnung,
            menge = zeile?.Menge,
            typ = e.Typ.ToString(),
            sicherheit = e.Confidence,
            produktId = e.BenutzerProduktId ?? e.ProduktId,
            produkt = e.ProduktBezeichnung,
            artNr = e.ProduktArtikelNr,
            pruefung = e.BenutzerEntscheidungNoetig && !e.IstEntschieden,
            freiePosition = e.BenutzerFreiePosition || e.Typ == AiProduktMatchTyp.Keine && !e.BenutzerEntscheidungNoetig,
            kandidaten = e.Kandidaten.Count == 0 ? null : e.Kandidaten.Take(3).Select(k => new { k.ProduktId, k.ArtikelNr, k.Bezeichnung, k.PreisNetto, k.Score, k.LagerVerfuegbar })
        };
    }

    // ------------------------------------------------------------- Zuordnungs-Review

    private async Task<string> DateiZuordnungFestlegenAsync(AiDateiImportSitzung s, JsonElement args, CancellationToken ct)
    {
        // The row is identified by its source line number, the same QuellZeilenNr used in the
        // matching results.
        if (!TryInt(args, "zeile", out var zeileNr))
            return Fehler("Parameter 'zeile' (Quellzeilennummer) fehlt.");

        var zuordnung = s.Zuordnungen.FirstOrDefault(z => z.QuellZeilenNr == zeileNr);
        if (zuordnung is null)
            return Fehler($"Fuer Zeile {zeileNr} gibt es keine Zuordnung (erst datei_positionen_zuordnen).");

        // If freiePosition is true, it wins over any produktId sent in the same call, and it
        // clears an earlier product choice.
        if (TryBool(args, "freiePosition"))
        {
            zuordnung.BenutzerFreiePosition = true;
            zuordnung.BenutzerProduktId = null;
        }
        else
        {
            var produktId = TryIntOpt(args, "produktId");
            // The pattern is false for null, zero and negative values, so those fall through to
            // the error. Whether the product exists is not checked here.
            if (produktId is > 0)
            {
                zuordnung.BenutzerProduktId = produktId;
                zuordnung.BenutzerFreiePosition = false;
            }
            else
                return Fehler("Entweder 'produktId' oder 'freiePosition': true angeben.");
        }

        // The check is rerun after each decision so that price and stock warnings follow the
        // user's choice. offen in the response then counts the undecided rows that remain.
        await new AiImportPruefung(_daten).PruefeAsync(s, ct);
        _importSitzungen.Audit(s, "zuordnung_festgelegt", new { zeileNr, zuordnung.BenutzerProduktId, zuordnung.BenutzerFreiePosition });

        return JsonSerializer.Serialize(new
        {
            ok = true,
            zeile = zeileNr,
            produktId = zuordnung.BenutzerProduktId,
            freiePosition = zuordnung.BenutzerFreiePosition,
            offen = s.Zuordnungen.Count(z => z.BenutzerEntscheidungNoetig && !z.IstEntschieden)
        }, Json);
    }

    // -----------------------------------------------Zusatz- und Tools fuer den Tool-Call
    public void AktiviereAbfrageAudit(AnalyseKiAbfrageAudit audit)
        => _abfrageAudit = audit;

    /// <summary>
    /// True as soon as the current user's rights allow at least one view of the catalogue.
    /// </summary>
    private bool HatIrgendeineAnsicht
        => _katalog.Ansichten.Any(a => a.Erlaubt(_daten.Rechte));

    private async Task<string> SchemaKatalogAsync(CancellationToken ct)
    {
        await Task.CompletedTask;
        // Only views the rights allow are listed. Field types are sent as the lowercase enum name,
        // for example a Typ value Zahl becomes "zahl".
        var ansichten = _katalog.Ansichten.Where(a => a.Erlaubt(_daten.Rechte)).Select(a => new
        {
            ansicht = a.Name,
            beschreibung = a.Beschreibung,
            felder = a.Felder.Select(f => new { name = f.Name, typ = f.Typ.ToString().ToLowerInvariant(), beschreibung = f.Beschreibung })
        });
        var nichtVorhanden = _katalog.NichtVorhanden.Select(d => new { thema = d.Domaene, alternative = d.Alternative });
        var sqlModus = await SqlModusInfoAsync(ct);
        return JsonSerializer.Serialize(new
        {
            ansichten,
            nichtVorhanden,
            Hinweis = "Fragen zu nicht vorhandenen Domaenen ehrlich verneinen und die Alternative anbieten - niemals Daten dazu erfinden.",
            sqlModus
        }, Json);
    }

    private async Task<string> DatenAbfrageAsync(JsonElement args, CancellationToken ct)
    {
        AnalyseKiAbfrage abfrage;
        try
        {
            // A JSON null yields an empty query object, which then goes through the validator and
            // is rejected or accepted there instead of failing here.
            abfrage = JsonSerializer.Deserialize<AnalyseKiAbfrage>(args, Json) ?? new AnalyseKiAbfrage();
        }
        catch (JsonException fehler)
        {
            return Fehler("Abfrage-JSON ungueltig: " + fehler.Message);
        }

        // The validator checks the query against the catalogue, the rights and the current time.
        // The ! on Abfrage and Ansicht below relies on both being set whenever Ok is true.
        var pruefung = AnalyseKiAbfrageValidator.Pruefe(abfrage, _katalog, _daten.Rechte, _daten.Jetzt);
        if (!pruefung.Ok)
            return Fehler(string.Join(" ", pruefung.Fehler));

        var uhr = Stopwatch.StartNew();
        AnalyseKiTabelle tabelle;
        try
        {
            // The stopwatch times only this call. A NotSupportedException message is passed on
            // unchanged, other errors get a prefix, and OperationCanceledException is excluded so
            // that cancellation propagates instead of becoming a tool error.
            tabelle = await _daten.DatenAbfrageAsync(pruefung.Abfrage!, pruefung.Ansicht!, pruefung.FilterBeschreibung, ct);
        }
        catch (NotSupportedException nsex)
        {
            return Fehler(nsex.Message);
        }
        catch (Exception fehler) when (fehler is not OperationCanceledException)
        {
            return Fehler("Abfrage fehlgeschlagen: " + fehler.Message);
        }
        uhr.Stop();

        // Only successful queries are audited, and only after AktiviereAbfrageAudit was called; a
        // failed query has already returned.
        _abfrageAudit?.Schreibe(tabelle.Quelle, tabelle.FilterBeschreibung, tabelle.Zeilen.Count, uhr.ElapsedMilliseconds);

        // The table is kept under this id so that tabelle_anzeigen and export_erstellen can use it
        // later without running the query again.
        var ergebnisId = Ergebnisse.Ablegen(tabelle);
        var ergebnis = new Dictionary<string, object?>
        {
            ["ergebnisId"] = ergebnisId,
            ["zeilenGesamt"] = tabelle.Zeilen.Count,
            ["spalten"] = tabelle.Spalten,
            ["stand"] = tabelle.Stand.ToString("o"),
            ["filterBeschreibung"] = tabelle.FilterBeschreibung
        };
        // A row count equal to the limit means the result was probably cut off. For example, Limit
        // 100 with 100 rows adds the hint, while 99 rows do not.
        if (tabelle.Zeilen.Count >= pruefung.Abfrage!.Limit)
        {
            ergebnis["hinweisLimit"] =
                $"Genau {pruefung.Abfrage.Limit} Zeilen zurueck - das ist das Limit dieser Abfrage. Die tatsaechliche " +
                $"Menge ist vermutlich groesser. Nenne diese Zahl NICHT als Gesamtzahl; erhoehe das Limit oder ermittle " +
                $"die Anzahl ueber gruppierung mit fn=anzahl.";
        }
        // Small results are sent inline in full; larger ones send only VorschauZeilen rows plus a
        // hint that points to the table and export tools.
        if (tabelle.Zeilen.Count <= InlineMaxZeilen)
            ergebnis["zeilen"] = ZeilenAlsObjekte(tabelle, tabelle.Zeilen.Count);
        else
        {
            ergebnis["vorschau"] = ZeilenAlsObjekte(tabelle, VorschauZeilen);
            ergebnis["hinweis"] = $"Nur Vorschau ({VorschauZeilen} von {tabelle.Zeilen.Count} Zeilen). " +
                                  "Fuer die vollstaendige Liste tabelle_anzeigen oder export_erstellen mit dieser ergebnisId nutzen; zitiere keine Zeilen ausserhalb der Vorschau.";
        }
        return JsonSerializer.Serialize(ergebnis, Json);
    }

    /// <summary>DB-Tool 3.</summary>
    private string TabelleAnzeigenTool(JsonElement args)
    {
        // A missing ergebnisId becomes an empty string before the lookup. If Hole returns null,
        // the call ends with an error.
        var ergebnisId = TryString(args, "ergebnisId") ?? "";
        var titel = TryString(args, "titel") ?? "Datenabfrage";
        var tabelle = Ergebnisse.Hole(ergebnisId);
        if (tabelle is null)
            return Fehler("Unbekannte ergebnisId '" + ergebnisId + "'. Erst daten_abfrage aufrufen.");

        // Only a display entry is recorded and the rows are not repeated in the reply; the hint
        // tells the assistant the table is shown separately.
        Darstellungen.Add(new AnalyseKiDarstellung
        {
            Art = AnalyseKiDarstellungArt.Tabelle,
            ErgebnisId = ergebnisId,
            Titel = titel
        });
        return JsonSerializer.Serialize(new
        {
            ok = true,
            hinweis = $"Die Tabelle '{titel}' ({tabelle.Zeilen.Count} Zeilen) wird im Chat angezeigt - " +
                      "Zeilen nicht wiederholen, nur kurz einordnen."
        }, Json);
    }

    /// <summary>DB-Tool 4.</summary>
    private string ExportErstellenTool(JsonElement args)
    {
        var ergebnisId = TryString(args, "ergebnisId") ?? "";
        // Lowercasing accepts "CSV" or "Xlsx". The format is checked before the result lookup, so
        // an invalid format is reported even when the id is unknown.
        var format = (TryString(args, "format") ?? "").ToLowerInvariant();
        var titel = TryString(args, "titel") ?? "Datenexport";

        if (format != "csv" && format != "xlsx")
            return Fehler("format muss csv oder xlsx sein.");
        var tabelle = Ergebnisse.Hole(ergebnisId);
        if (tabelle is null)
            return Fehler("Unbekannte ergebnisId '" + ergebnisId + "'. Erst daten_abfrage aufrufen.");

        // Only the export card is queued here; as the reply says, the file is produced later,
        // after the user clicks.
        Darstellungen.Add(new AnalyseKiDarstellung
        {
            Art = AnalyseKiDarstellungArt.Export,
            ErgebnisId = ergebnisId,
            Titel = titel,
            ExportFormat = format
        });
        return JsonSerializer.Serialize(new
        {
            ok = true,
            hinweis = $"Export-Karte ({format}, {tabelle.Zeilen.Count} Zeilen) wird angezeigt; " +
                      "die Datei entsteht erst nach Klick des Benutzers."
        }, Json);
    }

    /// <summary>
    /// Wandelt die ersten <paramref name="max"/> Zeilen einer Tabelle in Objekte mit den Spaltennamen als Schluessel.
    /// </summary>
    private static List<Dictionary<string, object?>> ZeilenAlsObjekte(AnalyseKiTabelle t, int max)
        => t.Zeilen.Take(max).Select(z => t.Spalten.Select((s, i) => (s, wert: (object?)(i < z.Count ? z[i] : null)))
            .ToDictionary(p => p.s, p => p.wert)).ToList();

    public void AktiviereEntwuerfe(AnalyseKiEntwurfVerwaltung verwaltung)
        => _entwuerfe = verwaltung;

    public AnalyseKiEntwurfVerwaltung Entwuerfe
        => _entwuerfe;

    /// <summary>
    /// Drafts count as active only when a manager was set via AktiviereEntwuerfe and that manager
    /// reports HatAktionen.
    /// </summary>
    private bool EntwuerfeAktiv
    {
        get { return _entwuerfe is not null && _entwuerfe.HatAktionen; }
    }

    /// <summary>
    /// Only the draft's id, type and summary are returned; the hint tells the assistant that
    /// nothing was saved and that it should not repeat the call.
    /// </summary>
    private static string EntwurfErgebnis(AnalyseKiEntwurf entwurf)
    {
        return JsonSerializer.Serialize(new
        {
            ok = "entwurf_erstellt",
            aktionsId = entwurf.Id,
            aktion = entwurf.Typ.ToString(),
            zusammenfassung = entwurf.Zusammenfassung,
            hinweis = "Der Entwurf wird dem Benutzer als Karte mit Bestätigen/Verwerfen angezeigt. Es wurde NICHTS gespeichert, gesendet oder gebucht. Nicht erneut aufrufen."
        }, Json);
    }
}
