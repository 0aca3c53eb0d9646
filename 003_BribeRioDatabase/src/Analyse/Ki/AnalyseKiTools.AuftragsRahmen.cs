/*
 * Builds pending drafts from JSON tool arguments: purchase orders, sales documents (Rechnung,
 * Angebot or Auftrag) from a file import session, and appointments or tasks. Each method first
 * checks EntwuerfeAktiv and then validates its arguments, returning a Fehler string at the first
 * failed check. It then assembles a typed draft plus label/value summary rows, registers them
 * through _entwuerfe.Anlegen and returns EntwurfErgebnis of the stored draft. The document path
 * requires that the import session already holds mappings with every uncertain match decided.
 * After creating the draft, it marks the session and writes an audit entry.
 */
using System.Globalization;
using System.Text.Json;
using BribeRio.Database.Analyse.Ki.Import;
using BribeRio.SharedModels;

namespace BribeRio.Database.Analyse.Ki;

public sealed partial class AnalyseKiTools {
    // ======================================================================================
    // ENTWURF - Bestellung. Keine direkte Schreibung - es entsteht nur ein
    // Entwurf, der erst nach Benutzerbestaetigung ausgefuehrt wird.
    // ======================================================================================
    private async Task<string> BestellungEntwerfenAsync(JsonElement args, CancellationToken ct) {
        if (!EntwuerfeAktiv) return Fehler("Entwurfs-Aktionen sind nicht verfuegbar.");
        // Purchasing and stock rights are both required, so lacking either one rejects the call.
        if (!_daten.Rechte.Einkauf || !_daten.Rechte.Lager)
            return Fehler("Keine Berechtigung fuer Einkauf/Lager.");
        // Lowercasing lets "Mindestbestand" match. A missing value becomes empty and falls through
        // to the 'positionen' branch.
        var quelle = (TryString(args, "quelle") ?? "").ToLowerInvariant();
        var positionen = new List<AnalyseKiBestellPositionEntwurf>();

        if (quelle == "mindestbestand") {
            var bestaende = await _daten.LagerbestaendeAsync(ct);
            // Only critical stock entries with a positive reorder quantity are used. When a
            // product appears in several entries, only the first entry's quantity is kept, not a
            // sum. A missing product yields price 0, so that line adds nothing to the total.
            positionen.AddRange(bestaende
                .Where(lb => lb.IstKritisch && lb.NachbestellMenge > 0)
                .GroupBy(lb => lb.ProduktId)
                .Select(g => g.First())
                .Select(lb => new AnalyseKiBestellPositionEntwurf {
                    ProduktId = lb.ProduktId,
                    ArtikelNr = lb.Produkt?.ArtikelNr ?? "",
                    Bezeichnung = lb.Produkt?.Bezeichnung ?? $"Artikel-ID {lb.ProduktId}",
                    Menge = lb.NachbestellMenge,
                    EkPreisNetto = lb.Produkt?.EinkaufspreisNetto ?? 0m
                }));
            if (positionen.Count == 0)
                return Fehler("Kein Artikel liegt unter dem Meldebestand - es gibt nichts nachzubestellen.");
        } else if (args.TryGetProperty("positionen", out var posEl) && posEl.ValueKind == JsonValueKind.Array) {
            foreach (var p in posEl.EnumerateArray()) {
                // Entries without a positive integer produktId are skipped silently and are not
                // reported back.
                if (!TryInt(p, "produktId", out var pid) || pid <= 0) continue;
                // Stammdaten-Preis ist Vorbelegung; der Benutzer kann ihn im Entwurfs-Feld ueberschreiben.
                var produkt = (await _daten.ProdukteSuchenAsync(pid.ToString(), 1, ct))
                    .FirstOrDefault(x => x.Id == pid || x.ArtikelNr == pid.ToString());
                // A missing, zero or negative quantity becomes 1, so menge -3 is drafted as 1.
                var menge = TryDecimalOpt(p, "menge") ?? 1m;
                if (menge <= 0) menge = 1m;
                // The search matches the id text against Id or ArtikelNr. If nothing matches,
                // number and description fall back to the caller's values and the price to 0.
                positionen.Add(new AnalyseKiBestellPositionEntwurf {
                    ProduktId = pid,
                    ArtikelNr = produkt?.ArtikelNr ?? TryString(p, "artikelNr") ?? "",
                    Bezeichnung = produkt?.Bezeichnung ?? TryString(p, "bezeichnung") ?? $"Artikel-ID {pid}",
                    Menge = menge,
                    EkPreisNetto = produkt?.EinkaufspreisNetto ?? 0m
                });
            }
            // Reached when the array is empty or every entry was skipped.
            if (positionen.Count == 0)
                return Fehler("Parameter 'positionen' ist leer (produktId aus produkt_suchen) - oder quelle='mindestbestand' nutzen.");
        } else {
            // A 'positionen' property that is not an array also ends here.
            return Fehler("Entweder quelle='mindestbestand' oder 'positionen' angeben.");
        }

        // LieferantId is 0 when the argument is absent.
        var entwurf = new AnalyseKiBestellungEntwurf {
            LieferantId = TryIntOpt(args, "lieferantId") ?? 0,
            LieferantName = TryString(args, "lieferantName") ?? "",
            Quelle = quelle,
            Positionen = positionen
        };
        // Example: positions 10 × 2.50 and 3 × 4.00 give 25.00 + 12.00 = 37.00 EUR.
        var summeEk = positionen.Sum(p => p.Menge * p.EkPreisNetto);
        var zeilen = new List<KeyValuePair<string, string>> {
            new("Positionen", positionen.Count.ToString()),
            new("Summe (EK netto)", $"{summeEk:0.00} EUR")
        };
        if (entwurf.LieferantName.Length > 0) zeilen.Add(new("Lieferant", entwurf.LieferantName));
        // At most five positions are listed. With 8 positions, five rows appear followed by "+3
        // weitere Positionen".
        zeilen.AddRange(positionen.Take(5)
            .Select(p => new KeyValuePair<string, string>(p.Bezeichnung, $"{p.Menge:0.##} Stk.")));
        if (positionen.Count > 5)
            zeilen.Add(new("…", $"+{positionen.Count - 5} weitere Positionen"));

        // The summary gets the below-minimum note only when the source was 'mindestbestand'.
        var voll = _entwuerfe.Anlegen(new AnalyseKiEntwurf {
            Typ = AnalyseKiEntwurfTyp.Bestellung,
            Titel = "Bestellungs-Entwurf",
            Zusammenfassung = $"Einkaufsbestellung mit {positionen.Count} Position(en), {summeEk:0.00} EUR netto"
                              + (quelle == "mindestbestand" ? " (alle Artikel unter Mindest-/Meldebestand)" : ""),
            Zeilen = zeilen,
            Bestellung = entwurf
        });
        return EntwurfErgebnis(voll);
    }

    // ======================================================================================
    // DATEI-IMPORT ABSCHLIESSEN - legt aus den Zuordnungen der Import-Sitzung
    // einen Beleg-Entwurf an; gespeichert wird erst nach Benutzerbestaetigung.
    // ======================================================================================
    private async Task<string> DateiPositionenAnlegenAsync(AiDateiImportSitzung sitzung, JsonElement args, CancellationToken ct) {
        if (!EntwuerfeAktiv) return Fehler("Entwurfs-Aktionen sind nicht verfuegbar.");
        // Mappings must already be stored on the session by the matching step.
        if (sitzung.Zuordnungen.Count == 0)
            return Fehler("Erst datei_positionen_zuordnen aufrufen.");
        if (!TryInt(args, "kundeId", out var kundeId))
            return Fehler("Parameter 'kundeId' fehlt (kunden_suchen).");
        // The customer id is mandatory and must resolve to an existing customer before anything is
        // built.
        var kunde = await _daten.KundeLadenAsync(kundeId, ct);
        if (kunde is null) return Fehler($"Kunde {kundeId} nicht gefunden.");
        // The type defaults to Rechnung and, after trimming, is compared case-sensitively, so
        // "rechnung" is rejected.
        var typ = (TryString(args, "typ") ?? "Rechnung").Trim();
        if (typ != "Rechnung" && typ != "Angebot" && typ != "Auftrag")
            return Fehler($"Unbekannter Beleg-Typ '{typ}' (Rechnung, Angebot oder Auftrag).");
        // Defaults to 'briberio'. It is trimmed and lowercased before the check.
        var preisQuelle = (TryString(args, "preisQuelle") ?? "briberio").Trim().ToLowerInvariant();
        if (preisQuelle != "datei" && preisQuelle != "briberio")
            return Fehler("preisQuelle muss 'datei' oder 'briberio' sein.");
        // Free positions stay enabled unless the property is exactly JSON false; a string "false"
        // or null keeps them on.
        var mitFreiePos = !args.TryGetProperty("nichtGefundeneAlsFreiePosition", out var frEl)
                          || frEl.ValueKind != JsonValueKind.False;

        // Offene unsichere Zuordnungen muessen erst vom Benutzer entschieden werden.
        var offen = sitzung.Zuordnungen
            .Where(z => z.BenutzerEntscheidungNoetig && !z.IstEntschieden)
            .ToList();
        // The count covers all open mappings, but the message lists at most the first ten source
        // line numbers.
        if (offen.Count > 0)
            return Fehler($"Es gibt noch {offen.Count} unsichere Produktzuordnung(en) (Zeilen "
                          + string.Join(", ", offen.Take(10).Select(o => o.QuellZeilenNr))
                          + "). Zeige dem Benutzer die Kandidaten und lege sie via "
                          + "datei_zuordnung_festlegen fest - oder als freie Position.");

        // These counters feed both the summary rows and the audit payload.
        var belegPositionen = new List<AnalyseKiBelegPosition>();
        var uebernommen = 0;
        var freieUebernommen = 0;
        var nichtUebernommen = 0;
        var ohneMenge = 0;

        // Each mapping is joined to its source row by QuellZeilenNr. A mapping without a row is
        // skipped and counted nowhere.
        foreach (var zuordnung in sitzung.Zuordnungen) {
            // Nicht uebernehmbare Positionen erscheinen im Beleg NICHT - sie werden gezaehlt
            // und im Entwurf ausgewiesen.
            var zeile = sitzung.Zeilen
                .FirstOrDefault(z => z.QuellZeilenNr == zuordnung.QuellZeilenNr);
            if (zeile is null) continue;
            // Only a missing quantity is counted in ohneMenge. Zero or negative values are also
            // set to 1 but are not counted.
            var menge = zeile.Menge ?? 1m;
            if (zeile.Menge is null) ohneMenge++;
            if (menge <= 0) menge = 1m;

            // Preis: Datei-Netto direkt; fehlt er, wird er aus Brutto und USt berechnet.
            decimal? preisNetto = zeile.PreisNetto;
            // The VAT rate is taken from the row, else the matched product, else 19. Example:
            // brutto 119 with 19 % gives 119 / 1.19 = 100.0000, rounded to four decimals.
            if (preisNetto is null && zeile.PreisBrutto is { } brutto) {
                var ust = zeile.UstProzent ?? zuordnung.ProduktUstProzent ?? 19m;
                preisNetto = Math.Round(brutto / (1m + ust / 100m), 4);
            }

            // A product chosen by the user takes precedence over the automatic match.
            var produktId = zuordnung.BenutzerProduktId ?? zuordnung.ProduktId;
            // A positive id that is not forced to a free position becomes a catalog line. A null
            // or 0 id goes to the free or skipped branches.
            if (produktId is > 0 && !zuordnung.BenutzerFreiePosition) {
                uebernommen++;
                belegPositionen.Add(new AnalyseKiBelegPosition {
                    ProduktId = produktId.Value,
                    // PreisNettoUeberschreibung nur bei preisQuelle="datei"
                    // - sonst greift der BribeRio-Stammdatenpreis.
                    PreisNettoUeberschreibung = preisQuelle == "datei"
                        ? preisNetto
                        : null,
                    Menge = menge
                });
            } else if (mitFreiePos || zuordnung.BenutzerFreiePosition) {
                // Ohne Katalogartikel - oder vom Benutzer so festgelegt - als freie Position.
                freieUebernommen++;
                // Free positions always carry the file's price and description, whatever
                // preisQuelle says.
                belegPositionen.Add(new AnalyseKiBelegPosition {
                    ProduktId = 0,
                    IstFreiePosition = true,
                    Menge = menge,
                    Bezeichnung = zeile.Bezeichnung,
                    Einheit = zeile.Einheit,
                    PreisNetto = preisNetto,
                    UstProzent = zeile.UstProzent
                });
            } else {
                // Only reached when there is no usable product, the user did not request a free
                // position, and free positions are disabled.
                nichtUebernommen++;
            }
        }

        // This can happen when every mapping lacks a row or was not taken over.
        if (belegPositionen.Count == 0)
            return Fehler("Keine uebernehmbaren Positionen vorhanden.");

        // Trimming keeps a missing first or last name from leaving a stray space.
        var zeilen = new List<KeyValuePair<string, string>> {
            new("Kunde", $"{kunde.Vorname} {kunde.Nachname}".Trim()),
            new("Belegtyp", typ),
            new("Datei", sitzung.DateiName),
            new("Positionen", belegPositionen.Count.ToString()),
            new("Davon Katalogartikel", uebernommen.ToString()),
            new("Freie Positionen", freieUebernommen.ToString()),
            new("Preisquelle", preisQuelle == "datei" ? "Preise aus der Datei" : "BribeRio-Verkaufspreise")
        };
        // Price deviations and stock warnings come from the session and are only reported as
        // counts here.
        if (sitzung.PreisAbweichungen.Count > 0)
            zeilen.Add(new("Preisabweichungen", sitzung.PreisAbweichungen.Count.ToString()));
        if (sitzung.LagerWarnungen.Count > 0)
            zeilen.Add(new("Lagerwarnungen", sitzung.LagerWarnungen.Count.ToString()));
        if (ohneMenge > 0) zeilen.Add(new("Menge fehlte (als 1 angenommen)", ohneMenge.ToString()));
        if (nichtUebernommen > 0) zeilen.Add(new("Nicht übernommen", nichtUebernommen.ToString()));

        // The title concatenates type and suffix, for example "Rechnungsentwurf aus <Dateiname>".
        var voll = _entwuerfe.Anlegen(new AnalyseKiEntwurf {
            Typ = AnalyseKiEntwurfTyp.Beleg,
            Titel = $"{typ}sentwurf aus {sitzung.DateiName}",
            Zusammenfassung = $"{typ} für {$"{kunde.Vorname} {kunde.Nachname}".Trim()}"
                              + $" mit {belegPositionen.Count} Positionen aus „{sitzung.DateiName}“",
            Zeilen = zeilen,
            Beleg = new AnalyseKiBelegEntwurf {
                Typ = typ,
                KundeId = kundeId,
                Positionen = belegPositionen
            }
        });

        // Nachweis ohne Dateiinhalt: Entwurf angelegt, noch KEIN Beleg gespeichert.
        sitzung.Status = AiImportStatus.EntwurfErstellt;
        // The status is set before the audit entry, which records only ids, choices and counts.
        _importSitzungen.Audit(sitzung, "entwurf_erstellt", new {
            entwurfId = voll.Id, typ, kundeId, preisQuelle,
            positionen = belegPositionen.Count, katalog = uebernommen, frei = freieUebernommen
        });
        return EntwurfErgebnis(voll);
    }

    // ======================================================================================
    // TERMIN
    // ======================================================================================
    private async Task<string> TerminAnlegenAsync(JsonElement args, bool istAufgabe, CancellationToken ct) {
        if (!EntwuerfeAktiv) return Fehler("Entwurfs-Aktionen sind nicht verfuegbar.");
        // The title is trimmed, so a whitespace-only title is rejected.
        var titel = (TryString(args, "titel") ?? "").Trim();
        if (titel.Length == 0) return Fehler("Parameter 'titel' fehlt.");
        if (!TryDatum(args, "datum", out var datum)) return Fehler("Parameter 'datum' fehlt/ungueltig (yyyy-MM-dd).");

        DateTime start, ende;
        bool ganztaegig = false;
        var uhrzeit = TryString(args, "uhrzeit");
        // A missing or unparsable time makes an all-day entry instead of an error.
        if (!string.IsNullOrWhiteSpace(uhrzeit) && TimeSpan.TryParse(uhrzeit!, CultureInfo.InvariantCulture, out var uhr)) {
            // Example: time 14:30 with dauerMinuten 90 gives start 14:30 and end 16:00.
            start = datum.Date + uhr;
            var dauer = TryIntOpt(args, "dauerMinuten") ?? 60;
            // The duration defaults to 60 and is clamped to 5–1440 minutes, so 2 becomes 5 and
            // 3000 becomes 1440.
            ende = start.AddMinutes(Math.Clamp(dauer, 5, 1440));
        } else {
            ganztaegig = true;
            start = datum.Date;
            // All-day spans from midnight to the following midnight.
            ende = datum.Date.AddDays(1);
        }

        int? kundeId = TryIntOpt(args, "kundeId");
        string kundenText = "";
        // The customer is optional, but a given id must resolve or the draft is refused.
        if (kundeId is not null) {
            var kunde = await _daten.KundeLadenAsync(kundeId.Value, ct);
            if (kunde is null) return Fehler($"Kunde {kundeId} nicht gefunden.");
            kundenText = $"{kunde.Vorname} {kunde.Nachname}".Trim();
        }

        // Verantwortlicher and DokumentId stay null when absent; the document id is taken as
        // given, without a lookup.
        var entwurf = new AnalyseKiTerminEntwurf {
            IstAufgabe = istAufgabe,
            Titel = titel,
            Start = start,
            Ende = ende,
            Ganztaegig = ganztaegig,
            Beschreibung = TryString(args, "beschreibung") ?? "",
            Prioritaet = TryString(args, "prioritaet") ?? "normal",
            Verantwortlicher = TryString(args, "verantwortlicher"),
            KundeId = kundeId,
            DokumentId = TryIntOpt(args, "dokumentId")
        };

        var typText = istAufgabe ? "Aufgabe" : "Termin";
        // All-day tasks show only the date, all-day appointments add "(ganztägig)", and timed
        // entries show start and end times.
        var zeilen = new List<KeyValuePair<string, string>> {
            new("Titel", titel),
            new("Datum", ganztaegig ? start.ToString("dd.MM.yyyy") + (istAufgabe ? "" : " (ganztägig)") : $"{start:dd.MM.yyyy HH:mm}–{ende:HH:mm}"),
            new("Priorität", entwurf.Prioritaet)
        };
        if (!string.IsNullOrWhiteSpace(entwurf.Verantwortlicher))
            zeilen.Add(new("Verantwortlich", entwurf.Verantwortlicher!));
        if (kundeId is not null) zeilen.Add(new("Kunde", kundenText));
        if (entwurf.DokumentId is { } did) zeilen.Add(new("Beleg", $"ID {did}"));
        if (entwurf.Beschreibung.Length > 0) zeilen.Add(new("Beschreibung", entwurf.Beschreibung));

        // istAufgabe selects both the draft type and the "Aufgabe"/"Termin" wording in title and
        // summary.
        var voll = _entwuerfe.Anlegen(new AnalyseKiEntwurf {
            Typ = istAufgabe ? AnalyseKiEntwurfTyp.Aufgabe : AnalyseKiEntwurfTyp.Termin,
            Titel = $"{typText}-Entwurf",
            Zusammenfassung = $"{typText}: „{titel}“ am {start:dd.MM.yyyy}" + (ganztaegig ? "" : $" um {start:HH:mm}"),
            Zeilen = zeilen,
            Termin = entwurf
        });
        return EntwurfErgebnis(voll);
    }
}
