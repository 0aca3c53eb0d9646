using BribeRio.SharedModels.Tax.Euer;

namespace BribeRio.SharedModels.Buchhaltung;

/// <summary>
/// Rechnet aus Bestandsbelegen eine EÜR als IST-Versteuerung. Nach Station 1 arbeitet der Rechner
/// nicht mehr unmittelbar auf <see cref="BelegModel"/>, sondern auf <see cref="EuerVorgang"/>.
/// Die Belegliste ist nur noch der Ursprung, aus dem die Vorgänge abgeleitet werden.
/// </summary>
public static class EuerRechner
{
    /// <summary>
    /// Bequemer Einstieg für bestehende Aufrufer: übersetzt Belege in Vorgänge und berechnet daraus.
    /// Wer die Vorgänge bereits hat, nutzt <see cref="BerechneAusVorgaengen"/>.
    /// </summary>
    /// <param name="textWahl">
    /// Optionaler Text je Beleg. Übersteuert die Text-Setzung an den Belegarten; der
    /// Steuerprogramm-Weg liegt in <see cref="EuerTextWahl"/>.
    /// </param>
    public static EuerReport Berechne(IEnumerable<BelegModel> belege, DateTime von, DateTime bis,
        Func<BelegModel, string>? textWahl = null)
        => BerechneAusVorgaengen(EuerVorgangMapper.AusBelegen(belege, textWahl: textWahl), von, bis);

    /// <summary>Berechnet die EÜR aus fertigen Vorgängen — die gemeinsame Kernrechnung.</summary>
    public static EuerReport BerechneAusVorgaengen(IEnumerable<EuerVorgang> vorgaenge, DateTime von, DateTime bis)
    {
        // A null input or null entries produce an empty report with zero totals instead of an
        // exception.
        var liste = vorgaenge?.Where(v => v != null).ToList() ?? new List<EuerVorgang>();
        var hinweise = new List<EuerHinweis>();

        // Vorgänge without a payment date are reported but excluded from every total below.
        foreach (var v in liste.Where(v => v.Zahlungsdatum == null))
            hinweise.Add(Hinweis(v, EuerHinweisGrund.BezahltOhneZahlungsdatum));

        // Both ends are compared by calendar day only, so the time of day is ignored and the whole
        // `bis` day is included. Ties on the same date are ordered by Nummer, which keeps the
        // running balance reproducible.
        var imZeitraum = liste
            .Where(v => v.Zahlungsdatum.HasValue && v.Zahlungsdatum.Value.Date >= von.Date && v.Zahlungsdatum.Value.Date <= bis.Date)
            .OrderBy(v => v.Zahlungsdatum!.Value)
            .ThenBy(v => v.Nummer)
            .ToList();

        decimal sumEinNetto = 0, sumEinUst = 0, sumEinGesamt = 0;
        decimal sumAusNetto = 0, sumAusUst = 0, sumAusGesamt = 0;
        decimal sumPaidVat = 0;
        decimal runningUstSchuld = 0;
        var entries = new List<EuerEntry>();

        foreach (var v in imZeitraum)
        {
            var entry = new EuerEntry
            {
                BelegNr = v.Nummer,
                Datum = v.Zahlungsdatum!.Value,
                Transaktion = v.Text
            };

            // Any other Art still produces a row with no amounts, and that row shows the unchanged
            // running balance.
            switch (v.Art)
            {
                case EuerVorgangArt.Steuer:
                    // Tax rows flip the sign of Brutto. A Brutto of -500 gives paid 500, which
                    // adds 500 to both the running balance and the paid-VAT total.
                    var paid = -v.Brutto;
                    entry.BezahlteVSt = paid;
                    runningUstSchuld += paid;
                    sumPaidVat += paid;
                    break;

                case EuerVorgangArt.Einnahme:
                    entry.EinNetto = v.Netto;
                    entry.EinUst = v.Ust;
                    entry.EinGesamt = v.Brutto;
                    sumEinNetto += v.Netto;
                    sumEinUst += v.Ust;
                    sumEinGesamt += v.Brutto;
                    runningUstSchuld += v.Ust;
                    break;

                case EuerVorgangArt.Ausgabe:
                    entry.AusNetto = v.Netto;
                    entry.AusUst = v.Ust;
                    entry.AusGesamt = v.Brutto;
                    sumAusNetto += v.Netto;
                    sumAusUst += v.Ust;
                    sumAusGesamt += v.Brutto;
                    runningUstSchuld -= v.Ust;
                    break;
            }

            // The Vorgang's own hint is reported only when the Vorgang falls inside the period.
            if (v.Hinweis != null) hinweise.Add(Hinweis(v, v.Hinweis.Value));
            // The balance is stored after this row's amounts are applied, so each row shows the
            // liability including itself.
            entry.UstSchuld = runningUstSchuld;
            entries.Add(entry);
        }

        return new EuerReport
        {
            From = von,
            To = bis,
            Entries = entries,
            NichtZugeordnet = hinweise,
            SumEinNetto = sumEinNetto,
            SumEinUst = sumEinUst,
            SumEinGesamt = sumEinGesamt,
            SumAusNetto = sumAusNetto,
            SumAusUst = sumAusUst,
            SumAusGesamt = sumAusGesamt,
            SumPaidVat = sumPaidVat,
            EndVatLiability = runningUstSchuld
        };
    }

    /// <summary>
    /// Berechnet die EÜR aus Steuerfällen. Welches Ereignis gezählt wird, ist Sache des Steuerfalls
    /// und seines Regelwerks; dieser Rechner bewertet die Komponenten des Ereignisses.
    /// <para>
    /// Trägt ein Ereignis einen Abweichungsgrund und umfasst der Zeitraum ein volles
    /// Wirtschaftsjahr, entscheidet das Wirtschaftsjahr der Zeile über die Zugehörigkeit;
    /// sonst allein das Geldflussdatum.
    /// </para>
    /// <para>
    /// Ist kein gültiger Beginnmonat übergeben, gilt der Monat des Zeitraumbeginns.
    /// </para>
    /// </summary>
    /// <param name="wirtschaftsjahrBeginnMonat">
    /// Beginn des Wirtschaftsjahrs des Mandanten; null = aus dem Zeitraum ableiten.
    /// </param>
    public static EuerReport BerechneAusEreignissen(
        IEnumerable<EuerTaxEvent> ereignisse, DateTime von, DateTime bis, int? wirtschaftsjahrBeginnMonat = null)
    {
        // A null sequence or null events are tolerated, just as in BerechneAusVorgaengen.
        var liste = ereignisse?.Where(e => e != null).ToList() ?? new List<EuerTaxEvent>();
        var hinweise = new List<EuerHinweis>();

        // Events without a cash date are only reported, never counted. If the event carries its
        // own reasons, those replace the generic one.
        foreach (var e in liste.Where(e => e.TaxCashFlowDate == null))
            foreach (var grund in Gruende(e, EuerHinweisGrund.BezahltOhneZahlungsdatum))
                hinweise.Add(Hinweis(e, grund));

        // A month outside 1..12, or none at all, falls back to the start month of the period. For
        // example, 0 or 13 with von = 1 July becomes 7.
        var wjBeginn = wirtschaftsjahrBeginnMonat is >= 1 and <= 12 ? wirtschaftsjahrBeginnMonat.Value : von.Month;
        var vollesWirtschaftsjahr = Wirtschaftsjahresbeginn.IstVollesWirtschaftsjahr(von, bis, wjBeginn);

        // Only events that GehoertInDenZeitraum accepts reach this sort. That method rejects a
        // missing TaxCashFlowDate, so the `!` cannot fail here. The sort uses the cash date even
        // when the fiscal year decided whether the event belongs, so rows keep cash order.
        var imZeitraum = liste
            .Where(e => GehoertInDenZeitraum(e, von, bis, vollesWirtschaftsjahr, wjBeginn))
            .OrderBy(e => e.TaxCashFlowDate!.Value)
            .ThenBy(e => e.Nummer)
            .ToList();

        // Event reasons are added only for events inside the period. Events without a date got
        // theirs in the loop above.
        foreach (var e in imZeitraum)
            foreach (var grund in e.Hinweise)
                hinweise.Add(Hinweis(e, grund));

        // This skips events that already carry this reason in Hinweise, because the loop above has
        // already added a hint for them. That keeps the hint from appearing twice.
        foreach (var e in imZeitraum.Where(e => !e.IstAusgeglichen
            && !e.Hinweise.Contains(EuerHinweisGrund.KomponentenGehenNichtAuf)))
            hinweise.Add(Hinweis(e, EuerHinweisGrund.KomponentenGehenNichtAuf));

        decimal sumEinNetto = 0, sumEinUst = 0, sumEinGesamt = 0;
        decimal sumAusNetto = 0, sumAusUst = 0, sumAusGesamt = 0;
        decimal sumGezahlt = 0;
        decimal laufend = 0;
        var entries = new List<EuerEntry>();

        foreach (var e in imZeitraum)
        {
            var entry = new EuerEntry
            {
                BelegNr = e.Nummer,
                Datum = e.TaxCashFlowDate!.Value,
                Transaktion = e.Text,
                Abweichungsgrund = e.Periode.Abweichungsgrund,
                Gliederung = Gliederung(e)
            };

            // Tax-free revenue and disposal proceeds count toward net income together with taxable
            // revenue.
            var netto = Summe(e, EuerFieldKey.OperatingRevenueTaxable, EuerFieldKey.OperatingRevenueTaxFree,
                EuerFieldKey.OtherOperatingIncome, EuerFieldKey.AssetDisposalProceeds);
            var ust = Summe(e, EuerFieldKey.ReceivedVat);
            // Expense components carry negative amounts, so the negation shows them as positive
            // costs. For example, components -100 and -50 give aufwand 150.
            var aufwand = -Summe(e, EuerFieldKey.GoodsAndMaterials, EuerFieldKey.PurchasedServices,
                EuerFieldKey.OtherOperatingExpense, EuerFieldKey.AssetAcquisition,
                EuerFieldKey.Depreciation, EuerFieldKey.AssetDisposalBookValue);
            var vst = -Summe(e, EuerFieldKey.DeductibleInputVat);
            // VatPayments and VatRefund are added with their stored signs, with no negation.
            var geleistet = Summe(e, EuerFieldKey.VatPayments, EuerFieldKey.VatRefund);

            // A column group is filled only when the event carries one of its fields, so rows
            // without income keep those columns unset rather than 0. The totals below add all sums
            // regardless, and a missing field adds 0.
            if (Traegt(e, EuerFieldKey.OperatingRevenueTaxable, EuerFieldKey.OperatingRevenueTaxFree,
                EuerFieldKey.OtherOperatingIncome, EuerFieldKey.AssetDisposalProceeds, EuerFieldKey.ReceivedVat))
            {
                entry.EinNetto = netto;
                entry.EinUst = ust;
                entry.EinGesamt = netto + ust;
            }

            if (Traegt(e, EuerFieldKey.GoodsAndMaterials, EuerFieldKey.PurchasedServices,
                EuerFieldKey.OtherOperatingExpense, EuerFieldKey.AssetAcquisition,
                EuerFieldKey.DeductibleInputVat, EuerFieldKey.Depreciation, EuerFieldKey.AssetDisposalBookValue))
            {
                entry.AusNetto = aufwand;
                entry.AusUst = vst;
                entry.AusGesamt = aufwand + vst;
            }

            if (Traegt(e, EuerFieldKey.VatPayments, EuerFieldKey.VatRefund))
                entry.BezahlteVSt = geleistet;

            sumEinNetto += netto; sumEinUst += ust; sumEinGesamt += netto + ust;
            sumAusNetto += aufwand; sumAusUst += vst; sumAusGesamt += aufwand + vst;
            sumGezahlt += geleistet;
            // Running liability per row is output VAT, minus input VAT, plus VAT payments or
            // refunds. Because vst is already negated, a DeductibleInputVat component of -19 gives
            // vst 19. With ust 190, vst 19 and geleistet -100, the running balance rises by 71.
            laufend += ust - vst + geleistet;
            entry.UstSchuld = laufend;
            entries.Add(entry);
        }

        // Das Ergebnis zusätzlich als Zahl und als Feldsummen; die Tabellenwerte bleiben unverändert.
        return new EuerReport
        {
            From = von,
            To = bis,
            Entries = entries,
            NichtZugeordnet = hinweise,
            SumEinNetto = sumEinNetto,
            SumEinUst = sumEinUst,
            SumEinGesamt = sumEinGesamt,
            SumAusNetto = sumAusNetto,
            SumAusUst = sumAusUst,
            SumAusGesamt = sumAusGesamt,
            SumPaidVat = sumGezahlt,
            EndVatLiability = laufend,
            Ergebnis = EuerErgebnis.Aus(imZeitraum),
            Feldsummen = EuerFeldsummen.Aus(imZeitraum)
        };
    }

    /// <summary>
    /// This returns false for events without a cash date. The sort that follows depends on it.
    /// </summary>
    private static bool GehoertInDenZeitraum(EuerTaxEvent e, DateTime von, DateTime bis,
        bool vollesWirtschaftsjahr, int wirtschaftsjahrBeginnMonat)
    {
        if (e.TaxCashFlowDate == null) return false;
        var imZeitraum = e.TaxCashFlowDate.Value.Date >= von.Date && e.TaxCashFlowDate.Value.Date <= bis.Date;
        // An event without a deviation reason belongs to the report by its cash date alone,
        // whatever the fiscal year setting.
        if (e.Periode.Abweichungsgrund.Length == 0) return imZeitraum;
        if (!vollesWirtschaftsjahr) return imZeitraum;
        // The fiscal year is taken from the period start. With a full fiscal year and a deviation
        // reason, the row's own Wirtschaftsjahr decides. Such an event is counted even if its cash
        // date lies outside von..bis, and it is dropped if its cash date lies inside the period
        // but its year differs.
        var wirtschaftsjahr = EuerPeriode.AusStichtag(von.Date, wirtschaftsjahrBeginnMonat).Wirtschaftsjahr;
        return e.Periode.Wirtschaftsjahr == wirtschaftsjahr;
    }

    private static decimal Summe(EuerTaxEvent e, params EuerFieldKey[] felder)
        => e.Komponenten.Where(k => Array.IndexOf(felder, k.Feld) >= 0).Sum(k => k.Betrag);

    private static bool Traegt(EuerTaxEvent e, params EuerFieldKey[] felder)
        => e.Komponenten.Any(k => Array.IndexOf(felder, k.Feld) >= 0);

    private static string Gliederung(EuerTaxEvent e)
    {
        // Distinct keeps each field once even when several components share it.
        var felder = e.Komponenten.Select(k => k.Feld).Distinct().ToList();
        if (felder.Count == 0) return string.Empty;

        // Die Zeile zeigt die Felder, die ins Ergebnis zählen, nicht die reinen Steuerseiten;
        // trägt das Ereignis nur Steuerseiten, werden diese gezeigt.
        var taktung = felder.Where(f => !EuerFeldbezeichnung.IstReineSteuerseite(f)).ToList();
        // If every field is a pure tax side, those fields are shown, so a pure VAT payment row
        // still gets a label.
        var gezeigt = taktung.Count > 0 ? taktung : felder;
        var text = string.Join(" + ", gezeigt.Select(EuerFeldbezeichnung.Text));

        // Blank accounts are left out. Otherwise the trimmed account is appended in parentheses.
        return string.IsNullOrWhiteSpace(e.Konto) ? text : $"{text} ({e.Konto.Trim()})";
    }

    /// <summary>
    /// Welche Gründe ein unvollständiges Ereignis begründen. Trägt das Ereignis selbst Gründe,
    /// gelten diese; sonst bleibt der übergebene Ersatz.
    /// </summary>
    private static IEnumerable<EuerHinweisGrund> Gruende(EuerTaxEvent e, EuerHinweisGrund ersatz)
        => e.Hinweise.Count > 0 ? e.Hinweise : [ersatz];

    private static EuerHinweis Hinweis(EuerTaxEvent e, EuerHinweisGrund grund)
        => new()
        {
            BelegId = e.QuelleId,
            BelegNr = e.Nummer,
            Grund = grund,
            // Die Belegartbezeichnung nur für die Gründe, die eine Belegart benennen.
            Zusatz = TraegtBezeichnung(grund) ? e.Belegartbezeichnung : null
        };

    /// <summary>
    /// Only these two reasons name a voucher type, so only they receive Belegartbezeichnung as
    /// Zusatz.
    /// </summary>
    private static bool TraegtBezeichnung(EuerHinweisGrund grund)
        => grund is EuerHinweisGrund.ZahlungAufNichtGerechneterBelegart
            or EuerHinweisGrund.ZuordnungsartNichtGerechnet;

    /// <summary>
    /// Vermerkt am Bericht, dass Zahlungen nicht im Ledger stehen. Die Zahlen ändern sich nicht.
    /// Der Hinweis kommt nur, wenn ein Ledger vorhanden ist und Altzahlungen nicht übernommen
    /// wurden oder die Beträge zwischen alt und neu abweichen.
    /// </summary>
    public static void ErgaenzeLedgerHinweise(EuerReport bericht, EuerLedgerDaten daten)
    {
        if (bericht == null || daten == null) return;
        if (!daten.LedgerVorhanden) return;
        // A count of unmigrated old payments or an amount difference is enough on its own. When
        // only the amounts differ, the hint carries Anzahl 0.
        if (daten.NichtUebernommeneAltzahlungen == 0
            && daten.BetragsdifferenzAltNeu == 0m) return;

        // Insert(0) puts this hint first. Every Ergaenze method does the same, so the hint from
        // the method called last ends up at the top of the list.
        bericht.NichtZugeordnet.Insert(0,
            new EuerHinweis { Grund = EuerHinweisGrund.ZahlungenNichtImLedger, Anzahl = daten.NichtUebernommeneAltzahlungen });
    }

    /// <summary>
    /// Vermerkt, wie viele Zahlungen nachgeholt wurden. Ohne nachgeholte Zahlungen bleibt der
    /// Bericht unverändert.
    /// </summary>
    public static void ErgaenzeNachlaufHinweis(EuerReport bericht, int nachgeholt)
    {
        // A zero or negative count leaves the report unchanged.
        if (bericht == null || nachgeholt <= 0) return;

        bericht.NichtZugeordnet.Insert(0,
            new EuerHinweis { Grund = EuerHinweisGrund.SpiegelfehlerNachgeholt, Anzahl = nachgeholt });
    }

    /// <summary>
    /// Meldet, dass die Anlagenrechnung unvollständig ist: ein nicht lesbares Anlagenregister
    /// oder nicht rechenbare Anlagegüter setzen den Bericht auf Warnung.
    /// </summary>
    public static void ErgaenzeAnlagenHinweise(EuerReport bericht, int nichtRechenbar, bool registerNichtLesbar)
    {
        if (bericht == null) return;

        if (registerNichtLesbar)
        {
            // Each hint is inserted at the front. If both hints apply, the non-computable-assets
            // hint is inserted later and ends up ahead of the register hint.
            bericht.NichtZugeordnet.Insert(0, new EuerHinweis { Grund = EuerHinweisGrund.AnlagenregisterNichtLesbar });
            VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
        }

        if (nichtRechenbar > 0)
        {
            bericht.NichtZugeordnet.Insert(0,
                new EuerHinweis { Grund = EuerHinweisGrund.AnlagegutNichtRechenbar, Anzahl = nichtRechenbar });
            VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
        }
    }

    /// <summary>
    /// Ordnet den Deckungsbefunden der Anlagegüter ihre Hinweise zu: zu wenig neutralisiert
    /// setzt Warnung, zu viel neutralisiert sperrt.
    /// </summary>
    public static void ErgaenzeDeckungsHinweise(EuerReport bericht,
        IEnumerable<AnlagegutDeckungsBefund> befunde)
    {
        if (bericht == null || befunde == null) return;

        var haerchen = befunde.Where(b => b != null).ToList();
        if (haerchen.Count == 0) return;

        // Findings with any other Grund are ignored.
        var zuWenig = haerchen.Count(b => b.Grund == AnlagegutDeckungsGrund.ZuWenigNeutralisiert);
        var zuViel = haerchen.Count(b => b.Grund == AnlagegutDeckungsGrund.ZuVielNeutralisiert);

        if (zuWenig > 0)
        {
            bericht.NichtZugeordnet.Insert(0,
                new EuerHinweis { Grund = EuerHinweisGrund.AnlagegutNichtVollNeutralisiert, Anzahl = zuWenig });
            VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
        }

        // Over-neutralisation blocks the report, and being Sperrend also clears Gewinn.
        if (zuViel > 0)
        {
            bericht.NichtZugeordnet.Insert(0,
                new EuerHinweis { Grund = EuerHinweisGrund.AnlagegutUeberNeutralisiert, Anzahl = zuViel });
            VerschaerfeStatus(bericht, EuerPruefstatus.Sperrend);
        }
    }

    /// <summary>
    /// Stellt die GWG-Befunde ein: Güter, die als GWG in Betracht kommen, und fehlende
    /// AfA-Grenzen setzen den Bericht auf Warnung.
    /// </summary>
    public static void ErgaenzeGwgHinweise(EuerReport bericht, IEnumerable<GwgBefund> befunde)
    {
        if (bericht == null || befunde == null) return;

        var gelesen = befunde.Where(b => b != null).ToList();
        if (gelesen.Count == 0) return;

        // These count findings, one per finding, not the number of goods.
        var regelNichtErfasst = gelesen.Count(b => b.Art == GwgBefundArt.KommtAlsGwgInBetracht);
        var grenzeNichtErfasst = gelesen.Count(b => b.Art == GwgBefundArt.GrenzeNichtHinterlegt);

        if (regelNichtErfasst > 0)
        {
            bericht.NichtZugeordnet.Insert(0,
                new EuerHinweis { Grund = EuerHinweisGrund.AnlagegutKommtAlsGwgInBetracht, Anzahl = regelNichtErfasst });
            VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
        }
        if (grenzeNichtErfasst > 0)
        {
            bericht.NichtZugeordnet.Insert(0,
                new EuerHinweis { Grund = EuerHinweisGrund.AfaGrenzeNichtHinterlegt, Anzahl = grenzeNichtErfasst });
            VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
        }
    }

    /// <summary>
    /// Hängt die Vorbehalte der AfA-Logik an den Bericht: die Zeile zum Regelwerk und die
    /// Abstandszeilen der GWG-Befunde.
    /// </summary>
    public static void ErgaenzeAfaVorbehalte(EuerReport bericht, AfaRegelwerk regelwerk,
        IEnumerable<DateTime> stichtage, IEnumerable<GwgBefund> gwgBefunde)
    {
        if (bericht == null) return;

        // A blank rule line is skipped. The distance lines are added unfiltered.
        var zeile = AfaVorbehalt.Zeile(regelwerk, stichtage);
        if (!string.IsNullOrWhiteSpace(zeile)) bericht.Vorbehalte.Add(zeile);
        foreach (var abstand in AfaVorbehalt.Abstandszeilen(gwgBefunde)) bericht.Vorbehalte.Add(abstand);
    }

    /// <summary>
    /// Stellt an den Anfang der Vorbehalte, welcher Regelstand und welche AfA- und Zuflusslogik
    /// der Rechnung zugrunde liegen.
    /// </summary>
    public static void ErgaenzeRegelstandVorbehalt(EuerReport bericht, string regelVersion,
        AfaRegelwerk verwendetesAfa, AfaRegelwerk verwendetesZufluss)
    {
        if (bericht == null) return;
        // Insert(0) places this line ahead of every Vorbehalte line added so far.
        bericht.Vorbehalte.Insert(0,
            EuerRegelstandVorbehalt.Zeile(regelVersion, verwendetesAfa, verwendetesZufluss));
    }

    /// <summary>
    /// Stellt in den Vorbehalt, wie das Wirtschaftsjahr aufgelöst wurde.
    /// </summary>
    /// <param name="zeilenImZeitraum">
    /// Optional die im Berichtszeitraum vorhandenen verschiedenen Wirtschaftsjahre. Sind es mehr
    /// als eines, kommt <see cref="EuerHinweisGrund.WirtschaftsjahrImZeitraumMehrdeutig"/> hinzu
    /// und der Bericht geht auf Warnung. Nicht übergeben = keine Auswertung.
    /// </param>
    public static void ErgaenzeWirtschaftsjahrVorbehalt(EuerReport bericht,
        WirtschaftsjahrAufloesung aufloesung, IReadOnlyList<int>? zeilenImZeitraum = null)
    {
        if (bericht == null) return;
        bericht.Vorbehalte.Insert(0, EuerWirtschaftsjahrVorbehalt.Zeile(aufloesung));

        // With zero or one fiscal year in the period there is no ambiguity, so only the Vorbehalt
        // line is written.
        if (zeilenImZeitraum == null || zeilenImZeitraum.Count <= 1) return;
        bericht.NichtZugeordnet.Insert(0,
            new EuerHinweis { Grund = EuerHinweisGrund.WirtschaftsjahrImZeitraumMehrdeutig, Anzahl = zeilenImZeitraum.Count });
        VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
    }

    /// <summary>
    /// Stellt in den Vorbehalt, ob der Berichtszeitraum als volles Wirtschaftsjahr geprüft wurde:
    /// mit übergebener Auflösung die Zeile zum vollen Wirtschaftsjahr, ohne sie die Zeile, dass
    /// der Jahresbezug nicht geprüft wurde.
    /// </summary>
    public static void ErgaenzeVollesWirtschaftsjahrVorbehalt(EuerReport bericht,
        WirtschaftsjahrAufloesung? aufloesung)
    {
        if (bericht == null) return;
        bericht.Vorbehalte.Insert(0, aufloesung != null
            ? EuerWirtschaftsjahrVorbehalt.ZeileVollesWirtschaftsjahr(bericht.From, bericht.To, aufloesung.Value)
            : EuerWirtschaftsjahrVorbehalt.ZeileJahresbezugNichtGeprueft(bericht.From, bericht.To));
    }

    /// <summary>
    /// Vergleicht den aufgelösten Beginnmonat des Wirtschaftsjahrs mit dem aus dem DATEV-Profil.
    /// Weichen sie ab, kommt ein Hinweis mit beiden Monaten in den Bericht und der Status geht
    /// auf Warnung.
    /// </summary>
    public static void ErgaenzeWirtschaftsjahrWiderspruch(EuerReport bericht,
        WirtschaftsjahrAufloesung aufloesung, int? datevBeginnMonat)
    {
        if (bericht == null || datevBeginnMonat == null) return;
        // A DATEV month outside 1..12 is ignored rather than reported as a conflict.
        if (datevBeginnMonat is < 1 or > 12) return;
        if (datevBeginnMonat.Value == aufloesung.BeginnMonat) return;

        bericht.NichtZugeordnet.Insert(0, new EuerHinweis
        {
            Grund = EuerHinweisGrund.WirtschaftsjahrWidersprichtDatevProfil,
            Zusatz = EuerWirtschaftsjahrVorbehalt.MonatsNameOeffentlich(aufloesung.BeginnMonat)
                + " gegen " + EuerWirtschaftsjahrVorbehalt.MonatsNameOeffentlich(datevBeginnMonat.Value)
        });
        VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
    }

    /// <summary>
    /// Stellt den Feststellungsbefund ein: die Zeile der Gegenprobe kommt in die Vorbehalte,
    /// ein nicht gesichertes Nur-Einfügen in die Hinweise. Eine Gegenprobe mit Befund setzt
    /// Warnung oder, wenn sie sperrt, Sperrend.
    /// </summary>
    public static void ErgaenzeFeststellungsHinweise(EuerReport bericht,
        EuerGegenprobeBefund befund, EuerNurEinfuegenBefund nurEinfuegen)
    {
        if (bericht == null) return;
        bericht.Vorbehalte.Insert(0, EuerFeststellungsVorbehalt.Zeile(befund));
        // Both NichtGesichert and NichtPruefbar produce the same hint, without a count and without
        // a status change.
        if (nurEinfuegen is EuerNurEinfuegenBefund.NichtGesichert or EuerNurEinfuegenBefund.NichtPruefbar)
            bericht.NichtZugeordnet.Insert(0, new EuerHinweis
            {
                Grund = EuerHinweisGrund.FeststellungNurEinfuegenNichtGesichert
            });
        // The Vorbehalte line and the insert-only hint above are written even when there is no
        // befund or its Art is Ohne.
        if (befund == null || befund.Art == EuerGegenprobeArt.Ohne) return;
        var grund = GrundZu(befund.Art);
        if (grund == null) return;
        bericht.NichtZugeordnet.Insert(0, new EuerHinweis
        {
            Grund = grund.Value,
            Anzahl = befund.Zeilen?.Count ?? 0
        });
        // This must be read before VerschaerfeStatus runs, because a Sperrend call clears Gewinn
        // and the check would then always be false.
        var alt = bericht.Ergebnis;
        var gewinnBleibt = alt != null
            && alt.Status != EuerPruefstatus.Sperrend
            && alt.Gewinn != null;
        if (befund.Sperrt)
        {
            // VerschaerfeStatus with Sperrend resets NurDieGegenprobeSperrt to false. The flag is
            // therefore set only afterwards, in this order.
            VerschaerfeStatus(bericht, EuerPruefstatus.Sperrend);
            // Merkt, ob vor dieser Sperre ein Gewinn feststand, den allein die Gegenprobe sperrt.
            bericht.NurDieGegenprobeSperrt = gewinnBleibt;
        }
        else
        {
            VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
        }
    }

    /// <summary>
    /// Ordnet jeder Art der Gegenprobe ihren eigenen Hinweisgrund zu.
    /// Für <see cref="EuerGegenprobeArt.Ohne"/> und unbekannte Arten gibt es keinen Grund.
    /// </summary>
    private static EuerHinweisGrund? GrundZu(EuerGegenprobeArt art) => art switch
    {
        EuerGegenprobeArt.Regeldrift => EuerHinweisGrund.FeststellungRegeldrift,
        EuerGegenprobeArt.RahmenWeichtAb => EuerHinweisGrund.FeststellungRahmenWeichtAb,
        EuerGegenprobeArt.BestandsdriftOhneStorno => EuerHinweisGrund.FeststellungBestandsdriftOhneStorno,
        EuerGegenprobeArt.BestandsdriftMitStorno => EuerHinweisGrund.FeststellungBestandsdriftMitStorno,
        EuerGegenprobeArt.Nachzuegler => EuerHinweisGrund.FeststellungNachzuegler,
        EuerGegenprobeArt.NichtPruefbar => EuerHinweisGrund.FeststellungNichtPruefbar,
        _ => null
    };

    /// <summary>
    /// Vermerkt die Zufluss-Vorbehalte für die baren Ereignisse im Berichtszeitraum, die im
    /// Fenster um den Jahreswechsel liegen: die Zeilen der Zehn-Tage-Regel für regelmäßig
    /// wiederkehrende Zahlungen, sonst die Zeile zum nicht angegebenen Merkmal, und die Zeile
    /// für Ereignisse ohne Erfassungsweg.
    /// </summary>
    public static void ErgaenzeZuflussVorbehalte(EuerReport bericht, AfaRegelwerk regelwerk,
        IEnumerable<EuerTaxEvent> ereignisse, int wirtschaftsjahrBeginnMonat)
    {
        if (bericht == null || regelwerk == null || ereignisse == null) return;

        // Only cash events are checked whose cash date is within the report dates and inside the
        // year-end window.
        var imBereich = ereignisse
            .Where(e => e != null && !e.IstUnbar && e.TaxCashFlowDate.HasValue
                && e.TaxCashFlowDate.Value.Date >= bericht.From.Date
                && e.TaxCashFlowDate.Value.Date <= bericht.To.Date
                && ZehnTageRegel.LiegtImJahreswechselfenster(
                    e.TaxCashFlowDate, regelwerk, wirtschaftsjahrBeginnMonat))
            .ToList();
        if (imBereich.Count == 0) return;

        var wiederkehrend = imBereich.Where(e => e.RegelmaessigWiederkehrend).ToList();
        var mitErfassungsweg = imBereich.Count(e => ZuflussRegelwerk.HatErfassungsweg(e));
        var ohneErfassungsweg = imBereich.Count - mitErfassungsweg;
        // When no recurring payment is flagged, only events with a capture path lead to the
        // "feature not stated" line. Events without a capture path are reported separately below
        // in any case.
        if (wiederkehrend.Count == 0)
        {
            if (mitErfassungsweg > 0)
            {
                var volles = Wirtschaftsjahresbeginn.IstVollesWirtschaftsjahr(
                    bericht.From, bericht.To, wirtschaftsjahrBeginnMonat);
                bericht.Vorbehalte.Add(
                    ZuflussRegelwerk.MerkmalNichtAngegebenZeile(mitErfassungsweg, volles));
            }
        }
        else
        {
            foreach (var zeile in ZuflussRegelwerk.Vorbehaltszeilen(regelwerk,
                wiederkehrend.Select(e => e.TaxCashFlowDate!.Value)))
                bericht.Vorbehalte.Add(zeile);
        }
        // This line is added independently of the recurring branch.
        if (ohneErfassungsweg > 0)
            bericht.Vorbehalte.Add(ZuflussRegelwerk.OhneErfassungswegZeile(ohneErfassungsweg));
    }

    /// <summary>
    /// Vermerkt die Anlagenabgänge im Zeitraum: Abgänge mit Erlös, der nicht zerlegt wurde,
    /// setzen Warnung; die Abgangszeilen kommen unter die Vorbehalte.
    /// </summary>
    public static void ErgaenzeAbgangsHinweise(EuerReport bericht,
        IEnumerable<Anlagenabgang> abgaenge, DateTime von, DateTime bis)
    {
        if (bericht == null || abgaenge == null) return;

        var imBereich = abgaenge.Where(a => a != null
            && a.AbgangDatum.Date >= von.Date && a.AbgangDatum.Date <= bis.Date).ToList();
        if (imBereich.Count == 0) return;

        // Only disposals with positive proceeds raise the warning. Disposals without proceeds
        // appear only in the Vorbehalte lines.
        var geballt = imBereich.Count(a => a.Erloes > 0m);
        if (geballt > 0)
        {
            bericht.NichtZugeordnet.Insert(0,
                new EuerHinweis { Grund = EuerHinweisGrund.AnlagenabgangErloesNichtZerlegt, Anzahl = geballt });
            VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
        }
        foreach (var zeile in AfaVorbehalt.Abgangszeilen(imBereich))
            bericht.Vorbehalte.Add(zeile);
    }

    /// <summary>
    /// Stellt die Sammelposten-Befunde ein: eine fehlende Regel setzt Warnung, Güter außerhalb
    /// des Bandes und eine widersprochene Jahreswahl sperren.
    /// </summary>
    public static void ErgaenzeSammelpostenHinweise(EuerReport bericht,
        IEnumerable<SammelpostenBefund> befunde)
    {
        if (bericht == null || befunde == null) return;

        var gelesen = befunde.Where(b => b != null).ToList();
        if (gelesen.Count == 0) return;

        // These sums add AnzahlGueter, so Anzahl counts goods, not findings.
        var regelNichtErfasst = gelesen
            .Where(b => b.Art == SammelpostenBefundArt.RegelNichtHinterlegt)
            .Sum(b => b.AnzahlGueter);
        var bandVerlassen = gelesen
            .Where(b => b.Art == SammelpostenBefundArt.AusserhalbDesBandes)
            .Sum(b => b.AnzahlGueter);
        var jahreswahlStrittig = gelesen
            .Where(b => b.Art == SammelpostenBefundArt.JahreswahlWidersprochen)
            .Sum(b => b.AnzahlGueter);

        if (regelNichtErfasst > 0)
        {
            // This uses the same reason as the missing GWG limit. If ErgaenzeGwgHinweise also ran,
            // two hints with this reason can appear.
            bericht.NichtZugeordnet.Insert(0,
                new EuerHinweis { Grund = EuerHinweisGrund.AfaGrenzeNichtHinterlegt, Anzahl = regelNichtErfasst });
            VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
        }
        if (bandVerlassen > 0)
        {
            bericht.NichtZugeordnet.Insert(0,
                new EuerHinweis { Grund = EuerHinweisGrund.SammelpostenAusserhalbDesBandes, Anzahl = bandVerlassen });
            // Goods outside the band block the report, which also removes Gewinn.
            VerschaerfeStatus(bericht, EuerPruefstatus.Sperrend);
        }
        if (jahreswahlStrittig > 0)
        {
            bericht.NichtZugeordnet.Insert(0,
                new EuerHinweis { Grund = EuerHinweisGrund.SammelpostenJahreswahlWidersprochen, Anzahl = jahreswahlStrittig });
            VerschaerfeStatus(bericht, EuerPruefstatus.Sperrend);
        }
    }

    private static void VerschaerfeStatus(EuerReport bericht, EuerPruefstatus neu)
    {
        // Sperrend nimmt die Gegenprobe-Ausnahme zurück.
        if (neu == EuerPruefstatus.Sperrend)
            bericht.NurDieGegenprobeSperrt = false;

        // Der Status wird nur verschärft, nie gelockert; Sperrend nimmt den Gewinn weg.
        var alt = bericht.Ergebnis ?? new EuerErgebnis();
        // This compares by the underlying enum values, so the declaration order of EuerPruefstatus
        // defines severity. An equal or milder status leaves Ergebnis untouched. A missing
        // Ergebnis is compared as a default EuerErgebnis.
        if (neu <= alt.Status) return;
        // Ergebnis is replaced, not mutated. Going to Sperrend drops Gewinn, and every other field
        // is carried over.
        bericht.Ergebnis = new EuerErgebnis
        {
            Gewinn = neu == EuerPruefstatus.Sperrend ? null : alt.Gewinn,
            Cashflow = alt.Cashflow,
            Status = neu,
            SummePruefung = alt.SummePruefung,
            SummeOhneDatum = alt.SummeOhneDatum,
        };
    }

    /// <summary>
    /// Vorgang hints carry no Zusatz, because the Vorgang has no voucher type label here.
    /// </summary>
    private static EuerHinweis Hinweis(EuerVorgang v, EuerHinweisGrund grund)
        => new()
        {
            BelegId = v.QuelleId,
            BelegNr = v.Nummer,
            Grund = grund
        };
}
