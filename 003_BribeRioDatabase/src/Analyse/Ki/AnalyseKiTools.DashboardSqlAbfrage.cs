/*
 * Builds the JSON answers for several tools of the analysis AI agent: a dashboard summary, free
 * read-only SQL queries, a schema lookup for SQL views and the SQL part of the schema catalog.
 * Each dashboard area is computed only when the matching right in _daten.Rechte is set; otherwise
 * its label is added to a list so the caller sees what was left out. The SQL tools share a view
 * schema cached in _sqlSchemaCache and a consecutive-failure counter _sqlFehlerFolge. The counter
 * blocks further queries after three counted failures in a row and is reset by any successful
 * query. A query passes a gate, is executed and audited, is stored under a result ID, and comes
 * back either in full or as a preview.
 */
using System.Globalization;
using System.Text.Json;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Die Werkzeuge des Analyse-KI-Agenten. Nicht-destruktiv, jedes mit fester Begrenzung,
/// ausgeliefert als JSON-Text.
/// </summary>
public sealed partial class AnalyseKiTools
{
    /// <summary>
    /// The args parameter is not read. Each area variable stays null when its right is missing, so
    /// the serialized answer always carries every key, and nichtVerfuegbar names the areas that
    /// were skipped.
    /// </summary>
    private async Task<string> DashboardUeberblickAsync(JsonElement args, CancellationToken ct)
    {
        var jetzt = _daten.Jetzt;
        var fehlend = new List<string>();

        object posten = null;
        object heute = null;
        object umsatz = null;
        object lager = null;
        object einkauf = null;
        object mailInfo = null;

        // Buchhaltung braucht Dokumente zwingend (Rechnungen stehen dort).
        if (_daten.Rechte.Buchhaltung || _daten.Rechte.Dokumente)
        {
            // Documents are loaded once and shared by the open-items and today's-documents
            // sections. The range runs from 24 months back to tomorrow, so documents dated today
            // are included, while older unpaid invoices do not appear in the open items.
            var alle = await _daten.BelegeImZeitraumAsync(jetzt.AddMonths(-24), jetzt.AddDays(1), ct);
            var rechnungen = alle.Where(d => IstRechnung(d) && !d.Storniert).ToList();

            if (_daten.Rechte.Buchhaltung)
            {
                var offen = rechnungen.Where(d => !d.Bezahlt).ToList();
                // Overdue invoices are a subset of the unpaid, non-cancelled ones; amounts come
                // from OffenBrutto, not from the full gross.
                var ueberfaellig = offen.Where(d => d.IstUeberfaellig).ToList();
                posten = new
                {
                    anzahl = offen.Count,
                    brutto = offen.Sum(OffenBrutto),
                    ueberfaellig = ueberfaellig.Count,
                    ueberfaelligBrutto = ueberfaellig.Sum(OffenBrutto),
                    groesste = ueberfaellig.OrderByDescending(d => d.TageUeberfaellig).Take(3)
                        .Select(d => new { id = d.ID, nr = d.Nr, kunde = $"{d.KundeVorname} {d.KundeNachname}".Trim(), brutto = OffenBrutto(d), tage = d.TageUeberfaellig })
                };
            }
            else
            {
                fehlend.Add("Offene Posten (Buchhaltung)");
            }

            if (_daten.Rechte.Dokumente)
            {
                // Today's figures count every non-cancelled document type, not only invoices, and
                // compare the date part only, so the time of day does not matter.
                var heuteBelege = alle.Where(d => d.Datum.Date == jetzt.Date && !d.Storniert).ToList();
                heute = new
                {
                    belege = heuteBelege.Count,
                    brutto = heuteBelege.Sum(d => d.Brutto),
                    nachTyp = heuteBelege.GroupBy(d => d.DokumentTyp ?? "?").Select(g => new { typ = g.Key, anzahl = g.Count() })
                };
            }
            else
            {
                fehlend.Add("Heutige Belege (Dokumente)");
            }
        }
        else
        {
            // Neither right is set, so both document-based areas are reported as unavailable.
            fehlend.Add("Offene Posten (Buchhaltung)");
            fehlend.Add("Heutige Belege (Dokumente)");
        }

        if (_daten.Rechte.Buchhaltung)
        {
            // On day 15 of a month, the current range runs from day 1 of that month up to now. The
            // previous range runs from day 1 of the prior month through its last day, because
            // monatVon minus one day is that last day.
            var monatVon = new DateTime(jetzt.Year, jetzt.Month, 1);
            var vormonatVon = monatVon.AddMonths(-1);
            var aktuell = await _daten.UmsatzKennzahlenAsync(monatVon, jetzt, ct);
            var vormonat = await _daten.UmsatzKennzahlenAsync(vormonatVon, monatVon.AddDays(-1), ct);
            umsatz = new
            {
                aktuellerMonat = new { von = monatVon.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), netto = aktuell.Netto, brutto = aktuell.Brutto },
                vormonat = new { von = vormonatVon.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), netto = vormonat.Netto, brutto = vormonat.Brutto },
                veraenderungNettoProzent = vormonat.Netto == 0 ? (decimal?)null : Math.Round((aktuell.Netto - vormonat.Netto) / vormonat.Netto * KennzahlLimitStandard, 1),
                hinweis = "Aktueller Monat ist unvollstaendig - Vergleich mit Vormonat nur eingeschraenkt aussagekraeftig."
            };
        }
        else
        {
            fehlend.Add("Umsatz (Buchhaltung)");
        }

        if (_daten.Rechte.Lager)
        {
            var lagerbestaende = await _daten.LagerbestaendeAsync(ct);
            // The three critical items with the largest reorder quantity are shown as examples; a
            // missing product falls back to a text built from its ID.
            var kritisch = lagerbestaende.Where(lb => lb.IstKritisch).ToList();
            lager = new
            {
                kritischeArtikel = kritisch.Count,
                beispiele = kritisch.OrderByDescending(lb => lb.NachbestellMenge).Take(3)
                    .Select(lb => new { artikelId = lb.ProduktId, artikel = lb.Produkt?.Bezeichnung ?? $"Artikel-ID {lb.ProduktId}", verfuegbar = lb.Verfuegbar, nachbestellen = lb.NachbestellMenge })
            };
        }
        else
        {
            fehlend.Add("Lager");
        }

        if (_daten.Rechte.Einkauf)
        {
            // Ueberfaellig = nicht storniert UND Wunschliefertermin vorbei UND noch nichts
            // geliefert (LieferdatumIst leer).
            var bestellungen = await _daten.EinkaufBestellungenAsync(ct);
            // Only the date parts are compared, so an order wanted for today does not count as
            // overdue until tomorrow.
            var ueberfaellig = bestellungen.Where(b =>
                    b.StatusEnum != EinkaufBestellStatus.Storniert
                    && !b.LieferdatumIst.HasValue
                    && b.GewuenschtesLieferdatum.HasValue
                    && b.GewuenschtesLieferdatum.Value.Date < jetzt.Date)
                .ToList();
            einkauf = new { ueberfaelligeBestellungen = ueberfaellig.Count };
        }
        else
        {
            fehlend.Add("Einkauf");
        }

        if (_daten.Rechte.Kunden)
        {
            // Only the newest InlineMaxZeilen incoming mails are fetched, so the count of today's
            // mails can never exceed that number.
            var mails = await _daten.EmailsEingangNeuesteAsync(InlineMaxZeilen, ct);
            var neue = mails.Where(m => m.Datum >= jetzt.Date).ToList();
            mailInfo = new { heute = neue.Count, ungelesen = neue.Count(m => !m.IsSeen) };
        }
        else
        {
            fehlend.Add("E-Mail (Kunden)");
        }

        return JsonSerializer.Serialize(new
        {
            stand = jetzt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            offenePosten = posten,
            heuteBelege = heute,
            umsatz,
            lager,
            einkauf,
            email = mailInfo,
            nichtVerfuegbar = fehlend,
            hinweis = "Alle Zahlen stammen aus Echtdaten der Firma. Details je Bereich ueber die Spezial-Tools (offene_posten, rechnungen_auffaellig, produkt_lager_analyse, email_ueberblick)."
        }, Json);
    }

    /// <summary>
    /// Der ausdrücklich an die KI gerichtete Ausgangstext des aktuellen Dialogs (vom
    /// Aufrufer des Agenten gesetzt), für die Abfrageprotokollierung.
    /// </summary>
    public string AktuelleNutzerfrage { get; set; }
    /// <summary>
    /// The SQL tools need the SQL-analysis right, SQL support in the data source, and at least one
    /// permitted view.
    /// </summary>
    private bool SqlToolVerfuegbar => _daten.Rechte.SqlAnalyse && _daten.SqlAbfragenMoeglich && HatIrgendeineAnsicht;

    /// <summary>
    /// Returns the cached schema when it holds views. An empty result is cached but ignored on the
    /// next call, so loading is retried. A failing schema query is swallowed and replaced by the
    /// fixed catalog, filtered to the views the current rights allow, with the field types written
    /// as lowercase enum names.
    /// </summary>
    private async Task<IReadOnlyList<AnalyseKiSqlViewSchema>> HoleSqlSchemaAsync(CancellationToken ct)
    {
        if (_sqlSchemaCache is { Count: > 0 })
        {
            return _sqlSchemaCache;
        }

        IReadOnlyList<AnalyseKiSqlViewSchema> schema;
        try
        {
            schema = await _daten.SqlSchemaAsync(ct);
        }
        catch
        {
            schema = Array.Empty<AnalyseKiSqlViewSchema>();
        }

        if (schema.Count == 0)
        {
            // Ohne Schemaabfrage aus dem festen Katalog ableiten.
            schema = _katalog.Ansichten.Where(a => a.Erlaubt(_daten.Rechte)).Select(a => new AnalyseKiSqlViewSchema
            {
                Name = a.Name,
                Spalten = a.Felder.Select(f => new AnalyseKiSqlSpalte { Name = f.Name, Typ = f.Typ.ToString().ToLowerInvariant() }).ToList()
            }).ToList();
        }

        _sqlSchemaCache = schema;
        return schema;
    }

    private async Task<string> SqlAbfrageAsync(JsonElement args, CancellationToken ct)
    {
        if (!SqlToolVerfuegbar)
        {
            return Fehler("Keine Berechtigung fuer freie SQL-Analysen oder nicht im lokalen Modus.");
        }

        // Three counted failures in a row end SQL access until a query succeeds; a rejection here
        // does not raise the counter further.
        if (_sqlFehlerFolge > 2)
        {
            return Fehler("Es sind keine weiteren SQL-Versuche erlaubt. Beantworte die Frage ehrlich mit den vorhandenen Ergebnissen oder benenne, was fehlt.");
        }

        // A missing or null "sql" property becomes an empty string and is left for the gate to
        // reject.
        var sql = args.TryGetProperty("sql", out var p) ? p.GetString() ?? "" : "";
        var erlaubt = (await HoleSqlSchemaAsync(ct)).Select(v => v.Name).ToList();

        // Only the exact dialect string "postgres" selects the prefix check, which receives no
        // view list. Every other dialect uses AnalyseKiSqlGate with the names of the permitted
        // views.
        var gate = _daten.SqlDialekt == "postgres" ? PruefePostgresVorab(sql) : AnalyseKiSqlGate.Pruefe(sql, erlaubt);
        if (!gate.Ok)
        {
            // A rejected query counts as a failure and is audited with the user question cut to
            // 200 characters.
            _sqlFehlerFolge++;
            _abfrageAudit?.SchreibeSql("abgelehnt", "-", sql, 0, 0, 0, SqlKurz(AktuelleNutzerfrage, 200), string.Join(" ", gate.Fehler));
            // When this failure reaches the limit, the message says so, since the next call will
            // be refused.
            return Fehler(string.Join(" ", gate.Fehler) + (_sqlFehlerFolge > 2 ? " Das war der letzte Versuch." : ""));
        }

        // The title passed to the data source holds at most 180 characters of the final SQL.
        var titel = "SQL: " + SqlKurz(gate.FinalesSql, 180);
        AnalyseKiSqlErgebnis ergebnis;
        try
        {
            ergebnis = await _daten.SqlAbfrageAsync(gate.FinalesSql, titel, ct);
        }
        catch (NotSupportedException ex)
        {
            // NotSupportedException is returned as plain text; it neither raises the failure
            // counter nor writes an audit entry.
            return Fehler(ex.Message);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the general handler below does not turn it into a
            // counted failure.
            throw;
        }
        catch (Exception ex)
        {
            _sqlFehlerFolge++;
            _abfrageAudit?.SchreibeSql("fehler", "-", gate.FinalesSql, 0, 0, 0, SqlKurz(AktuelleNutzerfrage, 200), ex.Message);
            return Fehler("Abfrage fehlgeschlagen: " + ex.Message + (_sqlFehlerFolge > 2 ? " Das war der letzte Versuch." : ""));
        }
        // Success resets the counter, so the limit only applies to consecutive failures.
        _sqlFehlerFolge = 0;

        var tabelle = ergebnis.Tabelle;
        // The audit records whether the query ran over the reader connection or the fallback,
        // along with the row count, duration and company ID.
        _abfrageAudit?.SchreibeSql("ok", ergebnis.ReaderVerbindung ? "reader" : "fallback", gate.FinalesSql, tabelle.Zeilen.Count, ergebnis.DauerMs, ergebnis.FirmaId, SqlKurz(AktuelleNutzerfrage, 200), null);

        // The stored table gets an ID that the agent can pass to tabelle_anzeigen or
        // export_erstellen for the full rows.
        var ergebnisId = Ergebnisse.Ablegen(tabelle);
        var ausgabe = new Dictionary<string, object>
        {
            ["ergebnisId"] = ergebnisId,
            ["zeilenGesamt"] = tabelle.Zeilen.Count,
            ["spalten"] = tabelle.Spalten,
            ["stand"] = tabelle.Stand.ToString("o"),
            ["filterBeschreibung"] = tabelle.FilterBeschreibung,
            ["sql"] = gate.FinalesSql
        };
        // These notes all write the same key, so the last one that applies wins: truncation
        // overrides clamping, which overrides the injected TOP.
        if (gate.TopInjiziert)
        {
            ausgabe["hinweisLimit"] = "Kein TOP angegeben - TOP 500 ergaenzt.";
        }

        if (gate.TopGeklemmt)
        {
            ausgabe["hinweisLimit"] = "TOP auf das Maximum 5000 begrenzt.";
        }

        if (ergebnis.Abgeschnitten)
        {
            ausgabe["hinweisLimit"] = "Ergebnis bei 5000 Zeilen abgeschnitten - Abfrage einschraenken.";
        }

        // Small results go inline in full; larger ones are reduced to the first VorschauZeilen
        // rows, with a note telling the agent not to quote rows beyond them.
        if (tabelle.Zeilen.Count <= InlineMaxZeilen)
        {
            ausgabe["zeilen"] = ZeilenAlsObjekte(tabelle, tabelle.Zeilen.Count);
        }
        else
        {
            ausgabe["vorschau"] = ZeilenAlsObjekte(tabelle, VorschauZeilen);
            ausgabe["hinweis"] = $"Nur Vorschau ({VorschauZeilen} von {tabelle.Zeilen.Count} Zeilen). "
                               + "Fuer die vollstaendige Liste tabelle_anzeigen oder export_erstellen mit dieser ergebnisId nutzen; zitiere keine Zeilen ausserhalb der Vorschau.";
        }

        return JsonSerializer.Serialize(ausgabe, Json);
    }

    /// <summary>
    /// Serverneutrale Eingangsprüfung für den Postgres-Pfad: genau ein Statement, beginnend
    /// mit SELECT oder WITH. Das T-SQL-Gate bleibt dem SQL-Server-Pfad vorbehalten.
    /// </summary>
    private static AnalyseKiSqlGateErgebnis PruefePostgresVorab(string sql)
    {
        // "SELECT 1 ;; " becomes "SELECT 1". "SELECT 1; ;" becomes "SELECT 1;", because only
        // trailing semicolons are trimmed, and the next check then rejects it.
        var finalesSql = (sql ?? string.Empty).Trim().TrimEnd(';').Trim();
        if (finalesSql.Length == 0)
        {
            return new AnalyseKiSqlGateErgebnis { Ok = false, Fehler = new[] { "Leere SQL-Abfrage." } };
        }

        // Any semicolon left inside the text is rejected, including one inside a string literal.
        if (finalesSql.Contains(';'))
        {
            return new AnalyseKiSqlGateErgebnis { Ok = false, Fehler = new[] { "Nur ein einzelnes Statement ist erlaubt." } };
        }

        // The keyword must be followed by whitespace and matching ignores case, so "select * …"
        // passes while "(select …" or "select*" fails.
        if (!System.Text.RegularExpressions.Regex.IsMatch(finalesSql, @"^(select|with)\s", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            return new AnalyseKiSqlGateErgebnis { Ok = false, Fehler = new[] { "Nur SELECT-Abfragen sind erlaubt." } };
        }

        return new AnalyseKiSqlGateErgebnis { Ok = true, FinalesSql = finalesSql };
    }

    private static string SqlKurz(string text, int max)
    {
        // Null or empty gives "". Longer text is cut to max characters plus an ellipsis, so
        // "abcdef" with max 3 becomes "abc…".
        return string.IsNullOrEmpty(text) ? "" : (text.Length > max ? text[..max] + "…" : text);
    }

    private async Task<string> SqlSchemaDetailAsync(JsonElement args, CancellationToken ct)
    {
        if (!SqlToolVerfuegbar)
        {
            return Fehler("Keine Berechtigung fuer freie SQL-Analysen.");
        }
        var gewuenscht = new List<string>();
        // Only non-blank string elements of the "ansichten" array are collected, trimmed; other
        // element kinds are ignored without an error.
        if (args.TryGetProperty("ansichten", out var liste) && liste.ValueKind == JsonValueKind.Array)
        {
            foreach (var v in liste.EnumerateArray())
            {
                if (v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()))
                {
                    gewuenscht.Add(v.GetString().Trim());
                }
            }
        }

        if (gewuenscht.Count == 0)
        {
            return Fehler("Parameter 'ansichten' fehlt oder ist leer.");
        }

        // The limit of 10 is checked before duplicates are removed, so repeated names also count
        // toward it.
        if (gewuenscht.Count > 10)
        {
            return Fehler("Maximal 10 Ansichten pro Aufruf - frage nur die benoetigten ab.");
        }

        var alle = await HoleSqlSchemaAsync(ct);
        var treffer = new List<object>();
        var unbekannt = new List<string>();
        // Names are deduplicated case-insensitively, and a leading "ki." is stripped before the
        // lookup. Unknown names are reported as the agent wrote them, while matches always come
        // back with the "ki." prefix.
        foreach (var n in gewuenscht.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var name = n.StartsWith("ki.", StringComparison.OrdinalIgnoreCase) ? n[3..] : n;
            var v = alle.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (v is null)
            {
                unbekannt.Add(n);
                continue;
            }

            treffer.Add(new
            {
                name = "ki." + v.Name,
                spalten = v.Spalten.Select(sp => new { feld = sp.Name, typ = sp.Typ })
            });
        }

        // The unknown-name list and its hint are null when every requested view was found.
        return JsonSerializer.Serialize(new
        {
            ansichten = treffer,
            unbekannt = unbekannt.Count == 0 ? null : unbekannt,
            hinweis = unbekannt.Count == 0 ? null : "Unbekannte Ansichten - gueltige Namen stehen in schema_katalog.sqlModus.ansichten."
        }, Json);
    }

    /// <summary>
    /// Returns null when SQL is unavailable. Otherwise it lists only the view names, adding a
    /// description where the catalog has one, together with a set of rules chosen by dialect, since
    /// column details come from sql_schema_detail.
    /// </summary>
    private async Task<object> SqlModusInfoAsync(CancellationToken ct)
    {
        if (!SqlToolVerfuegbar)
        {
            return null;
        }

        var schema = await HoleSqlSchemaAsync(ct);
        var ansichten = schema.Select(v =>
        {
            var kat = _katalog.Ansicht(v.Name);
            return (object)(!string.IsNullOrEmpty(kat?.Beschreibung)
                ? new { name = "ki." + v.Name, beschreibung = kat.Beschreibung }
                : (object)new { name = "ki." + v.Name });
        });
        return new
        {
            freieAnalysenHinweis = "Freie Read-only-Analysen: EIN SELECT auf diese ki.*-Views (je eine pro Firmentabelle, mandantensicher vorgefiltert). Fuer einfache Fragen bleibt daten_abfrage erste Wahl; sql_abfrage kann HAVING, Joins, Unterabfragen. Hier stehen NUR die Ansichtsnamen - hole die Spalten der benoetigten Ansichten VOR dem SQL mit sql_schema_detail.",
            ansichten,
            sqlDialekt = _daten.SqlDialekt,
            sqlRegeln = _daten.SqlDialekt == "postgres"
                ? new[]
                {
                    "Postgres-Dialekt: Zeichenketten-Bezeichner in doppelte Anfuehrungszeichen (\"Vorname\").",
                    "Nur SELECT, genau ein Statement; Objekte als ki.<ansicht> (kleingeschrieben).",
                    "Zeilenbegrenzung mit LIMIT (kein TOP); der Server begrenzt hart auf 5000 Zeilen.",
                    "Datum/Zeit mit now(), current_date, date_trunc, interval - keine T-SQL-Funktionen.",
                    "Namens-/Textspalten: leere Werte und NULL herausfiltern (NULLIF(TRIM(spalte),'') IS NOT NULL), ausser der Benutzer verlangt sie ausdruecklich; sortiere sinnvoll (z. B. Datum absteigend), nie nach ueberwiegend leeren Textspalten.",
                    "Zahlen fuer die Antwort NUR aus zeilen/vorschau des Ergebnisses zitieren."
                }
                : new[]
                {
                    "Nur SELECT, genau ein Statement.",
                    "Objekte immer vollqualifiziert als ki.<ansicht>.",
                    "Keine Kommentare, Variablen, Hints, FOR XML/JSON.",
                    "Fehlendes TOP wird zu TOP 500; hartes Maximum 5000 Zeilen.",
                    "Namens-/Textspalten: leere Werte und NULL herausfiltern (NULLIF(LTRIM(RTRIM(spalte)),'') IS NOT NULL), ausser der Benutzer verlangt sie ausdruecklich; sortiere sinnvoll (z. B. Datum absteigend), nie nach ueberwiegend leeren Textspalten.",
                    "Zahlen fuer die Antwort NUR aus zeilen/vorschau des Ergebnisses zitieren."
                }
        };
    }
}
