/*
 * Builds a proposed VAT advance return (UStVA) working state from receipts. Erstellen runs two
 * passes over the receipts and writes into one form state. The first pass takes receipts that
 * carry asset tax data and books their private-use supplies for the period. Assets blocked in that
 * pass are left out of the second pass, which assigns every other receipt a reporting date,
 * applies a chain of guards and adds net and tax amounts to form rows. ErgaenzeAnlagenquellen
 * shapes a receipt list from the asset register, PruefeAnlagenQuellen re-checks stored usages, and
 * PruefeNutzungsSteuerstatus checks the VAT status of each usage month.
 */
using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Tax.Euer;

namespace BribeRio.SharedModels.Tax.UStVa;

/// <summary>UStVA-Arbeitsvorschlag aus Belegen. Unbekannte Fälle bleiben manuell.</summary>
public static class UStVaFormularVorbelegung
{
    /// <summary>
    /// Prüft das historische Umsatzsteuerregime am Nutzungsmonat.
    /// Ein Jahresregime ist hierfür nicht ausreichend.
    /// </summary>
    public static (List<string> SperrendeHinweise, List<string> Hinweise) PruefeNutzungsSteuerstatus(
        IEnumerable<BelegModel> belege,
        int jahr,
        IEnumerable<UmsatzsteuerStatusZeitraum>? historie,
        string? stammdaten,
        int? periode = null,
        UStVAZeitraum zeitraum = UStVAZeitraum.Monatlich)
    {
        // Two separate lists: findings that block go into sperrend, advisory ones into hinweise.
        List<string> hinweise = [], sperrend = [];
        // A null history becomes an empty list, so every month below takes the fallback branch
        // that reads the master data.
        var historieListe = historie?.ToList() ?? [];

        // Unlike Erstellen, receipts whose asset data fails to parse or compute are skipped
        // silently here rather than reported.
        foreach (BelegModel b in belege.Where(b => b.AnlageSteuerdatenJson is not null))
        {
            AnlageSteuerdatenPruefung p = AnlageSteuerdatenRegeln.Parse(b.AnlageSteuerdatenJson);
            if (!p.IstBerechenbar) continue;

            AnlageNutzungErgebnis ergebnis = AnlageSteuerdatenRegeln.BerechneNutzung(p.Daten, jahr);
            if (!ergebnis.IstBerechenbar) continue;

            // Keeps months with a positive base (null counts as 0). A null periode keeps the whole
            // year. In quarterly mode the month maps to a quarter by (Monat - 1) / 3 + 1, e.g.
            // month 8 gives 7 / 3 + 1 = 3.
            foreach (AnlageUstNutzungsmonat monat in ergebnis.UstMonate.Where(m =>
                (m.Bemessungsgrundlage ?? 0) > 0 &&
                (periode is null || (zeitraum == UStVAZeitraum.Monatlich ? m.Monat == periode : (m.Monat - 1) / 3 + 1 == periode))))
            {
                // The status key date is the last day of the usage month, e.g. February 2024 gives
                // 29.02.2024.
                var stag = new DateTime(jahr, monat.Monat, DateTime.DaysInMonth(jahr, monat.Monat));
                // Only an empty history falls back to master data. When history entries exist they
                // are authoritative and AusStammdaten is false, even if they do not cover the
                // date.
                SteuerstatusAufloesung status = historieListe.Count == 0
                    ? UmsatzsteuerStatus.ZumStichtagMitRueckfall(historieListe, stag, stammdaten)
                    : new SteuerstatusAufloesung(UmsatzsteuerStatus.ZumStichtag(historieListe, stag), false);
                string kontext = $"Beleg {b.BelegNr}, Privatnutzung {monat.Monat:00}/{jahr}";
                // Every status other than standard taxation blocks, including an unknown status.
                if (status.Art != UmsatzsteuerStatusArt.Regelbesteuerung)
                    sperrend.Add(kontext + ": Positive Umsatzsteuer auf private Wertabgabe widerspricht dem damaligen oder noch ungeklärten Umsatzsteuerstatus.");
                // The fallback hint is added on top of any block for the same month, not instead
                // of it.
                if (status.AusStammdaten)
                    hinweise.Add(kontext + ": Kein historischer Umsatzsteuerstatus hinterlegt; der Status stammt ersatzweise aus den Firmenstammdaten. Gültigkeit für diesen Nutzungsmonat prüfen.");
            }
        }
        return (sperrend, hinweise);
    }

    /// <summary>
    /// The return is assembled in this order: asset usage pass, general receipt pass, a copy of the
    /// raw sums into the Vorbelegung fields, recomputation, then removal of duplicate hints. The
    /// callbacks are optional. An exception from any of them is caught and turns that receipt into
    /// a manual case; the whole run does not abort.
    /// </summary>
    public static UStVaFormularStand Erstellen(IEnumerable<BelegModel> belege, int jahr, int periode, UStVAZeitraum zeitraum,
        Func<BelegModel, DocumentTaxSnapshot?>? steuerSnapshot = null, bool istVersteuerung = false,
        Func<BelegModel, InvoiceCalculationSnapshot?>? berechnungsSnapshot = null, Func<BelegModel, Dokument?>? dokumentKontext = null,
        bool? istKleinunternehmer = null,
        IEnumerable<UmsatzsteuerStatusZeitraum>? anlagenSteuerstatusHistorie = null)
    {
        // Null entries inside the sequence are tolerated and filtered out below; only a null
        // sequence throws.
        ArgumentNullException.ThrowIfNull(belege);
        // The template must contain every row number the helpers index (13, 14, 15, 19, 22, 23,
        // 36, 38), because addBmg, addSteuer and herkunft use the dictionary indexer.
        UStVaFormularStand stand = UStVaFormular2026.Erstellen(jahr, periode, zeitraum);
        stand.Hinweise.Add("Arbeitsvorschlag: Belegvollständigkeit, steuerliche Zeitpunkte, Besteuerungsart und Vorsteuerberechtigung prüfen. Sonderfälle, Anzahlungen, Teilzahlungen, Skonto und Berichtigungen sind nicht vollständig automatisch ermittelt; sie können in allen Formularfeldern ergänzt werden.");
        stand.Hinweise.Add("Bemessungen werden erst nach Summierung je Formularfeld auf volle Euro gekürzt. Die Steuer zu 19 % und 7 % wird daraus berechnet; ungekürzte Vorschläge bleiben im Arbeitsstand erhalten.");
        if (istVersteuerung) stand.Hinweise.Add("Ist-Besteuerung: Ohne vollständig zugeordnete Zahlungsereignisse werden steuerpflichtige deutsche Ausgangsumsätze nicht automatisch vorbelegt. Vereinnahmungen einschließlich Anzahlungen und Teilzahlungen bitte eintragen.");
        List<BelegModel> liste = belege.Where(b => b is not null).ToList();
        List<UmsatzsteuerStatusZeitraum>? anlagenHistorie = anlagenSteuerstatusHistorie?.Where(z => z is not null).ToList();
        // Income receipts sharing one positive document ID. For example, two receipts with
        // DokumentId 42 put 42 in the set, and both are later rejected rather than counted twice.
        HashSet<int> duplikatDokumente = liste.Where(b => b.Belegtyp == Belegtyp.Einnahme && b.DokumentId > 0).GroupBy(b => b.DokumentId!.Value).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        // ToDictionary requires unique row numbers in the template.
        Dictionary<int, UStVaFormularZeile> zeilen = stand.Zeilen.ToDictionary(z => z.Zeile);
        // Assets whose data parsed and whose receipt quotas matched. The second pass uses them to
        // compute input tax on the acquisition from the asset's VAT assignment.
        Dictionary<BelegModel, AnlageSteuerdaten> anlagen = new();
        // Receipts in this set are excluded from the whole second pass, including their purchase
        // input tax.
        HashSet<BelegModel> gesperrteAnlagen = new();
        // IDs (other than 0) that occur more than once where at least one occurrence carries asset
        // data. Every receipt with such an ID is kept out of the second pass, not only the ones
        // with asset data.
        HashSet<int> anlagenDuplikate = liste.Where(b => b.Id != 0).GroupBy(b => b.Id).Where(g => g.Count() > 1 && g.Any(b => !string.IsNullOrWhiteSpace(b.AnlageSteuerdatenJson))).Select(g => g.Key).ToHashSet();

        // § 3 Abs. 9a UStG entsteht unabhängig vom Zahlungseingang.
        foreach (BelegModel b in liste.Where(b => !string.IsNullOrWhiteSpace(b.AnlageSteuerdatenJson)))
        {
            DateTime? anschaffung = AnlageSteuerdatenRegeln.Erwerbsstichtag(b);
            // Assets acquired after the reporting year are skipped without a block, so they still
            // reach the second pass. A null date passes this check and is blocked just below.
            if (anschaffung?.Year > jahr) continue;
            // Duplicates are checked before basic eligibility, so a duplicate asset always gets
            // the duplicate message.
            if (anlagenDuplikate.Contains(b.Id)) sperre(b, "Die Anlagenquelle ist mehrfach enthalten; kein doppelter Ansatz.");
            else if (b.Id == 0 || !b.Wirtschaftsgut || b.Belegtyp != Belegtyp.Ausgabe || b.IstStorniert || b.IstZuPruefen || anschaffung is null) sperre(b, "Eindeutige aktive Anlagenquelle, Anschaffung und geprüfte Belegart fehlen.");
            else
            {
                AnlageSteuerdatenPruefung pruefung = AnlageSteuerdatenRegeln.Parse(b.AnlageSteuerdatenJson);
                if (!pruefung.IstBerechenbar) sperre(b, pruefung.Fehler ?? "Die Zuordnung ist nicht prüfbar.");
                else
                {
                    AnlageSteuerdaten daten = pruefung.Daten!;
                    // A non-null return is an error text about the receipt's business-use and
                    // input-tax percentages versus the asset data.
                    string? quelle = AnlageSteuerdatenRegeln.PruefeBelegquoten(daten, b.BetrieblicherAnteilProzent, b.VorsteuerAbzugBetrieblichProzent);
                    if (quelle is not null) sperre(b, quelle);
                    else
                    {
                    // Recorded before usage is computed. An asset blocked further down stays in
                    // this dictionary, but gesperrteAnlagen keeps it out of the second pass
                    // anyway.
                    anlagen[b] = daten;
                    // Das Nutzungsjahr ist der Kalender; ein versetztes Geschäftsjahr
                    // rechtfertigt weder fehlende noch zusätzliche Monate der Jahresbasis.
                    AnlageNutzungErgebnis nutzung = AnlageSteuerdatenRegeln.BerechneNutzung(daten, jahr);
                    if (!nutzung.IstBerechenbar) sperre(b, nutzung.Fehler ?? "Die Jahresnutzung ist nicht prüfbar.");
                    else
                    {
                        // Only months of the requested period are resolved, each with the status
                        // at that month's last day.
                        List<(AnlageUstNutzungsmonat Monat, SteuerstatusAufloesung Status)> aufgeloeste = nutzung.UstMonate
                            .Where(m => zeitraum == UStVAZeitraum.Monatlich ? m.Monat == periode : (m.Monat - 1) / 3 + 1 == periode)
                            .Select(m => (m, StatusFuer(new DateTime(jahr, m.Monat, DateTime.DaysInMonth(jahr, m.Monat))))).ToList();
                        // Three checks in order. First, an unknown or unsupported status. Second,
                        // small-business status with a nonzero base. Third, nonzero usage before
                        // the acquisition month, checked across the whole year. For example, an
                        // asset bought in June with a March base is blocked even when reporting
                        // December.
                        if (aufgeloeste.Any(m => m.Status.Art is UmsatzsteuerStatusArt.Unbekannt or UmsatzsteuerStatusArt.Sonstiges)) sperre(b, "Historischer Umsatzsteuerstatus für den Nutzungsmonat fehlt oder ist nicht unterstützt; eine vorhandene Historie wird nicht durch heutige Stammdaten überschrieben.");
                        else if (aufgeloeste.Any(m => m.Status.Art == UmsatzsteuerStatusArt.Kleinunternehmer && m.Monat.Bemessungsgrundlage != 0)) sperre(b, "Kleinunternehmerstatus und positive Nutzungswertabgabe widersprechen sich. Jahresstatus und § 15a UStG gesondert prüfen.");
                        else if (anschaffung.Value.Year == jahr && nutzung.UstMonate.Any(m => m.Monat < anschaffung.Value.Month && m.Bemessungsgrundlage != 0)) sperre(b, "Positive Privatnutzung vor dem Anschaffungsmonat ist widersprüchlich.");
                        else
                        {
                            // Each period month is stored in AnlagenNutzungen, including zero-base
                            // months, because PruefeAnlagenQuellen compares the stored count with
                            // the expected month count.
                            foreach ((AnlageUstNutzungsmonat monat, SteuerstatusAufloesung status) in aufgeloeste)
                            {
                                if (status.AusStammdaten) stand.Hinweise.Add($"Beleg {b.BelegNr}, Privatnutzung {monat.Monat:00}/{jahr}: Keine Statushistorie vorhanden; ersatzweise Firmenstammdaten verwendet. Gültigkeit für den Nutzungsmonat prüfen.");
                                // Assumes the usage calculation supplies a base for every month of
                                // the period; a null here would throw.
                                decimal bmg = monat.Bemessungsgrundlage!.Value;
                                stand.AnlagenNutzungen.Add(new UStVaAnlagenNutzung { BelegId = b.Id, Monat = monat.Monat, Bemessungsgrundlage = bmg, Steuersatz = monat.Steuersatz, AnlageSteuerdatenJson = b.AnlageSteuerdatenJson! });
                                if (bmg == 0) continue;
                                // 19 % goes to row 13 and 7 % to row 14. Any other rate goes to
                                // row 15, which receives the base but no tax.
                                int zeile = monat.Steuersatz == 19m ? 13 : monat.Steuersatz == 7m ? 14 : 15;
                                // Commercial rounding to cents, e.g. 123.45 × 19 / 100 = 23.4555,
                                // which becomes 23.46.
                                decimal steuer = decimal.Round(bmg * monat.Steuersatz / 100m, 2, MidpointRounding.AwayFromZero);
                                addBmg(zeile, bmg);
                                if (zeile != 15) addSteuer(zeile, steuer);
                                // The detail is dated at month end. Single requires exactly one
                                // year entry for jahr in the asset data and throws otherwise.
                                stand.Belege.Add(new UStVABelegDetail { BelegId = b.Id, BelegNr = b.BelegNr.ToString(), Datum = new DateTime(jahr, monat.Monat, DateTime.DaysInMonth(jahr, monat.Monat)), Bezeichnung = "Private Anlagennutzung", IstEinnahme = true, Netto = bmg, UstProzent = monat.Steuersatz, UstBetrag = steuer, Brutto = bmg + steuer, FormularZeilen = [zeile], Position = monat.Steuersatz == 19m ? UStVaPosition.SteuerpflichtigRegelsatz : monat.Steuersatz == 7m ? UStVaPosition.SteuerpflichtigErmaessigt : UStVaPosition.Ignorieren, Hinweis = $"Nutzungswertabgabe § 3 Abs. 9a UStG, Monat {monat.Monat:00}/{jahr}; Umsatzsteuerstatus: {status.Art}; Zuordnung: {daten.Nachweis}; Jahresnachweis: {daten.Jahre.Single(j => j.Jahr == jahr).Nachweis}" });
                            }
                        }
                    }
                    }
                }
            }
        }

        // Second pass. Assets that passed the first pass come through here as well, so their
        // purchase can still yield input tax.
        foreach (BelegModel b in liste.Where(b => !gesperrteAnlagen.Contains(b) && !anlagenDuplikate.Contains(b.Id)))
        {
            // Register-only assets carry negative IDs and contribute solely through the usage pass
            // above.
            if (b.Id < 0 && !string.IsNullOrWhiteSpace(b.AnlageSteuerdatenJson)) continue;
            DocumentTaxSnapshot? snapshot = null;
            string? sperreSnapshot = null;
            // Callback failures only record a reason. The date logic still runs, so the receipt
            // appears in the detail list before it is rejected. A document failure overwrites a
            // snapshot failure message.
            try { snapshot = steuerSnapshot?.Invoke(b); } catch (Exception) { sperreSnapshot = "Steuerentscheidung konnte nicht geladen werden; keine automatische Zuordnung."; }
            Dokument? dokument = null;
            try { if (b.Belegtyp == Belegtyp.Einnahme) dokument = dokumentKontext?.Invoke(b); } catch (Exception) { sperreSnapshot = "Dokumentkontext konnte nicht geladen werden; Teilrechnungsart und Gesamtentgelt manuell prüfen, keine automatische Zuordnung."; }
            DateTime? dt = TaxDatum.OderNull(b.Rechnungsdatum);
            // The snapshot tax point wins over the receipt's delivery date.
            DateTime? ev = TaxDatum.OderNull(snapshot?.TaxPointDate) ?? TaxDatum.OderNull(b.Lieferdatum);
            bool ausgang = b.Belegtyp == Belegtyp.Einnahme;
            bool innergem = ausgang && snapshot?.ReportingRoute == ReportingRoute.IntraCommunitySupply;
            bool steuerfrei = ausgang && (snapshot?.ReportingRoute == ReportingRoute.Export || (snapshot?.ReportingRoute == ReportingRoute.GermanDomesticVat && snapshot.VatTreatment == VatTreatment.ExemptWithoutCredit));
            // Tax-free and intra-community supplies ignore the snapshot tax point. The order is
            // document service end, service start, document delivery date, then receipt delivery
            // date.
            if (steuerfrei || innergem) ev = TaxDatum.OderNull(dokument?.LeistungsdatumBis) ?? TaxDatum.OderNull(dokument?.LeistungsdatumVon) ?? TaxDatum.OderNull(dokument?.LieferDatum) ?? TaxDatum.OderNull(b.Lieferdatum);
            DateTime? innergemTaxPoint = innergem ? UStVaPeriodenregel.InnergemeinschaftlicheLieferung(ev, dt) : null;
            // Under cash accounting, taxable output is dated by payment date, falling back to
            // invoice date; otherwise the tax point is used, falling back to invoice date.
            // Tax-free output always follows the tax point.
            DateTime? period = ausgang && istVersteuerung && !steuerfrei ? TaxDatum.OderNull(b.Zahlungsdatum) ?? dt : ev ?? dt;
            // For intra-community supplies the period rule's date wins, then invoice date, then
            // the tax point.
            if (innergem) period = innergemTaxPoint ?? dt ?? ev;
            // Input receipts are never reported before their invoice date, e.g. delivery 28.03
            // with invoice 02.04 lands in April.
            if (!ausgang && dt is not null && period is not null && dt > period) period = dt;
            // Receipts dated outside the period are dropped silently; only a receipt with no
            // usable date at all produces a hint.
            if (!erfasst(period))
            {
                if (period is null) stand.Hinweise.Add($"Beleg {b.BelegNr}: Kein verwendbares Steuer-/Leistungs-/Rechnungsdatum. Zeitraum und Formularbetrag manuell prüfen.");
                continue;
            }

            BelegModel original = b;
            BelegModel captured = b;
            // The detail is added before any guard runs, so rejected receipts still show up with
            // their reason attached.
            var detail = new UStVABelegDetail { BelegId = captured.Id, BelegNr = captured.BelegNr.ToString(), Datum = period.Value, Bezeichnung = captured.ZahlungsempfaengerName ?? captured.Kategorie ?? string.Empty, IstEinnahme = ausgang, Netto = captured.Netto, UstProzent = captured.SteuersatzProzent ?? 0, UstBetrag = captured.Ust, Brutto = captured.Brutto };
            stand.Belege.Add(detail);
            // veraltet only records text. Each guard that must stop processing adds its own
            // continue.
            void veraltet(string text) => verwerfe(text, original, detail);
            if (sperreSnapshot is not null) { veraltet(sperreSnapshot); continue; }
            if (original.IstStorniert) { veraltet("Stornierter Beleg: Original und Korrekturzeitraum prüfen; kein automatischer Ansatz."); continue; }
            if (original.IstZuPruefen) { veraltet("Beleg ist noch als zu prüfen markiert; keine automatische Übernahme."); continue; }
            if (ausgang && original.DokumentId is { } did && duplikatDokumente.Contains(did)) { veraltet("Mehrere Belege verweisen auf dasselbe Dokument. Doppelansatz klären; keine automatische Übernahme."); continue; }
            // Only applies when a document callback was supplied and the receipt references a
            // positive document ID. That document must then load with a matching ID and a
            // non-empty type.
            if ((steuerfrei || innergem) && dokumentKontext is not null && original.DokumentId is { } dokumentId && dokumentId > 0 && (dokument is null || dokument.ID != dokumentId || string.IsNullOrWhiteSpace(dokument.DokumentTyp)))
            { veraltet("Dokumentart und Leistungsbezug sind nicht eindeutig verfügbar. Steuerfreie Gesamtleistung manuell bestimmen; keine automatische Übernahme."); continue; }
            if ((steuerfrei || innergem) && dokument is not null && (AnzahlungsBetragRegel.IstAbschlagsartig(dokument.DokumentTyp) || dokument.AbschlagsrechnungSnapshot is not null))
            { veraltet("Steuerfreie Abschlags-/Schlussrechnung: Anzahlungen nicht melden; das Gesamtentgelt einschließlich Anzahlungen und Restbetrag nach Leistungsausführung einmal erfassen. Teilforderung und Abrechnungsvorgang manuell abgleichen; keine automatische Übernahme."); continue; }
            if (steuerfrei && ev is null) { veraltet("Steuerfreie Leistung: Ein ausdrücklicher Leistungs-/Lieferzeitpunkt fehlt. Ein Snapshot mit Rechnungs- oder Abschlagsdatum belegt keine Leistungsausführung; keine automatische Übernahme."); continue; }
            if (innergem && innergemTaxPoint is null) { veraltet("IG-Lieferung: Leistungszeitpunkt oder Rechnungsdatum fehlt. Meldezeitraum nach § 18b UStG manuell bestimmen; keine automatische Übernahme."); continue; }
            if (innergem) detail.Hinweis = "Meldezeitpunkt nach § 18b UStG: Rechnungszeitraum, spätestens Folgemonat der ausgeführten Lieferung.";
            // No continue: a missing tax point only warns, and the invoice-date period stands.
            if (ev is null) veraltet("Leistungs-/Steuerdatum fehlt. Der Zeitraum ist lediglich nach Rechnungsdatum vorgeschlagen und muss bestätigt werden.");
            // Taxable domestic output under cash accounting is never prefilled.
            if (ausgang && istVersteuerung && !innergem && !steuerfrei) { veraltet("Ist-Besteuerung: Zahlungsvorgänge und Teilzahlungen manuell dem Zeitraum zuordnen."); continue; }
            if (original.Belegtyp != Belegtyp.Einnahme && original.Belegtyp != Belegtyp.Ausgabe)
            {
                // Other receipt types with zero VAT are skipped without a note, but private
                // withdrawals and a missing type are always flagged.
                if (original.Ust == 0 && original.Belegtyp != Belegtyp.Privatentnahme && original.Belegtyp is not null) continue;
                veraltet("Belegart hat keine automatische UStVA-Zuordnung. Insbesondere Sachentnahmen/Wertabgaben und fehlende Belegarten fachlich prüfen.");
                continue;
            }
            bool unklar = snapshot?.RequiresManualReview == true || snapshot?.DecisionStatus is TaxDecisionStatus.BlockedAssumption or TaxDecisionStatus.TaxReviewRequired;
            // Open decisions, unknown routes and marketplace cases all stop here before any row is
            // touched.
            if (unklar || snapshot?.ReportingRoute is ReportingRoute.ManualReview or ReportingRoute.Unknown or ReportingRoute.MarketplaceDeemedSupplier) { veraltet("Steuerentscheidung ist offen oder nicht für diese Vorbelegung aufgelöst. Passenden Formularfall manuell festlegen."); continue; }
            // Eingangssteuer erst bei belegter Unternehmenszuordnung, belegtem Eingangszeitpunkt,
            // belegter Rechnung und ausdrücklicher Abzugsberechtigung vorschlagen.
            if (!ausgang)
            {
                // Input tax needs all of the following: a receipt present, a completed review, a
                // German payee, no intra-community flag and no reverse-charge route.
                if (!(original.BelegVorhanden == true && original.PruefungAbgeschlossenAm is not null && string.Equals(original.ZahlungsempfaengerLandKey, "DE", StringComparison.OrdinalIgnoreCase) && original.IstInnergemeinschaftlich != true && snapshot?.ReportingRoute != ReportingRoute.ReverseCharge))
                { veraltet("Vorsteuer nicht automatisch angesetzt: bestätigte inländische Rechnung, Leistungsbezug, Eingangszeitpunkt und Abzugsberechtigung fehlen oder Sonderfall. Erwerb/§ 13b/Einfuhr getrennt erfassen."); continue; }
                // Without a calculation snapshot, the groups come from entry lines or the header
                // rate. Any rate other than 19 or 7 is rejected.
                List<Gruppe> vorsteuerGruppen = Gruppen(captured, null, out string? vorsteuerFehler);
                if (vorsteuerFehler is not null || vorsteuerGruppen.Any(g => g.Satz != 19m && g.Satz != 7m)) { veraltet(vorsteuerFehler ?? "Vorsteuerfall mit abweichendem Steuersatz manuell prüfen."); continue; }

                // Sachanlagen folgen der ausdrücklich am Register hinterlegten Umsatzsteuerzuordnung.
                if (anlagen.TryGetValue(original, out AnlageSteuerdaten? anlageSteuerdaten))
                {
                    // Falls back to the reporting period date when no acquisition date can be
                    // determined.
                    DateTime afa = AnlageSteuerdatenRegeln.Erwerbsstichtag(original) ?? period.Value;
                    SteuerstatusAufloesung status = StatusFuer(afa);
                    // A blocking status is both noted on the receipt and recorded as a blocking
                    // source hint that PruefeAnlagenQuellen carries forward.
                    if (status.Art is UmsatzsteuerStatusArt.Unbekannt or UmsatzsteuerStatusArt.Sonstiges) { const string grund = "Historischer Umsatzsteuerstatus zum Anlagenerwerb fehlt oder ist nicht unterstützt."; veraltet(grund); stand.SperrendeQuellHinweise.Add($"Beleg {captured.BelegNr}: {grund}"); continue; }
                    if (status.AusStammdaten) veraltet("Keine Statushistorie vorhanden; Erwerbsstatus ersatzweise aus Firmenstammdaten. Gültigkeit am Anschaffungsstichtag ausdrücklich prüfen.");
                    veraltet($"Umsatzsteuerstatus am Anschaffungsstichtag {afa:dd.MM.yyyy}: {status.Art}.");
                    // Input tax is only deductible when the status at acquisition is standard
                    // taxation; that flag is passed into the calculation.
                    AnlageErwerbErgebnis erwerb = AnlageSteuerdatenRegeln.BerechneErwerb(captured.Netto, vorsteuerGruppen.Sum(g => g.Steuer), captured.Brutto, anlageSteuerdaten, status.Art == UmsatzsteuerStatusArt.Regelbesteuerung);
                    if (!erwerb.IstBerechenbar) { string grund = "Anlagenfall: " + erwerb.Fehler; veraltet(grund); stand.SperrendeQuellHinweise.Add($"Beleg {captured.BelegNr}: {grund}"); continue; }
                    addSteuer(38, erwerb.AbziehbareVorsteuer);
                    herkunft(38, detail);
                    veraltet($"Anlagenvorsteuer nach ausdrücklich dokumentierter USt-Zuordnung {anlageSteuerdaten.UmsatzsteuerZuordnung}: {erwerb.AbziehbareVorsteuer:N2} EUR. Nachweis: {anlageSteuerdaten.Nachweis}");
                    continue;
                }

                // Splits the receipt's summed group tax by the business share and the deductible
                // share within it. The named Fehler reason gets its own message below.
                VorsteuerAufteilungErgebnis vorsteuerAufteilung = VorsteuerAufteilung.Berechne(captured.Netto, vorsteuerGruppen.Sum(g => g.Steuer), captured.Brutto, captured.BetrieblicherAnteilProzent, captured.VorsteuerAbzugBetrieblichProzent, captured.SteuerlicheAngabenNachweis, true, captured.VorsteuerIstSonstigeLeistung);
                if (!vorsteuerAufteilung.IstBerechenbar)
                { veraltet(vorsteuerAufteilung.Fehler == EuerHinweisGrund.VorsteuerGegenstandsgrenzeUngeklaert ? "Vorsteuer unter 10 % Unternehmensnutzung: Gegenstände sind nicht dem Unternehmen zugeordnet (§ 15 Abs. 1 UStG). Eine sonstige Leistung ausdrücklich bestätigen oder den Vorsteuerabzug auf 0 % setzen; kein automatischer Ansatz." : "Vorsteueraufteilung unvollständig oder ungültig: betrieblichen Anteil und abziehbaren Anteil innerhalb der betrieblichen Vorsteuer (je 0 bis 100 %) sowie den Nachweis im Rechnungseingangsbuch ergänzen; kein automatischer Ansatz."); continue; }
                addSteuer(38, vorsteuerAufteilung.AbziehbareVorsteuer);
                herkunft(38, detail);
                // The breakdown text is only written when at least one percentage was given.
                if (captured.BetrieblicherAnteilProzent is not null || captured.VorsteuerAbzugBetrieblichProzent is not null)
                    veraltet($"Vorsteueraufteilung: {captured.BetrieblicherAnteilProzent:0.####} % betrieblich × {captured.VorsteuerAbzugBetrieblichProzent:0.####} % davon abziehbar = {vorsteuerAufteilung.AbziehbareVorsteuer:N2} EUR. Nachweis: {captured.SteuerlicheAngabenNachweis}");
                veraltet("Reguläre Vorsteuer ist nur ein Vorschlag: tatsächlichen Rechnungseingang, Unternehmensbezug, mögliche Abzugsbeschränkung und historischen Steuerstatus bestätigen.");
                continue;
            }
            bool reverseCharge = snapshot?.ReportingRoute == ReportingRoute.ReverseCharge;
            if (reverseCharge || snapshot?.VatTreatment is VatTreatment.SmallBusinessNoVat or VatTreatment.Differential)
            { veraltet("Reverse Charge, Kleinunternehmer- oder Differenzbesteuerungsfall: passenden Formularbetrag ausdrücklich manuell bestimmen."); continue; }
            // Routes map to rows: intra-community to 19, export to 22, and OSS or
            // destination-country VAT to 36. Any other route falls through to domestic handling.
            int? kz = snapshot?.ReportingRoute switch
            {
                ReportingRoute.IntraCommunitySupply => 19,
                ReportingRoute.Export => 22,
                ReportingRoute.OssUnion or ReportingRoute.DestinationCountryNationalVat => 36,
                _ => null
            };
            // An export or intra-community supply with VAT shown is contradictory and is not
            // booked.
            if (kz is 19 or 22 && captured.Ust != 0) { veraltet("Steuerfreie Lieferung mit ausgewiesener Steuer: widersprüchliche Angaben, bitte klären."); continue; }
            if (kz is not null)
            {
                addBmg(kz.Value, captured.Netto);
                herkunft(kz.Value, detail);
            }
            else if (snapshot?.VatTreatment == VatTreatment.ExemptWithoutCredit && snapshot.ReportingRoute == ReportingRoute.GermanDomesticVat)
            {
                // Domestic exempt supplies go to row 23 only when no VAT is shown. Otherwise they
                // only get a note, and the loop ends here anyway.
                if (captured.Ust == 0) { addBmg(23, captured.Netto); herkunft(23, detail); } else veraltet("Befreiung und ausgewiesene Steuer widersprechen sich.");
            }
            else
            {
                // With no snapshot, a receipt is only prefilled when it has no positive document
                // ID, its review is completed and its delivery country is DE.
                if (snapshot is null && !(original.DokumentId is not > 0 && original.PruefungAbgeschlossenAm is not null && string.Equals(original.LieferlandKey, "DE", StringComparison.OrdinalIgnoreCase)))
                { veraltet("Steuerentscheidung fehlt. Leistungsort, Steuersatz und Steuerfall vor einem manuellen Ansatz prüfen."); continue; }
                // A snapshot must confirm domestic VAT with DE as place of supply.
                if (snapshot is not null && (snapshot.ReportingRoute != ReportingRoute.GermanDomesticVat || !string.Equals(snapshot.PlaceOfSupplyCountry, "DE", StringComparison.OrdinalIgnoreCase)))
                { veraltet("Kein eindeutig bestätigter deutscher Standardumsatz; Steuerfall manuell bestimmen."); continue; }
                InvoiceCalculationSnapshot? rechnung = null;
                try { rechnung = berechnungsSnapshot?.Invoke(captured); } catch (Exception) { veraltet("Berechnungssnapshot konnte nicht geladen werden; keine Ersatzrechnung aus einem Kopfdurchschnitt."); continue; }
                // A failed cross-check between groups and header only adds a note and books
                // nothing.
                List<Gruppe> ausgangsGruppen = Gruppen(captured, rechnung, out string? ausgangsFehler);
                if (ausgangsFehler is not null) veraltet(ausgangsFehler);
                else if (ausgangsGruppen.Any(g => !(g.Satz == 19m && g.Kategorie is null or TaxCategory.Normal) && !(g.Satz == 7m && g.Kategorie is null or TaxCategory.Reduced) && !(g.Satz == 0m && g.Kategorie == TaxCategory.ZeroRated))) veraltet("Steuersatz/Nullsatz nicht eindeutig unterstützt. Nullsatz, Befreiung und andere Sätze müssen ausdrücklich unterschieden werden.");
                else foreach (Gruppe gr in ausgangsGruppen)
                {
                    // Zero-rated groups go to row 15 as base only.
                    int zeile = gr.Satz == 19m ? 13 : gr.Satz == 7m ? 14 : 15;
                    addBmg(zeile, gr.Netto);
                    if (zeile != 15) addSteuer(zeile, gr.Steuer);
                    herkunft(zeile, detail);
                }
                continue;
            }
        }
        // Stores the accumulated sums as the original proposal before Neuberechnen processes the
        // form, so later edits can be compared against them.
        foreach (UStVaFormularZeile zeile in stand.Zeilen) { zeile.VorbelegungBemessung = zeile.Bemessungsgrundlage; zeile.VorbelegungSteuer = zeile.Steuer; }
        UStVaFormular2026.Neuberechnen(stand);
        // Removes identical hint texts; each blocked asset, for example, adds the same entry to
        // the hints and the blocking list.
        stand.Hinweise = stand.Hinweise.Distinct().ToList();
        return stand;

        // A null row value counts as 0, so repeated calls accumulate.
        void addBmg(int n, decimal wert) { UStVaFormularZeile z = zeilen[n]; z.Bemessungsgrundlage = (z.Bemessungsgrundlage ?? 0m) + wert; }
        void addSteuer(int n, decimal wert) { UStVaFormularZeile z = zeilen[n]; z.Steuer = (z.Steuer ?? 0m) + wert; }
        // Blocking an asset both reports it and excludes the receipt from the second pass.
        void sperre(BelegModel beleg, string text)
        {
            string eintrag = $"Anlagenfall Beleg {beleg.BelegNr} (ID {beleg.Id}): {text}";
            stand.SperrendeQuellHinweise.Add(eintrag);
            stand.Hinweise.Add(eintrag);
            gesperrteAnlagen.Add(beleg);
        }
        // A null date is never in range; otherwise year and month or quarter must match.
        bool erfasst(DateTime? datum) => datum is { Year: var y } && y == jahr && (zeitraum == UStVAZeitraum.Monatlich ? datum.Value.Month == periode : (datum.Value.Month - 1) / 3 + 1 == periode);
        // A non-empty history decides alone. Otherwise the istKleinunternehmer flag decides, and a
        // null flag gives Unbekannt. AusStammdaten is true only when a history was passed but is
        // empty and the flag is set; a null history gives no fallback hint.
        SteuerstatusAufloesung StatusFuer(DateTime datum) => anlagenHistorie is { Count: > 0 }
            ? new SteuerstatusAufloesung(UmsatzsteuerStatus.ZumStichtag(anlagenHistorie, datum), false)
            : new SteuerstatusAufloesung(istKleinunternehmer is null ? UmsatzsteuerStatusArt.Unbekannt : istKleinunternehmer.Value ? UmsatzsteuerStatusArt.Kleinunternehmer : UmsatzsteuerStatusArt.Regelbesteuerung, anlagenHistorie is not null && istKleinunternehmer is not null);

        // Adds the receipt-prefixed text to the global hints and appends the plain text to the
        // detail's own hint.
        void verwerfe(string text, BelegModel rechnung, UStVABelegDetail beleg)
        {
            stand.Hinweise.Add($"Beleg {rechnung.BelegNr}: {text}");
            beleg.Hinweis = string.IsNullOrEmpty(beleg.Hinweis) ? text : beleg.Hinweis + " " + text;
        }
        // Adds each row to the detail at most once and appends the row and Kz text. Position
        // reflects the last row booked; rows 15 and 23 map to Ignorieren.
        void herkunft(int n, UStVABelegDetail beleg)
        {
            UStVaFormularZeile z = zeilen[n];
            if (!beleg.FormularZeilen.Contains(n)) beleg.FormularZeilen.Add(n);
            beleg.Hinweis += (beleg.Hinweis.Length > 0 ? " " : "") + $"Vorschlag Zeile {n} (Kz {z.KennzahlBemessung ?? z.KennzahlSteuer}).";
            beleg.Position = n switch { 13 => UStVaPosition.SteuerpflichtigRegelsatz, 14 => UStVaPosition.SteuerpflichtigErmaessigt, 19 => UStVaPosition.InnergemeinschaftlicheLieferung, 22 => UStVaPosition.Ausfuhrlieferung, 36 => UStVaPosition.NichtSteuerbarLeistungsortAusland, 38 => UStVaPosition.Vorsteuer, _ => UStVaPosition.Ignorieren };
        }
    }

    /// <summary>
    /// Prepares the receipt list for Erstellen from the asset register. Assets whose source receipt
    /// is present get their asset data cleared, or replaced by a marker when inconsistent.
    /// Register-only assets become synthetic purchase receipts with negative IDs, and all source
    /// errors are collected with a prefix.
    /// </summary>
    public static UStVaAnlagenQuellen ErgaenzeAnlagenquellen(IEnumerable<BelegModel> belege, IEnumerable<Anlagegut> register, int jahr = 2026)
    {
        List<BelegModel> ergebnis = belege.ToList();
        AnlageSteuerdatenQuellenErgebnis register2027 = AnlageSteuerdatenQuelle.Aktualisieren(register, ergebnis);
        List<string> fehler = register2027.Fehler.Select(f => $"Anlagenquelle: {f}").ToList();
        var anfang = new DateTime(jahr, 1, 1);
        // Groups register entries that have asset data and a positive source receipt, by firm and
        // receipt ID, so several assets from one receipt are judged together.
        foreach (IGrouping<(int Firma, int Quelle), Anlagegut> gruppe in register2027.Anlagen.Where(a => a.QuellBelegId is > 0 && !string.IsNullOrWhiteSpace(a.AnlageSteuerdatenJson)).GroupBy(a => (a.FirmaId, a.QuellBelegId!.Value)))
        {
            int i = ergebnis.FindIndex(b => b.FirmaId == gruppe.Key.Firma && b.Id == gruppe.Key.Quelle);
            // Register entries whose source receipt is absent from the list are ignored.
            if (i < 0) continue;
            BelegModel original = ergebnis[i];
            DateTime? anschaffung = AnlageSteuerdatenRegeln.Erwerbsstichtag(original);
            // Vor Jahresbeginn angeschaffte und bereits abgegangene Anlagen
            // liefern für dieses Jahr keine Nutzungsdaten mehr.
            if (anschaffung < anfang && gruppe.All(a => VorJahresbeginnAbgegangen(a) && AnlageSteuerdatenRegeln.Parse(a.AnlageSteuerdatenJson).IstBerechenbar))
            {
                // The list slot gets a modified DeepCopy rather than a change to the element taken
                // from the input.
                BelegModel kopie = original.DeepCopy();
                kopie.AnlageSteuerdatenJson = null;
                ergebnis[i] = kopie;
                continue;
            }
            // Every asset in the group is checked, so one inconsistent asset marks the whole
            // source receipt.
            string[] quellFehler = gruppe.Select(Plausibilisieren).Where(f => f is not null).ToArray()!;
            if (quellFehler.Length > 0)
            {
                fehler.AddRange(quellFehler.Select(f => "Anlagenquelle: " + f));
                BelegModel neu = original.DeepCopy();
                // The replacement text is non-empty, so the receipt still enters Erstellen's asset
                // pass instead of being treated as an ordinary purchase.
                neu.AnlageSteuerdatenJson = """{"SchemaVersion":0}""";
                ergebnis[i] = neu;
            }
        }
        // Register entries without a source receipt (null or 0) but with asset data.
        foreach (Anlagegut a in register2027.Anlagen.Where(a => a.QuellBelegId is null or 0 && !string.IsNullOrWhiteSpace(a.AnlageSteuerdatenJson)))
        {
            if (VorJahresbeginnAbgegangen(a)) continue;
            string? quellFehler = Plausibilisieren(a);
            if (quellFehler is not null) fehler.Add("Anlagenquelle: " + quellFehler);
            // The synthetic ID is the negated register ID, e.g. asset 17 becomes receipt -17. It
            // must be positive and not already used.
            if (a.Id <= 0 || ergebnis.Any(b => b.Id == -a.Id)) { fehler.Add("Anlagenquelle ohne Kaufbeleg besitzt keine eindeutige Register-ID."); continue; }
            // The synthetic purchase is dated at acquisition and carries the register JSON only
            // when the plausibility check passed.
            ergebnis.Add(new BelegModel { Id = -a.Id, BelegNr = -a.Id, FirmaId = a.FirmaId, Wirtschaftsgut = true, Belegtyp = Belegtyp.Ausgabe, Rechnungsdatum = a.Anschaffungsdatum, Lieferdatum = a.Anschaffungsdatum, ZahlungsempfaengerName = a.Bezeichnung, AnlageSteuerdatenJson = quellFehler is null ? a.AnlageSteuerdatenJson : """{"SchemaVersion":0}""" });
        }
        return new UStVaAnlagenQuellen { Belege = ergebnis, Fehler = fehler };

        // Both acquisition and disposal must lie before 1 January of the year.
        bool VorJahresbeginnAbgegangen(Anlagegut anlage) => anlage.Anschaffungsdatum < anfang && anlage.AbgangDatum is { } abgang && abgang < anfang;

        // Returns null when the data does not parse or has no entry or months for the year.
        // Otherwise it flags nonzero usage outside the in-service window. For example, an asset
        // put in service on 15.05 with a base in April is flagged.
        string? Plausibilisieren(Anlagegut anlage)
        {
            AnlageSteuerdatenPruefung pruefung = AnlageSteuerdatenRegeln.Parse(anlage.AnlageSteuerdatenJson);
            AnlageNutzungsjahr? nutzungsjahr = pruefung.IstBerechenbar ? pruefung.Daten!.Jahre.FirstOrDefault(j => j.Jahr == jahr) : null;
            if (nutzungsjahr?.UstMonate is null) return null;
            // Commissioning date takes precedence over acquisition date.
            DateTime beginn = anlage.InbetriebnahmeDatum ?? anlage.Anschaffungsdatum;
            if (nutzungsjahr.UstMonate.Any(m => m is not null && (m.Bemessungsgrundlage ?? 0m) != 0m && (beginn.Year > jahr || (beginn.Year == jahr && m.Monat < beginn.Month))))
                return $"Anlage {anlage.Id}: Positive Privatnutzung vor der Inbetriebnahme ist nicht schlüssig.";
            if (anlage.AbgangDatum is { } abgang && abgang.Year == jahr && nutzungsjahr.UstMonate.Any(m => m is not null && m.Monat > abgang.Month && (m.Bemessungsgrundlage ?? 0m) != 0m))
                return $"Anlage {anlage.Id}: Positive Privatnutzung nach dem Abgangsmonat ist nicht schlüssig.";
            return null;
        }
    }

    /// <summary>Prüft die im Arbeitsstand gespeicherten Anlagennutzungen gegen ihren Jahresnachweis. Offene Sperren des Arbeitsstands bleiben erhalten.</summary>
    public static IReadOnlyList<string> PruefeAnlagenQuellen(UStVaFormularStand stand)
    {
        List<string> fehler = new();
        // Eine nicht übernommene Sperre darf nie verschwinden; fehlende
        // Sammlungen gelten daher als beschädigter Arbeitsstand.
        if (stand.SperrendeQuellHinweise is null || stand.AnlagenNutzungen is null ||
            stand.AnlagenNutzungen.Any(n => n is null))
            return ["Die gespeicherten Anlagenquellen sind beschädigt."];
        // Blocking hints already stored on the state are always carried into the result.
        fehler.AddRange(stand.SperrendeQuellHinweise.Where(h => !string.IsNullOrWhiteSpace(h)));

        // Each source receipt is recomputed from the JSON stored with its first usage; all of its
        // usages must carry identical JSON.
        foreach (IGrouping<int, UStVaAnlagenNutzung> belegNutzungen in stand.AnlagenNutzungen.GroupBy(n => n.BelegId))
        {
            UStVaAnlagenNutzung erste = belegNutzungen.First();
            AnlageSteuerdatenPruefung quelle = AnlageSteuerdatenRegeln.Parse(erste.AnlageSteuerdatenJson);
            AnlageNutzungErgebnis? erwartet = quelle.IstBerechenbar ? AnlageSteuerdatenRegeln.BerechneNutzung(quelle.Daten!, stand.Jahr) : null;
            if (belegNutzungen.Key == 0 || !quelle.IstBerechenbar || erwartet?.IstBerechenbar != true ||
                belegNutzungen.Any(n => n.AnlageSteuerdatenJson != erste.AnlageSteuerdatenJson))
            {
                fehler.Add($"Anlagenquelle {belegNutzungen.Key}: Der gespeicherte Nutzungsnachweis ist nicht eindeutig oder nicht berechenbar.");
                continue;
            }
            // Expected months for the stored period, using the same month or quarter rule as
            // Erstellen.
            AnlageUstNutzungsmonat[] monate = erwartet.UstMonate
                .Where(m => stand.Zeitraum == UStVAZeitraum.Monatlich ? m.Monat == stand.Periode : (m.Monat - 1) / 3 + 1 == stand.Periode)
                .ToArray();
            // Count, uniqueness and exact month, base and rate must all match. Because Erstellen
            // also stores zero-base months, a quarter expects three entries.
            if (belegNutzungen.Count() != monate.Length || belegNutzungen.Select(n => n.Monat).Distinct().Count() != belegNutzungen.Count() ||
                belegNutzungen.Any(n => !monate.Any(m => m.Monat == n.Monat && m.Bemessungsgrundlage == n.Bemessungsgrundlage && m.Steuersatz == n.Steuersatz)))
            {
                fehler.Add($"Anlagenquelle {belegNutzungen.Key}: Monatsbeträge, Steuersätze oder Zeitraum weichen vom gespeicherten Jahresnachweis ab.");
            }
        }
        // Ordinal Distinct drops a message only when it repeats verbatim.
        return fehler.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Groups come from the calculation snapshot's breakdown, otherwise from entry lines grouped by
    /// rate, otherwise from the header rate. All sums must match the header within 0.02, and each
    /// group must add up and fit its rate within 0.02 plus its Spielraum. The groups are returned
    /// even when fehler is set.
    /// </summary>
    private static List<Gruppe> Gruppen(BelegModel b, InvoiceCalculationSnapshot? snapshot, out string? fehler)
    {
        fehler = null;
        List<Gruppe> gruppen = snapshot?.TaxBreakdown is { Count: > 0 } ? snapshot.TaxBreakdown.Select(g => new Gruppe(g.TaxRate, g.TotalNetAmount, g.TotalVatAmount, g.TotalGrossAmount, g.Category)).ToList() : [];
        if (gruppen.Count == 0 && b.EntryLines is { Count: > 0 })
            gruppen = b.EntryLines.GroupBy(l => l.UstProzent).Select(g => { decimal nettoSumme = g.Sum(l => l.Netto), st = g.Sum(l => l.Ust), brutto = g.Sum(l => l.Brutto), spielraum = g.Where(Buchhaltung.BelegZeilenBetrag.HatUstLautBeleg).Sum(l => Buchhaltung.BelegZeilenBetrag.UstLautBelegSpielraum(decimal.Round(l.Netto * l.UstProzent / 100m, 2, MidpointRounding.AwayFromZero))); return new Gruppe(g.Key, nettoSumme, st, brutto, Spielraum: spielraum); }).ToList();
        if (gruppen.Count == 0)
        {
            // A receipt without rate data gets no averaged rate; it returns an empty list with an
            // error.
            if (b.SteuersatzProzent is null) { fehler = "Kein eindeutiger Steuersatz und keine aufgeteilten Steuergruppen. Ein Durchschnittssatz wird nicht abgeleitet."; return []; }
            gruppen = [new Gruppe(b.SteuersatzProzent.Value, b.Netto, b.Ust, b.Brutto)];
        }
        // Example: net 100, rate 19 and tax 19.01 differ by 0.01 from the recomputed 19.00 and
        // pass.
        if (Math.Abs(gruppen.Sum(g => g.Netto) - b.Netto) > 0.02m || Math.Abs(gruppen.Sum(g => g.Steuer) - b.Ust) > 0.02m || Math.Abs(gruppen.Sum(g => g.Brutto) - b.Brutto) > 0.02m || gruppen.Any(g => Math.Abs(g.Netto + g.Steuer - g.Brutto) > 0.02m || Math.Abs(decimal.Round(g.Netto * g.Satz / 100m, 2, MidpointRounding.AwayFromZero) - g.Steuer) > 0.02m + g.Spielraum))
            fehler = "Beträge/Steuersätze der Positionen oder des Snapshots stimmen nicht mit dem Belegkopf überein. Vor einer Übernahme abgleichen.";
        return gruppen;
    }
    /// <summary>
    /// Spielraum widens only the rate check, not the sum checks.
    /// </summary>
    private sealed record Gruppe(decimal Satz, decimal Netto, decimal Steuer, decimal Brutto, TaxCategory? Kategorie = null, decimal Spielraum = 0m);
}
