/*
 * Builds reviewable drafts from assistant tool arguments: a purchase order and a customer document
 * made from an analysed import file. Each method checks the draft switch and its preconditions,
 * collects positions, adds summary rows for display, and passes an AnalyseKiEntwurf to
 * LegeEntwurfAnAsync. It then returns the EntwurfErgebnis of the stored entry. The document draft
 * reads the mappings of an AiDateiImportSitzung, so the mapping step must run first. Only after
 * the draft is created does it mark the session status and write an audit entry.
 */
using System.Text.Json;
using BribeRio.Database.Analyse.Ki.Import;
using BribeRio.SharedModels;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Entwurfs-Tools: legen einen Entwurf an, den der Mensch prüft und freigibt. Ausgeführt wird
/// hier nichts – das Anlegen ist die einzige Schreiboperation.
/// </summary>
public sealed partial class AnalyseKiTools
{
    #region Bestellungs-Entwurf

    /// <summary>
    /// Entwurf einer Einkaufsbestellung – entweder aus dem Mindestbestand (alle Artikel unter
    /// Mindest-/Meldebestand) oder aus einer vom Assistenten vorgeschlagenen Liste
    /// (<c>produkt_suchen</c> → dieser Entwurf).
    /// </summary>
    private async Task<string> BestellungEntwerfenAsync(JsonElement args, CancellationToken ct)
    {
        // Every guard returns the Fehler string instead of throwing, so the assistant receives a
        // readable reason and nothing is created.
        if (!EntwuerfeAktiv)
            return Fehler("Entwurfs-Aktionen sind nicht verfuegbar.");
        if (!_daten.Rechte.Einkauf || !_daten.Rechte.Lager)
            return Fehler("Keine Berechtigung fuer Einkauf/Lager.");

        // A missing quelle becomes an empty string and falls through to the positionen branch.
        // Lowercasing means "Mindestbestand" also selects the stock-based path.
        string quelle = (TryString(args, "quelle") ?? "").ToLowerInvariant();
        var positionen = new List<AnalyseKiBestellPositionEntwurf>();

        if (quelle == "mindestbestand")
        {
            var lb = await _daten.LagerbestaendeAsync(ct);
            // Only critical entries with a positive reorder quantity are kept, and GroupBy/First
            // keeps one entry per product. Example: if product 7 appears twice with
            // NachbestellMenge 5 and 3, the position gets 5. A missing Produkt yields price 0, so
            // that line adds nothing to the sum.
            positionen.AddRange(lb
                .Where(x => x.IstKritisch && x.NachbestellMenge > 0)
                .GroupBy(x => x.ProduktId)
                .Select(g => g.First())
                .Select(x => new AnalyseKiBestellPositionEntwurf
                {
                    ProduktId = x.ProduktId,
                    ArtikelNr = x.Produkt?.ArtikelNr ?? "",
                    Bezeichnung = x.Produkt?.Bezeichnung ?? $"Artikel-ID {x.ProduktId}",
                    Menge = x.NachbestellMenge,
                    EkPreisNetto = x.Produkt?.EinkaufspreisNetto ?? 0m,
                }));
            if (positionen.Count == 0)
                return Fehler("Kein Artikel liegt unter dem Meldebestand - es gibt nichts nachzubestellen.");
        }
        else if (args.TryGetProperty("positionen", out var pos) && pos.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in pos.EnumerateArray())
            {
                // Entries without a positive produktId are skipped silently. If all of them are
                // skipped, the empty check below reports the error.
                if (!TryInt(p, "produktId", out int pid) || pid <= 0)
                    continue;
                // The product is looked up by the id as text, and only a hit whose Id equals pid
                // is used. Without such a hit, ArtikelNr and Bezeichnung come from the arguments
                // and the price falls back to 0.
                var treffer = await _daten.ProdukteSuchenAsync(pid.ToString(), 1, ct);
                var prod = treffer.FirstOrDefault(x => x.Id == pid);
                // A missing, zero or negative menge becomes 1. For example, -2 is ordered as 1.
                decimal menge = TryDecimalOpt(p, "menge") ?? 1m;
                if (menge <= 0) menge = 1m;
                positionen.Add(new AnalyseKiBestellPositionEntwurf
                {
                    ProduktId = pid,
                    ArtikelNr = prod?.ArtikelNr ?? TryString(p, "artikelNr") ?? "",
                    Bezeichnung = prod?.Bezeichnung ?? TryString(p, "bezeichnung") ?? $"Artikel-ID {pid}",
                    Menge = menge,
                    EkPreisNetto = prod?.EinkaufspreisNetto ?? 0m,
                });
            }
            if (positionen.Count == 0)
                return Fehler("Parameter 'positionen' ist leer (produktId aus produkt_suchen) - oder quelle='mindestbestand' nutzen.");
        }
        else
        {
            return Fehler("Entweder quelle='mindestbestand' oder 'positionen' angeben.");
        }

        // Without lieferantId the draft carries supplier 0. Without lieferantName the supplier row
        // is omitted from the summary.
        var entwurf = new AnalyseKiBestellungEntwurf
        {
            LieferantId = TryIntOpt(args, "lieferantId") ?? 0,
            LieferantName = TryString(args, "lieferantName") ?? "",
            Quelle = quelle,
            Positionen = positionen,
        };

        // The net purchase total is quantity times unit price. Example: 3 × 2.50 + 10 × 0.40 =
        // 11.50, shown as "11.50 EUR".
        var summe = positionen.Sum(p => p.Menge * p.EkPreisNetto);
        var zeilen = new List<KeyValuePair<string, string>>
        {
            new("Positionen", positionen.Count.ToString()),
            new("Summe (EK netto)", $"{summe:0.00} EUR"),
        };
        if (entwurf.LieferantName.Length > 0) zeilen.Add(new("Lieferant", entwurf.LieferantName));
        // Only the first five positions get their own row. With 8 positions, five rows are
        // followed by "…" with "+3 weitere Positionen".
        zeilen.AddRange(positionen.Take(5).Select(p => new KeyValuePair<string, string>(p.Bezeichnung, $"{p.Menge:0.##} Stk.")));
        if (positionen.Count > 5) zeilen.Add(new("…", $"+{positionen.Count - 5} weitere Positionen"));

        var eintrag = await LegeEntwurfAnAsync(new AnalyseKiEntwurf
        {
            Typ = AnalyseKiEntwurfTyp.Bestellung,
            Titel = "Bestellungs-Entwurf",
            Zusammenfassung = $"Einkaufsbestellung mit {positionen.Count} Position(en), {summe:0.00} EUR netto"
                              + (quelle == "mindestbestand" ? " (alle Artikel unter Mindest-/Meldebestand)" : ""),
            Zeilen = zeilen,
            Bestellung = entwurf,
        }, ct);
        return EntwurfErgebnis(eintrag);
    }

    #endregion

    #region Beleg aus Datei

    /// <summary>
    /// Entwurf eines Belegs (Rechnung, Angebot oder Auftrag) für einen Kunden aus der analysierten
    /// Datei: zugeordnete Zeilen als Katalogartikel, Preise aus der Datei optional als
    /// Überschreibung, nicht zugeordnete Zeilen als freie Positionen.
    /// </summary>
    private async Task<string> BelegAusDateiEntwerfenAsync(AiDateiImportSitzung s, JsonElement args, CancellationToken ct)
    {
        if (!EntwuerfeAktiv)
            return Fehler("Entwurfs-Aktionen sind nicht verfuegbar.");
        // Without mappings from datei_positionen_zuordnen there is nothing to convert, so the
        // method stops before loading the customer.
        if (s.Zuordnungen.Count == 0)
            return Fehler("Erst datei_positionen_zuordnen aufrufen.");
        if (!TryInt(args, "kundeId", out int kundeId))
            return Fehler("Parameter 'kundeId' fehlt (kunden_suchen).");

        var kunde = await _daten.KundeLadenAsync(kundeId, ct);
        if (kunde == null)
            return Fehler($"Kunde {kundeId} nicht gefunden.");

        // The type check is case-sensitive after trimming, so "rechnung" is rejected. preisQuelle
        // is lowercased, so "Datei" is accepted.
        string typ = (TryString(args, "typ") ?? "Rechnung").Trim();
        if (typ != "Rechnung" && typ != "Angebot" && typ != "Auftrag")
            return Fehler($"Unbekannter Beleg-Typ '{typ}' (Rechnung, Angebot oder Auftrag).");
        string preisQuelle = (TryString(args, "preisQuelle") ?? "briberio").Trim().ToLowerInvariant();
        if (preisQuelle != "datei" && preisQuelle != "briberio")
            return Fehler("preisQuelle muss 'datei' oder 'briberio' sein.");

        bool zeileAlsFreiePosition = true;
        // Only an explicit JSON false turns free positions off. An absent value, true, or any
        // other value keeps the default.
        if (args.TryGetProperty("nichtGefundeneAlsFreiePosition", out var nf) && nf.ValueKind == JsonValueKind.False)
            zeileAlsFreiePosition = false;
        // Uncertain mappings the user has not yet decided block the draft. The message lists at
        // most ten of their source line numbers.
        var aufgaben = s.Zuordnungen.Where(z => z.BenutzerEntscheidungNoetig && !z.IstEntschieden).ToList();
        if (aufgaben.Count > 0)
            return Fehler($"Es gibt noch {aufgaben.Count} unsichere Produktzuordnung(en) (Zeilen {string.Join(", ", aufgaben.Take(10).Select(o => o.QuellZeilenNr))}). Zeige dem Benutzer die Kandidaten und lege sie via datei_zuordnung_festlegen fest - oder als freie Position.");

        var positionen = new List<AnalyseKiBelegPosition>();
        int uebernommen = 0; int frei = 0; int nichtUebernommen = 0; int fehlendeMengen = 0;
        foreach (var zuordnung in s.Zuordnungen)
        {
            // Mappings are joined to file lines by QuellZeilenNr. A mapping without a matching
            // line is skipped and not counted in any tally.
            var zeile = s.Zeilen.FirstOrDefault(z => z.QuellZeilenNr == zuordnung.QuellZeilenNr);
            if (zeile == null) continue;
            // A missing quantity becomes 1 and is counted for the summary row. A zero or negative
            // quantity also becomes 1 but is not counted.
            decimal menge = zeile.Menge ?? 1m;
            if (zeile.Menge == null) fehlendeMengen++;
            if (menge <= 0) menge = 1m;
            decimal? preisNetto = zeile.PreisNetto;
            // Without a net price, the net is derived from the gross using the line's VAT rate,
            // then the product's rate, then 19. Example: 119 at 19% gives 119 / 1.19 = 100.0000,
            // rounded to four decimals.
            if (preisNetto == null && zeile.PreisBrutto is { } br)
            {
                decimal ustProzent = zeile.UstProzent ?? zuordnung.ProduktUstProzent ?? 19m;
                preisNetto = Math.Round(br / (1m + ustProzent / 100m), 4);
            }
            // A product chosen by the user overrides the automatically matched one.
            // BenutzerFreiePosition forces the free-position branch even when a product id exists.
            int? produktId = zuordnung.BenutzerProduktId ?? zuordnung.ProduktId;
            // Catalog positions pass the file price as an override only when preisQuelle is
            // "datei"; otherwise the override stays null.
            if (produktId is > 0 and var pid && !zuordnung.BenutzerFreiePosition)
            {
                uebernommen++;
                positionen.Add(new AnalyseKiBelegPosition
                {
                    ProduktId = pid,
                    Menge = menge,
                    PreisNettoUeberschreibung = preisQuelle == "datei" ? preisNetto : null,
                });
                continue;
            }
            // Free positions keep the file's description, unit, net price and VAT rate with
            // ProduktId 0. Lines that fit neither branch are only counted as not taken over.
            if (zeileAlsFreiePosition || zuordnung.BenutzerFreiePosition)
            {
                frei++;
                positionen.Add(new AnalyseKiBelegPosition
                {
                    ProduktId = 0,
                    IstFreiePosition = true,
                    Menge = menge,
                    Bezeichnung = zeile.Bezeichnung,
                    Einheit = zeile.Einheit,
                    PreisNetto = preisNetto,
                    UstProzent = zeile.UstProzent,
                });
            }
            else
            {
                nichtUebernommen++;
            }
        }
        if (positionen.Count == 0) return Fehler("Keine uebernehmbaren Positionen vorhanden.");

        // Trim removes the stray space when first or last name is empty.
        string kundeName = $"{kunde.Vorname} {kunde.Nachname}".Trim();
        var zeilen = new List<KeyValuePair<string, string>>
        {
            new("Kunde", kundeName),
            new("Belegtyp", typ),
            new("Datei", s.DateiName),
        };
        zeilen.Add(new("Positionen", positionen.Count.ToString()));
        zeilen.Add(new("Davon Katalogartikel", uebernommen.ToString()));
        zeilen.Add(new("Freie Positionen", frei.ToString()));
        zeilen.Add(new("Preisquelle", preisQuelle == "datei" ? "Preise aus der Datei" : "BribeRio-Verkaufspreise"));
        if (s.PreisAbweichungen.Count > 0)
            zeilen.Add(new("Preisabweichungen", s.PreisAbweichungen.Count.ToString()));
        if (s.LagerWarnungen.Count > 0)
            zeilen.Add(new("Lagerwarnungen", s.LagerWarnungen.Count.ToString()));
        if (fehlendeMengen > 0) zeilen.Add(new("Menge fehlte (als 1 angenommen)", fehlendeMengen.ToString()));
        if (nichtUebernommen > 0) zeilen.Add(new("Nicht übernommen", nichtUebernommen.ToString()));

        var eintrag = await LegeEntwurfAnAsync(new AnalyseKiEntwurf
        {
            Typ = AnalyseKiEntwurfTyp.Beleg,
            Titel = $"{typ}sentwurf aus {s.DateiName}",
            Zusammenfassung = $"{typ} für {kundeName} mit {positionen.Count} Positionen aus „{s.DateiName}“",
            Zeilen = zeilen,
            Beleg = new AnalyseKiBelegEntwurf
            {
                Typ = typ,
                KundeId = kundeId,
                Positionen = positionen,
            },
        }, ct);
        // Status and audit are updated only after the draft exists. Every earlier return leaves
        // the session unchanged.
        s.Status = AiImportStatus.EntwurfErstellt;
        _importSitzungen.Audit(s, "entwurf_erstellt", new { entwurfId = eintrag.Id, typ, kundeId, preisQuelle, positionen = positionen.Count, uebernommen, frei });
        return EntwurfErgebnis(eintrag);
    }

    #endregion
}
