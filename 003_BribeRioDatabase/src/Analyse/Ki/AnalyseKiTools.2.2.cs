/*
 * Six tool handlers of the partial AnalyseKiTools class: a customer profile, a document search,
 * open items, revenue analysis, stock levels and shipment status. Each handler first checks its
 * permission flag on _daten.Rechte and returns a Fehler message if the flag is not set. It then
 * reads its parameters from the JSON arguments through the Try helpers and loads data through
 * _daten. It filters, sorts and trims that data with LINQ. The reply is an anonymous object
 * serialized with the shared Json options, and list sizes are clamped to at most 25 rows.
 */
using System.Globalization;
using System.Text.Json;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Statistik;
using BribeRio.SharedModels.Versand;

namespace BribeRio.Database.Analyse.Ki;

public sealed partial class AnalyseKiTools
{
    // ---------- kunden_360(kundeId) ----------
    private async Task<string> Kunde360Async(JsonElement args, CancellationToken ct)
    {
        if (!_daten.Rechte.Kunden) return Fehler("Keine Berechtigung fuer Kundendaten.");
        // kundeId is mandatory here and has no default, so a missing or unparsable value ends the
        // call before any data is loaded.
        if (!TryInt(args, "kundeId", out var kundeId)) return Fehler("Parameter 'kundeId' fehlt (id aus kunden_suchen).");

        var kunde = await _daten.KundeLadenAsync(kundeId, ct);
        if (kunde == null) return Fehler($"Kunde {kundeId} nicht gefunden.");

        // Without the Dokumente right, belege stays null and only the customer block is filled.
        object? belege = null;
        if (_daten.Rechte.Dokumente)
        {
            var alle = await _daten.BelegeZuKundeAsync(kundeId, ct);
            // Only non-cancelled invoices go into the gross total. The count below uses the same
            // invoices, so it matches the number of summed invoices.
            var rechnungen = alle.Where(d => d.DokumentTyp.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) && !d.Storniert).ToList();
            // Open invoices are a subset of the non-cancelled invoices, so offenAnzahl never
            // exceeds rechnungenAnzahl. Their sum uses OffenBrutto per invoice instead of the full
            // Brutto.
            var offen = rechnungen.Where(d => !d.Bezahlt).ToList();
            // letzte is taken from alle rather than from rechnungen, so the ten newest entries can
            // include cancelled documents and other document types that the totals leave out.
            belege = new
            {
                rechnungenAnzahl = rechnungen.Count,
                rechnungenBruttoSumme = rechnungen.Sum(d => d.Brutto),
                offenAnzahl = offen.Count,
                offenBruttoSumme = offen.Sum(OffenBrutto),
                letzte = alle.OrderByDescending(d => d.Datum).Take(10).Select(BelegJson)
            };
        }

        return JsonSerializer.Serialize(new
        {
            kunde = new { id = kunde.ID, kundenNr = kunde.KundenNr, name = $"{kunde.Vorname} {kunde.Nachname}".Trim(), ort = kunde.Ort, email = kunde.Email },
            belege
        }, Json);
    }

    // ---------- belege_suchen(von, bis, typ?, kundeId?, minBetrag?, nurUnbezahlt?, max?) ----------
    private async Task<string> BelegeSuchenAsync(JsonElement args, CancellationToken ct)
    {
        if (!_daten.Rechte.Dokumente) return Fehler("Keine Berechtigung fuer Belege.");
        // Missing dates default to a window from 24 months ago up to today, both based on
        // _daten.Jetzt.
        if (!TryDatum(args, "von", out var von)) von = _daten.Jetzt.Date.AddMonths(-24);
        if (!TryDatum(args, "bis", out var bis)) bis = _daten.Jetzt.Date;
        // Reversed bounds are swapped rather than rejected.
        if (bis < von) (von, bis) = (bis, von);
        // The span is capped at 732 days by moving von forward. A 1000-day request keeps bis and
        // starts 732 days before it.
        if ((bis - von).TotalDays > 732) von = bis.AddDays(-732);

        var typ = TryString(args, "typ");
        // The requested type is mapped to its accepted spellings through the vocabulary. A null
        // result for a non-blank typ means the type is unknown and is reported at once.
        IReadOnlyList<string>? typWerte = string.IsNullOrWhiteSpace(typ)
            ? null
            : AnalyseKiBelegartVokabular.Schreibweisen(typ!);
        if (!string.IsNullOrWhiteSpace(typ) && typWerte == null)
            return Fehler($"Unbekannte Belegart '{typ}'. Erlaubt: {string.Join(", ", AnalyseKiBelegartVokabular.Alle)}.");
        var kundeId = TryIntOpt(args, "kundeId");
        var minBetrag = TryDecimalOpt(args, "minBetrag");
        var nurUnbezahlt = TryBool(args, "nurUnbezahlt");
        // max defaults to 25 and is clamped to 1..25, so 0 becomes 1 and 100 becomes 25.
        var max = Math.Clamp(TryIntOpt(args, "max") ?? 25, 1, 25);

        // The end passed is the day after bis, and both bounds are cut to whole days.
        var alle = await _daten.BelegeImZeitraumAsync(von.Date, bis.Date.AddDays(1), ct);
        // Any of the accepted spellings matches the document type, ignoring case.
        var liste = alle
            .Where(d => typWerte == null || typWerte.Any(w => d.DokumentTyp.Equals(w, StringComparison.OrdinalIgnoreCase)))
            .Where(d => !kundeId.HasValue || d.KundeId == kundeId.Value)
            .Where(d => !minBetrag.HasValue || d.Brutto >= minBetrag.Value)
            .Where(d => !nurUnbezahlt || (!d.Bezahlt && !d.Storniert))
            .OrderByDescending(d => d.Datum)
            .Take(max)
            .Select(BelegJson)
            .ToList();

        // anzahl counts the rows after Take(max), not every document that matched the filters.
        return JsonSerializer.Serialize(new { anzahl = liste.Count, positionen = liste }, Json);
    }

    // ---------- offene_posten(nurUeberfaellig?, kundeId?, max?) ----------
    private async Task<string> OffenePostenAsync(JsonElement args, CancellationToken ct)
    {
        if (!_daten.Rechte.Buchhaltung) return Fehler("Keine Berechtigung fuer Buchhaltung.");
        var nurUeberfaellig = TryBool(args, "nurUeberfaellig");
        var kundeId = TryIntOpt(args, "kundeId");
        // max is clamped the same way as in belege_suchen, to 1..25 with a default of 25.
        var max = Math.Clamp(TryIntOpt(args, "max") ?? 25, 1, 25);

        // With a kundeId, all of that customer's documents are loaded regardless of date. Without
        // one, the window covers two years back from Jetzt up to one day ahead, including the time
        // of day.
        var belege = kundeId.HasValue
            ? await _daten.BelegeZuKundeAsync(kundeId.Value, ct)
            : await _daten.BelegeImZeitraumAsync(_daten.Jetzt.AddYears(-2), _daten.Jetzt.AddDays(1), ct);

        // Only non-cancelled, unpaid invoices count as open, optionally narrowed to those flagged
        // as overdue.
        var offen = belege
            .Where(d => d.DokumentTyp.Equals("Rechnung", StringComparison.OrdinalIgnoreCase))
            .Where(d => !d.Storniert && !d.Bezahlt)
            .Where(d => !nurUeberfaellig || d.IstUeberfaellig)
            .ToList();

        // The grouping key includes the composed name as well as KundeId, so one id stored with
        // different names yields separate groups. Only the five groups with the largest open
        // amount are kept.
        var nachKunde = offen.GroupBy(d => new { d.KundeId, Name = $"{d.KundeVorname} {d.KundeNachname}".Trim() })
            .Select(g => new { kundeId = g.Key.KundeId, kunde = g.Key.Name, offeneRechnungen = g.Count(), offenBrutto = g.Sum(OffenBrutto) })
            .OrderByDescending(x => x.offenBrutto)
            .Take(5)
            .ToList();

        // The listing puts the oldest due date first, so the most pressing invoices appear within
        // the max limit.
        var liste = offen.OrderBy(d => d.Faelligkeitsdatum).Take(max)
            .Select(d => new
            {
                id = d.ID,
                dokumentnummer = d.Nr,
                kunde = $"{d.KundeVorname} {d.KundeNachname}".Trim(),
                datum = d.Datum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                brutto = d.Brutto,
                offen = OffenBrutto(d),
                faelligkeit = d.Faelligkeitsdatum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ueberfaellig = d.IstUeberfaellig,
                tageUeberfaellig = d.TageUeberfaellig
            })
            .ToList();

        // anzahlOffen and summeOffenBrutto cover every open invoice, not just the rows returned in
        // rechnungen.
        return JsonSerializer.Serialize(new
        {
            anzahlOffen = offen.Count,
            summeOffenBrutto = offen.Sum(OffenBrutto),
            topKunden = nachKunde,
            rechnungen = liste
        }, Json);
    }

    // ---------- umsatz_analyse(von, bis, gruppierung, top?) ----------
    private async Task<string> UmsatzAnalyseAsync(JsonElement args, CancellationToken ct)
    {
        if (!_daten.Rechte.Buchhaltung) return Fehler("Keine Berechtigung fuer Auswertungen.");
        // Both dates are required here, unlike belege_suchen. No limit is placed on the span.
        if (!TryDatum(args, "von", out var von)) return Fehler("Parameter 'von' fehlt/ungueltig (yyyy-MM-dd).");
        if (!TryDatum(args, "bis", out var bis)) return Fehler("Parameter 'bis' fehlt/ungueltig (yyyy-MM-dd).");
        if (bis < von) (von, bis) = (bis, von);

        // gruppierung defaults to kennzahlen and is lower-cased, so the case of the argument does
        // not matter.
        var gruppierung = (TryString(args, "gruppierung") ?? "kennzahlen").ToLowerInvariant();
        // top defaults to 10, is clamped to 1..25 and is used only by top_kunden, top_produkte and
        // slow_mover.
        var top = Math.Clamp(TryIntOpt(args, "top") ?? 10, 1, 25);
        // The bounds are echoed back in invariant yyyy-MM-dd form in every branch.
        var vonText = von.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var bisText = bis.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        switch (gruppierung)
        {
            case "kennzahlen":
            {
                // The key-figure branch passes the dates through unchanged and returns net and
                // gross revenue plus margin.
                var k = await _daten.UmsatzKennzahlenAsync(von, bis, ct);
                return JsonSerializer.Serialize(new
                {
                    von = vonText, bis = bisText,
                    umsatzNetto = k.Netto, umsatzBrutto = k.Brutto,
                    margeNetto = k.MargeNetto, margeProzent = k.MargeProzent
                }, Json);
            }
            case "monat":
            {
                var monate = await _daten.UmsatzProMonatAsync(von, bis, ct);
                return JsonSerializer.Serialize(new
                {
                    von = vonText, bis = bisText,
                    monate = monate.Select(m => new { jahr = m.Jahr, monat = m.Monat, belege = m.AnzahlBelege, netto = m.UmsatzNetto, brutto = m.UmsatzBrutto })
                }, Json);
            }
            case "top_kunden":
            {
                var kunden = await _daten.TopKundenAsync(von, bis, top, ct);
                return JsonSerializer.Serialize(new
                {
                    von = vonText, bis = bisText,
                    topKunden = kunden.Select(k => new { kundeId = k.KundeId, kunde = k.KundeName, belege = k.AnzahlBelege, netto = k.UmsatzNetto })
                }, Json);
            }
            // top_produkte and slow_mover share the same product fields. slow_mover also adds the
            // last sale date and the days since it.
            case "top_produkte":
            {
                var produkte = await _daten.TopProdukteAsync(von, bis, top, ct);
                return JsonSerializer.Serialize(new
                {
                    von = vonText, bis = bisText,
                    topProdukte = produkte.Select(p => new { produktId = p.ProduktId, artikelNr = p.ArtikelNr, bezeichnung = p.Bezeichnung, menge = p.VerkaufteMenge, netto = p.UmsatzNetto })
                }, Json);
            }
            case "slow_mover":
            {
                var slow = await _daten.SlowMoverAsync(von, bis, top, ct);
                return JsonSerializer.Serialize(new
                {
                    von = vonText, bis = bisText,
                    slowMover = slow.Select(a => new { produktId = a.ProduktId, artikelNr = a.ArtikelNr, bezeichnung = a.Bezeichnung, menge = a.VerkaufteMenge, letzterVerkauf = a.LetzterVerkauf?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), tageSeitLetztemVerkauf = a.TageSeitLetztemVerkauf })
                }, Json);
            }
            // An unknown grouping value returns an error that lists the accepted values.
            default:
                return Fehler("Parameter 'gruppierung' muss kennzahlen|monat|top_kunden|top_produkte|slow_mover sein.");
        }
    }

    // ---------- lager_bestand(artikel?, nurKritisch?, max?) ----------
    private async Task<string> LagerBestandAsync(JsonElement args, CancellationToken ct)
    {
        if (!_daten.Rechte.Lager) return Fehler("Keine Berechtigung fuer Lagerdaten.");
        // The artikel filter is a case-insensitive substring match on either the product name or
        // the article number. A missing product counts as empty text.
        var filter = TryString(args, "artikel");
        var nurKritisch = TryBool(args, "nurKritisch");
        var max = Math.Clamp(TryIntOpt(args, "max") ?? 25, 1, 25);

        var alle = await _daten.LagerbestaendeAsync(ct);
        // Critical items sort first, then those with the largest reorder quantity. Rows without a
        // product name are labelled with their product id.
        var liste = alle
            .Where(l => string.IsNullOrWhiteSpace(filter)
                        || (l.Produkt?.Bezeichnung ?? "").Contains(filter!, StringComparison.OrdinalIgnoreCase)
                        || (l.Produkt?.ArtikelNr ?? "").Contains(filter!, StringComparison.OrdinalIgnoreCase))
            .Where(l => !nurKritisch || l.IstKritisch)
            .OrderByDescending(l => l.IstKritisch).ThenByDescending(l => l.NachbestellMenge)
            .Take(max)
            .Select(l => new
            {
                produktId = l.ProduktId,
                bezeichnung = l.Produkt?.Bezeichnung is { Length: > 0 } b ? b : $"Artikel-ID {l.ProduktId}",
                artikelNr = l.Produkt?.ArtikelNr,
                bestand = l.BestandMenge,
                reserviert = l.ReserviertMenge,
                verfuegbar = l.Verfuegbar,
                meldebestand = l.EffektiverMeldebestand,
                kritisch = l.IstKritisch,
                nachbestellen = l.NachbestellMenge,
                status = l.StatusText
            })
            .ToList();

        return JsonSerializer.Serialize(new { anzahl = liste.Count, artikel = liste }, Json);
    }

    // ---------- versand_status(minTageImStatus?, max?) ----------
    private async Task<string> VersandStatusAsync(JsonElement args, CancellationToken ct)
    {
        if (!_daten.Rechte.Versand) return Fehler("Keine Berechtigung fuer Versanddaten.");
        var minTage = TryIntOpt(args, "minTageImStatus");
        var max = Math.Clamp(TryIntOpt(args, "max") ?? 25, 1, 25);

        var alle = await _daten.SendungenAsync(ct);
        // Shipments whose status value lies below Zugestellt count as still in transit. They are
        // ordered by Id and cut to InlineMaxZeilen before the age filter runs, so the reply can
        // hold fewer than max rows even when more qualifying shipments exist.
        var aktuell = alle.Where(s => (int)s.Status < (int)ShipmentStatus.Zugestellt).OrderBy(s => s.Id).Take(InlineMaxZeilen).ToList();
        var liste = new List<object>();
        foreach (var s in aktuell)
        {
            // Each shipment triggers its own history query, so cancellation is checked before
            // every query.
            ct.ThrowIfCancellationRequested();
            var historie = await _daten.SendungHistorieAsync(s.Id, ct);
            // Ohne Historieneintrag ist das Alter unbestimmbar (null).
            int? tageImStatus = historie.Count == 0
                ? null
                : (int)(_daten.Jetzt.Date - historie.OrderByDescending(h => h.Zeitstempel).First().Zeitstempel.Date).TotalDays;
            // A missing age counts as 0. With minTageImStatus above 0, shipments without history
            // are therefore skipped, while 0 or a negative value keeps them.
            if (minTage.HasValue && (tageImStatus ?? 0) < minTage.Value) continue;
            liste.Add(new { id = s.Id, sendungsNr = s.ShipmentNr, status = s.StatusText, tageImStatus, empfaenger = s.EmpfaengerName, ort = s.EmpfaengerOrt, express = s.IstExpress });
            // The loop stops once max rows have been collected, which saves further history
            // queries.
            if (liste.Count >= max) break;
        }
        return JsonSerializer.Serialize(new { anzahl = liste.Count, sendungen = liste }, Json);
    }
}
