/*
 * Read-only tool handlers that take JSON arguments from an AI caller and return a JSON string,
 * either a result or a Fehler message. Each handler first checks a permission flag on
 * _daten.Rechte. It then reads its arguments through the Try helpers, loads records through
 * _daten, filters, sorts and caps them with LINQ, and serializes an anonymous object with the
 * shared Json options. Where a caller can request a row count, it is clamped to between 1 and 25.
 * OffenBrutto and BelegJson are shared across handlers, so open amounts and document entries look
 * the same in every tool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Services;
using BribeRio.SharedModels.Versand;

namespace BribeRio.Database.Analyse.Ki
{
    public sealed partial class AnalyseKiTools
    {
        // -------------------------------------------------- MITTEL (Daten)

        private async Task<string> Kunde360Async(JsonElement args, CancellationToken ct)
        {
            // Customer rights are enough for the base record. The document statistics further down
            // are added only when document rights are granted as well.
            if (!_daten.Rechte.Kunden) return Fehler("Keine Berechtigung fuer Kundendaten.");
            // kundeId is mandatory here, unlike the optional customer filters in the other tools.
            if (!TryInt(args, "kundeId", out var kundeId))
                return Fehler("Parameter 'kundeId' fehlt (id aus kunden_suchen).");
            var kunde = await _daten.KundeLadenAsync(kundeId, ct);
            if (kunde == null) return Fehler($"Kunde {kundeId} nicht gefunden.");

            // When the caller lacks document rights, stats stays null and only the customer block
            // carries data.
            object? stats = null;
            if (_daten.Rechte.Dokumente)
            {
                var belege = await _daten.BelegeZuKundeAsync(kundeId, ct);
                // Revenue counts only invoices that are neither cancelled nor drafts under
                // BelegentwurfRegel. belegAnzahl and the newest-ten list use all documents of
                // every type, including cancelled ones.
                var rechnungen = belege.Where(d =>
                        string.Equals(d.DokumentTyp, "Rechnung", StringComparison.OrdinalIgnoreCase)
                        && !d.Storniert && !BelegentwurfRegel.Ist(d))
                    .ToList();
                // The open amount sums OffenBrutto per invoice rather than Brutto, matching the
                // open-items tool.
                var offene = rechnungen.Where(d => !d.Bezahlt).ToList();
                stats = new
                {
                    belegAnzahl = belege.Count,
                    umsatzBrutto = rechnungen.Sum(d => d.Brutto),
                    offeneAnzahl = offene.Count,
                    offenBrutto = offene.Sum(OffenBrutto),
                    jungstedBelege = belege.OrderByDescending(d => d.Datum).Take(10)
                        .Select(BelegJson)
                };
            }
            // First and last name are joined and trimmed, so a missing part leaves no stray space.
            return JsonSerializer.Serialize(new
            {
                kunde = new
                {
                    id = kunde.ID,
                    kundenNr = kunde.KundenNr,
                    name = $"{kunde.Vorname} {kunde.Nachname}".Trim(),
                    ort = kunde.Ort,
                    email = kunde.Email
                },
                belegstatistik = stats
            }, Json);
        }

        /// <summary>
        /// tool belege: ein Datums-RANGE (halb-offen intern [von 00:00:00,
        /// bis+1 00:00:00)), hoechstens 732 Tage. Die Belegart-Auswahl laeuft
        /// ueber AnalyseKiBelegartVokabular. Absteigend nach Datum, max=25.
        /// </summary>
        private async Task<string> BelegeSuchenAsync(JsonElement args, CancellationToken ct)
        {
            if (!_daten.Rechte.Dokumente) return Fehler("Keine Berechtigung fuer Belege.");
            // Without a valid von, the window starts 24 months before today.
            if (!TryDatum(args, "von", out var von)) von = _daten.Jetzt.Date.AddMonths(-24);
            if (!TryDatum(args, "bis", out var bis)) bis = _daten.Jetzt.Date;
            // A reversed range is swapped rather than rejected.
            if (bis < von) (von, bis) = (bis, von);
            // A longer span is shortened from the start, so a 1000-day request keeps only the 732
            // days ending at bis.
            if ((bis - von).TotalDays > 732) von = bis.AddDays(-732);
            var typ = TryString(args, "typ");
            // A null typWerte means no type filter.
            var typWerte = string.IsNullOrWhiteSpace(typ)
                ? null
                : AnalyseKiBelegartVokabular.Schreibweisen(typ);
            // A non-empty typ with no known spelling is an error. The list of allowed names comes
            // from the vocabulary.
            if (!string.IsNullOrWhiteSpace(typ) && typWerte == null)
                return Fehler($"Unbekannte Belegart '{typ}'. Erlaubt: "
                              + string.Join(", ", AnalyseKiBelegartVokabular.Alle) + ".");
            var kundeId = TryIntOpt(args, "kundeId");
            var minBetrag = TryDecimalOpt(args, "minBetrag");
            var nurUnbezahlt = TryBool(args, "nurUnbezahlt");
            // If max is missing, it defaults to 25. A max of 0 becomes 1 and a max of 100 becomes
            // 25.
            var max = Math.Clamp(TryIntOpt(args, "max") ?? 25, 1, 25);
            // The upper bound is the day after bis, so documents dated on bis are included. All
            // filters run before Take, so max limits matches, not loaded rows. nurUnbezahlt also
            // drops cancelled documents and drafts.
            var satze = (await _daten.BelegeImZeitraumAsync(
                           von.Date, bis.Date.AddDays(1), ct))
                .Where(d => typWerte == null
                      || typWerte.Any(w => string.Equals(d.DokumentTyp, w, StringComparison.OrdinalIgnoreCase)))
                .Where(d => kundeId == null || d.KundeId == kundeId)
                .Where(d => minBetrag == null || d.Brutto >= minBetrag)
                .Where(d => !nurUnbezahlt || (!d.Bezahlt && !d.Storniert
                                              && !BelegentwurfRegel.Ist(d)))
                .OrderByDescending(d => d.Datum)
                .Take(max)
                .Select(BelegJson)
                .ToList();
            return JsonSerializer.Serialize(new
            {
                anzahl = satze.Count,
                belege = satze
            }, Json);
        }

        private async Task<string> OffenePostenAsync(JsonElement args, CancellationToken ct)
        {
            // Open items need bookkeeping rights, not document rights.
            if (!_daten.Rechte.Buchhaltung)
                return Fehler("Keine Berechtigung fuer Buchhaltung.");
            var nurUeberfaellig = TryBool(args, "nurUeberfaellig");
            var kundeId = TryIntOpt(args, "kundeId");
            var max = Math.Clamp(TryIntOpt(args, "max") ?? 25, 1, 25);
            // With a customer, all of that customer's documents are searched regardless of date.
            // Otherwise only two years up to tomorrow are searched, measured from the current time
            // rather than midnight.
            IReadOnlyList<Dokument> kandidaten = kundeId is { } kid
                ? await _daten.BelegeZuKundeAsync(kid, ct)
                : await _daten.BelegeImZeitraumAsync(
                    _daten.Jetzt.AddYears(-2), _daten.Jetzt.AddDays(1), ct);
            // An open item is an invoice that is not cancelled, not paid and not a draft.
            var offene = kandidaten
                .Where(d => string.Equals(d.DokumentTyp, "Rechnung", StringComparison.OrdinalIgnoreCase))
                .Where(d => !d.Storniert && !d.Bezahlt
                            && !BelegentwurfRegel.Ist(d))
                .Where(d => !nurUeberfaellig || d.IstUeberfaellig)
                .ToList();
            // Grouping uses both the id and the composed name, so one customer id with differing
            // names forms separate groups. Only the five largest open sums are kept.
            var topKunden = offene
                .GroupBy(d => new { d.KundeId, Name = $"{d.KundeVorname} {d.KundeNachname}".Trim() })
                .Select(g => new
                {
                    kundeId = g.Key.KundeId,
                    kunde = g.Key.Name,
                    anzahl = g.Count(),
                    offenBrutto = g.Sum(OffenBrutto)
                })
                .OrderByDescending(x => x.offenBrutto).Take(5).ToList();
            // The examples are the oldest due dates first, capped at max.
            var beispiele = offene
                .OrderBy(d => d.Faelligkeitsdatum)
                .Take(max)
                .Select(d => new
                {
                    id = d.ID,
                    belegNr = d.Nr,
                    kunde = $"{d.KundeVorname} {d.KundeNachname}".Trim(),
                    belegdatum = d.Datum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    brutto = d.Brutto,
                    offen = OffenBrutto(d),
                    faelligkeit = d.Faelligkeitsdatum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ueberfaellig = d.IstUeberfaellig,
                    tageUeberfaellig = d.TageUeberfaellig
                })
                .ToList();
            // anzahl and offenBrutto cover every open item, not just the examples shown.
            return JsonSerializer.Serialize(new
            {
                anzahl = offene.Count,
                offenBrutto = offene.Sum(OffenBrutto),
                topKunden,
                beispiele
            }, Json);
        }

        private async Task<string> UmsatzAnalyseAsync(JsonElement args, CancellationToken ct)
        {
            if (!_daten.Rechte.Buchhaltung)
                return Fehler("Keine Berechtigung fuer Auswertungen.");
            // Unlike the document search, both dates are required here and the span is not capped.
            if (!TryDatum(args, "von", out var von))
                return Fehler("Parameter 'von' fehlt/ungueltig (yyyy-MM-dd).");
            if (!TryDatum(args, "bis", out var bis))
                return Fehler("Parameter 'bis' fehlt/ungueltig (yyyy-MM-dd).");
            if (bis < von) (von, bis) = (bis, von);
            // Grouping defaults to kennzahlen. It is lower-cased, so values such as "Monat" still
            // match a case.
            var gruppierung = (TryString(args, "gruppierung") ?? "kennzahlen").ToLowerInvariant();
            // top defaults to 10. Only top_kunden, top_produkte and slow_mover use it.
            var top = Math.Clamp(TryIntOpt(args, "top") ?? 10, 1, 25);
            // Invariant formatting echoes the range as yyyy-MM-dd whatever the current culture is.
            var vonText = von.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var bisText = bis.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            switch (gruppierung)
            {
                // Returns totals and margin for the range as one object.
                case "kennzahlen":
                {
                    var k = await _daten.UmsatzKennzahlenAsync(von, bis, ct);
                    return JsonSerializer.Serialize(new
                    {
                        von = vonText,
                        bis = bisText,
                        netto = k.Netto,
                        brutto = k.Brutto,
                        margeNetto = k.MargeNetto,
                        margeProzent = k.MargeProzent
                    }, Json);
                }
                // Returns one row per year and month as delivered by the data layer.
                case "monat":
                {
                    var monate = await _daten.UmsatzProMonatAsync(von, bis, ct);
                    return JsonSerializer.Serialize(new
                    {
                        von = vonText,
                        bis = bisText,
                        monate = monate.Select(m => new
                        {
                            jahr = m.Jahr,
                            monat = m.Monat,
                            anzahlBelege = m.AnzahlBelege,
                            netto = m.UmsatzNetto,
                            brutto = m.UmsatzBrutto
                        })
                    }, Json);
                }
                // Customers are ranked by the data layer, with top passed as the limit.
                case "top_kunden":
                {
                    var kunden = await _daten.TopKundenAsync(von, bis, top, ct);
                    return JsonSerializer.Serialize(new
                    {
                        von = vonText,
                        bis = bisText,
                        kunden = kunden.Select(k => new
                        {
                            kundeId = k.KundeId,
                            kunde = k.KundeName,
                            anzahlBelege = k.AnzahlBelege,
                            umsatzNetto = k.UmsatzNetto
                        })
                    }, Json);
                }
                // Products are ranked by the data layer, with top passed as the limit.
                case "top_produkte":
                {
                    var produkte = await _daten.TopProdukteAsync(von, bis, top, ct);
                    return JsonSerializer.Serialize(new
                    {
                        von = vonText,
                        bis = bisText,
                        produkte = produkte.Select(p => new
                        {
                            produktId = p.ProduktId,
                            artikelNr = p.ArtikelNr,
                            bezeichnung = p.Bezeichnung,
                            menge = p.VerkaufteMenge,
                            umsatzNetto = p.UmsatzNetto
                        })
                    }, Json);
                }
                // LetzterVerkauf is nullable. In that case letzterVerkauf is written as null
                // instead of a date.
                case "slow_mover":
                {
                    var artikel = await _daten.SlowMoverAsync(von, bis, top, ct);
                    return JsonSerializer.Serialize(new
                    {
                        von = vonText,
                        bis = bisText,
                        artikel = artikel.Select(a => new
                        {
                            produktId = a.ProduktId,
                            artikelNr = a.ArtikelNr,
                            bezeichnung = a.Bezeichnung,
                            menge = a.VerkaufteMenge,
                            letzterVerkauf = a.LetzterVerkauf?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            tageSeitLetztemVerkauf = a.TageSeitLetztemVerkauf
                        })
                    }, Json);
                }
                // Any other grouping value yields an error listing the accepted values.
                default:
                    return Fehler("Parameter 'gruppierung' muss kennzahlen|monat|top_kunden|top_produkte|slow_mover sein.");
            }
        }

        private async Task<string> LagerBestandAsync(JsonElement args, CancellationToken ct)
        {
            // Stock data needs warehouse rights.
            if (!_daten.Rechte.Lager) return Fehler("Keine Berechtigung fuer Lagerdaten.");
            // artikel is matched as a case-insensitive substring of the name or the article
            // number. When Produkt is null, both fields are treated as empty strings.
            var artikel = TryString(args, "artikel");
            var nurKritisch = TryBool(args, "nurKritisch");
            var max = Math.Clamp(TryIntOpt(args, "max") ?? 25, 1, 25);
            // Critical items sort first, then larger reorder quantities, so a small max still
            // shows the most urgent rows.
            var satze = (await _daten.LagerbestaendeAsync(ct))
                .Where(l => artikel == null
                      || (l.Produkt?.Bezeichnung ?? "").Contains(artikel, StringComparison.OrdinalIgnoreCase)
                      || (l.Produkt?.ArtikelNr ?? "").Contains(artikel, StringComparison.OrdinalIgnoreCase))
                .Where(l => !nurKritisch || l.IstKritisch)
                .OrderByDescending(l => l.IstKritisch)
                .ThenByDescending(l => l.NachbestellMenge)
                .Take(max)
                .Select(l => new
                {
                    produktId = l.ProduktId,
                    // Produkt kann null sein -> ID-Fallback, damit die KI nie
                    // "null"-Namen liest
                    bezeichnung = l.Produkt?.Bezeichnung is { Length: > 0 } kb
                        ? kb
                        : $"Artikel-ID {l.ProduktId}",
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
            // anzahl is the number of rows returned after the max cap, not the number of matches.
            return JsonSerializer.Serialize(new { anzahl = satze.Count, lagerbestaende = satze }, Json);
        }

        // -------------------------------------------------- SCHWER

        private async Task<string> VersandStatusAsync(JsonElement args, CancellationToken ct)
        {
            // Shipment data needs shipping rights.
            if (!_daten.Rechte.Versand)
                return Fehler("Keine Berechtigung fuer Versanddaten.");
            // With no minTageImStatus, shipments are not filtered by age.
            var minTage = TryIntOpt(args, "minTageImStatus"); // mind. seit X Tagen im Status
            var max = Math.Clamp(TryIntOpt(args, "max") ?? 25, 1, 25);
            // Only shipments with a status code below 70 are considered. They are ordered by Id
            // and capped at InlineMaxZeilen before the age filter, so shipments past that cap are
            // never examined.
            var aktive = (await _daten.SendungenAsync(ct))
                .Where(s => s.Status < 70)
                .OrderBy(s => s.Id)
                .Take(InlineMaxZeilen)
                .ToList();
            var liste = new List<object>();
            foreach (var s in aktive)
            {
                // Each shipment costs one history query, so cancellation is checked before every
                // query.
                ct.ThrowIfCancellationRequested();
                // The latest history entry is taken, skipping null entries and delivery-forecast
                // entries (trimmed, case-insensitive). A forecast therefore does not reset the
                // time in status.
                var letzte = (await _daten.SendungHistorieAsync(s.Id, ct))
                    .Where(h => h != null
                          && !string.Equals(h.Aktion?.Trim(), AktionZustellprognose,
                                StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(h => h.Zeitstempel)
                    .FirstOrDefault();
                // Days are counted between calendar dates, so an entry from 23:59 yesterday gives
                // 1. No usable history gives null.
                int? tageImStatus = letzte == null
                    ? null
                    : (int)(_daten.Jetzt.Date - letzte.ZeitstempelLokal.Date).TotalDays;
                // A shipment without history counts as 0 days, so any minTage above 0 drops it.
                if (minTage != null && (tageImStatus ?? 0) < minTage)
                    continue;
                liste.Add(new
                {
                    sendungId = s.Id,
                    shipmentNr = s.ShipmentNr,
                    status = s.StatusText,
                    tageImStatus,
                    empfaenger = s.EmpfaengerName,
                    ort = s.EmpfaengerOrt,
                    express = s.IstExpress
                });
                // The loop stops once max shipments are collected, which saves history queries for
                // the rest.
                if (liste.Count >= max) break;
            }
            return JsonSerializer.Serialize(new { anzahl = liste.Count, sendungen = liste }, Json);
        }
    }
}
