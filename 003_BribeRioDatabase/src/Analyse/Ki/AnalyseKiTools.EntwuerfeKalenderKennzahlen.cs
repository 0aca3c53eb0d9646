/*
 * Implements assistant tools that build an email draft, appointment and task drafts, list calendar
 * entries, describe the key-figure catalog and assemble a per-customer key-figure table. Each tool
 * reads its arguments from the JSON element, checks rights on _daten.Rechte where needed, and
 * reports problems through Fehler. The key-figure query joins rows of the "kunden" view with
 * values from KundenKennzahlenAsync by customer id, then optionally sorts and truncates them. It
 * always stores the table in Ergebnisse and records the raw arguments in _ergebnisDefinitionen,
 * which ErgebnisDefinition later reads; small tables go back inline, larger ones only as a
 * preview.
 */
using System.Globalization;
using System.Text.Json;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Ansichten;
using BribeRio.SharedModels.Kalender;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Die toolbaren Datenfunktionen des KI-Assistenten. Jedes Tool liefert eine kompakte
/// JSON-Rückmeldung für den Dialog — niemals ganze Datenmengen, sondern nur eine
/// Zusammenfassung und eine Vorschau (Zeilenlimit).
///
/// Was aus einer Abfrage wird, ist entscheidend: bis 50 Zeilen gehen sie kompakt
/// (Feldkurzname → Wert) direkt zurück; darüber landen sie in der Ergebnis-Ablage
/// und die KI bekommt nur Spalten, Zeilenzahl, eine Vorschau von 20 Zeilen und die
/// ergebnisId — die vollständige Liste wird mit dem Tool tabelle_anzeigen im Chat bereitgestellt.
/// </summary>
public sealed partial class AnalyseKiTools
{
    /// <summary>
    /// Validates input, resolves the recipient, builds the typed email payload plus the display
    /// rows, and passes both to LegeEntwurfAnAsync; EntwurfErgebnis turns the stored draft into the
    /// tool answer.
    /// </summary>
    private async Task<string> EmailEntwurfAsync(JsonElement args, CancellationToken ct)
    {
        // The customer-data right is required even when no kundeId is given.
        if (!EntwuerfeAktiv) return Fehler("Entwurfs-Aktionen sind nicht verfuegbar.");
        if (!_daten.Rechte.Kunden) return Fehler("Keine Berechtigung fuer Kundendaten.");

        // Missing or whitespace-only values become empty strings, so the length checks below
        // reject both cases.
        var betreff = (TryString(args, "betreff") ?? "").Trim();
        var text = (TryString(args, "text") ?? "").Trim();
        if (betreff.Length == 0) return Fehler("Parameter 'betreff' fehlt.");
        if (text.Length == 0) return Fehler("Parameter 'text' fehlt (den E-Mail-Text formulierst DU).");

        int? kundeId = TryIntOpt(args, "kundeId");
        var empfaenger = (TryString(args, "empfaenger") ?? "").Trim();
        Kunde? kunde = null;
        // A given kundeId is always loaded, so an unknown id fails even if 'empfaenger' was
        // passed; an explicit 'empfaenger' takes precedence over the customer's stored address.
        if (kundeId.HasValue)
        {
            kunde = await _daten.KundeLadenAsync(kundeId.Value, ct);
            if (kunde is null) return Fehler($"Kunde {kundeId.Value} nicht gefunden.");
            if (empfaenger.Length == 0) empfaenger = kunde.Email?.Trim() ?? "";
        }
        if (empfaenger.Length == 0)
            return Fehler("Kein Empfaenger: 'empfaenger' angeben oder 'kundeId' eines Kunden mit E-Mail-Adresse.");

        int? belegId = TryIntOpt(args, "belegId");
        var anhaenge = new List<string>();
        // A non-array value is ignored; non-string and blank entries are dropped, e.g. ["a.pdf",
        // 3, " "] yields only "a.pdf".
        if (args.TryGetProperty("anhangVorschlaege", out var anhangArray)
            && anhangArray.ValueKind == JsonValueKind.Array)
        {
            anhaenge.AddRange(anhangArray.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString())
                .Where(s => !string.IsNullOrWhiteSpace(s))!);
        }

        // Tonalitaet falls back to "freundlich" when the argument is absent.
        var email = new AnalyseKiEmailEntwurf
        {
            KundeId = kundeId,
            Empfaenger = empfaenger,
            Betreff = betreff,
            Text = text,
            Tonalitaet = TryString(args, "tonalitaet") ?? "freundlich",
            BelegId = belegId,
            AnhangVorschlaege = anhaenge,
        };
        // "An" and "Betreff" rows are always shown; customer, reference and attachment rows only
        // appear when present.
        var zeilen = new List<KeyValuePair<string, string>>
        {
            new("An", empfaenger),
            new("Betreff", betreff),
        };
        // Trim removes the separating space when first or last name is empty.
        if (kunde is not null) zeilen.Add(new("Kunde", $"{kunde.Vorname} {kunde.Nachname}".Trim()));
        if (belegId.HasValue) zeilen.Add(new("Bezug", $"Beleg-ID {belegId.Value}"));
        if (anhaenge.Count > 0) zeilen.Add(new("Anhänge (Vorschlag)", string.Join(", ", anhaenge)));

        return EntwurfErgebnis(await LegeEntwurfAnAsync(new AnalyseKiEntwurf
        {
            Typ = AnalyseKiEntwurfTyp.Email,
            Titel = "E-Mail-Entwurf",
            Zusammenfassung = $"E-Mail an {empfaenger}: „{betreff}“",
            Zeilen = zeilen,
            Email = email,
        }, ct));
    }

    /// <summary>
    /// Appointment and task drafts share TerminAnlegenAsync and differ only in the istAufgabe flag.
    /// </summary>
    private Task<string> TerminEntwurfAsync(JsonElement args, CancellationToken ct)
        => TerminAnlegenAsync(args, istAufgabe: false, ct);

    private Task<string> AufgabeEntwurfAsync(JsonElement args, CancellationToken ct)
        => TerminAnlegenAsync(args, istAufgabe: true, ct);

    private async Task<string> KalenderTermineAsync(JsonElement args, CancellationToken ct)
    {
        if (!_daten.Rechte.Kalender) return Fehler("Keine Berechtigung fuer den Kalender.");

        DateTime von, bis;
        // Without a readable "von" the window starts at the start of today and spans "tage" days:
        // absent gives 7, 0 gives 1, 100 is clamped to 60.
        var abJetzt = !TryDatum(args, "von", out von);   // Standard: ab jetzt
        if (abJetzt)
        {
            var tage = TryIntOpt(args, "tage");
            var anzahlTage = Math.Clamp(tage ?? 7, 1, 60);
            von = _daten.Jetzt.Date;
            bis = von.AddDays(anzahlTage);
        }
        else
        {
            // With an explicit start, "bis" defaults to seven days later, a reversed range is
            // swapped, and a range over 60 days is cut to 60, e.g. 90 days becomes 60.
            bis = TryDatum(args, "bis", out var b) ? b : von.AddDays(7);
            if (bis < von) (von, bis) = (bis, von);
            if ((bis - von).TotalDays > 60) bis = von.AddDays(60);
        }

        var maxiRoh = TryIntOpt(args, "max");
        // Result size defaults to 25 and is kept within 1 to 50.
        var max = Math.Clamp(maxiRoh ?? 25, 1, 50);
        // The query end is bis plus one day so entries on the last day are included; masked
        // entries are dropped, and in default mode entries that already ended before now are
        // dropped unless all-day. Sorting by start before Take returns the earliest entries.
        var eintraege = (await _daten.KalenderEventsAsync(von, bis.AddDays(1), ct))
            .Where(e => !e.IstMaskiert)
            .Where(e => !abJetzt || e.Ganztaegig || e.Ende >= _daten.Jetzt)
            .OrderBy(e => e.Start)
            .Take(max)
            .Select(e => new
            {
                terminId = e.TerminId,
                titel = e.Titel,
                start = e.Start.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                ende = e.Ende.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                ganztaegig = e.Ganztaegig,
                status = e.Status.ToString(),
                prioritaet = e.Prioritaet.ToString(),
                kunde = string.IsNullOrWhiteSpace(e.KundeName) ? null : e.KundeName,
                typ = e.IstVirtuell ? "ERP" : "Termin",
            })
            .ToList();

        // The echoed dates are the effective range after defaulting, swapping and capping, not the
        // extended query end.
        return JsonSerializer.Serialize(new
        {
            von = von.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            bis = bis.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            anzahl = eintraege.Count,
            eintraege,
        }, Json);
    }

    /// <summary>Liefert die ursprüngliche Abfrage-Definition (JSON-Text) zu einer ergebnisId,
    /// oder null, wenn keine bekannt ist.</summary>
    public string? ErgebnisDefinition(string ergebnisId)
        => _ergebnisDefinitionen.TryGetValue(ergebnisId, out var definition) ? definition : null;

    /// <summary>kennzahlen_katalog: die verfügbaren Standardkennzahlen mit ihren
    /// Parametern — die KI verwendet NUR diese Keys.</summary>
    private string KennzahlenKatalogTool() => JsonSerializer.Serialize(new
    {
        kennzahlen = KundenKennzahlKatalog.Alle.Select(k => new
        {
            schluessel = k.Key,
            titel = k.Titel,
            format = k.Format.ToString(),
            erlaubt = k.Erlaubt(_daten.Rechte),
            parameter = k.Parameter.Select(p => new { name = p.Name, standard = p.Standardwert, erlaubt = p.ErlaubteWerte }).ToList(),
        }).ToList(),
        erlaubteFelder = ErlaubteFeldSpalten,
        hinweis = "Nur Kennzahlen mit erlaubt=true nutzen. Tabellen: kunden_kennzahl_abfrage; neue Spalten/Ansichten: ansicht_vorschlagen.",
    }, Json);

    /// <summary>JSON-Array → Anforderungsliste. Eigener Schlüssel je Eintrag
    /// ("label" oder der Kennzahl-Key) — zwei Kennzahlen, die nur ihre Parameter
    /// unterscheiden, bleiben daher getrennt.</summary>
    private static List<KundenKennzahlAnforderung> LeseKennzahlAnforderungen(JsonElement array)
    {
        // Each array element becomes one request; a missing "kennzahl" yields an empty key, and
        // non-string parameter values keep their raw JSON text, e.g. 12 becomes "12".
        var liste = new List<KundenKennzahlAnforderung>();
        foreach (var eintrag in array.EnumerateArray())
        {
            var key = eintrag.TryGetProperty("kennzahl", out var k) ? k.GetString() ?? "" : "";
            var label = eintrag.TryGetProperty("label", out var l) ? l.GetString() : null;
            var parameter = new Dictionary<string, string>();
            if (eintrag.TryGetProperty("parameter", out var p) && p.ValueKind == JsonValueKind.Object)
                foreach (var prop in p.EnumerateObject())
                    parameter[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                        ? prop.Value.GetString() ?? "" : prop.Value.ToString();
            liste.Add(new KundenKennzahlAnforderung
            {
                Kennzahl = key,
                Parameter = parameter,
                SpaltenKey = string.IsNullOrWhiteSpace(label) ? key : label!,
            });
        }
        return liste;
    }

    /// <summary>kunden_kennzahl_abfrage: je Kunde eine Zeile — Kunden-Ansicht als Grundstock
    /// plus die gewählten Kennzahl-Spalten; Felder nur aus dem Katalog über die Ansicht und
    /// KundenKennzahlenAsync — keine freie Datenbank-Zugriffsoberfläche.</summary>
    private async Task<string> KundenKennzahlAbfrageAsync(JsonElement args, CancellationToken ct)
    {
        // The argument must be a JSON array; any other kind is rejected before parsing.
        if (!args.TryGetProperty("kennzahlen", out var kennzahlenProp) || kennzahlenProp.ValueKind != JsonValueKind.Array)
            return Fehler("kennzahlen fehlt (Keys via kennzahlen_katalog).");

        var anforderungen = LeseKennzahlAnforderungen(kennzahlenProp);
        if (anforderungen.Count == 0)
            return Fehler("kennzahlen darf nicht leer sein (Keys via kennzahlen_katalog).");
        // The request fails only when no entry is valid; otherwise invalid entries are skipped and
        // their messages are returned under kennzahlFehler.
        var pruefung = KundenKennzahlValidator.Pruefe(anforderungen, _daten.Rechte);
        if (pruefung.Gueltig.Count == 0) return Fehler(string.Join(" ", pruefung.Fehler.Values));

        // Stammdaten: Kunden-Ansicht als vollständiger Grundstock.
        if (_katalog.Ansicht("kunden") is not { } stammAnsicht || !stammAnsicht.Erlaubt(_daten.Rechte))
            return Fehler("Die Kunden-Ansicht ist nicht verfuegbar.");

        AnalyseKiTabelle stamm;
        KundenKennzahlErgebnis kz;
        try
        {
            // Loads id, customer number and name for at most 5000 customers through the view, so
            // the view's own rules apply to the base rows.
            stamm = await _daten.DatenAbfrageAsync(
                new AnalyseKiAbfrage { Quelle = "kunden", Felder = ["id", "kunden_nr", "name"], Limit = 5000 },
                stammAnsicht, "alle Kunden der Firma", ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return Fehler("Kundenliste konnte nicht geladen werden: " + ex.Message); }
        try
        {
            kz = await _daten.KundenKennzahlenAsync(pruefung.Gueltig, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return Fehler("Kennzahlen konnten nicht berechnet werden: " + ex.Message); }

        // Column lookups ignore case; only the id column is mandatory, while missing number or
        // name columns yield null cells.
        var idIdx = IndexVon(stamm, "id");
        var kundenNrIdx = IndexVon(stamm, "kunden_nr");
        var nameIdx = IndexVon(stamm, "name");
        if (idIdx < 0) return Fehler("Kundenliste ohne id-Spalte.");

        // Ergebnis-Ansicht: Kopf + je Kennzahl genau ein Spalten-Key.
        var spalten = new List<string> { "id", "kunden_nr", "name" };
        spalten.AddRange(pruefung.Gueltig.Select(a => a.SpaltenKey));
        var zeilen = new List<IReadOnlyList<object?>>();
        foreach (var kopf in stamm.Zeilen)
        {
            // Rows without an id are skipped; the id cell is converted to int for the lookup, but
            // the raw value stays in the output row.
            if (kopf[idIdx] is not { } kundeIdRoh) continue;
            var kundeId = Convert.ToInt32(kundeIdRoh);
            var zeile = new List<object?> { kundeIdRoh, kundenNrIdx >= 0 ? kopf[kundenNrIdx] : null, nameIdx >= 0 ? kopf[nameIdx] : null };
            foreach (var anforderung in pruefung.Gueltig)
            {
                // A missing column key or customer yields null, so every row has exactly as many
                // cells as spalten.
                zeile.Add(kz.Werte.TryGetValue(anforderung.SpaltenKey, out var proKunde)
                    && proKunde.TryGetValue(kundeId, out var wert) ? wert : null);
            }
            zeilen.Add(zeile);
        }

        // Optionale Sortierung nach einer Ergebnis-Spalte.
        string? sortKey = null;
        var absteigend = false;
        if (args.TryGetProperty("sortierung", out var sortProp) && sortProp.ValueKind == JsonValueKind.Object)
        {
            // Any direction other than "absteigend" (case-insensitive) sorts ascending.
            sortKey = sortProp.TryGetProperty("kennzahl", out var sk) ? sk.GetString() : null;
            absteigend = sortProp.TryGetProperty("richtung", out var sr)
                && string.Equals(sr.GetString(), "absteigend", StringComparison.OrdinalIgnoreCase);
        }
        if (!string.IsNullOrWhiteSpace(sortKey))
        {
            // The sort column may be any result column, including id, kunden_nr and name, matched
            // ignoring case.
            var idx = spalten.FindIndex(s => string.Equals(s, sortKey, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) return Fehler($"Sortier-Spalte '{sortKey}' ist nicht Teil des Ergebnisses.");
            // The comparer delegates to ModulAnsichtWertLogik.Vergleiche because cells are untyped
            // and may be null.
            var comparer = Comparer<object?>.Create(ModulAnsichtWertLogik.Vergleiche);
            zeilen = (absteigend
                ? zeilen.OrderByDescending(z => z[idx], comparer)
                : zeilen.OrderBy(z => z[idx], comparer)).ToList();
        }

        // Limit defaults to 100 within 1 to 5000 and is applied after sorting, so a sorted query
        // returns the top rows; gesamt keeps the count before truncation.
        var limit = Math.Clamp(TryIntOpt(args, "limit") ?? 100, 1, 5000);
        var gesamt = zeilen.Count;
        if (zeilen.Count > limit) zeilen = zeilen.Take(limit).ToList();

        // Each key figure is listed with its zeitraum in parentheses unless that is "gesamt", e.g.
        // key k with zeitraum "jahr" appears as "k (jahr)".
        var beschreibung = "Kennzahlen: "
            + string.Join(", ", pruefung.Gueltig.Select(a => a.Parameter.TryGetValue("zeitraum", out var zg) && !string.Equals(zg, "gesamt", StringComparison.OrdinalIgnoreCase)
                ? $"{a.Kennzahl} ({zg})" : a.Kennzahl));
        if (!string.IsNullOrWhiteSpace(sortKey))
            beschreibung += $" · sortiert nach {sortKey} {(absteigend ? "absteigend" : "aufsteigend")}";
        if (gesamt > limit) beschreibung += $" · auf {limit} von {gesamt} Kunden begrenzt";

        var ergebnis = new AnalyseKiTabelle
        {
            Quelle = "kunden_kennzahlen",
            Spalten = spalten,
            Zeilen = zeilen,
            Stand = _daten.Jetzt,
            FilterBeschreibung = beschreibung,
        };

        // Jedes Kennzahlen-Ergebnis geht in die Ablage, auch unterhalb der Inline-Grenze.
        var ergebnisId = Ergebnisse.Ablegen(ergebnis);
        // Keeps the raw arguments under the new id so ErgebnisDefinition can return the query
        // definition later.
        _ergebnisDefinitionen[ergebnisId] = args.GetRawText();
        Dictionary<string, object?> antwort = new()
        {
            ["ergebnisId"] = ergebnisId,
            ["zeilenGesamt"] = ergebnis.Zeilen.Count,
            ["spalten"] = ergebnis.Spalten,
            ["stand"] = ergebnis.Stand.ToString("o"),
            ["filterBeschreibung"] = ergebnis.FilterBeschreibung,
        };
        // Validation and calculation errors are merged into one map, which is sent only when it
        // has entries.
        var fehler = pruefung.Fehler.Concat(kz.Fehler).ToDictionary(kv => kv.Key, kv => kv.Value);
        if (fehler.Count > 0) antwort["kennzahlFehler"] = fehler;
        // zeilenGesamt counts rows after the limit; up to InlineMaxZeilen rows are returned in
        // full, otherwise only VorschauZeilen rows plus a hint to use tabelle_anzeigen.
        if (ergebnis.Zeilen.Count <= InlineMaxZeilen)
        {
            antwort["zeilen"] = ZeilenAlsObjekte(ergebnis, ergebnis.Zeilen.Count);
        }
        else
        {
            antwort["vorschau"] = ZeilenAlsObjekte(ergebnis, VorschauZeilen);
            antwort["hinweis"] = $"Nur Vorschau ({VorschauZeilen} von {ergebnis.Zeilen.Count} Zeilen). "
                + "Fuer die vollstaendige Liste tabelle_anzeigen mit dieser ergebnisId nutzen; "
                + "zitiere keine Zeilen ausserhalb der Vorschau.";
        }
        return JsonSerializer.Serialize(antwort, Json);
    }

    /// <summary>
    /// Returns the first column index matching the name ignoring case, or -1 when absent.
    /// </summary>
    private static int IndexVon(AnalyseKiTabelle t, string spalte)
        => t.Spalten.ToList().FindIndex(s => string.Equals(s, spalte, StringComparison.OrdinalIgnoreCase));
}
