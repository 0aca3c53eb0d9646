/*
 * Answers analysis requests from the KI-Admin tools: one method serves stock and product
 * evaluations over current stock records, another summarises recent incoming e-mails. Both check
 * the relevant right in `_daten.Rechte` first and refuse with `Fehler` before any data is fetched.
 * Both read their optional arguments from the JSON arguments, clamp them to fixed ranges and
 * return a serialized anonymous object with a `hinweis` text that states how reliable the figures
 * are. The e-mail path relies on three static helpers: one shortens the preview and two guess, by
 * keyword matching, whether a mail wants an answer or promises a payment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database.Analyse.Ki
{
    /// <summary>
    /// Die analytischen KI-Tools fuer den KI-Admin-Screen: jede Rechte-Gruppe wird
    /// vor dem Datenzugriff geprueft, Ergebnisse sind fest begrenzt.
    ///
    /// Die Kapitalbindung wird aus dem AKTUELLEN Einkaufspreis (Stammdaten)
    /// berechnet, nicht aus den historischen Einstandspreisen, und die Reichweite
    /// ist eine lineare Schaetzung, die das auch so sagt.
    /// </summary>
    public sealed partial class AnalyseKiTools
    {
        // ------------------------------------------------------------ Produkte & Lager

        private async Task<string> ProduktLagerAnalyseAsync(JsonElement args, CancellationToken ct)
        {
            // The Lager right gates every branch, including the ones that need Buchhaltung as
            // well, so a caller without it gets the error before any stock is loaded.
            if (!_daten.Rechte.Lager)
            {
                return Fehler("Keine Berechtigung fuer Lagerdaten.");
            }

            // A missing or unknown `analyse` becomes a string that matches no case label, so
            // control falls out of the switch to the parameter error at the end.
            string analyse = (TryString(args, "analyse") ?? "").ToLowerInvariant();
            // Default 25, forced into 1..25: a requested max of 0 becomes 1 and 100 becomes 25.
            int max = Math.Clamp(TryIntOpt(args, "max") ?? 25, 1, 25);
            // Default 30 days, clamped to 7..365. Only the `reichweite` and `ladenhueter_bestand`
            // branches use it, and the latter raises it further.
            int tage = Math.Clamp(TryIntOpt(args, "tage") ?? 30, 7, 365);
            DateTime jetzt = _daten.Jetzt;

            // Stock is loaded once, before the switch, and every branch works on this same list.
            IReadOnlyList<BribeRio.SharedModels.Lagerbestand> bestaende = await _daten.LagerbestaendeAsync(ct);

            switch (analyse)
            {
                case "nachbestellen":
                case "unter_mindestbestand":
                    {
                        // The two case labels share this query. The filter picks positive
                        // `NachbestellMenge` for `nachbestellen` and the `UnterMindestbestand`
                        // flag otherwise. In both cases the largest shortfall comes first.
                        var zeilen = bestaende
                            .Where(lb => analyse == "nachbestellen" ? lb.NachbestellMenge > 0 : lb.UnterMindestbestand)
                            .OrderByDescending(lb => lb.NachbestellMenge)
                            .Take(max)
                            .Select(lb => new
                            {
                                produktId = lb.ProduktId,
                                bezeichnung = lb.Produkt?.Bezeichnung ?? $"Artikel-ID {lb.ProduktId}",
                                artikelNr = lb.Produkt?.ArtikelNr,
                                istBestand = lb.BestandMenge,
                                verfuegbar = lb.Verfuegbar,
                                mindestbestand = lb.Mindestbestand,
                                effektiverMelde = lb.EffektiverMeldebestand,
                                fehlmenge = lb.NachbestellMenge,
                                status = lb.StatusText,
                            })
                            .ToList();
                        return JsonSerializer.Serialize(new
                        {
                            analyse,
                            anzahl = zeilen.Count,
                            vorschlag = zeilen,
                            hinweis = "Fakten aus aktuellen Lagerbestaenden (Meldebestand/Mindestbestand aus den Stammdaten).",
                        }, Json);
                    }

                case "kapitalbindung":
                    {
                        // Rows are individual stock entries, not grouped by product. Value is
                        // stock times the current master-data purchase price, rounded to 2 places.
                        // Example: 12 units at 4.50 give 54.00. Entries without a product or with
                        // zero value are dropped.
                        var zeilen = bestaende
                            .Where(lb => lb.BestandMenge > 0 && lb.Produkt is not null)
                            .Select(lb => new
                            {
                                produktId = lb.ProduktId,
                                bezeichnung = lb.Produkt!.Bezeichnung,
                                artikelNr = lb.Produkt.ArtikelNr,
                                bestand = lb.BestandMenge,
                                einkaufspreisNetto = lb.Produkt.EinkaufspreisNetto,
                                kapitalbindungNetto = Math.Round(lb.BestandMenge * lb.Produkt.EinkaufspreisNetto, 2),
                            })
                            .Where(x => x.kapitalbindungNetto > 0)
                            .OrderByDescending(x => x.kapitalbindungNetto)
                            .ToList();
                        // `summeNetto` adds up every qualifying row, while only the first `max`
                        // rows are listed. The sum can therefore cover more articles than are
                        // shown.
                        return JsonSerializer.Serialize(new
                        {
                            analyse,
                            anzahlArtikel = zeilen.Count,
                            summeNetto = zeilen.Sum(x => x.kapitalbindungNetto),
                            topNachKapitalbindung = zeilen.Take(max),
                            hinweis = "Kapitalbindung = Bestand x Einkaufspreis (netto) aus den STAMMDATEN, nicht der historische Einstandspreis.",
                        }, Json);
                    }

                // The positive-VK filter keeps the division below from dividing by zero. Example:
                // VK 10, EK 6 gives 0.4 times `KennzahlLimitStandard`, rounded to one decimal. An
                // EK above VK yields a negative value, which sorts to the bottom.
                case "marge":
                    {
                        // Listenmarge aus dem Stammdaten-VK/EK je Artikel - EINMAL pro Produkt
                        // (ein Bestand je ProduktId ist ueblich, aber nicht garantiert: es kann
                        // je Lager einen geben).
                        var zeilen = bestaende
                            .Where(lb => lb.Produkt is not null && lb.Produkt.VerkaufspreisNetto > 0)
                            .GroupBy(lb => lb.ProduktId)
                            .Select(g => g.First())
                            .Select(lb => new
                            {
                                produktId = lb.ProduktId,
                                bezeichnung = lb.Produkt!.Bezeichnung,
                                artikelNr = lb.Produkt.ArtikelNr,
                                vkNetto = lb.Produkt.VerkaufspreisNetto,
                                ekNetto = lb.Produkt.EinkaufspreisNetto,
                                margeProzent = Math.Round((lb.Produkt.VerkaufspreisNetto - lb.Produkt.EinkaufspreisNetto)
                                    / lb.Produkt.VerkaufspreisNetto * KennzahlLimitStandard, 1),
                            })
                            .OrderByDescending(x => x.margeProzent)
                            .Take(max)
                            .ToList();
                        return JsonSerializer.Serialize(new
                        {
                            analyse,
                            anzahl = zeilen.Count,
                            vorschlag = zeilen,
                            hinweis = "Marge aus VK/EK der Stammdaten (Listenmarge) - tatsaechliche Verkaufsmarge kann durch Rabatte abweichen.",
                        }, Json);
                    }

                case "reichweite":
                    {
                        // Sales figures come from accounting data, so this branch needs the
                        // Buchhaltung right in addition to Lager.
                        if (!_daten.Rechte.Buchhaltung)
                        {
                            return Fehler("Reichweite braucht Verkaufsdaten (Buchhaltungs-Berechtigung fehlt).");
                        }
                        // Bestand / einfache Tagesrate im Fenster - KEINE Saisonalitaet, kein Trend,
                        // keine Lieferzeiten-Berechnung. Genau das haelt die Ausgabe unten offen.
                        DateTime jetztR = jetzt;
                        // Only the top 200 products by quantity sold in the window are fetched. A
                        // product outside that list counts as zero sold and is then removed by the
                        // filter below. `ToDictionary` expects each `ProduktId` at most once in
                        // this list and throws on a duplicate.
                        IReadOnlyList<BribeRio.SharedModels.Statistik.TopProductDto> top =
                            await _daten.TopProdukteAsync(jetztR.AddDays(-tage), jetztR, 200, ct);
                        var jeProdukt = top.ToDictionary(p => p.ProduktId, p => p.VerkaufteMenge);

                        // Stock is summed across all entries of a product, while the name and
                        // number come from its first entry.
                        var zeilen = bestaende
                            .Where(lb => lb.BestandMenge > 0)
                            .GroupBy(lb => lb.ProduktId)
                            .Select(g => (Lb: g.First(), Menge: g.Sum(x => x.BestandMenge)))
                            .Select(x =>
                            {
                                var lb = x.Lb;
                                decimal verkauft = jeProdukt.TryGetValue(lb.ProduktId, out decimal v) ? v : 0;
                                // Days of coverage equal stock divided by the average daily sales
                                // in the window. Example: 120 in stock and 60 sold in 30 days
                                // gives a rate of 2 per day, so 60 days. The result is rounded to
                                // an integer.
                                double? reichweite = verkauft > 0
                                    ? (double)x.Menge / ((double)verkauft / tage)
                                    : null;
                                return new
                                {
                                    produktId = lb.ProduktId,
                                    bezeichnung = lb.Produkt?.Bezeichnung ?? $"Artikel-ID {lb.ProduktId}",
                                    artikelNr = lb.Produkt?.ArtikelNr,
                                    bestand = x.Menge,
                                    verkauftImZeitraum = verkauft,
                                    reichweiteTage = reichweite.HasValue ? (int)Math.Round(reichweite.Value) : (int?)null,
                                };
                            })
                            .Where(x => x.verkauftImZeitraum > 0)
                            .OrderBy(x => x.reichweiteTage ?? int.MaxValue)
                            .Take(max)
                            .ToList();
                        // The list is ordered ascending, so the articles that run out soonest come
                        // first.
                        return JsonSerializer.Serialize(new
                        {
                            analyse,
                            schaetzung = true,
                            basis = $"Verkaeufe der letzten {tage} Tage, linear fortgeschrieben",
                            anzahl = zeilen.Count,
                            knappsteZuerst = zeilen,
                            hinweis = "Reichweite ist eine SCHAETZUNG (linearer Absatz); Saisonalitaet und Grossauftraege sind nicht beruecksichtigt. Artikel ohne Verkauf im Zeitraum fehlen in der Liste.",
                        }, Json);
                    }

                case "ladenhueter_bestand":
                    {
                        // Slow-mover data is also sales data and needs the Buchhaltung right.
                        if (!_daten.Rechte.Buchhaltung)
                        {
                            return Fehler("Ladenhueter-Analyse braucht Verkaufsdaten (Buchhaltungs-Berechtigung fehlt).");
                        }
                        // `tage` is already limited to 7..365, so the window is 180..365 days.
                        // Example: the default 30 becomes 180, and 250 stays 250.
                        int fensterTage = Math.Max(tage, 180); // mindestens 180 Tage als Ladenhueter-Zeitraum
                        // Up to 200 slow movers are requested for the window. Their order and
                        // selection come from `SlowMoverAsync`; this method only re-sorts them by
                        // tied-up capital.
                        IReadOnlyList<BribeRio.SharedModels.Statistik.SalesFrequencyDto> sp =
                            await _daten.SlowMoverAsync(jetzt.AddDays(-fensterTage), jetzt, 200, ct);

                        // Bestand (ueber alle Lager) und Stammdaten-EK je Produkt.
                        var bestandJeProdukt = bestaende
                            .GroupBy(lb => lb.ProduktId)
                            .ToDictionary(
                                g => g.Key,
                                g => new { bestand = g.Sum(x => x.BestandMenge), hk = g.First().Produkt?.EinkaufspreisNetto ?? 0m });

                        // A slow mover is kept only if it has a product id and positive summed
                        // stock. Ids without stock entries are dropped.
                        var zeilen = sp
                            .Where(x => x.ProduktId.HasValue
                                        && bestandJeProdukt.TryGetValue(x.ProduktId.Value, out var bh)
                                        && bh.bestand > 0)
                            .Select(x =>
                            {
                                // The indexer lookup finds the key because the preceding filter
                                // already confirmed it exists. The purchase price is taken from
                                // the product's first stock entry.
                                var bh = bestandJeProdukt[x.ProduktId!.Value];
                                return new
                                {
                                    produktId = x.ProduktId,
                                    bezeichnung = x.Bezeichnung,
                                    artikelNr = x.ArtikelNr,
                                    istBestand = bh.bestand,
                                    ekNetto = bh.hk,
                                    letzterVerkauf = x.LetzterVerkauf?.ToString("yyyy-MM-dd"),
                                    seitTagen = x.SeitTagen,
                                    gebundenesKapitalNetto = Math.Round(bh.bestand * bh.hk, 2),
                                };
                            })
                            .OrderByDescending(x => x.gebundenesKapitalNetto)
                            .Take(max)
                            .ToList();
                        // `zeitraumTage` reports the widened window actually queried, not the
                        // requested `tage`.
                        return JsonSerializer.Serialize(new
                        {
                            analyse,
                            zeitraumTage = fensterTage,
                            anzahl = zeilen.Count,
                            summeNetto = zeilen.Sum(x => x.gebundenesKapitalNetto),
                            kapitalDerTop = zeilen,
                            hinweis = "Ladenhueter = wenig/kein Verkauf im Zeitraum bei vorhandenem Bestand; Kapital = Bestand x Stammdaten-EK.",
                        }, Json);
                    }
            }

            return Fehler("Parameter 'analyse' muss nachbestellen|unter_mindestbestand|kapitalbindung|marge|reichweite|ladenhueter_bestand sein.");
        }

        // ------------------------------------------------------------ E-Mails

        private async Task<string> EmailUeberblickAsync(JsonElement args, CancellationToken ct)
        {
            // E-mail contents count as customer data, so the Kunden right is required.
            if (!_daten.Rechte.Kunden)
            {
                return Fehler("Keine Berechtigung fuer Kundendaten.");
            }

            // The window defaults to one day and is limited to 1..14.
            int tage = Math.Clamp(TryIntOpt(args, "tage") ?? 1, 1, 14);
            bool nurUngelesen = TryBool(args, "nurUngelesen");
            int max = Math.Clamp(TryIntOpt(args, "max") ?? 25, 1, 25);
            // The cut-off is midnight of the first day in the window. `tage` 1 means since today's
            // midnight; `tage` 3 means since midnight two days ago.
            DateTime stichtag = _daten.Jetzt.Date.AddDays(-(tage - 1));

            // Only the newest `InlineMaxZeilen` mails are loaded, and the date filter is applied
            // afterwards. Older mails beyond that count never reach the window, even if they fall
            // inside it.
            IReadOnlyList<BribeRio.SharedModels.EmailReceivedModel> neueste =
                await _daten.EmailsEingangNeuesteAsync(InlineMaxZeilen, ct);
            // The date filter and the optional unread filter run before `Take(max)`. Every count
            // in the result is computed over this capped list, so each count is at most `max`.
            var liste = neueste
                .Where(m => m.Datum >= stichtag)
                .Where(m => !nurUngelesen || !m.IsSeen)
                .Take(max)
                .Select(m => new
                {
                    datum = m.Datum.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    von = string.IsNullOrWhiteSpace(m.EmailFromName) ? m.EmailFrom : m.EmailFromName,
                    betreff = m.Betreff,
                    gelesen = m.IsSeen,
                    hatAnhang = m.HasAttachments,
                    kundeId = m.KundeId,
                    dokumentId = m.DokumentId,
                    kategorie = string.IsNullOrWhiteSpace(m.AiCategory) ? null : m.AiCategory,
                    vorschau = Kuerzen(m.PreviewSnippet, 160),
                    antwortEmpfohlen = WirktAntwortNoetig(m), // Heuristik, kein harter Fakt
                    zahlungszusageVerdacht = WirktZahlungszusage(m), // Heuristik, NIE ungeprueft versenden lassen
                })
                .ToList();

            // The first hint covers an empty mailbox sync. The second covers mails that exist but
            // none of which fall inside the window or pass the unread filter. The two conditions
            // exclude each other.
            var hinweise = new List<string>();
            if (neueste.Count == 0)
            {
                hinweise.Add("Keine synchronisierten Eingangs-Mails gefunden (E-Mail-Konto/Sync pruefen).");
            }
            if (liste.Count == 0 && neueste.Count > 0)
            {
                hinweise.Add($"Im Zeitraum seit {stichtag:yyyy-MM-dd} liegen keine (passenden) Mails vor.");
            }

            // `von` in `zeitraum` is the cut-off date in invariant culture. `tage` echoes the
            // clamped value, not the raw argument.
            return JsonSerializer.Serialize(new
            {
                zeitraum = new { von = stichtag.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), tage },
                anzahlGesamtImZeitraum = liste.Count,
                davonUngelesen = liste.Count(m => !m.gelesen),
                davonZugeordnet = liste.Count(m => m.kundeId.HasValue),
                davonInsArchiv = liste.Count(m => m.dokumentId.HasValue),
                neueste = liste,
                hinweis = "kundeId/dokumentId sind echte BribeRio-Verknuepfungen. " +
                          "'antwortEmpfohlen' und 'zahlungszusageVerdacht' sind HEURISTIKEN aus Betreff/Vorschau - vor Aktionen Mail lesen.",
                hinweise,
            }, Json);
        }

        /// <summary>
        /// Returns null for null, empty or whitespace-only text. Otherwise it trims the text and
        /// cuts it to `max` characters.
        /// </summary>
        private static string? Kuerzen(string? text, int max)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            string s = text.Trim();
            // When cut, trailing whitespace of the cut part is removed and an ellipsis is
            // appended. Example: 200 characters with max 160 become at most 160 characters plus
            // "…".
            return s.Length <= max ? s : s[..max].TrimEnd() + "…";
        }

        /// <summary>
        /// Searches subject and preview joined and lower-cased. A null subject or preview simply
        /// contributes an empty string to the concatenation.
        /// </summary>
        private static bool WirktAntwortNoetig(BribeRio.SharedModels.EmailReceivedModel m)
        {
            string t = (m.Betreff + " " + m.PreviewSnippet).ToLowerInvariant();
            // A read mail with no question mark counts as done. A read mail that contains '?'
            // still returns true, through the check below.
            if (m.IsSeen && !t.Contains('?')) // gelesen + keine offene Frage im Text = wohl erledigt
            {
                return false;
            }
            // Phrases are checked in both the ASCII transliteration and the umlaut spelling, since
            // preview text may use either.
            return t.Contains('?') || t.Contains("bitte um") || t.Contains("rueckmeldung") ||
                   t.Contains("rückmeldung") || t.Contains("melden sie sich") || t.Contains("anfrage") ||
                   t.Contains("angebot anfordern");
        }

        /// <summary>
        /// Plain substring tests on lower-cased subject and preview text. A single hit is enough,
        /// and there is no negation handling, so text such as "keine Überweisung" also matches.
        /// </summary>
        private static bool WirktZahlungszusage(BribeRio.SharedModels.EmailReceivedModel m)
        {
            string t = (m.Betreff + " " + m.PreviewSnippet).ToLowerInvariant();
            // The stems "ueberweis" and "überweis" match every word form, for example "überweisen"
            // and "Überweisung".
            return t.Contains("ueberweis") || t.Contains("überweis") || t.Contains("zahlung angewiesen") ||
                   t.Contains("zahlen wir") || t.Contains("bezahlen wir") || t.Contains("zahlungszusage") ||
                   t.Contains("begleichen");
        }
    }
}
