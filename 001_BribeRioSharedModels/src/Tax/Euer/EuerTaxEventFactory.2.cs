using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>Baut aus einer Zahlungsvorgang-Zuordnung das EÜR-Tax-Event. Der reine Baumeister; Beistellung der
/// Daten, Auswertung und Darstellung gehören dem Aufrufer (ZuordnungsensembleFactory-Muster).
///
/// FAILURE CONTRACT: kein Wert darf erfunden und keine Bewegung darf in eine geschätzte Zahl
/// verwandelt werden, die wie eine belegte aussieht.</summary>
public static class EuerTaxEventFactory
{
    private const string P11 = "§ 11 Abs. 1 EStG";
    private const string P19 = "§ 19 Abs. 1 Satz 4 UStG";

    // Anlagevermögen (§ 4 Abs. 3 Satz 3 EStG): ein Anlagegut im Register steht nicht im laufenden Aufwand,
    // die Anschaffung verteilt sich über die Nutzungsdauer.
    private const string PAnlage = "§ 4 Abs. 3 Satz 3 EStG i. V. m. § 7 EStG — Anschaffung, ueber die Nutzungsdauer verteilt";

    // Brutto: ohne Vorsteuerabzug gehört die Umsatzsteuer zu den Anschaffungskosten (§ 9b Abs. 1 EStG).
    private const string PAnlageBrutto = "§ 4 Abs. 3 Satz 3 EStG i. V. m. § 7 EStG, § 9b Abs. 1 EStG — Anschaffung brutto, ueber die Nutzungsdauer verteilt";

    public static EuerTaxEvent Erzeuge(EuerTaxEingabe eingabe)
    {
        // Every other step reads the input, so a null input is rejected before any finding is
        // recorded.
        if (eingabe is null) throw new ArgumentNullException(nameof(eingabe));

        var bestand = new List<EuerTaxComponent>();
        var hinweise = new List<EuerHinweisGrund>();
        var pruefstatus = EuerPruefstatus.Frei;

        // FAILURE CONTRACT punkt 1: der Stichtag ist Pflicht. Ohne ihn gibt es weder Jahr noch Befund (BFH VI R 80/86).
        if (!TaxDatum.IstGesetzt(eingabe.TaxCashFlowDate))
        {
            Melde(hinweise, EuerHinweisGrund.BezahltOhneZahlungsdatum);
            // A missing date blocks the event, but the build continues, so later findings are
            // still collected and the event can be shown.
            pruefstatus = Verschaerfe(pruefstatus, EuerPruefstatus.Sperrend);
        }

        // FAILURE CONTRACT punkt 2: ohne Steuerstatus KEINE Zerlegung.
        var steuerstatusFehlt = eingabe.Steuerstatus == UmsatzsteuerStatusArt.Unbekannt
            || eingabe.Steuerstatus == UmsatzsteuerStatusArt.Sonstiges;
        // Sonstiges is grouped with Undefiniert because no split rule exists for it.
        if (steuerstatusFehlt)
        {
            Melde(hinweise, EuerHinweisGrund.SteuerstatusUnbekannt);
            pruefstatus = Verschaerfe(pruefstatus, EuerPruefstatus.Sperrend);
        }
        else if (eingabe.SteuerstatusAusStammdaten)
        {
            Melde(hinweise, EuerHinweisGrund.SteuerstatusAusStammdatenAbgeleitet);
            pruefstatus = Verschaerfe(pruefstatus, EuerPruefstatus.Warnung);
        }

        // The claim may be null; every later access uses null propagation and falls back to a
        // neutral default.
        var f = eingabe.Forderung;

        // Die weitergeleiteten Hinweise der Eingabe haben Vorrang vor denen der Forderung.
        var hinweisForderung = eingabe.ForderungsHinweis ?? f?.Hinweis;
        if (hinweisForderung is { } grundForderung)
        {
            Melde(hinweise, grundForderung);
            pruefstatus = Verschaerfe(pruefstatus, SperrtDieZahl(grundForderung) ? EuerPruefstatus.Sperrend : EuerPruefstatus.Warnung);
        }

        if ((eingabe.KontierungsHinweis ?? f?.KontierungsHinweis) is { } hinweisKontierung)
        {
            Melde(hinweise, hinweisKontierung);
            pruefstatus = Verschaerfe(pruefstatus, SperrtDieZahl(hinweisKontierung) ? EuerPruefstatus.Sperrend : EuerPruefstatus.Warnung);
        }

        // Abzugsart und Anlagegut-Merkmal: die Eingabe hat Vorrang, sonst gilt die Forderung.
        var abzugsart = eingabe.Abzugsart != EuerAbzugsart.NichtAngegeben
            ? eingabe.Abzugsart
            : f?.Abzugsart ?? EuerAbzugsart.NichtAngegeben;

        // The flag is set if either side sets it; a claim flag cannot be cleared by the input.
        var anlagegutImRegister = eingabe.AnlagegutImRegister || (f?.AnlagegutImRegister ?? false);

        if (BefundZurAbzugsart(abzugsart, anlagegutImRegister) is { } hinweisAbzug)
        {
            Melde(hinweise, hinweisAbzug);
            pruefstatus = Verschaerfe(pruefstatus, SperrtDieZahl(hinweisAbzug) ? EuerPruefstatus.Sperrend : EuerPruefstatus.Warnung);
        }

        // Reported in addition to the finding from BefundZurAbzugsart, so a gift carries two
        // reasons.
        if (abzugsart == EuerAbzugsart.BeschraenktGeschenk)
        {
            Melde(hinweise, EuerHinweisGrund.GeschenkegrenzeNichtPruefbar);
            pruefstatus = Verschaerfe(pruefstatus,
                SperrtDieZahl(EuerHinweisGrund.GeschenkegrenzeNichtPruefbar) ? EuerPruefstatus.Sperrend : EuerPruefstatus.Warnung);
        }

        // FAILURE CONTRACT punkt 3: eine Zahlung ohne Forderung bleibt unzugeordnet; gesperrt wird sie, wenn kein
        // Hinweis der Forderungsseite das Fehlen erklärt.
        if (f is null)
        {
            bestand.Add(new EuerTaxComponent
            {
                Feld = EuerFieldKey.Unclassified,
                Betrag = eingabe.Zahlbetrag,
                Gewinnwirksam = false,
                Grundlage = ErklaertDieFehlendeForderung(hinweisForderung) ? "keine gerechnete Zuordnung" : "keine Zuordnung"
            });
            // A claim-side reason such as a fee or a cancelled document explains the gap. That
            // reason is already reported and graded blocking by SperrtDieZahl, so no second reason
            // is added.
            if (!ErklaertDieFehlendeForderung(hinweisForderung))
            {
                Melde(hinweise, EuerHinweisGrund.ZahlungOhneForderung);
                pruefstatus = Verschaerfe(pruefstatus, EuerPruefstatus.Sperrend);
            }
        }
        else
        {
            // This only warns; the split still uses the possibly inconsistent net and gross
            // values.
            if (BetraegeUnstimmig(f))
            {
                Melde(hinweise, EuerHinweisGrund.ForderungsbetraegeUnstimmig);
                pruefstatus = Verschaerfe(pruefstatus, EuerPruefstatus.Warnung);
            }

            // Checked again here because the split needs a tax status. The whole amount stays in
            // one non-profit block instead of an estimated net/VAT split.
            if (steuerstatusFehlt)
            {
                // Kein Nachweis und keine Schaetzung: der Betrag steht als EIN unzugeordneter Block im Event, mit der
                // Grundlage, warum er es ist.
                bestand.Add(new EuerTaxComponent
                {
                    Feld = EuerFieldKey.Unclassified,
                    Betrag = eingabe.Zahlbetrag,
                    Gewinnwirksam = false,
                    Grundlage = "Steuerstatus nicht ermittelbar"
                });
            }
            else
            {
                // The deduction type is not passed on; restrictions appear only as findings, never
                // as reduced amounts.
                bestand.AddRange(Zerlege(eingabe.Zahlbetrag, f, eingabe.Steuerstatus, anlagegutImRegister));
            }
        }

        // Die Periode folgt aus dem Zuflussstichtag; ohne ihn gibt es keine Periode. Der 10-Tage-Test liefert die
        // maßgebliche Periode und meldet seinen Befund als Warnung.
        var faelligAm = TaxDatum.OderNull(eingabe.DueDate) ?? TaxDatum.OderNull(f?.FaelligAm);
        // The input due date takes precedence; the claim's due date is used only when the input
        // has none.
        var taxCashFlowDate = TaxDatum.OderNull(eingabe.TaxCashFlowDate);
        var periode = !TaxDatum.IstGesetzt(eingabe.TaxCashFlowDate)
            ? default(EuerPeriode)
            : EuerPeriode.AusStichtag(eingabe.TaxCashFlowDate!.Value, eingabe.WirtschaftsjahrBeginnMonat);
        var regelmaessigWiederkehrend = eingabe.RegelmaessigWiederkehrend || (f?.RegelmaessigWiederkehrend ?? false);

        // A temporary event carrying just the fields the 10-day test reads; it is never returned.
        var zehnTageBefund = ZehnTageRegel.Pruefe(
            new EuerTaxEvent
            {
                TaxCashFlowDate = taxCashFlowDate,
                DueDate = faelligAm,
                Periode = periode,
                RegelmaessigWiederkehrend = regelmaessigWiederkehrend,
                Zahlbetrag = eingabe.Zahlbetrag
            },
            eingabe.Zuflussregelwerk,
            eingabe.WirtschaftsjahrBeginnMonat);

        // The period from the test replaces the one derived from the date, even when no finding is
        // reported.
        periode = zehnTageBefund.Periode;
        if (zehnTageBefund.Hinweis is not null)
        {
            Melde(hinweise, zehnTageBefund.Hinweis.Value);
            pruefstatus = Verschaerfe(pruefstatus, EuerPruefstatus.Warnung);
        }

        return new EuerTaxEvent
        {
            Quelle = f?.Quelle ?? EuerVorgangQuelle.Dokument,
            QuelleId = f?.QuelleId ?? 0,
            Nummer = f?.Nummer ?? 0,

            Text = !string.IsNullOrWhiteSpace(eingabe.Text) ? eingabe.Text : f?.Text ?? string.Empty,

            ZahlungsvorgangId = eingabe.ZahlungsvorgangId,
            ZuordnungId = eingabe.ZuordnungId,
            Belegartbezeichnung = eingabe.Belegartbezeichnung,
            Konto = f?.Kontierung?.Nummer,

            InvoiceDate = TaxDatum.OderNull(eingabe.InvoiceDate),
            SupplyDate = TaxDatum.OderNull(eingabe.SupplyDate),
            DueDate = faelligAm,
            PaymentDate = TaxDatum.OderNull(eingabe.PaymentDate),
            BankBookingDate = TaxDatum.OderNull(eingabe.BankBookingDate),
            TaxCashFlowDate = taxCashFlowDate,
            Herkunft = eingabe.Herkunft,
            Periode = periode,
            RegelmaessigWiederkehrend = regelmaessigWiederkehrend,
            Zahlbetrag = eingabe.Zahlbetrag,
            Pruefstatus = pruefstatus,
            Hinweise = hinweise,
            Komponenten = bestand
        };
    }

    private static void Melde(List<EuerHinweisGrund> hinweise, EuerHinweisGrund grund)
    {
        // Duplicates are ignored, so reporting the same reason twice neither repeats it nor moves
        // it forward in the list.
        if (!hinweise.Contains(grund)) hinweise.Add(grund);
    }

    /// <summary>
    /// This relies on the enum's numeric order rising with severity. Reordering the members would
    /// change which status wins.
    /// </summary>
    private static EuerPruefstatus Verschaerfe(EuerPruefstatus bisher, EuerPruefstatus neu)
        => (EuerPruefstatus)Math.Max((int)bisher, (int)neu);

    /// <summary>Hebt den Hinweis die Zahl auf? Prüfstatus Sperrend, weil sonst eine verbuchbare Summenzeile
    /// entstände.</summary>
    private static bool SperrtDieZahl(EuerHinweisGrund grund)
        => grund == EuerHinweisGrund.KeinBelegtyp
           || grund == EuerHinweisGrund.AbschreibungNichtGerechnet
           || grund == EuerHinweisGrund.AnlagegutOhneAfaRechnung
           || grund == EuerHinweisGrund.GebuehrNichtGerechnet
           || grund == EuerHinweisGrund.BelegtypNichtEingeordnet
           || grund == EuerHinweisGrund.AbzugsbeschraenkungNichtGerechnet
           || grund == EuerHinweisGrund.NichtAbziehbareAusgabeNichtNeutralisiert
           || grund == EuerHinweisGrund.AbzugsbeschraenkungAmAnlagegutNichtGerechnet
           || grund == EuerHinweisGrund.AnzahlungsbetragNichtBestimmbar
           || grund == EuerHinweisGrund.AnzahlungsZuflussNichtBestimmbar
           || ErklaertDieFehlendeForderung(grund);

    /// <summary>Welcher Befund folgt aus einer angegebenen, vom Üblichen abweichenden Abzugsart? Am Anlagegut ist
    /// es ein eigener Befund; eine nicht abziehbare Ausgabe wird gesondert gemeldet.</summary>
    private static EuerHinweisGrund? BefundZurAbzugsart(EuerAbzugsart art, bool anlagegutImRegister)
        => art == EuerAbzugsart.NichtAngegeben || art == EuerAbzugsart.VollAbziehbar
            ? null
            : (EuerHinweisGrund?)(anlagegutImRegister
                ? EuerHinweisGrund.AbzugsbeschraenkungAmAnlagegutNichtGerechnet
                : art == EuerAbzugsart.FuerDritteUnterKostenklausur || art == EuerAbzugsart.KostenklauselPrivatkostenerstattung
                  || art == EuerAbzugsart.BetraglichUeberschritten || art == EuerAbzugsart.ProportionalVomBetragGekuerzt || art == EuerAbzugsart.WertabhaengigVomMuster
                ? EuerHinweisGrund.AbzugsbeschraenkungNichtGerechnet
                : art == EuerAbzugsart.NichtAbziehbar
                ? EuerHinweisGrund.NichtAbziehbareAusgabeNichtNeutralisiert
                : EuerHinweisGrund.AbzugsbeschraenkungNichtGerechnet);

    /// <summary>
    /// Null yields false, so a missing claim with no reason is always reported as
    /// ZahlungOhneForderung.
    /// </summary>
    private static bool ErklaertDieFehlendeForderung(EuerHinweisGrund? grund)
        => grund == EuerHinweisGrund.GebuehrNichtGerechnet
           || grund == EuerHinweisGrund.ZahlungAufSpiegelbelegOhneDeckung
           || grund == EuerHinweisGrund.ZahlungAufStorniertemDokument
           || grund == EuerHinweisGrund.ZahlungAufStorniertemBeleg
           || grund == EuerHinweisGrund.ZahlungAufNichtGerechneterBelegart
           || grund == EuerHinweisGrund.ZahlungAufEntwurfsdokument
           || grund == EuerHinweisGrund.ZuordnungsartNichtGerechnet;

    /// <summary>
    /// Signs are ignored: a credit note with net -100 and gross -119 is consistent. Net 5 with
    /// gross 0 is not.
    /// </summary>
    private static bool BetraegeUnstimmig(BribeRio.SharedModels.Buchhaltung.Forderung f)
        => Math.Abs(f.Netto) > Math.Abs(f.Brutto) || (f.Brutto == 0m && f.Netto != 0m);

    /// <summary>Zerlegt den Zahlbetrag nach Vorgangsart und Steuerstatus in EÜR-Komponenten.
    /// Die Abzugsart verändert die Zerlegung NICHT.</summary>
    /// <param name="anlagegutImRegister">Ist der Vorgang ein Anlagegut im Register, gehört sein Betrag in die
    /// Anschaffung statt in den laufenden Aufwand; die Vorsteuer bleibt eine eigene Komponente.</param>
    private static IEnumerable<EuerTaxComponent> Zerlege(decimal zahlbetrag,
        BribeRio.SharedModels.Buchhaltung.Forderung f, UmsatzsteuerStatusArt status,
        bool anlagegutImRegister)
    {
        switch (f.Art)
        {
            // Steuer and Neutral are not split by tax status, so the status only matters for
            // Einnahme and Ausgabe.
            case EuerVorgangArt.Steuer:
                // Steuererstattungen und -zahlungen fließen nach § 11 EStG zu bzw. ab und sind gewinnwirksam.
                yield return new EuerTaxComponent
                {
                    Feld = zahlbetrag >= 0m ? EuerFieldKey.Refund : EuerFieldKey.Repayment,
                    Betrag = zahlbetrag,
                    Gewinnwirksam = true,
                    Grundlage = P11
                };
                yield break;

            case EuerVorgangArt.Neutral:
                yield return new EuerTaxComponent
                {
                    Feld = zahlbetrag >= 0m ? EuerFieldKey.NeutralPayment : EuerFieldKey.NeutralWithdrawal,
                    Betrag = zahlbetrag,
                    Gewinnwirksam = false,
                    Grundlage = "§ 4 Abs. 1 Satz 2/8 EStG"
                };
                yield break;

            case EuerVorgangArt.Einnahme:
                // Small businesses book the whole receipt as tax-free revenue, with no VAT line.
                if (status == UmsatzsteuerStatusArt.Kleinunternehmer)
                {
                    // §19 Abs. 1 UStG: ohne Umsatzsteuer.
                    yield return new EuerTaxComponent
                    {
                        Feld = EuerFieldKey.OperatingRevenueTaxFree,
                        Betrag = zahlbetrag,
                        Grundlage = "§ 19 Abs. 1 UStG"
                    };
                    yield break;
                }

                var (nettoTeil, ustTeil) = TeileMitVorzeichen(zahlbetrag, f);
                yield return new EuerTaxComponent
                {
                    Feld = EuerFieldKey.OperatingRevenueTaxable,
                    Betrag = nettoTeil,
                    Grundlage = P11
                };

                // No VAT component is emitted when the claim is net-only or gross is zero; the net
                // part then equals the whole payment.
                if (ustTeil != 0m)
                {
                    yield return new EuerTaxComponent
                    {
                        Feld = EuerFieldKey.ReceivedVat,
                        Betrag = ustTeil,
                        Grundlage = P11
                    };
                }

                yield break;

            case EuerVorgangArt.Ausgabe:
                // Das Ausgabenfeld folgt aus der Kontierung; ein Anlagegut im Register geht stattdessen in die Anschaffung.
                var ausgabenfeld = EuerKontenGliederung.AusgabenFeld(f.Kontierung);

                if (status == UmsatzsteuerStatusArt.Kleinunternehmer)
                {
                    // Ein Anlagegut im Register gehört mit dem Bruttobetrag in die Anschaffung, nicht in den Aufwand.
                    yield return new EuerTaxComponent
                    {
                        Feld = anlagegutImRegister ? EuerFieldKey.AssetAcquisition : ausgabenfeld,
                        Betrag = zahlbetrag,
                        Gewinnwirksam = !anlagegutImRegister,
                        Grundlage = anlagegutImRegister ? PAnlageBrutto : P19
                    };
                    yield break;
                }

                // The asset case still splits off input VAT, so only the net part goes into the
                // acquisition.
                var (nettoAbfluss, ustAbfluss) = TeileMitVorzeichen(zahlbetrag, f);
                yield return new EuerTaxComponent
                {
                    Feld = anlagegutImRegister ? EuerFieldKey.AssetAcquisition : ausgabenfeld,
                    Betrag = nettoAbfluss,
                    Gewinnwirksam = !anlagegutImRegister,
                    Grundlage = anlagegutImRegister ? PAnlage : P11
                };

                if (ustAbfluss != 0m)
                {
                    yield return new EuerTaxComponent
                    {
                        Feld = EuerFieldKey.DeductibleInputVat,
                        Betrag = ustAbfluss,
                        Grundlage = P11
                    };
                }

                yield break;

            default:
                yield return new EuerTaxComponent
                {
                    Feld = EuerFieldKey.Unclassified,
                    Betrag = zahlbetrag,
                    Gewinnwirksam = false,
                    Grundlage = "nicht eingeordnet"
                };
                yield break;
        }
    }

    /// <summary>Verteilt den vorzeichenbehafteten Zahlbetrag im Verhältnis von Netto zu Brutto aus der Forderung.
    /// Bei negativem Zahlbetrag dreht sich das Vorzeichen.</summary>
    private static (decimal Netto, decimal Ust) TeileMitVorzeichen(decimal zahlbetrag, BribeRio.SharedModels.Buchhaltung.Forderung f)
    {
        var betragBrutto = Math.Abs(f.Brutto);
        // A zero gross cannot give a ratio, so the whole payment becomes net rather than dividing
        // by zero.
        if (betragBrutto == 0m) return (zahlbetrag, 0m);

        // The ratio uses absolute values and the sign is applied afterwards. Example: payment
        // -59.50 on net 100 and gross 119 gives a net part of 50.00, then -50.00, and VAT of
        // -9.50.
        var nettoBetrag = Math.Round(Math.Abs(f.Netto) * (Math.Abs(zahlbetrag) / betragBrutto), 2, MidpointRounding.AwayFromZero);
        var vorzeichen = zahlbetrag < 0m ? -1m : 1m;
        var nettoTeil = nettoBetrag * vorzeichen;

        // Der Ust-Anteil ist der Rest — Rundungsdifferenzen landen bei der Umsatzsteuer, die Summe ist exakt.
        return (nettoTeil, zahlbetrag - nettoTeil);
    }
}
