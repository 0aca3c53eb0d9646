/*
 * Runs one analysis tool call that checks invoices and other documents for anomalies and returns
 * the result as a JSON string. It first checks document rights, reads the check name, a result
 * limit and a date window from the JSON arguments, and loads all documents in that window once.
 * Non-cancelled invoices are split off for most checks. The switch then runs exactly one check;
 * each check serializes its own result object with the shared Json options. Failures return the
 * text from Fehler instead.
 */
using System.Globalization;
using System.Text.Json;
using BribeRio.SharedModels;

namespace BribeRio.Database.Analyse.Ki;

public sealed partial class AnalyseKiTools
{
    private async Task<string> RechnungenAuffaelligAsync(JsonElement args, CancellationToken ct)
    {
        // Every check needs document rights, so this test runs before any arguments are read. The
        // two accounting checks also test Buchhaltung rights inside their own case.
        if (!_daten.Rechte.Dokumente)
        {
            return Fehler("Keine Berechtigung fuer Belege.");
        }

        // A missing check name becomes an empty string and lands in the default branch.
        // Lowercasing makes the name case-insensitive.
        var pruefung = (TryString(args, "pruefung") ?? "").ToLowerInvariant();
        // The limit defaults to 25 and is clamped to 1..25, so 100 becomes 25 and 0 becomes 1. It
        // caps only the listed examples, not the counts, except in doppelte and
        // zahlungen_abgleich.
        var max = Math.Clamp(TryIntOpt(args, "max") ?? 25, 1, 25);

        var jetzt = _daten.Jetzt;
        // default(DateTime) != null-Pruefung geht bei non-nullable DateTime nicht -> Out-Parameter-Variante.
        var von = TryDatum(args, "von", out var vonTmp) ? vonTmp : jetzt.AddMonths(-12);
        var bis = TryDatum(args, "bis", out var bisTmp) ? bisTmp : jetzt;
        // Reversed bounds are swapped instead of rejected, so a window given backwards still loads
        // documents.
        if (bis < von)
        {
            (von, bis) = (bis, von);
        }

        // The end passed is midnight after the bis day, so documents timed later on that day are
        // still covered.
        var belege = await _daten.BelegeImZeitraumAsync(von.Date, bis.Date.AddDays(1), ct);
        // Only doppelte and the invoice checks use this list; heute_erstellt and unvollstaendig
        // read every loaded document.
        var rechnungen = belege.Where(d => IstRechnung(d) && !d.Storniert).ToList();
        var zeitraum = new { von = von.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), bis = bis.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };

        switch (pruefung)
        {
            case "kritisch_ueberfaellig":
            {
                if (!_daten.Rechte.Buchhaltung)
                {
                    return Fehler("Keine Berechtigung fuer Buchhaltung.");
                }

                // The threshold defaults to 30 days and is clamped to 1..365. A due date 45 days
                // ago passes with 30 (45 >= 30). Invoices with no due date set are skipped.
                var schwelle = Math.Clamp(TryIntOpt(args, "schwelleTage") ?? 30, 1, 365);
                var treffer = rechnungen
                    .Where(d => OffenBrutto(d) > 0 && d.Faelligkeitsdatum != default && (jetzt - d.Faelligkeitsdatum).Days >= schwelle)
                    .OrderByDescending(d => d.TageUeberfaellig).ToList();
                return JsonSerializer.Serialize(new
                {
                    pruefung,
                    zeitraum,
                    schwelleTageUeberfaellig = schwelle,
                    anzahl = treffer.Count,
                    summeOffen = treffer.Sum(OffenBrutto),
                    beispiele = treffer.Take(max).Select(d => new
                    {
                        belegId = d.ID,
                        nr = d.Nr,
                        kunde = (d.KundeVorname + " " + d.KundeNachname).Trim(),
                        kundeId = d.KundeId,
                        brutto = d.Brutto,
                        offen = OffenBrutto(d),
                        faelligkeit = d.Faelligkeitsdatum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        tageUeberfaellig = d.TageUeberfaellig
                    })
                }, Json);
            }
            case "heute_erstellt":
            {
                var heute = jetzt.Date;
                // Today is looked for only among documents already loaded for the window. If bis
                // lies before today, the result is empty. All document types count here, including
                // cancelled ones.
                var treffer = belege.Where(d => d.Datum.Date == heute).OrderBy(d => d.Nr).ToList();
                return JsonSerializer.Serialize(new
                {
                    pruefung,
                    datum = heute.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    anzahl = treffer.Count,
                    summe = treffer.Sum(d => d.Brutto),
                    nachTyp = treffer.GroupBy(d => d.DokumentTyp ?? "?").Select(g => new { typ = g.Key, anzahl = g.Count(), summe = g.Sum(d => d.Brutto) }),
                    beispiele = treffer.Take(max).Select(BelegJson)
                }, Json);
            }
            case "ungewoehnliche_rabatte":
            {
                // The threshold defaults to 30 percent and is clamped to 5..95. Negative discounts
                // are always hits and sort to the end because the order is descending.
                var schwelleProzent = Math.Clamp(TryDecimalOpt(args, "schwelleProzent") ?? 30m, 5m, 95m);
                var treffer = rechnungen
                    .Where(d => d.RabattPercent >= schwelleProzent || d.RabattPercent < 0)
                    .OrderByDescending(d => d.RabattPercent).ToList();
                return JsonSerializer.Serialize(new
                {
                    pruefung,
                    zeitraum,
                    schwelleProzent,
                    anzahl = treffer.Count,
                    beispiele = treffer.Take(max).Select(d => new
                    {
                        belegId = d.ID,
                        nr = d.Nr,
                        kunde = (d.KundeVorname + " " + d.KundeNachname).Trim(),
                        brutto = d.Brutto,
                        prozent = Math.Round(d.RabattPercent, 1),
                        betrag = d.Rabatt,
                        datum = d.Datum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    })
                }, Json);
            }
            case "unvollstaendig":
            {
                // Platzhalter-Belege (ohne Auftrag: Kunde-ID 0, leerer Name, 0-Betrag) tauchen genau hier mit auf.
                var treffer = belege.Where(d => !d.Storniert).Select(d =>
                {
                    var maengel = new List<string>();
                    if (d.Nr <= 0) maengel.Add("Belegnummer fehlt");
                    if (d.KundeId <= 0 || string.IsNullOrWhiteSpace((d.KundeVorname + " " + d.KundeNachname).Trim())) maengel.Add("Kunde fehlt");
                    if (d.Brutto <= 0) maengel.Add("Betrag 0/negativ");
                    if (d.Datum == default) maengel.Add("Datum fehlt");
                    // A payment term is checked only on invoices.
                    if (IstRechnung(d) && d.ZahlungszielInTagen < 0) maengel.Add("Zahlungsziel negativ");
                    return new { Beleg = d, Maengel = maengel };
                }).Where(x => x.Maengel.Count > 0).ToList();
                return JsonSerializer.Serialize(new
                {
                    pruefung,
                    zeitraum,
                    anzahl = treffer.Count,
                    beispiele = treffer.Take(max).Select(x => new
                    {
                        belegId = x.Beleg.ID,
                        nr = x.Beleg.Nr,
                        typ = x.Beleg.DokumentTyp,
                        datum = x.Beleg.Datum == default ? null : x.Beleg.Datum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        maengel = x.Maengel
                    })
                }, Json);
            }
            case "doppelte":
            {
                // Number 0 or below is left out here, because unvollstaendig already reports it as
                // missing.
                var nummerndubletten = rechnungen
                    .GroupBy(d => d.Nr)
                    .Where(g => g.Key > 0 && g.Count() > 1)
                    .Select(g => new { grund = "gleiche Belegnummer", nr = g.Key, belege = g.Select(BelegJson) })
                    .ToList();
                // Invoices are grouped by customer and gross amount. Within a group, an invoice is
                // kept only if another one lies within 7 days. For equal invoices on days 1, 5 and
                // 20, days 1 and 5 are kept and day 20 is dropped.
                var betragsdubletten = rechnungen
                    .GroupBy(d => new { d.KundeId, d.Brutto })
                    .Select(g => new { g.Key, Nah = g.Where(a => g.Any(b => !ReferenceEquals(a, b) && (a.Datum - b.Datum).Duration() <= TimeSpan.FromDays(7))).ToList() })
                    .Where(g => g.Nah.Count > 1)
                    .Select(g => new { grund = "gleicher Kunde + Betrag binnen 7 Tagen", kunde = (g.Nah[0].KundeVorname + " " + g.Nah[0].KundeNachname).Trim(), brutto = g.Key.Brutto, belege = g.Nah.Select(BelegJson) })
                    .ToList();
                // Number duplicates come first, then amount duplicates, and the combined list is
                // cut to max. So anzahl is never larger than max.
                var gesamt = nummerndubletten.Concat<object>(betragsdubletten).Take(max).ToList();
                return JsonSerializer.Serialize(new
                {
                    pruefung,
                    zeitraum,
                    anzahl = gesamt.Count,
                    hinweis = "Betrags-Dubletten sind Verdachtsfaelle (gleicher Kunde, gleicher Betrag, binnen 7 Tagen) - bitte manuell pruefen.",
                    beispiele = gesamt
                }, Json);
            }
            case "zahlungen_abgleich":
            {
                if (!_daten.Rechte.Buchhaltung)
                {
                    return Fehler("Keine Berechtigung fuer Buchhaltung.");
                }

                // This catches partial payments: not marked paid, something paid, but less than
                // the gross amount. For gross 100 and 40 paid, the difference is 60.
                var teilvollVerschluckt = rechnungen
                    .Where(d => !d.Bezahlt && d.GesamtBezahltBetrag > 0 && d.GesamtBezahltBetrag < d.Brutto)
                    .Select(d => new { d.ID, d.Nr, kunde = (d.KundeVorname + " " + d.KundeNachname).Trim(), details = "Teilzahlung offen", brutto = d.Brutto, gesamtBezahlt = d.GesamtBezahltBetrag, differenz = Math.Round(d.Brutto - d.GesamtBezahltBetrag, 2) });
                // The 0.01 tolerance ignores rounding. For gross 100, a payment of 100.01 is no
                // hit, while 100.02 is a hit with difference 0.02.
                var ueberzahlt = rechnungen
                    .Where(d => d.GesamtBezahltBetrag > d.Brutto + 0.01m)
                    .Select(d => new { d.ID, d.Nr, kunde = (d.KundeVorname + " " + d.KundeNachname).Trim(), details = "Ueberzahlung", brutto = d.Brutto, gesamtBezahlt = d.GesamtBezahltBetrag, differenz = Math.Round(d.GesamtBezahltBetrag - d.Brutto, 2) });
                // Both kinds are ranked together by difference and cut to max before anzahl and
                // the sum are taken, so both reflect only the kept rows.
                var treffer = teilvollVerschluckt.Concat(ueberzahlt).OrderByDescending(x => x.differenz).Take(max).ToList();
                return JsonSerializer.Serialize(new
                {
                    pruefung,
                    zeitraum,
                    anzahl = treffer.Count,
                    summeAbweichung = treffer.Sum(x => x.differenz),
                    beispiele = treffer
                }, Json);
            }
            default:
                // Any unknown or empty check name ends here and lists the six accepted values.
                return Fehler("Parameter 'pruefung' muss kritisch_ueberfaellig|heute_erstellt|ungewoehnliche_rabatte|unvollstaendig|doppelte|zahlungen_abgleich sein.");
        }
    }
}
