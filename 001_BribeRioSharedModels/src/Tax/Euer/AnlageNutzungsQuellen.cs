/*
 * Builds the asset list for a profit-and-loss (EÜR) report, and the usage events for a single
 * asset. FuerEuer first lets AnlageSteuerdatenQuelle.Aktualisieren copy and merge the register
 * assets. It then adds a synthetic asset for each document that carries asset tax data but is not
 * linked to any register asset. Each rejected case is still kept in the list, with an error marker
 * in its JSON and a message in Fehler. Ereignisse passes the usage events from
 * AnlageNutzungsEreignisse through only for a full calendar-year range; any other range gets one
 * blocking placeholder event.
 */
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Verwendet ausschließlich die fachliche, mandantenfähige Aktualisierung EREV.217b.
/// </summary>
public static class AnlageNutzungsQuellen
{
    public static AnlageSteuerdatenQuellenErgebnis FuerEuer(
        IEnumerable<Anlagegut> anlagen,
        IEnumerable<BelegModel> belege,
        DateTime von,
        DateTime bis)
    {
        // Null documents are dropped once here, so the same filtered list feeds both Aktualisieren
        // and the grouping below.
        var belegeListe = (belege ?? []).Where(b => b is not null).ToList();
        var ergebnis = AnlageSteuerdatenQuelle.Aktualisieren(anlagen, belegeListe);
        // These are the (company, source document) keys already covered by a register asset, so
        // those documents do not also produce a synthetic asset.
        var anlagenKeys = ergebnis.Anlagen
            .Where(a => a.QuellBelegId > 0)
            .Select(a => (a.FirmaId, QuellBelegId: a.QuellBelegId!.Value))
            .ToHashSet();

        // Grouping by company and document id exposes duplicate documents; any group with more
        // than one entry is rejected further down as ambiguous.
        foreach (var gruppe in belegeListe.GroupBy(b => (b.FirmaId, b.Id)))
        {
            if (anlagenKeys.Contains(gruppe.Key)) continue;
            if (!gruppe.Any(b => b.AnlageSteuerdatenJson is not null)) continue;

            // Only the first entry that has asset tax data is used; the group size is checked
            // separately below.
            var beleg = gruppe.First(b => b.AnlageSteuerdatenJson is not null);

            // Documents acquired after the end of the report range are skipped silently, with no
            // error message.
            if (beleg.IstStorniert
                || (AnlageSteuerdatenRegeln.Erwerbsstichtag(beleg) is { } erwerb && erwerb.Date > bis.Date))
                continue;

            // The synthetic id is the negated document id, so document 42 gives -42; a
            // non-positive document id gives int.MinValue.
            var anlage = new Anlagegut
            {
                Id = beleg.Id > 0 ? -beleg.Id : int.MinValue,
                FirmaId = beleg.FirmaId,
                QuellBelegId = beleg.Id,
                Bezeichnung = $"Beleg {beleg.BelegNr}: {beleg.Kategorie}",
                Anschaffungsdatum = AnlageSteuerdatenRegeln.Erwerbsstichtag(beleg)?.Date ?? default,
                AfaBeginn = AnlageSteuerdatenRegeln.Erwerbsstichtag(beleg)?.Date ?? default,
                AnschaffungskostenNetto = beleg.Netto,
                NutzungsdauerMonate = beleg.NutzungsdauerMonate ?? 0,
                AnlageSteuerdatenJson = beleg.AnlageSteuerdatenJson,
                RegelVersion = "EUER_DE_2026_4",
            };
            // The asset is added before any check runs, so a later Fehler call leaves it in the
            // result with only the error JSON.
            ergebnis.Anlagen.Add(anlage);

            // Records the message and overwrites the asset's tax JSON with a SchemaVersion 0
            // marker. Because this captures the current beleg and anlage, it must be called only
            // inside this loop iteration.
            void Fehler(string grund)
            {
                var text = $"Beleg {beleg.BelegNr}: {grund}";
                ergebnis.Fehler.Add(text);
                anlage.AnlageSteuerdatenJson = System.Text.Json.JsonSerializer.Serialize(new
                {
                    SchemaVersion = 0,
                    Nachweis = text
                });
            }

            // EREV.217c: reine PV-Nutzungsquelle ohne Registeranlage. Keine Register-AfA;
            // reine PV-Belege verwenden keine historische Umsatzsteuerbasis.
            if (!(gruppe.Count() == 1 && beleg.Id > 0 && beleg.Wirtschaftsgut
                  && beleg.Belegtyp == BribeRio.SharedModels.Enums.Belegtyp.Ausgabe
                  && !beleg.IstZuPruefen && AnlageSteuerdatenRegeln.Erwerbsstichtag(beleg) is not null))
            { Fehler("Die Anlagenquelle ist nicht eindeutig oder noch nicht vollständig geprüft."); continue; }

            var pruefung = AnlageSteuerdatenRegeln.Parse(beleg.AnlageSteuerdatenJson);
            if (!pruefung.IstBerechenbar || pruefung.Daten is not { } daten)
            { Fehler(pruefung.Fehler!); continue; }

            // The per-year quotas in the JSON must agree with the business share and input-tax
            // share stored on the document itself.
            if (AnlageSteuerdatenRegeln.PruefeBelegquoten(daten, beleg.BetrieblicherAnteilProzent,
                    beleg.VorsteuerAbzugBetrieblichProzent) is { } quotenFehler)
            { Fehler(quotenFehler); continue; }

            // Business assets are refused here because their depreciation and yearly usage need a
            // confirmed register entry, not just a document.
            if (AnlageSteuerdatenRegeln.IstBetriebsvermoegen(daten))
            { Fehler("Für das Betriebsvermögen fehlt der bestätigte Anlagenregistereintrag. AfA und Jahresnutzung können nicht vollständig übernommen werden."); continue; }

            // The last argument is true for this pure usage-source path, which the description
            // below ties to not checking the historical VAT status.
            var erwerbErgebnis = AnlageSteuerdatenRegeln.BerechneErwerb(beleg.Netto, beleg.Ust, beleg.Brutto, daten, true);
            if (!erwerbErgebnis.IstBerechenbar) { Fehler(erwerbErgebnis.Fehler!); continue; }
            anlage.Beschreibung = "Reine PV-Nutzungsquelle: Erwerbsbasis nicht anhand des historischen Umsatzsteuerstatus geprüft. "
                                  + "Keine Register-AfA; maßgeblich sind ausschließlich die geprüften Jahresnutzungswerte.";
            anlage.Bemessungsgrundlage = erwerbErgebnis.Anschaffungskosten;
            // This is the gross-over-net difference; for example, a net of 1000 with acquisition
            // costs of 1190 gives 190.
            anlage.NichtAbziehbareUst = erwerbErgebnis.Anschaffungskosten - beleg.Netto;
            anlage.BetrieblicherAnteil = daten.BetrieblicheNutzungProzent;
        }

        return ergebnis;
    }

    public static IReadOnlyList<EuerTaxEvent> Ereignisse(Anlagegut anlage, int jahr, DateTime von,
        DateTime bis, bool? umsatzsteuerPrivatnutzungZulaessig = null)
    {
        // An empty result is returned unchanged, so no placeholder event is created for an asset
        // that has no usage events.
        var ereignisse = AnlageNutzungsEreignisse.Erzeuge(anlage, jahr, umsatzsteuerPrivatnutzungZulaessig);
        if (ereignisse.Count == 0) return ereignisse;

        // Eine geprüfte Nutzungsgröße ist kalenderjahresbezogen. Ein Teilzeitraum darf
        // nicht dem gesamten Jahreswert im Register zugeordnet werden.
        if (von.Date == new DateTime(jahr, 1, 1) && bis.Date == new DateTime(jahr, 12, 31))
            return ereignisse;

        // Every event produced above is dropped and replaced by this single event, whose amount is
        // zero and not profit-relevant. Its Sperrend status blocks the report; for example, a
        // range covering only the first half of the year ends up here.
        return
        [
            new()
            {
                // With no source document, QuelleId falls back to 0 while SteuerangabenBelegId
                // stays null.
                Quelle = EuerVorgangQuelle.Beleg,
                QuelleId = anlage.QuellBelegId ?? 0,
                SteuerangabenBelegId = anlage.QuellBelegId,
                Text = $"{anlage.Bezeichnung}: Gemischt genutzte Anlagen erfordern für die geprüften Jahresnutzungswerte einen vollständigen Kalenderjahresbericht. Für Teilzeiträume oder abweichende Wirtschaftsjahre fehlt eine geprüfte zeitliche Zuordnung.",
                TaxCashFlowDate = bis.Date,
                Herkunft = ZeitachsenHerkunft.Berechnung,
                Periode = EuerPeriode.AusStichtag(bis.Date, 1),
                IstUnbar = true,
                Komponenten =
                [
                    new()
                    {
                        Feld = EuerFieldKey.Unclassified,
                        Betrag = 0,
                        Gewinnwirksam = false,
                        Grundlage = "Gemischt genutzte Anlagen erfordern für die geprüften Jahresnutzungswerte einen vollständigen Kalenderjahresbericht. Für Teilzeiträume oder abweichende Wirtschaftsjahre fehlt eine geprüfte zeitliche Zuordnung."
                    }
                ],
                Zahlbetrag = 0,
                AnlageSteuerdatenJson = anlage.AnlageSteuerdatenJson,
                Pruefstatus = EuerPruefstatus.Sperrend,
                Hinweise = [EuerHinweisGrund.AnlageSteuerdatenUngeklaert],
            }
        ];
    }
}
