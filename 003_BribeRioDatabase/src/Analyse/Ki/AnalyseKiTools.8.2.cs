/*
 * Read-only tools that turn stock, sales and inbound-mail data into JSON facts for an AI analysis,
 * with all arithmetic done here rather than by the model. Each tool checks a permission flag on
 * _daten.Rechte first and returns a Fehler string instead of throwing. It then clamps its numeric
 * arguments, loads data through _daten, filters, sorts and truncates it with LINQ, and serializes
 * anonymous objects with the shared Json options. The mail overview relies on three static helpers
 * for preview shortening and keyword heuristics.
 */
using System.Text.Json;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Statistik;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Werkzeuge der KI-Analyse - deterministische Fakten: Produkt/Lager-Analyse und E-Mail-Ueberblick.
/// Keine Schreibzugriffe.
/// </summary>
public sealed partial class AnalyseKiTools {
    // ---- 7) produkt_lager_analyse -------------------------------------------

    /// <summary>
    /// Lager- und Artikelfakten. Alle Berechnungen serverseitig, nicht im Modell.
    /// </summary>
    private async Task<string> ProduktLagerAnalyseAsync(JsonElement args, CancellationToken ct) {
        // Stock permission gates every analysis, so no data is loaded without it.
        if (!_daten.Rechte.Lager)
            return Fehler("Keine Berechtigung fuer Lagerdaten.");
        // A missing analyse argument becomes an empty string and ends in the default error;
        // lowercasing lets "Marge" match "marge".
        string analyse = (TryString(args, "analyse") ?? "").ToLowerInvariant();
        // Absent max gives 25; a value of 0 becomes 1 and 100 becomes 25.
        int max = Math.Clamp(TryIntOpt(args, "max") ?? 25, 1, 25);
        // Only reichweite and ladenhueter_bestand use tage; absent gives 30, and 3 becomes 7.
        int tage = Math.Clamp(TryIntOpt(args, "tage") ?? 30, 7, 365);
        // One timestamp is read so both ends of a sales window use the same instant.
        DateTime jetzt = _daten.Jetzt;

        // Stock rows are loaded once before the switch, including for an unknown analyse value.
        IReadOnlyList<Lagerbestand> bestaende = await _daten.LagerbestaendeAsync(ct);

        switch (analyse) {
            // Both cases share one query; the analyse value selects which boolean flag filters the
            // rows, and sorting by NachbestellMenge descending puts the largest reorder quantities
            // first.
            case "nachbestellen":
            case "unter_mindestbestand": {
                var liste = bestaende
                    .Where(lb => analyse == "nachbestellen" ? lb.Nachbestellungsnoetig : lb.UnterMindestBestand)
                    .OrderByDescending(lb => lb.NachbestellMenge)
                    .Take(max)
                    .Select(lb => new {
                        produktId = lb.ProduktId,
                        bezeichnung = lb.Produkt?.Bezeichnung ?? $"Artikel-ID {lb.ProduktId}",
                        artikelNr = lb.Produkt?.ArtikelNr,
                        bestand = lb.BestandMenge,
                        verfuegbar = lb.Verfuegbar,
                        meldebestand = lb.Mindestbestand,
                        effektiverMeldebestand = lb.EffektiverMeldebestand,
                        nachbestellMenge = lb.NachbestellMenge,
                        status = lb.StatusText
                    })
                    .ToList();
                // anzahl counts the list after Take, so it is never above max.
                return JsonSerializer.Serialize(new {
                    analyse,
                    anzahl = liste.Count,
                    artikel = liste,
                    hinweis = "Fakten aus aktuellen Lagerbestaenden (Meldebestand/Mindestbestand aus den Stammdaten)."
                }, Json);
            }

            // Rows without a product are skipped because the price comes from product master data;
            // filtering kapitalbindungNetto > 0 also drops products with a zero purchase price.
            case "kapitalbindung": {
                var liste = bestaende
                    .Where(lb => lb.BestandMenge > 0 && lb.Produkt is not null)
                    .Select(lb => new {
                        produktId = lb.ProduktId,
                        bezeichnung = lb.Produkt!.Bezeichnung,
                        artikelNr = lb.Produkt.ArtikelNr,
                        menge = lb.BestandMenge,
                        einkaufspreisNetto = lb.Produkt.EinkaufspreisNetto,
                        kapitalbindungNetto = Math.Round(lb.BestandMenge * lb.Produkt.EinkaufspreisNetto, 2)
                    })
                    .Where(x => x.kapitalbindungNetto > 0)
                    .OrderByDescending(x => x.kapitalbindungNetto)
                    .ToList();
                // artikelMitBestand and the total cover every qualifying item, while top lists
                // only the first max of them.
                return JsonSerializer.Serialize(new {
                    analyse,
                    artikelMitBestand = liste.Count,
                    gebundenesKapitalNetto = liste.Sum(x => x.kapitalbindungNetto),
                    top = liste.Take(max),
                    hinweis = "Kapitalbindung = Bestand x Einkaufspreis (netto) aus den STAMMDATEN, nicht der historische Einstandspreis."
                }, Json);
            }

            // Grouping by ProduktId keeps one row per product, since the margin depends only on
            // product prices. Requiring a positive sales price avoids division by zero. Example:
            // VK 100, EK 60 gives (100-60)/100*100 = 40.0; an EK above the VK yields a negative
            // margin.
            case "marge": {
                // Listenmarge aus VK/EK der Stammdaten.
                var liste = bestaende
                    .Where(lb => lb.Produkt is not null && lb.Produkt.VerkaufspreisNetto > 0)
                    .GroupBy(lb => lb.ProduktId).Select(g => g.First())
                    .Select(lb => new {
                        produktId = lb.ProduktId,
                        bezeichnung = lb.Produkt!.Bezeichnung,
                        artikelNr = lb.Produkt.ArtikelNr,
                        verkaufspreisNetto = lb.Produkt.VerkaufspreisNetto,
                        einkaufspreisNetto = lb.Produkt.EinkaufspreisNetto,
                        margeProzent = Math.Round((lb.Produkt.VerkaufspreisNetto - lb.Produkt.EinkaufspreisNetto) / lb.Produkt.VerkaufspreisNetto * 100, 1)
                    })
                    .OrderByDescending(x => x.margeProzent)
                    .Take(max)
                    .ToList();
                return JsonSerializer.Serialize(new {
                    analyse,
                    anzahl = liste.Count,
                    artikel = liste,
                    hinweis = "Marge aus VK/EK der Stammdaten (Listenmarge) - tatsaechliche Verkaufsmarge kann durch Rabatte abweichen."
                }, Json);
            }

            // Coverage needs sales figures, which are gated by the accounting permission.
            case "reichweite": {
                if (!_daten.Rechte.Buchhaltung)
                    return Fehler("Reichweite braucht Verkaufsdaten (Buchhaltungs-Berechtigung fehlt).");
                // At most 200 top sellers are fetched; products outside that set count as unsold
                // and drop out of the list.
                IReadOnlyList<TopProductDto> top = await _daten.TopProdukteAsync(jetzt.AddDays(-tage), jetzt, 200, ct);
                // Maps each product id to the quantity sold within the window.
                Dictionary<int?, decimal> jeProdukt = top.ToDictionary(p => p.ProduktId, p => p.VerkaufteMenge);
                // Stock is summed per product over all rows with positive stock, while the first
                // row supplies the label.
                var liste = bestaende
                    .Where(lb => lb.BestandMenge > 0)
                    .GroupBy(lb => lb.ProduktId)
                    .Select(g => new { Lb = g.First(), Menge = g.Sum(x => x.BestandMenge) })
                    .Select(x => {
                        var lb = x.Lb;
                        // A product absent from the sales list gets 0 sold.
                        decimal verkauft = jeProdukt.TryGetValue(lb.ProduktId, out decimal m) ? m : 0m;
                        // Coverage is stock divided by average daily sales. Example: 50 in stock,
                        // 30 sold in 30 days gives 50 / 1 = 50 days. Math.Round on decimal rounds
                        // halves to even, so 2.5 becomes 2.
                        int? reichweite = verkauft > 0
                            ? (int)Math.Round(x.Menge / (verkauft / tage))
                            : null;
                        return new {
                            produktId = lb.ProduktId,
                            bezeichnung = lb.Produkt?.Bezeichnung ?? $"Artikel-ID {lb.ProduktId}",
                            artikelNr = lb.Produkt?.ArtikelNr,
                            bestand = x.Menge,
                            verkauftImZeitraum = verkauft,
                            reichweiteTage = reichweite
                        };
                    })
                    .Where(x => x.verkauftImZeitraum > 0)
                    .OrderBy(x => x.reichweiteTage ?? int.MaxValue)
                    .Take(max)
                    .ToList();
                return JsonSerializer.Serialize(new {
                    analyse,
                    schaetzung = true,
                    berechnungsbasis = $"Verkaeufe der letzten {tage} Tage, linear fortgeschrieben",
                    anzahl = liste.Count,
                    artikel = liste,
                    hinweis = "Reichweite ist eine SCHAETZUNG (linearer Absatz); Saisonalitaet und Grossauftraege sind nicht beruecksichtigt. Artikel ohne Verkauf im Zeitraum fehlen in der Liste."
                }, Json);
            }

            // Slow movers also need sales data, so the accounting permission is checked here too.
            case "ladenhueter_bestand": {
                if (!_daten.Rechte.Buchhaltung)
                    return Fehler("Ladenhueter-Analyse braucht Verkaufsdaten (Buchhaltungs-Berechtigung fehlt).");
                // Ladenhueter-Zeitfenster: mindestens 180 Tage.
                int fensterTage = Math.Max(tage, 180);
                // Example: tage 30 widens the window to 180 days, tage 365 keeps 365; up to 200
                // slow movers are requested.
                IReadOnlyList<SalesFrequencyDto> slow = await _daten.SlowMoverAsync(jetzt.AddDays(-fensterTage), jetzt, 200, ct);
                // Stock quantities are summed per product, and the purchase price comes from the
                // first row's product, or 0 when it is missing, which makes that product's tied
                // capital 0.
                Dictionary<int, (int Menge, decimal Ek)> bestandJeProdukt = bestaende
                    .GroupBy(lb => lb.ProduktId)
                    .ToDictionary(g => g.Key, g => (Menge: g.Sum(x => x.BestandMenge), Ek: g.First().Produkt?.EinkaufspreisNetto ?? 0m));
                // A slow mover qualifies only if its product is known, at most 2 units sold in the
                // window, and positive total stock exists.
                var liste = slow
                    .Where(s => s.Produkt is not null && s.VerkaufteMenge <= 2 && bestandJeProdukt.ContainsKey(s.Produkt!.ProduktId) && bestandJeProdukt[s.Produkt.ProduktId].Menge > 0)
                    .Select(s => {
                        // The indexer is reached only for keys already confirmed by the
                        // ContainsKey check in the filter.
                        var bestand = bestandJeProdukt[s.Produkt!.ProduktId];
                        return new {
                            produktId = s.Produkt!.ProduktId,
                            bezeichnung = s.Produkt.Bezeichnung,
                            artikelNr = s.Produkt.ArtikelNr,
                            bestand = bestand.Menge,
                            einkaufspreisNetto = bestand.Ek,
                            gebundenesKapitalNetto = Math.Round(bestand.Menge * bestand.Ek, 2),
                            verkaufteMengeImFenster = s.VerkaufteMenge,
                            fensterTage
                        };
                    })
                    .OrderByDescending(x => x.gebundenesKapitalNetto)
                    .Take(max)
                    .ToList();
                // Unlike kapitalbindung, the total here sums only the listed items, at most max.
                return JsonSerializer.Serialize(new {
                    analyse,
                    fensterTage,
                    anzahl = liste.Count,
                    gebundenesKapitalNetto = liste.Sum(x => x.gebundenesKapitalNetto),
                    ladenhueter = liste,
                    hinweis = "Ladenhueter = wenig/kein Verkauf im Zeitraum bei vorhandenem Bestand; Kapital = Bestand x Stammdaten-EK."
                }, Json);
            }

            // Any other value, including an empty one, is rejected with the list of valid options.
            default:
                return Fehler("Parameter 'analyse' muss nachbestellen|unter_mindestbestand|kapitalbindung|marge|reichweite|ladenhueter_bestand sein.");
        }
    }

    // ---- 8) email_ueberblick -------------------------------------------------

    /// <summary>
    /// Eingangs-Mails des Zeitraums. Heuristik (Fragezeichen,
    /// Stichworte) = Hinweis, nicht Klassifikation.
    /// </summary>
    private async Task<string> EmailUeberblickAsync(JsonElement args, CancellationToken ct) {
        // The mail overview is gated by the customer-data permission.
        if (!_daten.Rechte.Kunden)
            return Fehler("Keine Berechtigung fuer Kundendaten.");
        // The default of 1 day means today only; at most 14 days are allowed.
        int tage = Math.Clamp(TryIntOpt(args, "tage") ?? 1, 1, 14);
        bool nurUngelesen = TryBool(args, "nurUngelesen");
        int max = Math.Clamp(TryIntOpt(args, "max") ?? 25, 1, 25);
        // Midnight of the first included day. Example: tage 1 gives today 00:00, tage 3 gives two
        // days ago at 00:00.
        DateTime stichtag = _daten.Jetzt.Date.AddDays(-(tage - 1));

        // Only the rows this call returns are considered; the date and unread filters run in
        // memory afterwards, so mails the call does not return never appear.
        IReadOnlyList<EmailReceivedModel> roh = await _daten.EmailsEingangNeuesteAsync(InlineMaxZeilen, ct);
        // Take runs after both filters, so max limits matching mails in the order the source
        // delivered them. The sender name falls back to the address, and a blank category becomes
        // null.
        var zeilen = roh
            .Where(m => m.Datum >= stichtag)
            .Where(m => !nurUngelesen || !m.IsSeen)
            .Take(max)
            .Select(m => new {
                datum = m.Datum.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                von = string.IsNullOrWhiteSpace(m.EmailFromName) ? m.EmailFrom : m.EmailFromName,
                betreff = m.Betreff,
                gelesen = m.IsSeen,
                hatAnhang = m.HasAttachments,
                kundeId = m.KundeId,
                dokumentId = m.DokumentId,
                kiKategorie = string.IsNullOrWhiteSpace(m.AiCategory) ? null : m.AiCategory,
                vorschau = Kuerzen(m.PreviewSnippet, 160),
                // HEURISTIK, kein Ergebnis einer Klassifikation:
                antwortEmpfohlen = WirktAntwortNoetig(m),
                zahlungszusageVerdacht = WirktZahlungszusage(m)
            })
            .ToList();
        // The notes separate "no mails at all" from "mails exist but none match the window or
        // filter".
        var hinweise = new List<string>();
        if (roh.Count == 0)
            hinweise.Add("Keine synchronisierten Eingangs-Mails gefunden (E-Mail-Konto/Sync pruefen).");
        if (zeilen.Count == 0 && roh.Count > 0)
            hinweise.Add($"Im Zeitraum seit {stichtag:yyyy-MM-dd} liegen keine (passenden) Mails vor.");
        // All counts are taken over the listed rows, so they are bounded by max.
        return JsonSerializer.Serialize(new {
            zeitraum = new { seit = stichtag.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), tage },
            anzahl = zeilen.Count,
            ungelesen = zeilen.Count(m => !m.gelesen),
            verknuepftMitKunde = zeilen.Count(m => m.kundeId is not null),
            verknuepftMitBeleg = zeilen.Count(m => m.dokumentId is not null),
            mails = zeilen,
            hinweis = "kundeId/dokumentId sind echte BribeRio-Verknuepfungen. 'antwortEmpfohlen' und 'zahlungszusageVerdacht' sind HEURISTIKEN aus Betreff/Vorschau - vor Aktionen Mail lesen.",
            einschraenkungen = hinweise
        }, Json);
    }

    /// <summary>
    /// Blank text returns null; otherwise the trimmed text is cut to max characters, trailing
    /// whitespace is removed, and an ellipsis is appended, so a shortened result is at most max+1
    /// characters long.
    /// </summary>
    private static string? Kuerzen(string? text, int max) {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        string t = text.Trim();
        return t.Length <= max ? t : t[..max].TrimEnd() + "…";
    }

    /// <summary>
    /// Subject and preview are joined and lowercased; a null part simply contributes nothing to the
    /// concatenation.
    /// </summary>
    private static bool WirktAntwortNoetig(EmailReceivedModel m) {
        string text = (m.Betreff + " " + m.PreviewSnippet).ToLowerInvariant();
        // Gelesene Mails nur bei Fragezeichen melden.
        if (m.IsSeen && !text.Contains('?'))
            return false;
        // An unread mail is flagged by a question mark or any key phrase. Both umlaut and
        // transliterated spellings are checked, since the input may use either.
        return text.Contains('?')
            || text.Contains("bitte um")
            || text.Contains("rueckmeldung") || text.Contains("rückmeldung")
            || text.Contains("melden sie sich")
            || text.Contains("anfrage")
            || text.Contains("angebot anfordern");
    }

    /// <summary>
    /// The read state is ignored here; substring matching lets "ueberweis" also hit "ueberweisung"
    /// and "ueberweisen".
    /// </summary>
    private static bool WirktZahlungszusage(EmailReceivedModel m) {
        string text = (m.Betreff + " " + m.PreviewSnippet).ToLowerInvariant();
        return text.Contains("ueberweis") || text.Contains("überweis")
            || text.Contains("zahlung angewiesen")
            || text.Contains("zahlen wir") || text.Contains("bezahlen wir")
            || text.Contains("zahlungszusage")
            || text.Contains("begleichen");
    }
}
