/*
 * Answers a tool call that looks for unusual documents in a date range and returns the result as a
 * JSON string. The check is chosen by the 'pruefung' argument. Shared setup runs first: rights
 * check, result limit, date range, one document load, and a reduced list of invoices that are not
 * cancelled. Each switch branch then filters, sorts and serialises its own result. Missing rights
 * or an unknown check return Fehler instead of data.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database.Analyse.Ki;

public sealed partial class AnalyseKiTools
{
    private async Task<string> RechnungenAuffaelligAsync(JsonElement args, CancellationToken ct)
    {
        // Every check needs document rights. Two branches also need accounting rights.
        if (!_daten.Rechte.Dokumente)
            return Fehler("Keine Berechtigung fuer Belege.");
        // A missing argument becomes "" and falls through to the default branch, so no check runs.
        var pruefung = (TryString(args, "pruefung") ?? "").ToLowerInvariant();
        var maxAlle = TryIntOpt(args, "max") ?? 25;
        // The limit only caps how many entries are listed, between 1 and 25. For example, max=100
        // gives 25 and max=0 gives 1.
        var max = Math.Clamp(maxAlle, 1, 25);
        var jetzt = _daten.Jetzt;
        // Without arguments the range covers the twelve months up to now.
        var von = TryDatum(args, "von", out var dv) ? dv : jetzt.AddMonths(-12);
        var bis = TryDatum(args, "bis", out var db) ? db : jetzt;
        // If the bounds are given in reverse order, they are swapped rather than rejected.
        if (bis < von) (von, bis) = (bis, von);
        // The upper bound passed is the start of the day after bis, so the whole of the bis day is
        // requested.
        var belege = await _daten.BelegeImZeitraumAsync(von.Date, bis.Date.AddDays(1), ct);
        // Only some branches use this invoice-only list. heute_erstellt and unvollstaendig work on
        // all loaded documents.
        var rechnungen = belege.Where(d => IstRechnung(d) && !d.Storniert).ToList();
        var zeitraum = new { von = von.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), bis = bis.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
        switch (pruefung)
        {
            case "kritisch_ueberfaellig":
            {
                if (!_daten.Rechte.Buchhaltung)
                    return Fehler("Keine Berechtigung fuer Buchhaltung.");
                // The threshold defaults to 30 days and is clamped to 1..365.
                var schwelle = Math.Clamp(TryIntOpt(args, "schwelleTage") ?? 30, 1, 365);
                var liste = rechnungen.Where(d => !d.Bezahlt && d.TageUeberfaellig >= schwelle)
                    .OrderByDescending(d => d.TageUeberfaellig).ToList();
                // treffer and offenGesamt count the full list, while belege holds only the first
                // max entries.
                return JsonSerializer.Serialize(new
                {
                    pruefung, zeitraum, schwelleTage = schwelle, treffer = liste.Count,
                    offenGesamt = liste.Sum(OffenBrutto),
                    belege = liste.Take(max).Select(d => new
                    {
                        belegId = d.ID, nr = d.Nr, kunde = (d.KundeVorname + " " + d.KundeNachname).Trim(),
                        kundeId = d.KundeId, brutto = d.Brutto, offen = OffenBrutto(d),
                        faellig = d.Faelligkeitsdatum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), tageUeberfaellig = d.TageUeberfaellig,
                    }),
                }, Json);
            }
            case "heute_erstellt":
            {
                // Only documents already loaded for the range are searched. If bis lies before
                // today, the result is empty. Cancelled documents and all document types are
                // included here.
                var heute = belege.Where(d => d.Datum.Date == jetzt.Date).OrderBy(d => d.Nr).ToList();
                return JsonSerializer.Serialize(new
                {
                    pruefung, datum = jetzt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), treffer = heute.Count,
                    summeBrutto = heute.Sum(d => d.Brutto),
                    nachTyp = heute.GroupBy(d => d.DokumentTyp ?? "?")
                        .Select(g => new { typ = g.Key, anzahl = g.Count(), summe = g.Sum(d => d.Brutto) }),
                    belege = heute.Take(max).Select(BelegJson),
                }, Json);
            }
            case "ungewoehnliche_rabatte":
            {
                // The threshold defaults to 30 percent and is clamped to 5..95. A negative
                // discount is flagged whatever the threshold.
                var schwelleProzent = Math.Clamp(TryDecimalOpt(args, "schwelleProzent") ?? 30m, 5m, 95m);
                var liste = rechnungen.Where(d => d.RabattPercent >= schwelleProzent || d.RabattPercent < 0)
                    .OrderByDescending(d => d.RabattPercent).ToList();
                return JsonSerializer.Serialize(new
                {
                    pruefung, zeitraum, schwelleProzent, treffer = liste.Count,
                    belege = liste.Take(max).Select(d => new
                    {
                        belegId = d.ID, nr = d.Nr, kunde = (d.KundeVorname + " " + d.KundeNachname).Trim(),
                        brutto = d.Brutto, rabattProzent = Math.Round(d.RabattPercent, 1),
                        rabattBetrag = d.Rabatt, datum = d.Datum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    }),
                }, Json);
            }
            case "unvollstaendig":
            {
                var mitMaengel = belege.Where(d => !d.Storniert).Select(d =>
                {
                    // Each rule gives a message or null. The nulls are removed, so a document can
                    // carry several defects at once.
                    var maengel = new[]
                    {
                        d.Nr <= 0 ? "Belegnummer fehlt" : null,
                        d.KundeId <= 0 || string.IsNullOrWhiteSpace((d.KundeVorname + " " + d.KundeNachname).Trim()) ? "Kunde fehlt" : null,
                        d.Brutto <= 0 ? "Betrag 0/negativ" : null,
                        d.Datum == default ? "Datum fehlt" : null,
                        IstRechnung(d) && d.ZahlungszielInTagen < 0 ? "Zahlungsziel negativ" : null,
                    }.Where(m => m != null).ToList();
                    // Only documents with at least one defect are kept.
                    return new { Beleg = d, Maengel = maengel };
                }).Where(x => x.Maengel.Count > 0).ToList();
                return JsonSerializer.Serialize(new
                {
                    pruefung, zeitraum, treffer = mitMaengel.Count,
                    belege = mitMaengel.Take(max).Select(x => new
                    {
                        belegId = x.Beleg.ID, nr = x.Beleg.Nr,
                        typ = x.Beleg.DokumentTyp, datum = x.Beleg.Datum == default ? null : x.Beleg.Datum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        maengel = x.Maengel,
                    }),
                }, Json);
            }
            // An invoice can appear both in a number case and in an amount case.
            case "doppelte":
            {
                // (1) gleiche Belegnummer mehrfach im Zeitraum
                var dublNr = rechnungen.GroupBy(d => d.Nr).Where(g => g.Key > 0 && g.Count() > 1)
                    .Select(g => new
                    {
                        grund = "gleiche Belegnummer", nr = g.Key,
                        belege = g.Select(BelegJson),
                    });
                // (2) gleicher Kunde + exakt gleicher Betrag binnen 7 Tagen
                var dublBetrag = rechnungen
                    .GroupBy(d => new { d.KundeId, d.Brutto })
                    .Select(g => new
                    {
                        g.Key,
                        Nah = g.Where(d => g.Any(o => o.ID != d.ID && (o.Datum - d.Datum).Duration() <= TimeSpan.FromDays(7))).ToList(),
                    })
                    .Where(x => x.Nah.Count > 1)
                    .Select(x => new
                    {
                        grund = "gleicher Kunde + Betrag binnen 7 Tagen",
                        kunde = (x.Nah[0].KundeVorname + " " + x.Nah[0].KundeNachname).Trim(),
                        brutto = x.Key.Brutto,
                        belege = x.Nah.Select(BelegJson),
                    });
                // Number cases come first. The limit applies to the joined list, so amount cases
                // may be cut off entirely, and treffer counts only what is kept.
                var liste = dublNr.Cast<object>().Concat(dublBetrag.Cast<object>()).Take(max).ToList();
                return JsonSerializer.Serialize(new
                {
                    pruefung, zeitraum, treffer = liste.Count,
                    hinweis = "Betrags-Dubletten sind Verdachtsfaelle (gleicher Kunde, gleicher Betrag, binnen 7 Tagen) - bitte manuell pruefen.",
                    faelle = liste,
                }, Json);
            }
            // Accounting rights are also needed here.
            case "zahlungen_abgleich":
            {
                if (!_daten.Rechte.Buchhaltung)
                    return Fehler("Keine Berechtigung fuer Buchhaltung.");
                // This selects unpaid invoices with a partial payment. For example, Brutto 100 and
                // paid 40 give differenz 60.
                var teil = rechnungen.Where(d => !d.Bezahlt && d.GesamtBezahltBetrag > 0 && d.GesamtBezahltBetrag < d.Brutto)
                    .Select(d => new
                    {
                        belegId = d.ID, nr = d.Nr, kunde = (d.KundeVorname + " " + d.KundeNachname).Trim(),
                        abweichung = "Teilzahlung offen", erwartet = d.Brutto,
                        bezahlt = d.GesamtBezahltBetrag, differenz = Math.Round(d.Brutto - d.GesamtBezahltBetrag, 2),
                    });
                // An overpayment needs to exceed the gross amount by more than 0.01, whatever the
                // Bezahlt flag says.
                var ueber = rechnungen.Where(d => d.GesamtBezahltBetrag > d.Brutto + 0.01m)
                    .Select(d => new
                    {
                        belegId = d.ID, nr = d.Nr, kunde = (d.KundeVorname + " " + d.KundeNachname).Trim(),
                        abweichung = "Ueberzahlung", erwartet = d.Brutto,
                        bezahlt = d.GesamtBezahltBetrag, differenz = Math.Round(d.GesamtBezahltBetrag - d.Brutto, 2),
                    });
                // The largest differences come first. treffer and differenzGesamt are computed
                // after truncation, so they cover only the listed cases.
                var liste = teil.Concat(ueber).OrderByDescending(x => x.differenz).Take(max).ToList();
                return JsonSerializer.Serialize(new
                {
                    pruefung, zeitraum, treffer = liste.Count,
                    differenzGesamt = liste.Sum(x => x.differenz), faelle = liste,
                }, Json);
            }
            default:
                // Any other value, including an empty one, gets this error listing the valid
                // checks.
                return Fehler("Parameter 'pruefung' muss kritisch_ueberfaellig|heute_erstellt|ungewoehnliche_rabatte|unvollstaendig|doppelte|zahlungen_abgleich sein.");
        }
    }
}
