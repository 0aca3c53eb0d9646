/*
 * These model-callable tools build an email draft, list calendar entries, describe the key-figure
 * catalog and query customer key figures. The email tool checks its inputs, fills in the recipient
 * from the customer record if none was given, and hands the draft to _entwuerfe; nothing is sent
 * from here. The calendar tool works out a date window that is bounded in length before it reads
 * any events. The key-figure query joins customer rows with computed values, then sorts, limits
 * and stores the table, and keeps its raw arguments in _ergebnisDefinitionen so that
 * ErgebnisDefinition can return them later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Analyse.Ki;
using BribeRio.SharedModels.Ansichten;
using BribeRio.SharedModels.Ki;
using BribeRio.SharedModels.Kalender;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Die dem Sprachmodell angebotenen Funktionen: Katalog, semantische Analyse, lesende Abfrage,
/// Ergebnismengen bereinigen/aggregieren, semantische Tabelle, Vorschlage und Entwurfe. Jeder
/// Aufruf durchlaeuft dein Berechtigungskonzept; Schreiben geschieht nur ueber signierte Entwurfe.
/// </summary>
public sealed partial class AnalyseKiTools
{
    /// <summary>
    /// Checks run in a fixed order: the draft feature flag, customer rights, subject, text, and
    /// only then the optional customer lookup. A call that fails early never touches the database.
    /// </summary>
    private async Task<string> EmailEntwurfAsync(JsonElement args, CancellationToken ct)
    {
        if (!EntwuerfeAktiv)
        {
            return Fehler("Entwurfs-Aktionen sind nicht verfuegbar.");
        }

        if (!_daten.Rechte.Kunden)
        {
            return Fehler("Keine Berechtigung fuer Kundendaten.");
        }

        // Missing, null and whitespace-only values all trim to an empty string, so a single length
        // check covers all three cases.
        var betreff = (TryString(args, "betreff") ?? "").Trim();
        var text = (TryString(args, "text") ?? "").Trim();
        if (betreff.Length == 0)
        {
            return Fehler("Parameter 'betreff' fehlt.");
        }

        if (text.Length == 0)
        {
            return Fehler("Parameter 'text' fehlt (den E-Mail-Text formulierst DU).");
        }

        var kundeId = TryIntOpt(args, "kundeId");
        var empfaenger = (TryString(args, "empfaenger") ?? "").Trim();
        BribeRio.SharedModels.Kunde? kunde = null;
        if (kundeId.HasValue)
        {
            var kid = kundeId!.Value;
            kunde = await _daten.KundeLadenAsync(kid, ct);
            if (kunde == null)
            {
                return Fehler($"Kunde {kid} nicht gefunden.");
            }

            // An explicit empfaenger always wins, and the customer's stored address is used only
            // as a fallback. A kundeId can therefore be passed for context while the mail goes to
            // another address.
            if (empfaenger.Length == 0)
            {
                empfaenger = (kunde.Email ?? "").Trim();
            }
        }

        // This is reached when there is neither a kundeId nor an empfaenger, and also when the
        // customer exists but has no email address.
        if (empfaenger.Length == 0)
        {
            return Fehler(
                "Kein Empfaenger: 'empfaenger' angeben oder 'kundeId' eines Kunden mit E-Mail-Adresse.");
        }

        var belegId = TryIntOpt(args, "belegId");
        var anhaenge = new List<string>();
        // A value that is not an array is ignored without an error. Within the array, non-string
        // and blank entries are dropped, so ["a.pdf", 3, " "] yields ["a.pdf"].
        if (args.TryGetProperty("anhangVorschlaege", out var aEl)
            && aEl.ValueKind == JsonValueKind.Array)
        {
            anhaenge.AddRange(aEl.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()!)
                .Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        // Tonalitaet falls back to "freundlich" when it is absent, and unlike the other strings it
        // is not trimmed.
        var mail = new AnalyseKiEmailEntwurf
        {
            KundeId = kundeId,
            Empfaenger = empfaenger,
            Betreff = betreff,
            Text = text,
            Tonalitaet = TryString(args, "tonalitaet") ?? "freundlich",
            BelegId = belegId,
            AnhangVorschlaege = anhaenge
        };
        // These label/value pairs summarise the draft. Optional rows for the customer, the receipt
        // and the attachments are added only when those values are present.
        var zeilen = new List<KeyValuePair<string, string>>
        {
            new("An", empfaenger),
            new("Betreff", betreff)
        };
        if (kunde != null)
        {
            // The trim removes the stray space left by an empty or null name part: Vorname null
            // and Nachname "Meier" gives " Meier", which becomes "Meier".
            zeilen.Add(new("Kunde", (kunde.Vorname + " " + kunde.Nachname).Trim()));
        }

        if (belegId.HasValue)
        {
            zeilen.Add(new("Bezug", $"Beleg-ID {belegId!.Value}"));
        }

        if (anhaenge.Count > 0)
        {
            zeilen.Add(new("Anhänge (Vorschlag)", string.Join(", ", anhaenge)));
        }

        // The draft is registered through Anlegen, and what that call returns is passed to
        // EntwurfErgebnis to build the tool's answer.
        return EntwurfErgebnis(_entwuerfe!.Anlegen(new AnalyseKiEntwurf
        {
            Typ = AnalyseKiEntwurfTyp.Email,
            Titel = "E-Mail-Entwurf",
            Zusammenfassung = $"E-Mail an {empfaenger}: „{betreff}“",
            Zeilen = zeilen,
            Email = mail
        }));
    }

    /// <summary>
    /// Appointments and tasks share one implementation, and the flag picks the kind: false for an
    /// appointment here, true for a task below.
    /// </summary>
    private Task<string> TerminEntwurfAsync(JsonElement args, CancellationToken ct)
    {
        return TerminOderAufgabeAsync(args, false, ct);
    }

    private Task<string> AufgabeEntwurfAsync(JsonElement args, CancellationToken ct)
    {
        return TerminOderAufgabeAsync(args, true, ct);
    }

    private async Task<string> KalenderTermineAsync(JsonElement args, CancellationToken ct)
    {
        if (!_daten.Rechte.Kalender)
        {
            return Fehler("Keine Berechtigung fuer den Kalender.");
        }

        // The window runs in one of two modes. When "von" is missing or cannot be read, it starts
        // at today's midnight and spans "tage" days, default 7, clamped to 1..60, so tage=100
        // gives 60 days.
        var abJetzt = !TryDatum(args, "von", out var von);
        DateTime bis;
        if (abJetzt)
        {
            var tage = Math.Clamp(TryIntOpt(args, "tage") ?? 7, 1, 60);
            von = _daten.Jetzt.Date;
            bis = von.AddDays(tage);
        }
        else
        {
            // With an explicit start, "bis" defaults to seven days later. Reversed bounds are
            // swapped, and the span is capped at 60 days, so a request covering 90 days ends 60
            // days after von.
            bis = TryDatum(args, "bis", out var bisWert) ? bisWert : von.AddDays(7);
            if (bis < von)
            {
                (von, bis) = (bis, von);
            }

            if ((bis - von).TotalDays > 60)
            {
                bis = von.AddDays(60);
            }
        }

        // The row count defaults to 25 and is clamped between 1 and InlineMaxZeilen, so the whole
        // list always fits inline.
        var max = Math.Clamp(TryIntOpt(args, "max") ?? 25, 1, InlineMaxZeilen);
        // The query end is set one day past bis so that events on the last day of the window are
        // fetched as well.
        var events = await _daten.KalenderEventsAsync(von, bis.AddDays(1), ct);
        // Masked events are always dropped. In from-now mode, timed events that have already ended
        // are dropped too, while all-day events stay. Sorting by start comes before Take, so max
        // keeps the earliest entries.
        var termine = events
            .Where(e => !e.IstMaskiert)
            .Where(e => !abJetzt || e.Ganztaegig || e.Ende >= _daten.Jetzt)
            .OrderBy(e => e.Start)
            .Take(max)
            .Select(e => new
            {
                e.TerminId,
                e.Titel,
                Start = e.Start.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                Ende = e.Ende.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                e.Ganztaegig,
                Status = e.Status.ToString(),
                Prioritaet = e.Prioritaet.ToString(),
                Kunde = string.IsNullOrWhiteSpace(e.KundeName) ? null : e.KundeName,
                Art = e.IstVirtuell ? "ERP" : "Termin"
            })
            .ToList();

        // Von and Bis report the effective window after clamping and swapping, not the values
        // requested. Anzahl counts rows after the max cut.
        return JsonSerializer.Serialize(new
        {
            Von = von.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Bis = bis.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Anzahl = termine.Count,
            Termine = termine
        }, Json);
    }

    /// <summary>
    /// Returns the raw argument JSON that the key-figure query stored under this id, or null for an
    /// id it does not know.
    /// </summary>
    public string? ErgebnisDefinition(string ergebnisId)
    {
        return _ergebnisDefinitionen.TryGetValue(ergebnisId, out var definition) ? definition : null;
    }

    /// <summary>
    /// Lists every catalog entry, including those the current rights forbid, and marks each with
    /// Erlaubt. The model is told to use only the allowed ones.
    /// </summary>
    private string KennzahlenKatalogTool()
    {
        var kennzahlen = KundenKennzahlKatalog.Alle
            .Select(k => new
            {
                k.Key,
                k.Titel,
                Format = k.Format.ToString(),
                Erlaubt = k.Erlaubt(_daten.Rechte),
                Parameter = k.Parameter
                    .Select(p => new { p.Name, p.Standardwert, p.ErlaubteWerte })
                    .ToList()
            })
            .ToList();

        return JsonSerializer.Serialize(new
        {
            Kennzahlen = kennzahlen,
            FeldSpalten = ErlaubteFeldSpalten,
            Hinweis = "Nur Kennzahlen mit erlaubt=true nutzen. Tabellen: kunden_kennzahl_abfrage; neue Spalten/Ansichten: ansicht_vorschlagen."
        }, Json);
    }

    /// <summary>
    /// Rohe Kennzahl-Anforderungen des Modells in die typisierte Form ueberfuehren. Fehlt
    /// <c>label</c>, dient die Kennzahl-ID selbst als Spalte.
    /// </summary>
    private static List<KundenKennzahlAnforderung> LeseKennzahlAnforderungen(JsonElement array)
    {
        var anforderungen = new List<KundenKennzahlAnforderung>();
        foreach (var el in array.EnumerateArray())
        {
            // A missing "kennzahl" becomes an empty string here; rejecting it is left to the
            // validator.
            var kennzahl = el.TryGetProperty("kennzahl", out var kEl) ? kEl.GetString() ?? "" : "";
            var label = el.TryGetProperty("label", out var lEl) ? lEl.GetString() : null;
            var parameter = new Dictionary<string, string>();
            if (el.TryGetProperty("parameter", out var pEl) && pEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in pEl.EnumerateObject())
                {
                    // Non-string values are kept as their JSON text, so 12 becomes "12". If a
                    // parameter name appears twice, the later value overwrites the earlier one.
                    parameter[p.Name] = p.Value.ValueKind == JsonValueKind.String
                        ? p.Value.GetString() ?? ""
                        : p.Value.ToString();
                }
            }

            anforderungen.Add(new KundenKennzahlAnforderung
            {
                Kennzahl = kennzahl,
                Parameter = parameter,
                SpaltenKey = string.IsNullOrWhiteSpace(label) ? kennzahl : label
            });
        }

        return anforderungen;
    }

    private async Task<string> KundenKennzahlAbfrageAsync(JsonElement args, CancellationToken ct)
    {
        if (!args.TryGetProperty("kennzahlen", out var kEl) || kEl.ValueKind != JsonValueKind.Array)
        {
            return Fehler("kennzahlen fehlt (Keys via kennzahlen_katalog).");
        }

        var anforderungen = LeseKennzahlAnforderungen(kEl);
        if (anforderungen.Count == 0)
        {
            return Fehler("kennzahlen darf nicht leer sein (Keys via kennzahlen_katalog).");
        }

        // The validator splits the requests into valid ones and error messages. The query goes
        // ahead if at least one request is valid, and all messages are joined into one error only
        // when none is.
        var pruefung = KundenKennzahlValidator.Pruefe(anforderungen, _daten.Rechte);
        if (pruefung.Gueltig.Count == 0)
        {
            return Fehler(string.Join(" ", pruefung.Fehler.Values));
        }

        var ansicht = _katalog.Ansicht("kunden");
        if (ansicht == null || !ansicht.Erlaubt(_daten.Rechte))
        {
            return Fehler("Die Kunden-Ansicht ist nicht verfuegbar.");
        }

        AnalyseKiTabelle stamm;
        try
        {
            // The customer rows come from the generic data query on the "kunden" view, capped at
            // KennzahlLimitHart whatever limit was requested.
            stamm = await _daten.DatenAbfrageAsync(new AnalyseKiAbfrage
            {
                Quelle = "kunden",
                Felder = new[] { "id", "kunden_nr", "name" },
                Limit = KennzahlLimitHart
            }, ansicht, "alle Kunden der Firma", ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that the general catch below does not turn it into an
            // error message. The same pattern is used for the key-figure computation.
            throw;
        }
        catch (Exception ex)
        {
            return Fehler("Kundenliste konnte nicht geladen werden: " + ex.Message);
        }

        KundenKennzahlErgebnis werte;
        try
        {
            // Values are computed only for the valid requests. The result is indexed first by
            // SpaltenKey and then by customer id.
            werte = await _daten.KundenKennzahlenAsync(pruefung.Gueltig, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return Fehler("Kennzahlen konnten nicht berechnet werden: " + ex.Message);
        }

        var idIdx = IndexVon(stamm, "id");
        var nrIdx = IndexVon(stamm, "kunden_nr");
        var nameIdx = IndexVon(stamm, "name");
        // The id column is required because values are joined on it. kunden_nr and name are
        // optional and become null when their columns are missing.
        if (idIdx < 0)
        {
            return Fehler("Kundenliste ohne id-Spalte.");
        }

        // The columns are the three fixed ones followed by one per valid request, in request
        // order, named by its label or its key.
        var spalten = new List<string> { "id", "kunden_nr", "name" };
        spalten.AddRange(pruefung.Gueltig.Select(a => a.SpaltenKey));

        var zeilen = new List<IReadOnlyList<object?>>();
        foreach (var zeile in stamm.Zeilen)
        {
            // Rows with a null id are skipped. Convert.ToInt32 accepts whichever numeric type the
            // query returned.
            var idWert = zeile[idIdx];
            if (idWert == null)
            {
                continue;
            }

            var kundeId = Convert.ToInt32(idWert);
            var neu = new List<object?>
            {
                idWert,
                nrIdx >= 0 ? zeile[nrIdx] : null,
                nameIdx >= 0 ? zeile[nameIdx] : null
            };
            foreach (var anforderung in pruefung.Gueltig)
            {
                // When a customer has no computed value for a figure, the cell is null rather than
                // an error.
                neu.Add(werte.Werte.TryGetValue(anforderung.SpaltenKey, out var jeKunde)
                        && jeKunde.TryGetValue(kundeId, out var wert)
                    ? wert
                    : null);
            }

            zeilen.Add(neu);
        }

        string? sortKey = null;
        var absteigend = false;
        // Sorting is optional. Only "absteigend", in any letter case, sorts descending; any other
        // direction sorts ascending.
        if (args.TryGetProperty("sortierung", out var sEl) && sEl.ValueKind == JsonValueKind.Object)
        {
            sortKey = sEl.TryGetProperty("kennzahl", out var skEl) ? skEl.GetString() : null;
            absteigend = sEl.TryGetProperty("richtung", out var rEl)
                         && string.Equals(rEl.GetString(), "absteigend", StringComparison.OrdinalIgnoreCase);
        }

        if (!string.IsNullOrWhiteSpace(sortKey))
        {
            // The key is matched without regard to case against every result column, so id,
            // kunden_nr and name can be sorted on as well.
            var idx = spalten.FindIndex(s => string.Equals(s, sortKey, StringComparison.OrdinalIgnoreCase));
            if (idx < 0)
            {
                return Fehler("Sortier-Spalte '" + sortKey + "' ist nicht Teil des Ergebnisses.");
            }

            var vergleich = Comparer<object?>.Create(ModulAnsichtWertLogik.Vergleiche);
            zeilen = (absteigend
                    ? zeilen.OrderByDescending(z => z[idx], vergleich)
                    : zeilen.OrderBy(z => z[idx], vergleich))
                .ToList();
        }

        // The limit is applied after sorting, so it keeps the top N by the sort key. gesamt keeps
        // the count from before the cut: 500 rows with limit 50 gives "auf 50 von 500 Kunden
        // begrenzt".
        var limit = Math.Clamp(TryIntOpt(args, "limit") ?? KennzahlLimitStandard, 1, KennzahlLimitHart);
        var gesamt = zeilen.Count;
        if (zeilen.Count > limit)
        {
            zeilen = zeilen.Take(limit).ToList();
        }

        // A zeitraum is shown unless it is missing or "gesamt", so umsatz with zeitraum "jahr"
        // reads "umsatz (jahr)".
        var beschreibung = "Kennzahlen: " + string.Join(", ", pruefung.Gueltig.Select(a =>
            a.Parameter.TryGetValue("zeitraum", out var zeitraum)
            && !string.Equals(zeitraum, "gesamt", StringComparison.OrdinalIgnoreCase)
                ? a.Kennzahl + " (" + zeitraum + ")"
                : a.Kennzahl));
        if (!string.IsNullOrWhiteSpace(sortKey))
        {
            beschreibung += " · sortiert nach " + sortKey + " " + (absteigend ? "absteigend" : "aufsteigend");
        }

        if (gesamt > limit)
        {
            beschreibung += $" · auf {limit} von {gesamt} Kunden begrenzt";
        }

        var tabelle = new AnalyseKiTabelle
        {
            Quelle = "kunden_kennzahlen",
            Spalten = spalten,
            Zeilen = zeilen,
            Stand = _daten.Jetzt,
            FilterBeschreibung = beschreibung
        };
        // The table is stored under a new id, and the raw arguments are remembered under the same
        // id for ErgebnisDefinition.
        var ergebnisId = Ergebnisse.Ablegen(tabelle);
        _ergebnisDefinitionen[ergebnisId] = args.GetRawText();

        var antwort = new Dictionary<string, object>
        {
            ["ergebnisId"] = ergebnisId,
            ["zeilenGesamt"] = tabelle.Zeilen.Count,
            ["spalten"] = tabelle.Spalten,
            ["stand"] = tabelle.Stand.ToString("o"),
            ["filterBeschreibung"] = tabelle.FilterBeschreibung
        };

        // Validator rejections and computation errors are merged into one map, which is added to
        // the answer only when it is non-empty.
        var kennzahlFehler = pruefung.Fehler
            .Concat(werte.Fehler)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        if (kennzahlFehler.Count > 0)
        {
            antwort["kennzahlFehler"] = kennzahlFehler;
        }

        // Small results are returned in full. Larger ones return only VorschauZeilen rows plus a
        // hint to fetch the full table by its ergebnisId.
        if (tabelle.Zeilen.Count <= InlineMaxZeilen)
        {
            antwort["zeilen"] = ZeilenAlsObjekte(tabelle, tabelle.Zeilen.Count);
        }
        else
        {
            antwort["vorschau"] = ZeilenAlsObjekte(tabelle, VorschauZeilen);
            antwort["hinweis"] = $"Nur Vorschau ({VorschauZeilen} von {tabelle.Zeilen.Count} Zeilen). "
                                 + "Fuer die vollstaendige Liste tabelle_anzeigen mit dieser ergebnisId nutzen; zitiere keine Zeilen ausserhalb der Vorschau.";
        }

        return JsonSerializer.Serialize(antwort, Json);
    }

    /// <summary>
    /// Looks up a column by name without regard to case and returns -1 when it is missing; callers
    /// check for that.
    /// </summary>
    private static int IndexVon(AnalyseKiTabelle t, string spalte)
    {
        return t.Spalten.ToList().FindIndex(s => string.Equals(s, spalte, StringComparison.OrdinalIgnoreCase));
    }
}
