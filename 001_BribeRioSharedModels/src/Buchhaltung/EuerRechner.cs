/*
 * Builds a cash-basis income-surplus report (EÜR) from vouchers, from simple EÜR transactions or
 * from tax events, dating each item by its payment date. The computation methods drop null input,
 * keep only items inside the period, and sort them by payment date and then by number. They add up
 * income, expense and VAT totals, write the running VAT liability into each entry, and collect
 * hints for items they cannot place. The tax-event path can split off private parts and can carry
 * events of a neighbouring year, which block the result. The public Ergaenze methods then change
 * the finished report: most insert hints or reservation lines at position 0, so the order of the
 * calls decides the order of the lines. VerschaerfeStatus only ever raises the result status, and
 * a block removes the profit.
 */
namespace BribeRio.SharedModels.Buchhaltung;

using BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Die EÜR nach § 4 Abs. 3 EStG — aus den Steuerereignissen (§ 11 EStG).
/// </summary>
/// <remarks>
/// Ausgewiesen wird der <b>Zahlungsmonat des Ereignisses</b>
/// (<c>TaxCashFlowDate</c>), nicht das Belegdatum. Fehlt der Zahlungsmonat,
/// kommt das Ereignis mit seinen Hinweisen, ersatzweise mit
/// <see cref="EuerHinweisGrund.BezahltOhneZahlungsdatum"/>, in
/// <see cref="EuerReport.NichtZugeordnet"/>.
/// </remarks>
public static class EuerRechner
{
    /// <summary>Rechnet den Zeitraum aus Belegen (Alt-Weg).</summary>
    public static EuerReport Berechne(
        IEnumerable<BelegModel> belege,
        DateTime von,
        DateTime bis,
        Func<BelegModel, string>? textWahl = null)
        => BerechneAusVorgaengen(EuerVorgangMapper.AusBelegen(belege, spiegelbelegeUeberspringen: false, textWahl: textWahl), von, bis);

    /// <summary>Rechnet aus EÜR-Vorgängen.</summary>
    public static EuerReport BerechneAusVorgaengen(IEnumerable<EuerVorgang> vorgaenge, DateTime von, DateTime bis)
    {
        // Null input becomes an empty list and null items are dropped, so a null or empty sequence
        // gives a report with zero sums and no entries.
        var alle = (vorgaenge ?? []).Where(v => v != null).ToList() ?? [];
        var hinweise = new List<EuerHinweis>();

        // Every transaction without a payment date gets BezahltOhneZahlungsdatum, whatever its own
        // Hinweis; transactions dated outside von..bis are dropped without any hint.
        foreach (var v in alle.Where(v => !v.Zahlungsdatum.HasValue))
        {
            hinweise.Add(Hinweis(v, EuerHinweisGrund.BezahltOhneZahlungsdatum));
        }

        // Both bounds compare only the date part and are inclusive, so a payment at 23:59 on bis
        // still counts; payments at the same time are ordered by Nummer, which fixes the order of
        // the running liability.
        var zeitraum = alle
            .Where(v => v.Zahlungsdatum.HasValue
                        && v.Zahlungsdatum!.Value.Date >= von.Date
                        && v.Zahlungsdatum!.Value.Date <= bis.Date)
            .OrderBy(v => v.Zahlungsdatum!.Value).ThenBy(v => v.Nummer)
            .ToList();

        // Six column totals plus two VAT accumulators; vatTotal is the running liability written
        // into each entry and returned as EndVatLiability.
        decimal eNetto = 0, eUst = 0, eGes = 0, aNetto = 0, aUst = 0, aGes = 0;
        decimal paidVat = 0, vatTotal = 0;
        var entries = new List<EuerEntry>();

        foreach (var v in zeitraum)
        {
            var entry = new EuerEntry
            {
                BelegNr = v.Nummer,
                Datum = v.Zahlungsdatum!.Value,
                Transaktion = v.Text
            };

            // An Art outside these three cases adds nothing to the totals but still produces an
            // entry, whose UstSchuld repeats the previous running value.
            switch (v.Art)
            {
                // A tax transaction lowers the liability by its gross amount: Brutto 500 gives
                // BezahlteVSt -500, and a running liability of 1,000 drops to 500.
                case EuerVorgangArt.Steuer:
                    // Bezahlte USt wird als Gegenbuchung ausgewiesen.
                    var vs = -v.Brutto;
                    entry.BezahlteVSt = vs;
                    vatTotal += vs;
                    paidVat += vs;
                    break;
                case EuerVorgangArt.Einnahme:
                    entry.EinNetto = v.Netto;
                    entry.EinUst = v.Ust;
                    entry.EinGesamt = v.Brutto;
                    eNetto += v.Netto;
                    eUst += v.Ust;
                    eGes += v.Brutto;
                    // Output VAT raises the running liability: an income with Ust 190 followed by
                    // an expense with Ust 38 shows UstSchuld 190 and then 152.
                    vatTotal += v.Ust;
                    break;
                case EuerVorgangArt.Ausgabe:
                    entry.AusNetto = v.Netto;
                    entry.AusUst = v.Ust;
                    entry.AusGesamt = v.Brutto;
                    aNetto += v.Netto;
                    aUst += v.Ust;
                    aGes += v.Brutto;
                    vatTotal -= v.Ust;
                    break;
            }

            // The transaction's own hint is recorded only for transactions inside the period.
            if (v.Hinweis.HasValue)
            {
                hinweise.Add(Hinweis(v, v.Hinweis.Value));
            }

            // Set after the switch, so each entry's liability already includes its own amount.
            entry.UstSchuld = vatTotal;
            entries.Add(entry);
        }

        return new EuerReport
        {
            From = von,
            To = bis,
            Entries = entries,
            NichtZugeordnet = hinweise,
            SumEinNetto = eNetto,
            SumEinUst = eUst,
            SumEinGesamt = eGes,
            SumAusNetto = aNetto,
            SumAusUst = aUst,
            SumAusGesamt = aGes,
            SumPaidVat = paidVat,
            EndVatLiability = vatTotal
        };
    }

    /// <summary>
    /// Rechnet aus Steuerereignissen. Bei vollem Wirtschaftsjahr wird der
    /// private Anteil einer abweichend zugeordneten Zahlung in ihr
    /// Zahlungsjahr gelegt; Ereignisse, die ein Nachbarjahr betreffen
    /// können, werden mitgeführt und sperren das Ergebnis.
    /// </summary>
    /// <param name="wirtschaftsjahrBeginnMonat">
    /// Beginnmonat des Wirtschaftsjahrs. Ohne gültigen Wert gilt der Monat
    /// von <paramref name="von"/>.
    /// </param>
    public static EuerReport BerechneAusEreignissen(
        IEnumerable<EuerTaxEvent> ereignisse,
        DateTime von,
        DateTime bis,
        int? wirtschaftsjahrBeginnMonat = null)
    {
        // Null handling as in the transaction path: null input or null events give an empty list.
        var alle = (ereignisse ?? []).Where(e => e != null).ToList() ?? [];
        var hinweise = new List<EuerHinweis>();

        // Ohne Zahlungsdatum ist kein Monat zu bilden: das Ereignis trägt
        // nur seine Hinweise.
        foreach (var e in alle.Where(e => !e.TaxCashFlowDate.HasValue))
        {
            // Gruende uses BezahltOhneZahlungsdatum only when the event has no reasons of its own.
            // These hints carry no index, because undated events never reach formularEreignisse.
            foreach (var grund in Gruende(e, EuerHinweisGrund.BezahltOhneZahlungsdatum))
            {
                hinweise.Add(Hinweis(e, grund));
            }
        }

        // Only 1 to 12 is accepted; null, 0 or 13 fall back to the month of von, so a range
        // starting on 1 July with no setting treats July as the first month.
        var wjBeginn = wirtschaftsjahrBeginnMonat is >= 1 and <= 12
            ? wirtschaftsjahrBeginnMonat.Value
            : von.Month;
        // This flag decides whether private parts are split, whether Abweichungsgrund places an
        // event by fiscal year, and whether neighbouring-year events are carried.
        var vollesWirtschaftsjahr =
            Tax.Euer.Wirtschaftsjahresbeginn.IstVollesWirtschaftsjahr(von, bis, wjBeginn);

        // Bei vollem Wirtschaftsjahr wird der private Anteil einer
        // abweichend zugeordneten Zahlung in seinem Zahlungsjahr
        // herausgelöst.
        var ereignisseImZeitraum = vollesWirtschaftsjahr
            ? alle.SelectMany(e => TeileVerschobenePrivatbewegung(e, wjBeginn)).ToList()
            : alle;

        // Sorting reads TaxCashFlowDate!.Value, which is safe here because GehoertInDenZeitraum
        // rejects undated events.
        var imZeitraum = ereignisseImZeitraum
            .Where(e => GehoertInDenZeitraum(e, von, bis, vollesWirtschaftsjahr, wjBeginn))
            .OrderBy(e => e.TaxCashFlowDate!.Value).ThenBy(e => e.Nummer)
            .ToList();

        // Ereignisse außerhalb des Zeitraums, die ein Nachbarjahr betreffen
        // können, werden mitgeführt; eine periodengerechte Neuzuordnung
        // findet nicht statt.
        var folgejahr = ereignisseImZeitraum
            .Where(e => !imZeitraum.Contains(e) && BetrifftMoeglichesNachbarjahr(e, von, bis, vollesWirtschaftsjahr))
            .OrderBy(e => e.TaxCashFlowDate!.Value).ThenBy(e => e.Nummer)
            .ToList();

        // In-period events come first, so indexes below imZeitraum.Count point into the period and
        // higher ones point to carried events. Without a full fiscal year,
        // BetrifftMoeglichesNachbarjahr always returns false, and this list equals imZeitraum.
        var formularEreignisse = imZeitraum.Concat(folgejahr).ToList();

        // Carried events also pass on their hints with their index, although their amounts never
        // reach the entries or the totals.
        for (var i = 0; i < formularEreignisse.Count; i++)
        {
            foreach (var grund in formularEreignisse[i].Hinweise)
            {
                hinweise.Add(Hinweis(formularEreignisse[i], grund, i));
            }
        }

        // Nicht ausgeglichene Ereignisse ohne eigenen Hinweis erhalten ihn hier.
        foreach (var e in imZeitraum.Where(e => !e.IstAusgeglichen
                                                && !e.Hinweise.Contains(EuerHinweisGrund.KomponentenGehenNichtAuf)))
        {
            // The index from imZeitraum equals the index in formularEreignisse, because imZeitraum
            // forms its start. The Contains check keeps an event from getting this reason twice.
            hinweise.Add(Hinweis(e, EuerHinweisGrund.KomponentenGehenNichtAuf, imZeitraum.IndexOf(e)));
        }

        decimal eNetto = 0, eUst = 0, eGes = 0, aNetto = 0, aUst = 0, aGes = 0;
        decimal paidVat = 0, vatTotal = 0;
        var entries = new List<EuerEntry>();

        foreach (var e in imZeitraum)
        {
            // Abweichungsgrund and Gliederung are filled only on this path.
            var entry = new EuerEntry
            {
                BelegNr = e.Nummer,
                Datum = e.TaxCashFlowDate!.Value,
                Transaktion = e.Text,
                Abweichungsgrund = e.Periode.Abweichungsgrund,
                Gliederung = Gliederung(e)
            };

            // Einnahmen, vereinnahmte USt, Ausgaben, Vorsteuer und bezahlte USt
            // aus den Komponenten des Ereignisses.
            var einnahmen = Summe(e, EuerFieldKey.OperatingRevenueTaxable, EuerFieldKey.OperatingRevenueTaxFree, EuerFieldKey.OtherOperatingIncome, EuerFieldKey.AssetDisposalProceeds, EuerFieldKey.PrivateAssetUseIncome, EuerFieldKey.PrivateVehicleUseIncome);
            // Received VAT is summed as stored, while the expense sums are negated: an expense
            // component of -100 gives ausgaben 100, and an input-VAT component of -19 gives vst
            // 19.
            var usteinnahme = Summe(e, EuerFieldKey.ReceivedVat);
            var ausgaben = -Summe(e, EuerFieldKey.GoodsAndMaterials, EuerFieldKey.PurchasedServices, EuerFieldKey.OtherOperatingExpense, EuerFieldKey.AssetAcquisition, EuerFieldKey.Depreciation, EuerFieldKey.AssetDisposalBookValue, EuerFieldKey.PrivateAssetDepreciation, EuerFieldKey.PrivateAssetOperatingExpense, EuerFieldKey.PrivateVehicleUseExpense);
            var vst = -Summe(e, EuerFieldKey.DeductibleInputVat);
            // VAT payments and refunds are not negated, so they enter the liability with their
            // stored sign.
            var bezahlteVst = Summe(e, EuerFieldKey.VatPayments, EuerFieldKey.VatRefund);

            // Columns are filled only when the event carries at least one matching field, even one
            // with amount zero. The totals below are added regardless, with zero for any side the
            // event does not carry.
            if (Traegt(e, EuerFieldKey.OperatingRevenueTaxable, EuerFieldKey.OperatingRevenueTaxFree, EuerFieldKey.OtherOperatingIncome, EuerFieldKey.AssetDisposalProceeds, EuerFieldKey.PrivateAssetUseIncome, EuerFieldKey.PrivateVehicleUseIncome, EuerFieldKey.ReceivedVat))
            {
                entry.EinNetto = einnahmen;
                entry.EinUst = usteinnahme;
                entry.EinGesamt = einnahmen + usteinnahme;
            }
            if (Traegt(e, EuerFieldKey.GoodsAndMaterials, EuerFieldKey.PurchasedServices, EuerFieldKey.OtherOperatingExpense, EuerFieldKey.AssetAcquisition, EuerFieldKey.DeductibleInputVat, EuerFieldKey.Depreciation, EuerFieldKey.AssetDisposalBookValue, EuerFieldKey.PrivateAssetDepreciation, EuerFieldKey.PrivateAssetOperatingExpense, EuerFieldKey.PrivateVehicleUseExpense))
            {
                entry.AusNetto = ausgaben;
                entry.AusUst = vst;
                entry.AusGesamt = ausgaben + vst;
            }
            // An event that carries only VAT payment fields shows nothing but BezahlteVSt.
            if (Traegt(e, EuerFieldKey.VatPayments, EuerFieldKey.VatRefund))
            {
                entry.BezahlteVSt = bezahlteVst;
            }

            eNetto += einnahmen;
            eUst += usteinnahme;
            eGes += einnahmen + usteinnahme;
            aNetto += ausgaben;
            aUst += vst;
            aGes += ausgaben + vst;
            paidVat += bezahlteVst;
            // Example: ReceivedVat 19, DeductibleInputVat -7.60 and VatPayments -11.40 give 19 -
            // 7.60 + (-11.40) = 0.
            vatTotal += usteinnahme - vst + bezahlteVst;

            entry.UstSchuld = vatTotal;
            entries.Add(entry);
        }

        // EuerErgebnis.Aus sees only in-period events; carried events are handled right below.
        var ergebnis = EuerErgebnis.Aus(imZeitraum);

        // Mitgeführte Ereignisse eines Nachbarjahrs sperren das Ergebnis:
        // kein Gewinn, die Summenprüfung wird um ihre Beträge erweitert.
        if (folgejahr.Count > 0)
        {
            // The result is rebuilt, so Cashflow and SummeOhneDatum keep their computed values.
            // Carried amounts enter SummePruefung as absolute values: payments of -300 and 200 add
            // 500.
            ergebnis = new EuerErgebnis
            {
                Gewinn = null,
                Status = EuerPruefstatus.Sperrend,
                Cashflow = ergebnis.Cashflow,
                SummePruefung = ergebnis.SummePruefung + folgejahr.Sum(e => Math.Abs(e.Zahlbetrag)),
                SummeOhneDatum = ergebnis.SummeOhneDatum
            };
        }

        // Feldsummen, like the totals, come only from imZeitraum, while FormularEreignisse also
        // holds the carried events.
        return new EuerReport
        {
            From = von,
            To = bis,
            Entries = entries,
            NichtZugeordnet = hinweise,
            SumEinNetto = eNetto,
            SumEinUst = eUst,
            SumEinGesamt = eGes,
            SumAusNetto = aNetto,
            SumAusUst = aUst,
            SumAusGesamt = aGes,
            SumPaidVat = paidVat,
            EndVatLiability = vatTotal,
            Ergebnis = ergebnis,
            FormularEreignisse = formularEreignisse,
            Feldsummen = EuerFeldsummen.Aus(imZeitraum)
        };
    }

    /// <summary>
    /// Zerlegt den privaten Anteil einer ausgeglichenen, abweichend
    /// zugeordneten Zahlung in ein eigenes Teilereignis mit der Periode
    /// ihres Zahlungsjahrs.
    /// </summary>
    private static IEnumerable<EuerTaxEvent> TeileVerschobenePrivatbewegung(
        EuerTaxEvent ereignis,
        int wirtschaftsjahrBeginnMonat)
    {
        // Only balanced cash payments that are dated and carry an Abweichungsgrund are split;
        // every other event passes through unchanged.
        if (ereignis.IstUnbar
            || !ereignis.TaxCashFlowDate.HasValue
            || ereignis.Periode.Abweichungsgrund.Length == 0
            || !ereignis.IstAusgeglichen)
        {
            yield return ereignis;
            yield break;
        }

        // The private part is made of the contribution and withdrawal fields; with none of them
        // there is nothing to move.
        var privat = ereignis.Komponenten
            .Where(k => k.Feld is EuerFieldKey.PrivateContribution or EuerFieldKey.PrivateWithdrawal)
            .ToList();
        if (privat.Count == 0)
        {
            yield return ereignis;
            yield break;
        }

        var rest = ereignis.Komponenten
            .Where(k => k.Feld is not (EuerFieldKey.PrivateContribution or EuerFieldKey.PrivateWithdrawal))
            .ToList();

        // An event with only private components yields one event instead of two.
        if (rest.Count > 0)
        {
            // Der betriebliche Rest behält die ursprüngliche Periode.
            yield return Teilereignis(ereignis, rest, ereignis.Periode, privat: false);
        }

        // The private part gets the period of its payment date, so GehoertInDenZeitraum places it
        // in the year of payment, while the operating part keeps its assigned year. Both parts
        // copy Nummer, QuelleId and Hinweise from the original, so each part that is reported
        // passes on those hints.
        yield return Teilereignis(
            ereignis,
            privat,
            EuerPeriode.AusStichtag(ereignis.TaxCashFlowDate!.Value, wirtschaftsjahrBeginnMonat),
            privat: true);
    }

    private static EuerTaxEvent Teilereignis(
        EuerTaxEvent original,
        IReadOnlyList<EuerTaxComponent> komponenten,
        EuerPeriode periode,
        bool privat)
    {
        // An existing OriginalZahlbetrag wins over Zahlbetrag, so a part keeps the first payment
        // amount in its text and in OriginalZahlbetrag.
        var zahlbetrag = original.OriginalZahlbetrag ?? original.Zahlbetrag;
        // The amount is formatted with German culture and two decimals, so 1234.5 becomes
        // "1.234,50". The part's own Zahlbetrag is the sum of its components.
        return new EuerTaxEvent
        {
            Quelle = original.Quelle,
            QuelleId = original.QuelleId,
            Nummer = original.Nummer,
            Text = original.Text + " — "
                + (privat ? "Privatanteil im Zahlungsjahr" : "Betrieblicher Anteil nach § 11 EStG")
                + " aus Zahlung " + zahlbetrag.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))
                + " " + original.Waehrung,
            ZahlungsvorgangId = original.ZahlungsvorgangId,
            ZuordnungId = original.ZuordnungId,
            Belegartbezeichnung = original.Belegartbezeichnung,
            Konto = original.Konto,
            InvoiceDate = original.InvoiceDate,
            SupplyDate = original.SupplyDate,
            DueDate = original.DueDate,
            PaymentDate = original.PaymentDate,
            BankBookingDate = original.BankBookingDate,
            TaxCashFlowDate = original.TaxCashFlowDate,
            Herkunft = original.Herkunft,
            Periode = periode,
            RegelmaessigWiederkehrend = original.RegelmaessigWiederkehrend,
            EuerWirtschaftlichesJahr = original.EuerWirtschaftlichesJahr,
            EuerGesetzlicheFaelligkeit = original.EuerGesetzlicheFaelligkeit,
            IstSteuerzahlung = original.IstSteuerzahlung,
            BetrieblicherAnteilProzent = original.BetrieblicherAnteilProzent,
            VorsteuerAbzugBetrieblichProzent = original.VorsteuerAbzugBetrieblichProzent,
            VorsteuerIstSonstigeLeistung = original.VorsteuerIstSonstigeLeistung,
            SteuerlicheAngabenNachweis = original.SteuerlicheAngabenNachweis,
            AnlageSteuerdatenJson = original.AnlageSteuerdatenJson,
            SteuerangabenBelegId = original.SteuerangabenBelegId,
            Zahlbetrag = komponenten.Sum(k => k.Betrag),
            OriginalZahlbetrag = zahlbetrag,
            Waehrung = original.Waehrung,
            IstUnbar = original.IstUnbar,
            RegelVersion = original.RegelVersion,
            Pruefstatus = original.Pruefstatus,
            Hinweise = original.Hinweise,
            Komponenten = komponenten
        };
    }

    /// <summary>
    /// Betrifft ein regelmäßig wiederkehrendes, gesperrtes Ereignis mit
    /// Jahreswechsel-Hinweis bei vollem Wirtschaftsjahr das Nachbarjahr?
    /// Eine Januarzahlung zählt zum Ende des Vorjahres, eine Dezemberzahlung
    /// zum Beginn des Folgejahres; der Monat entscheidet allein.
    /// </summary>
    private static bool BetrifftMoeglichesNachbarjahr(
        EuerTaxEvent ereignis,
        DateTime von,
        DateTime bis,
        bool vollesWirtschaftsjahr)
    {
        // All five conditions must hold: full fiscal year, a date, the recurring flag, status
        // Sperrend and one of the listed year-change hints.
        if (!vollesWirtschaftsjahr
            || !ereignis.TaxCashFlowDate.HasValue
            || !ereignis.RegelmaessigWiederkehrend
            || ereignis.Pruefstatus != EuerPruefstatus.Sperrend
            || !ereignis.Hinweise.Any(h => h is EuerHinweisGrund.ZuflussVorJahreswechsel
                                            or EuerHinweisGrund.ZuflussNachJahreswechsel
                                            or EuerHinweisGrund.ZuflussVerschiebungUeberBandkante
                                            or EuerHinweisGrund.ZuflussJahreswechselOhneZeitangabe
                                            or EuerHinweisGrund.ZuflussImJahreswechselfenster))
        {
            return false;
        }

        // Only the date part counts; any month other than January or December returns false.
        var tag = ereignis.TaxCashFlowDate.Value.Date;
        DateTime naechsterMonatsbeginn;

        // The year checks keep the DateTime constructor in range at years 1 and 9999. A payment on
        // 5 January 2025 maps to 31 December 2024.
        if (tag.Month == 1 && tag.Year > 1)
        {
            // Januar-Beleg: gehört zum Ende des Vorjahres.
            naechsterMonatsbeginn = new DateTime(tag.Year - 1, 12, 31);
        }
        else if (tag.Month == 12 && tag.Year < 9999)
        {
            // Dezember-Beleg: gehört zum Beginn des Folgejahres.
            naechsterMonatsbeginn = new DateTime(tag.Year + 1, 1, 1);
        }
        else
        {
            return false;
        }

        // For a fiscal year from 1 January to 31 December 2024, a December 2023 payment maps to 1
        // January 2024 and a January 2025 payment maps to 31 December 2024, so both are carried.
        return naechsterMonatsbeginn >= von.Date && naechsterMonatsbeginn <= bis.Date;
    }

    /// <summary>
    /// Gehört das Ereignis in den Zeitraum? Bei Abweichungsgrund und vollem
    /// Wirtschaftsjahr gilt allein das Wirtschaftsjahr der Periode; sonst die
    /// Datumsgrenze des gewählten Zeitraums.
    /// </summary>
    private static bool GehoertInDenZeitraum(
        EuerTaxEvent e,
        DateTime von,
        DateTime bis,
        bool vollesWirtschaftsjahr,
        int wirtschaftsjahrBeginnMonat)
    {
        // Undated events never belong to the period; they show up only as hints.
        if (!e.TaxCashFlowDate.HasValue)
        {
            return false;
        }

        var monatsgrenze = e.TaxCashFlowDate!.Value.Date >= von.Date && e.TaxCashFlowDate!.Value.Date <= bis.Date;
        // Without an Abweichungsgrund only the payment date decides, even in a full fiscal year.
        if (e.Periode.Abweichungsgrund.Length == 0)
        {
            return monatsgrenze;
        }

        if (!vollesWirtschaftsjahr)
        {
            return monatsgrenze;
        }

        // The event's Wirtschaftsjahr is compared with that of von. A payment dated outside
        // von..bis is included if it is assigned to this year, and one inside is excluded if it is
        // assigned to another.
        var wj = EuerPeriode.AusStichtag(von.Date, wirtschaftsjahrBeginnMonat).Wirtschaftsjahr;
        return e.Periode.Wirtschaftsjahr == wj;
    }

    /// <summary>
    /// Components sharing a field add up; no match gives 0.
    /// </summary>
    private static decimal Summe(EuerTaxEvent e, params EuerFieldKey[] felder)
        => e.Komponenten.Where(k => Array.IndexOf(felder, k.Feld) >= 0).Sum(k => k.Betrag);

    /// <summary>
    /// True as soon as one component has a listed field, whatever its amount.
    /// </summary>
    private static bool Traegt(EuerTaxEvent e, params EuerFieldKey[] felder)
        => e.Komponenten.Any(k => Array.IndexOf(felder, k.Feld) >= 0);

    /// <summary>
    /// EÜR-Gliederungstext für den Detailausdruck: die tatsächlich getragenen
    /// Posten mit Bezeichnung, reine Steuerseiten nur wenn sonst nichts
    /// getragen wird, plus, falls vorhanden, das Konto des Belegs in Klammern.
    /// </summary>
    private static string Gliederung(EuerTaxEvent e)
    {
        // Distinct keeps the order of first appearance, so labels follow component order without
        // repeats.
        var getragen = e.Komponenten.Select(k => k.Feld).Distinct().ToList();
        if (getragen.Count == 0)
        {
            // Komponentenlos: keine Gliederung.
            return string.Empty;
        }

        // Pure tax-side fields are dropped when any other field is present; if only tax-side
        // fields are carried, they are listed.
        var reine = getragen.Where(f => !EuerFeldbezeichnung.IstReineSteuerseite(f)).ToList();
        var zeile = reine.Count > 0 ? reine : getragen;
        // Two fields and a Konto of " K1 " give "A + B (K1)", where A and B are the field labels.
        var text = string.Join(" + ", zeile.Select(EuerFeldbezeichnung.Text));

        return string.IsNullOrWhiteSpace(e.Konto)
            ? text
            : $"{text} ({e.Konto.Trim()})";
    }

    private static IEnumerable<EuerHinweisGrund> Gruende(EuerTaxEvent e, EuerHinweisGrund ersatz)
        => e.Hinweise.Count > 0 ? e.Hinweise : [ersatz];

    /// <summary>
    /// Besides the reasons flagged by SperrtDieZahl, the four listed reasons always block. A
    /// Sperrend event with a non-blocking reason gets Warnung here, not Sperrend.
    /// </summary>
    private static EuerHinweis Hinweis(EuerTaxEvent e, EuerHinweisGrund grund, int? formularEreignisIndex = null)
        => new()
        {
            BelegId = e.QuelleId,
            BelegNr = e.Nummer,
            Grund = grund,
            FormularEreignisIndex = formularEreignisIndex,
            // Sperrende Gründe sperren die Zeile; sonst bleibt sie bindend nur
            // bei bindendem Ereignis, andernfalls Warnung.
            Pruefstatus = EuerTaxEventFactory.SperrtDieZahl(grund)
                          || grund is EuerHinweisGrund.BezahltOhneZahlungsdatum or EuerHinweisGrund.ZahlungOhneForderung
                              or EuerHinweisGrund.SteuerstatusUnbekannt or EuerHinweisGrund.KomponentenGehenNichtAuf
                ? EuerPruefstatus.Sperrend
                : e.Pruefstatus == EuerPruefstatus.Frei ? EuerPruefstatus.Frei : EuerPruefstatus.Warnung,
            Zusatz = TraegtBezeichnung(grund) ? e.Belegartbezeichnung : null
        };

    /// <summary>
    /// Trägt der Hinweis die Belegartbezeichnung als Zusatz?
    /// </summary>
    private static bool TraegtBezeichnung(EuerHinweisGrund grund)
        => grund is EuerHinweisGrund.ZahlungAufNichtGerechneterBelegart
            or EuerHinweisGrund.ZuordnungsartNichtGerechnet;

    /// <summary>
    /// Ergänzt den Hinweis auf nicht ins Ledger übernommene Alt-Zahlungen
    /// (<see cref="EuerHinweisGrund.ZahlungenNichtImLedger"/>).
    /// </summary>
    public static void ErgaenzeLedgerHinweise(EuerReport bericht, EuerLedgerDaten daten)
    {
        if (bericht == null || daten == null)
        {
            return;
        }

        // Without a ledger nothing is added, even if the counts are nonzero.
        if (!daten.LedgerVorhanden)
        {
            // ohne Ledger entfällt der Hinweis.
            return;
        }

        // If only the amount differs, the hint is added with Anzahl 0. No status call follows, so
        // the hint's Pruefstatus stays unset and the result is unchanged.
        if (daten.NichtUebernommeneAltzahlungen == 0 && daten.BetragsdifferenzAltNeu == 0m)
        {
            return;
        }

        bericht.NichtZugeordnet.Insert(0, new EuerHinweis
        {
            Grund = EuerHinweisGrund.ZahlungenNichtImLedger,
            Anzahl = daten.NichtUebernommeneAltzahlungen
        });
    }

    /// <summary>
    /// Ergänzt den Hinweis auf nachgeholte Zahlungen.
    /// <paramref name="nachgeholt"/> ist die Anzahl der nachgetragenen
    /// Zahlungen.
    /// </summary>
    public static void ErgaenzeNachlaufHinweis(EuerReport? bericht, int nachgeholt)
    {
        // Zero or negative counts add nothing; like the ledger hint, this one leaves status and
        // result untouched.
        if (bericht == null || nachgeholt <= 0)
        {
            return;
        }

        bericht.NichtZugeordnet.Insert(0, new EuerHinweis
        {
            Grund = EuerHinweisGrund.SpiegelfehlerNachgeholt,
            Anzahl = nachgeholt,
        });
    }

    /// <summary>
    /// Ergänzt die Hinweise zum Anlagenverzeichnis: Anzahl nicht rechenbarer
    /// Anlagegüter, Register nicht lesbar.
    /// </summary>
    public static void ErgaenzeAnlagenHinweise(EuerReport bericht, int nichtRechenbar, bool registerNichtLesbar)
    {
        if (bericht == null)
        {
            return;
        }

        // Each insert is followed by VerschaerfeStatus, which gives its status to the hint at
        // index 0. With both conditions true, AnlagegutNichtRechenbar ends up ahead of
        // AnlagenregisterNichtLesbar.
        if (registerNichtLesbar)
        {
            bericht.NichtZugeordnet.Insert(0, new EuerHinweis
            {
                Grund = EuerHinweisGrund.AnlagenregisterNichtLesbar
            });
            VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
        }

        if (nichtRechenbar > 0)
        {
            bericht.NichtZugeordnet.Insert(0, new EuerHinweis
            {
                Grund = EuerHinweisGrund.AnlagegutNichtRechenbar,
                Anzahl = nichtRechenbar
            });
            VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
        }
    }

    /// <summary>
    /// Ergänzt die Hinweise zur Deckung der Anlagegüter: zu wenig
    /// neutralisiert (Warnung), zu viel neutralisiert (Sperre).
    /// </summary>
    public static void ErgaenzeDeckungsHinweise(
        EuerReport bericht,
        IEnumerable<AnlagegutDeckungsBefund> befunde)
    {
        if (bericht == null || befunde == null)
        {
            return;
        }

        var alle = befunde.Where(b => b != null).ToList();
        if (alle.Count == 0)
        {
            return;
        }

        // Findings are counted one by one; other Grund values are ignored.
        var unter = alle.Count(b => b.Grund == AnlagegutDeckungsGrund.ZuWenigNeutralisiert);
        var über = alle.Count(b => b.Grund == AnlagegutDeckungsGrund.ZuVielNeutralisiert);

        if (unter > 0)
        {
            bericht.NichtZugeordnet.Insert(0, new EuerHinweis
            {
                Grund = EuerHinweisGrund.AnlagegutNichtVollNeutralisiert,
                Anzahl = unter
            });
            VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
        }

        if (über > 0)
        {
            // zu viel neutralisierte Beträge sperren die Zahl.
            bericht.NichtZugeordnet.Insert(0, new EuerHinweis
            {
                Grund = EuerHinweisGrund.AnlagegutUeberNeutralisiert,
                Anzahl = über
            });
            // A block clears Gewinn and NurDieGegenprobeSperrt.
            VerschaerfeStatus(bericht, EuerPruefstatus.Sperrend);
        }
    }

    /// <summary>
    /// Ergänzt die Hinweise aus der GWG-Trennung: kommt als GWG in Betracht
    /// und Grenze nicht hinterlegt, beide als Warnung.
    /// </summary>
    public static void ErgaenzeGwgHinweise(
        EuerReport bericht,
        IEnumerable<GwgBefund> befunde)
    {
        if (bericht == null || befunde == null)
        {
            return;
        }

        var alle = befunde.Where(b => b != null).ToList();
        if (alle.Count == 0)
        {
            return;
        }

        // Both kinds only warn, so Gewinn remains.
        var gwg = alle.Count(b => b.Art == GwgBefundArt.KommtAlsGwgInBetracht);
        var ohneGrenze = alle.Count(b => b.Art == GwgBefundArt.GrenzeNichtHinterlegt);

        if (gwg > 0)
        {
            bericht.NichtZugeordnet.Insert(0, new EuerHinweis
            {
                Grund = EuerHinweisGrund.AnlagegutKommtAlsGwgInBetracht,
                Anzahl = gwg
            });
            VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
        }

        if (ohneGrenze > 0)
        {
            bericht.NichtZugeordnet.Insert(0, new EuerHinweis
            {
                Grund = EuerHinweisGrund.AfaGrenzeNichtHinterlegt,
                Anzahl = ohneGrenze
            });
            VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
        }
    }

    /// <summary>
    /// Vorbehaltszeilen aus dem AfA-Regelwerk und den GWG-Abständen.
    /// </summary>
    public static void ErgaenzeAfaVorbehalte(
        EuerReport bericht,
        AfaRegelwerk regelwerk,
        IEnumerable<DateTime> stichtage,
        IEnumerable<GwgBefund> gwgBefunde)
    {
        if (bericht == null)
        {
            return;
        }

        // Both kinds of lines are appended after existing ones; status and result are untouched.
        var regel = AfaVorbehalt.Zeile(regelwerk, stichtage);
        if (!string.IsNullOrWhiteSpace(regel))
        {
            bericht.Vorbehalte.Add(regel);
        }

        foreach (var zeile in AfaVorbehalt.Abstandszeilen(gwgBefunde))
        {
            bericht.Vorbehalte.Add(zeile);
        }
    }

    /// <summary>
    /// Vorbehalt zum verwendeten Regelstand, an erster Stelle geführt.
    /// </summary>
    public static void ErgaenzeRegelstandVorbehalt(
        EuerReport bericht,
        string regelVersion,
        AfaRegelwerk verwendetesAfa,
        AfaRegelwerk verwendetesZufluss)
    {
        if (bericht == null)
        {
            return;
        }

        // Inserted at 0, so whichever reservation method runs last appears first.
        bericht.Vorbehalte.Insert(
            0,
            EuerRegelstandVorbehalt.Zeile(regelVersion, verwendetesAfa, verwendetesZufluss));
    }

    /// <summary>
    /// Vorbehalt zum Wirtschaftsjahr, an erster Stelle geführt. Mehr als ein
    /// Wirtschaftsjahr im Zeitraum macht die Zuordnung mehrdeutig — Hinweis
    /// mit Warnung.
    /// </summary>
    public static void ErgaenzeWirtschaftsjahrVorbehalt(
        EuerReport bericht,
        WirtschaftsjahrAufloesung aufloesung,
        IReadOnlyList<int>? zeilenImZeitraum = null)
    {
        if (bericht == null)
        {
            return;
        }

        bericht.Vorbehalte.Insert(
            0,
            EuerWirtschaftsjahrVorbehalt.Zeile(aufloesung));

        // A null list, or one with at most one entry, adds only the reservation line; two or more
        // entries add a warning hint counting them.
        if (zeilenImZeitraum == null || zeilenImZeitraum.Count <= 1)
        {
            return;
        }

        bericht.NichtZugeordnet.Insert(0, new EuerHinweis
        {
            Grund = EuerHinweisGrund.WirtschaftsjahrImZeitraumMehrdeutig,
            Anzahl = zeilenImZeitraum.Count
        });
        VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
    }

    /// <summary>
    /// Vorbehalt zum vollen Wirtschaftsjahr des Zeitraums.
    /// <paramref name="aufloesung"/> ist die zugrunde liegende Auflösung;
    /// ohne sie sagt der Vorbehalt, dass der Jahresbezug nicht geprüft ist.
    /// </summary>
    public static void ErgaenzeVollesWirtschaftsjahrVorbehalt(
        EuerReport bericht,
        WirtschaftsjahrAufloesung? aufloesung)
    {
        if (bericht == null)
        {
            return;
        }

        // Reads From and To from the report itself rather than taking them as parameters.
        bericht.Vorbehalte.Insert(
            0,
            aufloesung.HasValue
                ? EuerWirtschaftsjahrVorbehalt.ZeileVollesWirtschaftsjahr(bericht.From, bericht.To, aufloesung.Value)
                : EuerWirtschaftsjahrVorbehalt.ZeileJahresbezugNichtGeprueft(bericht.From, bericht.To));
    }

    /// <summary>
    /// Hinweis bei Widerspruch zwischen dem aufgelösten Beginnmonat und dem
    /// DATEV-Einstellungsprofil. Ohne gültigen Monat im Profil gibt es
    /// nichts zu widersprechen.
    /// </summary>
    public static void ErgaenzeWirtschaftsjahrWiderspruch(
        EuerReport bericht,
        WirtschaftsjahrAufloesung aufloesung,
        int? datevBeginnMonat)
    {
        // A missing month, or one outside 1 to 12, leaves nothing to contradict; an equal month
        // means no contradiction.
        if (bericht == null || !datevBeginnMonat.HasValue
            || datevBeginnMonat.Value is < 1 or > 12)
        {
            return;
        }

        if (datevBeginnMonat.Value == aufloesung.BeginnMonat)
        {
            return;
        }

        // The Zusatz reads "<resolved month> gegen <profile month>".
        bericht.NichtZugeordnet.Insert(0, new EuerHinweis
        {
            Grund = EuerHinweisGrund.WirtschaftsjahrWidersprichtDatevProfil,
            Zusatz = $"{EuerWirtschaftsjahrVorbehalt.MonatsNameOeffentlich(aufloesung.BeginnMonat)}"
                + $" gegen {EuerWirtschaftsjahrVorbehalt.MonatsNameOeffentlich(datevBeginnMonat.Value)}"
        });
        VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
    }

    /// <summary>
    /// Feststellungszustand aus der Gegenprobe: der Vorbehalt steht vor der
    /// Liste, der Befund als Hinweis bei den nicht zugeordneten Posten.
    /// </summary>
    public static void ErgaenzeFeststellungsHinweise(
        EuerReport bericht,
        EuerGegenprobeBefund befund,
        EuerNurEinfuegenBefund nurEinfuegen)
    {
        if (bericht == null)
        {
            return;
        }

        // This reservation line is inserted even when befund is null or confirmed.
        bericht.Vorbehalte.Insert(0, EuerFeststellungsVorbehalt.Zeile(befund));

        if (nurEinfuegen == EuerNurEinfuegenBefund.NichtGesichert
            || nurEinfuegen == EuerNurEinfuegenBefund.NichtPruefbar)
        {
            // Inserted without a status call, so this hint's own Pruefstatus stays unset and the
            // result is not changed by it.
            bericht.NichtZugeordnet.Insert(0, new EuerHinweis
            {
                Grund = EuerHinweisGrund.FeststellungNurEinfuegenNichtGesichert
            });
        }

        if (befund == null || befund.Art == EuerGegenprobeArt.Bestaetigt)
        {
            return;
        }

        // A befund Art without a mapping in GrundZu adds no hint and changes no status.
        var grund = GrundZu(befund.Art);
        if (grund == null)
        {
            return;
        }

        bericht.NichtZugeordnet.Insert(0, new EuerHinweis
        {
            Grund = grund.Value,
            Anzahl = befund.Zeilen?.Count ?? 0
        });

        // Steht das Ergebnis bisher ungesperrt mit Gewinn, sperrt allein die
        // Gegenprobe.
        var ergebnisSteht = bericht.Ergebnis is
        {
            // Read before any escalation: true only when a result exists, has a Gewinn and is not
            // already Sperrend.
            Status: var ergState, Gewinn: not null
        } && ergState != EuerPruefstatus.Sperrend;
        if (befund.Sperrt)
        {
            VerschaerfeStatus(bericht, EuerPruefstatus.Sperrend);
            // Must come after VerschaerfeStatus, which resets the flag on every block. Any later
            // block from another method clears it again.
            bericht.NurDieGegenprobeSperrt = ergebnisSteht;
        }
        else
        {
            // A non-blocking finding only warns and keeps Gewinn.
            VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
        }
    }

    /// <summary>
    /// Hinweisgrund je Art des Gegenprobe-Befunds.
    /// </summary>
    private static EuerHinweisGrund? GrundZu(EuerGegenprobeArt art)
        => art switch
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
    /// Vorbehaltszeilen für bare Zahlungen des Zeitraums im
    /// Jahreswechselfenster: für regelmäßig wiederkehrende Zahlungen aus dem
    /// Regelwerk, sonst zum fehlenden Merkmal, dazu eine Zeile für Zahlungen
    /// ohne Erfassungsweg.
    /// </summary>
    public static void ErgaenzeZuflussVorbehalte(
        EuerReport bericht,
        AfaRegelwerk regelwerk,
        IEnumerable<EuerTaxEvent> ereignisse,
        int wirtschaftsjahrBeginnMonat)
    {
        if (bericht == null || regelwerk == null || ereignisse == null)
        {
            return;
        }

        // Candidates are cash payments dated within the report's From..To that ZehnTageRegel puts
        // into the year-change window.
        var kandidaten = ereignisse
            .Where(e => e != null)
            .Where(e => !e.IstUnbar)
            .Where(e => e.TaxCashFlowDate.HasValue
                        && e.TaxCashFlowDate!.Value.Date >= bericht.From.Date
                        && e.TaxCashFlowDate!.Value.Date <= bericht.To.Date)
            .Where(e => ZehnTageRegel.LiegtImJahreswechselfenster(e.TaxCashFlowDate, regelwerk, wirtschaftsjahrBeginnMonat))
            .ToList();

        if (kandidaten.Count == 0)
        {
            return;
        }

        var wiederkehrend = kandidaten.Where(e => e.RegelmaessigWiederkehrend).ToList();
        var mitErfassungsweg = kandidaten.Count(e => ZuflussRegelwerk.HatErfassungsweg(e));
        var ohneErfassungsweg = kandidaten.Count - mitErfassungsweg;

        // With no recurring candidate, a line is added only if some candidates have an
        // Erfassungsweg. It gets their count and whether the report covers a full fiscal year.
        if (wiederkehrend.Count == 0)
        {
            // Kein Beleg als wiederkehrend angegeben: der Vorbehalt sagt es
            // und zählt die Belege mit Erfassungsweg.
            if (mitErfassungsweg > 0)
            {
                var ganzesWirtschaftsjahr = Wirtschaftsjahresbeginn.IstVollesWirtschaftsjahr(
                    bericht.From, bericht.To, wirtschaftsjahrBeginnMonat);
                bericht.Vorbehalte.Add(ZuflussRegelwerk.MerkmalNichtAngegebenZeile(mitErfassungsweg, ganzesWirtschaftsjahr));
            }
        }
        else
        {
            // Only the dates of the recurring candidates are handed to the rule set.
            foreach (var z in ZuflussRegelwerk.Vorbehaltszeilen(regelwerk, wiederkehrend.Select(e => e.TaxCashFlowDate!.Value)))
            {
                bericht.Vorbehalte.Add(z);
            }
        }

        // Payments without an Erfassungsweg are reported in both branches; all lines are appended
        // and status stays unchanged.
        if (ohneErfassungsweg > 0)
        {
            bericht.Vorbehalte.Add(ZuflussRegelwerk.OhneErfassungswegZeile(ohneErfassungsweg));
        }
    }

    /// <summary>
    /// Hinweise und Vorbehalte zu Anlagenabgängen im Zeitraum: Abgänge mit
    /// Erlös erhalten einen Hinweis mit Warnung, dazu die Abgangszeilen aus
    /// dem Regelwerk.
    /// </summary>
    public static void ErgaenzeAbgangsHinweise(
        EuerReport bericht,
        IEnumerable<Anlagenabgang> abgaenge,
        DateTime von,
        DateTime bis,
        AfaRegelwerk regelwerk)
    {
        if (bericht == null || abgaenge == null)
        {
            return;
        }

        // Inclusive, date-only bounds on AbgangDatum, using the von and bis passed in rather than
        // the report's own range.
        var imZeitraum = abgaenge
            .Where(a => a != null)
            .Where(a => a.AbgangDatum.Date >= von.Date && a.AbgangDatum.Date <= bis.Date)
            .ToList();
        if (imZeitraum.Count == 0)
        {
            return;
        }

        // Counts disposals with Erloes above zero; zero or negative proceeds are not counted.
        var ohneErloesteilung = imZeitraum.Count(a => a.Erloes > 0m);
        if (ohneErloesteilung > 0)
        {
            bericht.NichtZugeordnet.Insert(0, new EuerHinweis
            {
                Grund = EuerHinweisGrund.AnlagenabgangErloesNichtZerlegt,
                Anzahl = ohneErloesteilung
            });
            VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
        }

        // Abgangszeilen get all disposals in range, with or without proceeds.
        foreach (var z in AfaVorbehalt.Abgangszeilen(imZeitraum, regelwerk))
        {
            bericht.Vorbehalte.Add(z);
        }
    }

    /// <summary>
    /// Hinweise aus der Sammelpostenregel: fehlende Grenze (Warnung), Zugang
    /// außerhalb des Bandes (Sperre), widersprochene Jahreswahl (Sperre).
    /// </summary>
    public static void ErgaenzeSammelpostenHinweise(
        EuerReport bericht,
        IEnumerable<SammelpostenBefund> befunde)
    {
        if (bericht == null || befunde == null)
        {
            return;
        }

        var alle = befunde.Where(b => b != null).ToList();
        if (alle.Count == 0)
        {
            return;
        }

        // Adds up AnzahlGueter rather than counting findings: two findings with 3 and 2 goods give
        // Anzahl 5.
        var ohneRegel = alle.Where(b => b.Art == SammelpostenBefundArt.RegelNichtHinterlegt).Sum(b => b.AnzahlGueter);
        var ausserhalb = alle.Where(b => b.Art == SammelpostenBefundArt.AusserhalbDesBandes).Sum(b => b.AnzahlGueter);
        var widersprochen = alle.Where(b => b.Art == SammelpostenBefundArt.JahreswahlWidersprochen).Sum(b => b.AnzahlGueter);

        if (ohneRegel > 0)
        {
            bericht.NichtZugeordnet.Insert(0, new EuerHinweis
            {
                Grund = EuerHinweisGrund.AfaGrenzeNichtHinterlegt,
                Anzahl = ohneRegel
            });
            VerschaerfeStatus(bericht, EuerPruefstatus.Warnung);
        }

        if (ausserhalb > 0)
        {
            bericht.NichtZugeordnet.Insert(0, new EuerHinweis
            {
                Grund = EuerHinweisGrund.SammelpostenAusserhalbDesBandes,
                Anzahl = ausserhalb
            });
            VerschaerfeStatus(bericht, EuerPruefstatus.Sperrend);
        }

        // Because each hint goes to index 0, the final order is JahreswahlWidersprochen, then
        // AusserhalbDesBandes, then AfaGrenzeNichtHinterlegt.
        if (widersprochen > 0)
        {
            bericht.NichtZugeordnet.Insert(0, new EuerHinweis
            {
                Grund = EuerHinweisGrund.SammelpostenJahreswahlWidersprochen,
                Anzahl = widersprochen
            });
            VerschaerfeStatus(bericht, EuerPruefstatus.Sperrend);
        }
    }

    /// <summary>
    /// Verschärft Hinweis- und Ergebnisstatus; bei Sperre entfällt der
    /// Gewinn, bei Warnung bleibt er.
    /// </summary>
    private static void VerschaerfeStatus(EuerReport bericht, EuerPruefstatus neu)
    {
        // Only the head hint's status is filled, and only if unset, so callers insert their hint
        // at index 0 just before calling. An existing status is kept even if it differs from neu.
        if (bericht.NichtZugeordnet.Count > 0)
        {
            var erster = bericht.NichtZugeordnet[0];
            var zeilenStatus = erster.Pruefstatus ?? neu;
            if (!erster.Pruefstatus.HasValue)
            {
                erster.Pruefstatus = zeilenStatus;
            }
        }

        // Every block clears the flag; ErgaenzeFeststellungsHinweise sets it again afterwards.
        if (neu == EuerPruefstatus.Sperrend)
        {
            bericht.NurDieGegenprobeSperrt = false;
        }

        // With no Ergebnis, a default one is used for the comparison; if neu does not rank above
        // its Status, Ergebnis stays as it was, even null.
        var alt = bericht.Ergebnis ?? new EuerErgebnis();
        // Only a neu that ranks above the current Status replaces the result; a neu that ranks
        // equal or lower returns here after the hint and flag are updated.
        if (neu <= alt.Status)
        {
            return;
        }

        // A block removes Gewinn, a warning keeps it, and both check sums are copied unchanged.
        bericht.Ergebnis = new EuerErgebnis
        {
            Gewinn = neu == EuerPruefstatus.Sperrend ? null : alt.Gewinn,
            Cashflow = alt.Cashflow,
            Status = neu,
            SummePruefung = alt.SummePruefung,
            SummeOhneDatum = alt.SummeOhneDatum
        };
    }

    /// <summary>Hinweis zu einem EÜR-Vorgang.</summary>
    private static EuerHinweis Hinweis(EuerVorgang v, EuerHinweisGrund grund)
        => new()
        {
            BelegId = v.QuelleId,
            BelegNr = v.Nummer,
            Grund = grund
        };
}
