/*
 * Builds the JSON answers for two read-only analysis tools: a development and payment-risk report
 * for one customer, and a check of one invoice. Both first check the rights in _daten and the id
 * argument, and return Fehler(...) when either fails. Both then load their data through _daten and
 * serialize one anonymous object with the shared Json options. The customer report computes every
 * figure itself, including the risk level. The invoice check passes the document, its positions,
 * the customer, the company and nearby documents to AnalyseKiRechnungPruefung.Pruefe.
 */
using System.Text.Json;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Services;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Read-only-Tools fuer GPT im Analyse-Assistent.
/// Keine Schreibtools, keine Vorschlag/bestaetige-Logik. Jedes Tool
/// traegt die vollstaendigen Fakten als JSON-String zurueck; deterministische
/// Rechenergebnisse werden hier berechnet, GPT nur erklaert.
/// </summary>
public sealed partial class AnalyseKiTools
{
    /// <summary>
    /// Needs both customer and document rights, because the report mixes customer master data with
    /// invoice figures.
    /// </summary>
    private async Task<string> KundeEntwicklungAsync(JsonElement args, CancellationToken ct)
    {
        if (!_daten.Rechte.Kunden || !_daten.Rechte.Dokumente)
        {
            return Fehler("Keine Berechtigung fuer Kunden- und Belegdaten.");
        }
        if (!TryInt(args, "kundeId", out var kundeId))
        {
            return Fehler("Parameter 'kundeId' fehlt (id aus kunden_suchen).");
        }
        int? monateRaw = TryIntOpt(args, "monate");
        // A missing month count falls back to 12 and is clamped to 6..36, so 3 becomes 6 and 48
        // becomes 36.
        int monate = Math.Clamp(monateRaw ?? 12, 6, 36);

        Kunde? kunde = await _daten.KundeLadenAsync(kundeId, ct);
        if (kunde == null)
        {
            return Fehler($"Kunde {kundeId} nicht gefunden.");
        }

        IReadOnlyList<Dokument> alleBelege = await _daten.BelegeZuKundeAsync(kundeId, ct);
        DateTime jetzt = _daten.Jetzt;
        // The window starts at midnight of the day that lies monate months back, so the whole
        // first day counts.
        DateTime fensterVon = jetzt.AddMonths(-monate).Date;
        List<string> datenlage = new();

        // Cancelled documents are excluded here, so every total, count and date below ignores
        // them.
        List<Dokument> rechnungen = alleBelege
            .Where(d => IstRechnung(d) && !d.Storniert)
            .ToList();
        List<Dokument> fenster = rechnungen.Where(d => d.Datum >= fensterVon).ToList();
        // The notes in datenlage tell the caller why sections come out empty instead of failing
        // the call.
        if (alleBelege.Count == 0)
        {
            datenlage.Add("Zu diesem Kunden sind keine Belege vorhanden.");
        }
        else if (fenster.Count == 0)
        {
            datenlage.Add($"Im Zeitraum seit {fensterVon:yyyy-MM-dd} gibt es keine Rechnungen (aeltere sind vorhanden).");
        }

        // Quartalstruktur (Kalenderquartale)
        var quartale = fenster
            .GroupBy(d => new { d.Datum.Year, Q = ((d.Datum.Month - 1) / 3) + 1 })
            .OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Q)
            .Select(g => new { quartal = $"Q{g.Key.Q} {g.Key.Year}", anzahl = g.Count(), brutto = g.Sum(d => d.Brutto) })
            .ToList();

        // Trend: nur aus Zeitraum-Fakten, keine Prognose
        DateTime mitte = fensterVon.AddMonths(monate / 2);
        // The split point is fensterVon plus monate/2 months with integer division, so for 7
        // months the first half covers 3 months and the second 4.
        decimal erste = fenster.Where(d => d.Datum < mitte).Sum(d => d.Brutto);
        decimal zweite = fenster.Where(d => d.Datum >= mitte).Sum(d => d.Brutto);
        // Trend is (second - first) / first * 100, rounded to one decimal; first 1000 and second
        // 750 give -25.0. It stays null when the first half has no revenue, to avoid dividing by
        // zero.
        decimal? trendProzent = erste > 0 ? Math.Round((zweite - erste) / erste * 100m, 1) : null;
        if (trendProzent == null && fenster.Count > 0)
        {
            datenlage.Add("Kein Trend berechenbar (erste Zeitraumhaelfte ohne Umsatz).");
        }

        // The 12-month figures always use a fixed year back from now, whatever window was
        // requested.
        DateTime letzte12M = jetzt.AddMonths(-12);
        List<Dokument> rechnungen12M = rechnungen.Where(d => d.Datum >= letzte12M).ToList();

        var kundenwert = new
        {
            brutto_gesamt = rechnungen.Sum(d => d.Brutto),
            anzahl_rechnungen = rechnungen.Count,
            brutto_letzte_12m = rechnungen12M.Sum(d => d.Brutto),
            anzahl_rechnungen_12m = rechnungen12M.Count,
            durchschnitt_rechnung_brutto = rechnungen.Count > 0
                ? Math.Round(rechnungen.Average(d => d.Brutto), 2)
                : 0m,
            erste_rechnung = rechnungen.Count > 0
                ? rechnungen.Min(d => d.Datum).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                : (string?)null,
            letzte_rechnung = rechnungen.Count > 0
                ? rechnungen.Max(d => d.Datum).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                : (string?)null
        };

        // Haeufigste Produkte: Positionen der letzten Belege.
        List<Dokument> positionsBelege = alleBelege
            .Where(d => !d.Storniert)
            .OrderByDescending(d => d.Datum)
            .Take(VorschauZeilen)
            .ToList();
        // Product totals are keyed by position text, and the article number and product id come
        // from the first position seen under that text. Belege counts positions, so one document
        // listing the same text twice adds 2.
        Dictionary<string, (string ArtikelNr, int ProduktId, decimal Anzahl, int Belege)> produktMengen = new();
        foreach (Dokument b in positionsBelege)
        {
            // Cancellation is checked once per document, because each one costs a separate
            // position query.
            ct.ThrowIfCancellationRequested();
            IReadOnlyList<DokumentPositionSnapshot> positionen;
            try
            {
                positionen = await _daten.BelegPositionenAsync(b.ID, ct);
            }
            catch
            {
                // A document whose positions fail to load is skipped but still counts toward
                // positionsBelege.Count in the note below.
                continue;
            }

            foreach (DokumentPositionSnapshot p in positionen.Where(p => !string.IsNullOrWhiteSpace(p.Bezeichnung)))
            {
                string key = p.Bezeichnung;
                produktMengen[key] = produktMengen.TryGetValue(key, out var alt)
                    ? (alt.ArtikelNr, alt.ProduktId, alt.Anzahl + p.Anzahl, alt.Belege + 1)
                    : (p.ArtikelNr, p.ProduktID, p.Anzahl, 1);
            }
        }
        // Declared as object so that the empty array and the projected list serialize through the
        // same property.
        object haeufigeProdukte;
        if (produktMengen.Count == 0)
        {
            haeufigeProdukte = Array.Empty<object>();
            if (positionsBelege.Count > 0)
            {
                datenlage.Add("Zu den letzten Belegen sind keine Positionsdaten verfuegbar.");
            }
        }
        else
        {
            // Keeps the five texts with the highest summed quantity; ties keep dictionary order.
            haeufigeProdukte = produktMengen
                .OrderByDescending(kv => kv.Value.Anzahl)
                .Take(5)
                .Select(kv => new
                {
                    produkt_id = kv.Value.ProduktId,
                    artikel_nr = kv.Value.ArtikelNr,
                    name = kv.Key,
                    anzahl_gesamt = kv.Value.Anzahl,
                    belege = kv.Value.Belege
                })
                .ToList<object>();
            // The note states that frequencies cover only the most recent documents, so the
            // figures are not read as lifetime totals.
            datenlage.Add($"Produkt-Haeufigkeit basiert auf den letzten {positionsBelege.Count} Belegen (nicht der Gesamthistorie).");
        }

        // Offers must be uncancelled, not a draft according to BelegentwurfRegel, and dated within
        // the last 6 months. At most the 10 newest are kept.
        var letzteAngebote = alleBelege
            .Where(d => string.Equals(d.DokumentTyp, "Angebot", StringComparison.OrdinalIgnoreCase) && !d.Storniert
                && !BelegentwurfRegel.Ist(d))
            .Where(d => d.Datum >= jetzt.AddMonths(-6))
            .OrderByDescending(d => d.Datum)
            .Take(10)
            .Select(BelegJson)
            .ToList();

        // Ueberfaellige: offene Rechnungen mit verstrichenem Faelligkeitsdatum
        List<Dokument> offen = rechnungen.Where(d => !d.Bezahlt).ToList();
        // Only unpaid, uncancelled invoices can be overdue; IstUeberfaellig decides per document.
        List<Dokument> ueberfaellig = offen.Where(d => d.IstUeberfaellig).ToList();
        // The overdue count is divided by the 12-month invoice count, scaled by
        // KennzahlLimitStandard and rounded to one decimal. It is 0 when the last 12 months have
        // no invoices.
        decimal ueberfaelligQuote = rechnungen12M.Count > 0
            ? Math.Round((decimal)ueberfaellig.Count / rechnungen12M.Count * KennzahlLimitStandard, 1)
            : 0m;
        // Counts whole calendar days from the latest invoice date to today; it is null when there
        // is no invoice at all.
        int? stillstandTage = rechnungen.Count > 0
            ? (int)(jetzt.Date - rechnungen.Max(d => d.Datum).Date).TotalDays
            : null;
        int maxUeberfaelligeTage = ueberfaellig.Count > 0 ? ueberfaellig.Max(d => d.TageUeberfaellig) : 0;

        // Regelbasierte Risikoeinschaetzung (deterministisch, keine KI-Bewertung)
        List<string> risikotexte = new();
        // Each rule adds one note. The level is derived only from these notes and the overdue
        // figures, never from the model.
        if (ueberfaellig.Count > 0)
        {
            risikotexte.Add($"{ueberfaellig.Count} ueberfaellige Rechnung(en), aelteste {maxUeberfaelligeTage} Tage ueberfaellig.");
        }
        if (ueberfaelligQuote >= 25m)
        {
            risikotexte.Add($"Ueberfaellig-Quote {ueberfaelligQuote:0.#} % der Rechnungen der letzten 12 Monate.");
        }
        // The check is strictly below -25, so a trend of exactly -25.0 adds no note.
        if (trendProzent != null && trendProzent < -25m)
        {
            risikotexte.Add($"Umsatztrend {trendProzent:0.#} % (zweite vs. erste Zeitraumhaelfte).");
        }
        if (stillstandTage != null && stillstandTage > 180)
        {
            risikotexte.Add($"Letzte Rechnung liegt {stillstandTage} Tage zurueck.");
        }
        // No notes means "niedrig". Any overdue invoice older than 30 days, or a quote of at least
        // 25, means "erhoeht". A note from trend or inactivity alone gives "mittel".
        string risiko = risikotexte.Count == 0
            ? "niedrig"
            : ((ueberfaellig.Count > 0 && maxUeberfaelligeTage > 30) || ueberfaelligQuote >= 25m ? "erhoeht" : "mittel");

        // Dates are formatted with the invariant culture, so the output does not depend on server
        // locale.
        return JsonSerializer.Serialize(new
        {
            kunde = new { id = kunde.ID, kunden_nr = kunde.KundenNr, name = (kunde.Vorname + " " + kunde.Nachname).Trim(), ort = kunde.Ort },
            zeitraum = new
            {
                von = fensterVon.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                bis = jetzt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                monate
            },
            quartale,
            umsatztrend_prozent = trendProzent,
            umsatztrend_berechnung = "Bruttoumsatz zweite vs. erste Haelfte des Zeitraums (Fakt aus Rechnungen, keine Prognose)",
            kundenwert,
            haeufige_produkte = haeufigeProdukte,
            letzte_angebote = letzteAngebote,
            mahnung = new
            {
                risiko,
                hinweise = risikotexte,
                offene_rechnungen_anzahl = offen.Count,
                offene_rechnungen_brutto = offen.Sum(OffenBrutto),
                ueberfaellige_anzahl = ueberfaellig.Count,
                ueberfaellige_brutto = ueberfaellig.Sum(OffenBrutto),
                tage_seit_letzter_rechnung = stillstandTage
            },
            datenlage
        }, Json);
    }

    /// <summary>
    /// Needs only the document right; a customer is loaded here only as context for the check.
    /// </summary>
    private async Task<string> RechnungPruefenAsync(JsonElement args, CancellationToken ct)
    {
        if (!_daten.Rechte.Dokumente)
        {
            return Fehler("Keine Berechtigung fuer Belege.");
        }
        if (!TryInt(args, "belegId", out var belegId))
        {
            return Fehler("Parameter 'belegId' fehlt (id aus belege_suchen/kunde_360).");
        }

        Dokument? beleg = await _daten.BelegLadenAsync(belegId, ct);
        if (beleg == null)
        {
            return Fehler($"Beleg {belegId} nicht gefunden.");
        }

        IReadOnlyList<DokumentPositionSnapshot> positionen;
        try
        {
            // A failed position load is treated as no positions, so the check still runs on the
            // header data.
            positionen = await _daten.BelegPositionenAsync(belegId, ct);
        }
        catch
        {
            positionen = Array.Empty<DokumentPositionSnapshot>();
        }

        // Rechnung vs Angebot/Lieferschein: nur lesende Pruefung (keine Schreibzugriffe)
        Kunde? kunde = beleg.KundeId is int kd && kd > 0 ? await _daten.KundeLadenAsync(kd, ct) : null;
        // Candidate documents are taken from three months before to three months after the invoice
        // date.
        IReadOnlyList<Dokument> quellen = await _daten.BelegeImZeitraumAsync(beleg.Datum.AddMonths(-3), beleg.Datum.AddMonths(3), ct);
        // All findings come from Pruefe; this method only counts them by the status strings
        // "fehler" and "warnung" and passes them on.
        IReadOnlyList<AnalyseKiPruefBefund> befunde = AnalyseKiRechnungPruefung.Pruefe(beleg, positionen, kunde, _daten.Firma, quellen, _daten.Jetzt);

        return JsonSerializer.Serialize(new
        {
            beleg = BelegJson(beleg),
            positionen_anzahl = positionen.Count,
            fehler_anzahl = befunde.Count(x => x.Status == "fehler"),
            warnung_anzahl = befunde.Count(x => x.Status == "warnung"),
            befunde = befunde.Select(x => new { bereich = x.Bereich, status = x.Status, text = x.Text }),
            hinweis = "Read-only-Pruefung: Es wurde nichts veraendert."
        }, Json);
    }
}
