/*
 * Builds a JSON development profile of one customer from its documents. It derives quarterly
 * totals, a half-against-half revenue trend, lifetime and 12-month value, frequent products,
 * recent offers and a payment risk, using only non-cancelled invoices for revenue. Notes on
 * missing or partial data are collected in datenlage along the way and returned with the figures.
 * Missing rights, a missing id or an unknown customer return a Fehler string instead of a profile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database.Analyse.Ki
{
    public sealed partial class AnalyseKiTools
    {
        private async Task<string> KundeEntwicklungAsync(JsonElement args, CancellationToken ct)
        {
            if (!_daten.Rechte.Kunden || !_daten.Rechte.Dokumente) return Fehler("Keine Berechtigung fuer Kunden- und Belegdaten.");
            if (!TryInt(args, "kundeId", out var kundeId)) return Fehler("Parameter 'kundeId' fehlt (id aus kunden_suchen).");
            // The window defaults to 12 months and is clamped to 6..36, so 3 becomes 6 and 48
            // becomes 36.
            var monate = Math.Clamp(TryIntOpt(args, "monate") ?? 12, 6, 36);
            var kunde = await _daten.KundeLadenAsync(kundeId, ct);
            if (kunde is null) return Fehler($"Kunde {kundeId} nicht gefunden.");

            var alleBelege = await _daten.BelegeZuKundeAsync(kundeId, ct);
            var jetzt = _daten.Jetzt;
            var fensterVon = jetzt.AddMonths(-monate).Date;
            var datenlage = new List<string>();

            // rechnungen spans the whole history, im only the window starting at midnight of
            // fensterVon.
            var rechnungen = alleBelege.Where(d => IstRechnung(d) && !d.Storniert).ToList();
            var im = rechnungen.Where(d => d.Datum >= fensterVon).ToList();
            // Tells a customer with no documents at all apart from one whose invoices all predate
            // the window.
            if (alleBelege.Count == 0) datenlage.Add("Zu diesem Kunden sind keine Belege vorhanden.");
            else if (im.Count == 0) datenlage.Add($"Im Zeitraum seit {fensterVon:yyyy-MM-dd} gibt es keine Rechnungen (aeltere sind vorhanden).");

            // Quarter from month via (month-1)/3+1, e.g. May gives 4/3+1 = 2; only quarters with
            // invoices appear, ordered by year then quarter.
            var quartale = im.GroupBy(d => (Year: d.Datum.Year, Q: (d.Datum.Month - 1) / 3 + 1))
                .OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Q)
                .Select(g => new { Quartal = $"Q{g.Key.Q} {g.Key.Year}", Anzahl = g.Count(), Brutto = g.Sum(d => d.Brutto) }).ToList();

            // Integer division sets the split, so 12 months split after 6 and 7 months split after
            // 3.
            var mitte = fensterVon.AddMonths(monate / 2);
            var erste = im.Where(d => d.Datum < mitte).Sum(d => d.Brutto);
            var zweite = im.Where(d => d.Datum >= mitte).Sum(d => d.Brutto);
            // Percent change of the second half against the first, e.g. 1000 then 1250 gives 25.0;
            // without first-half revenue it stays null rather than dividing by zero.
            decimal? trendProzent = erste > 0 ? Math.Round((zweite - erste) / erste * 100, 1) : null;
            if (trendProzent is null && im.Count > 0) datenlage.Add("Kein Trend berechenbar (erste Zeitraumhaelfte ohne Umsatz).");

            // These 12-month figures ignore the chosen window and always look back twelve months
            // from Jetzt.
            var letzte12M = rechnungen.Where(d => d.Datum >= jetzt.AddMonths(-12)).ToList();
            var kundenwert = new
            {
                BruttoGesamt = rechnungen.Sum(d => d.Brutto),
                BelegeGesamt = rechnungen.Count,
                Brutto12M = letzte12M.Sum(d => d.Brutto),
                Belege12M = letzte12M.Count,
                DurchschnittsbelegBrutto = rechnungen.Count > 0 ? Math.Round(rechnungen.Average(d => d.Brutto), 2) : 0m,
                ErsteAm = rechnungen.Count > 0 ? rechnungen.Min(d => d.Datum).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
                LetzteAm = rechnungen.Count > 0 ? rechnungen.Max(d => d.Datum).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
            };

            // Produkte: Positionen der letzten Belege
            var positionsBelege = alleBelege.Where(d => !d.Storniert).OrderByDescending(d => d.Datum).Take(VorschauZeilen).ToList();
            // Keyed by description; article number and product id come from the newest document
            // containing it, while quantities are summed and positions counted.
            var produktMengen = new Dictionary<string, (string ArtikelNr, int ProduktID, decimal Menge, int Anzahl)>();
            foreach (var d in positionsBelege)
            {
                ct.ThrowIfCancellationRequested();
                IReadOnlyList<DokumentPositionSnapshot> ps;
                // A failing position load skips only that document; cancellation is checked before
                // each load.
                try { ps = await _daten.BelegPositionenAsync(d.ID, ct); }
                catch { continue; }
                foreach (var p in ps.Where(p => !string.IsNullOrWhiteSpace(p.Bezeichnung)))
                {
                    produktMengen[p.Bezeichnung] = produktMengen.TryGetValue(p.Bezeichnung, out var eintrag)
                        ? (eintrag.ArtikelNr, eintrag.ProduktID, eintrag.Menge + p.Anzahl, eintrag.Anzahl + 1)
                        : (p.ArtikelNr, p.ProduktID, p.Anzahl, 1);
                }
            }
            // Top five by summed quantity, or an empty array when no positions were found.
            object haeufigste = produktMengen.Count == 0 ? Array.Empty<object>()
                : produktMengen.OrderByDescending(kv => kv.Value.Menge).Take(5)
                    .Select(kv => (object)new
                    {
                        produktId = kv.Value.ProduktID,
                        artikelNr = kv.Value.ArtikelNr,
                        bezeichnung = kv.Key,
                        gesamtMenge = kv.Value.Menge,
                        anzahlPositionen = kv.Value.Anzahl,
                    }).ToList();
            // Positions come from the last VorschauZeilen non-cancelled documents of any type, so
            // the note limits how far the product figures reach.
            if (produktMengen.Count == 0 && positionsBelege.Count > 0) datenlage.Add("Zu den letzten Belegen sind keine Positionsdaten verfuegbar.");
            else if (produktMengen.Count > 0) datenlage.Add($"Produkt-Haeufigkeit basiert auf den letzten {positionsBelege.Count} Belegen (nicht der Gesamthistorie).");

            var letzteAngebote = alleBelege.Where(d => string.Equals(d.DokumentTyp, "Angebot", StringComparison.OrdinalIgnoreCase) && !d.Storniert && d.Datum >= jetzt.AddMonths(-6))
                .OrderByDescending(d => d.Datum).Take(10).Select(BelegJson).ToList();

            var offen = rechnungen.Where(d => !d.Bezahlt).ToList();
            var ueberfaellig = offen.Where(d => d.IstUeberfaellig).ToList();
            // All overdue invoices are set against the 12-month invoice count, e.g. 3 of 10 gives
            // 30.0; with no recent invoices the quote is 0.
            decimal ueberfaelligQuote = letzte12M.Count > 0
                ? Math.Round(ueberfaellig.Count / (decimal)letzte12M.Count * 100, 1) : 0m;
            int? lastInvoiceDaysAgo = rechnungen.Count > 0
                ? (int?)(jetzt.Date - rechnungen.Max(d => d.Datum).Date).TotalDays : null;
            var ueberfaelligMax = ueberfaellig.Count > 0 ? ueberfaellig.Max(d => d.TageUeberfaellig) : 0;
            var signale = new List<string>();
            if (ueberfaellig.Count > 0) signale.Add($"{ueberfaellig.Count} ueberfaellige Rechnung(en), aelteste {ueberfaelligMax} Tage ueberfaellig.");
            if (ueberfaelligQuote >= 25) signale.Add($"Ueberfaellig-Quote {ueberfaelligQuote:0.#} % der Rechnungen der letzten 12 Monate.");
            if (trendProzent is < -25) signale.Add($"Umsatztrend {trendProzent:0.#} % (zweite vs. erste Zeitraumhaelfte).");
            if (lastInvoiceDaysAgo is > 180) signale.Add($"Letzte Rechnung liegt {lastInvoiceDaysAgo} Tage zurueck.");
            // No signals means low; more than 30 days overdue or a quote of at least 25 means
            // raised; otherwise medium, e.g. one invoice 10 days overdue among 10 recent ones
            // gives 10 percent and thus medium.
            var risiko = signale.Count == 0 ? "niedrig"
                : (ueberfaellig.Count > 0 && ueberfaelligMax > 30) || ueberfaelligQuote >= 25 ? "erhoeht" : "mittel";

            // Name concatenation treats a null part as empty and Trim drops the leftover space.
            return JsonSerializer.Serialize(new
            {
                kunde = new { kunde.ID, kunde.KundenNr, Name = (kunde.Vorname + " " + kunde.Nachname).Trim(), kunde.Ort },
                zeitraum = new { von = fensterVon.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), bis = jetzt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), monate },
                quartale,
                umsatzTrendProzent = trendProzent,
                trendBasis = "Bruttoumsatz zweite vs. erste Haelfte des Zeitraums (Fakt aus Rechnungen, keine Prognose)",
                kundenwert,
                haeufigeProdukte = haeufigste,
                angebote12M = letzteAngebote,
                zahlungsverhalten = new { risiko, signale, offeneRechnungen = offen.Count, offenerBetrag = offen.Sum(OffenBrutto), ueberfaellig = ueberfaellig.Count, ueberfaelligerBetrag = ueberfaellig.Sum(OffenBrutto), lastInvoiceDaysAgo },
                datenlageHinweise = datenlage,
            }, Json);
        }
    }
}
