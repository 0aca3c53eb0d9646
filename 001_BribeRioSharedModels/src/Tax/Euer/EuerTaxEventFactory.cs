/*
 * Turns one payment-allocation input (eingabe), with its optionally linked Forderung, into an
 * EuerTaxEvent: amount components for EÜR fields, a deduplicated list of review reasons and one
 * review status. Erzeuge resolves each tax attribute by preferring the input's value and falling
 * back to the Forderung, then checks asset tax data and input-tax splitting. It collects reasons
 * through Melde and raises the status through Verschaerfe. Any blocking tax condition turns the
 * whole payment into one Unclassified, non-profit component; otherwise Zerlege splits it by the
 * Forderung's kind. The period finally comes from ZehnTageRegel, which receives a provisional
 * event built from the resolved dates.
 */
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Tax.Euer;

public static class EuerTaxEventFactory
    {
        private const string P11 = "§ 11 Abs. 1 EStG";
        private const string P19 = "§ 19 Abs. 1 Satz 4 UStG";
        private const string PAnlage = "§ 4 Abs. 3 Satz 3 EStG i. V. m. § 7 EStG — Anschaffung, ueber die Nutzungsdauer verteilt";
        private const string PAnlageBrutto = "§ 4 Abs. 3 Satz 3 EStG i. V. m. § 7 EStG, § 9b Abs. 1 EStG — Anschaffung brutto, ueber die Nutzungsdauer verteilt";

        /// <summary>
        /// Erzeuge is the only public builder. The class holds only constants, so no state is
        /// shared between calls.
        /// </summary>
        public static EuerTaxEvent Erzeuge(EuerTaxEingabe eingabe)
        {
            if (eingabe == null)
            {
                throw new ArgumentNullException(nameof(eingabe));
            }
            var komponenten = new List<EuerTaxComponent>();
            var hinweise = new List<EuerHinweisGrund>();
            // The status starts at Frei and is changed only through Verschaerfe, so later checks
            // can raise it in the enum's numeric order but never lower it.
            var status = EuerPruefstatus.Frei;
            // A missing cash-flow date blocks; further down the period then stays at its default
            // value.
            if (!TaxDatum.IstGesetzt(eingabe.TaxCashFlowDate))
            {
                Melde(hinweise, EuerHinweisGrund.BezahltOhneZahlungsdatum);
                status = Verschaerfe(status, EuerPruefstatus.Sperrend);
            }
            // Unbekannt and Sonstiges are treated alike. When a Forderung exists, this flag also
            // forces the Unclassified component at the split step.
            var steuerstatusUnbekannt = eingabe.Steuerstatus == UmsatzsteuerStatusArt.Unbekannt || eingabe.Steuerstatus == UmsatzsteuerStatusArt.Sonstiges;
            if (steuerstatusUnbekannt)
            {
                Melde(hinweise, EuerHinweisGrund.SteuerstatusUnbekannt);
                status = Verschaerfe(status, EuerPruefstatus.Sperrend);
            }
            else if (eingabe.SteuerstatusAusStammdaten)
            {
                // A status inferred from master data only warns. The unknown-status branch takes
                // precedence, so this check never reports both reasons.
                Melde(hinweise, EuerHinweisGrund.SteuerstatusAusStammdatenAbgeleitet);
                status = Verschaerfe(status, EuerPruefstatus.Warnung);
            }
            var f = eingabe.Forderung;
            // Each attribute prefers the input and falls back to the Forderung. Because this is
            // null-coalescing, an explicit input value, even 0 or false, overrides the Forderung.
            var betrieblicherAnteil = eingabe.BetrieblicherAnteilProzent ?? f?.BetrieblicherAnteilProzent;
            var vorsteuerAbzugBetrieblich = eingabe.VorsteuerAbzugBetrieblichProzent ?? f?.VorsteuerAbzugBetrieblichProzent;
            var istSonstigeLeistung = eingabe.VorsteuerIstSonstigeLeistung ?? f?.VorsteuerIstSonstigeLeistung;
            string? nachweis = eingabe.SteuerlicheAngabenNachweis;
            // Only null falls back; an empty or whitespace input string is kept as given.
            if (nachweis == null)
            {
                nachweis = f?.SteuerlicheAngabenNachweis;
            }
            string? anlageSteuerdatenJson = eingabe.AnlageSteuerdatenJson;
            if (anlageSteuerdatenJson == null)
            {
                anlageSteuerdatenJson = f?.AnlageSteuerdatenJson;
            }
            // When the input names no status for the acquisition date, the current Steuerstatus is
            // used.
            var anlageErwerbsSteuerstatus = eingabe.AnlageErwerbsSteuerstatus ?? eingabe.Steuerstatus;
            AnlageSteuerdaten? anlageDaten = null;
            string? fehler = null;
            // Asset tax data is evaluated only for expense Forderungen with non-blank JSON. For
            // anything else anlageDaten stays null and the ordinary input-tax path is used.
            if (!string.IsNullOrWhiteSpace(anlageSteuerdatenJson) && f?.Art == EuerVorgangArt.Ausgabe)
            {
                var pruefung = AnlageSteuerdatenRegeln.Parse(anlageSteuerdatenJson);
                // A parse error is kept even when the data is not calculable, so it still reaches
                // the blocking reason and the text suffix below.
                fehler = pruefung.Fehler;
                anlageDaten = pruefung.Daten;
                if (pruefung.IstBerechenbar)
                {
                    // Receipt quotas are checked only when the status at the acquisition date is
                    // Regelbesteuerung or Kleinunternehmer; any other status becomes an error.
                    // Either way this overwrites whatever the parse reported.
                    fehler = anlageErwerbsSteuerstatus is UmsatzsteuerStatusArt.Regelbesteuerung or UmsatzsteuerStatusArt.Kleinunternehmer
                        ? AnlageSteuerdatenRegeln.PruefeBelegquoten(anlageDaten!, betrieblicherAnteil, vorsteuerAbzugBetrieblich)
                        : "Der Umsatzsteuerstatus am belegten Erwerbsstichtag der Anlage ist ungeklärt.";
                    if (fehler == null && eingabe.AnlageErwerbsSteuerstatusAusStammdaten)
                    {
                        Melde(hinweise, EuerHinweisGrund.SteuerstatusAusStammdatenAbgeleitet);
                        status = Verschaerfe(status, EuerPruefstatus.Warnung);
                    }
                    // This call is used here only to learn whether the asset is business property
                    // and to pick up its error; Zerlege repeats the same call to build the
                    // amounts. The last argument is true only under Regelbesteuerung.
                    var anlageErgebnis = AnlageSteuerdatenRegeln.BerechneErwerb(
                        f.Netto,
                        f.Ust,
                        f.Brutto,
                        anlageDaten!,
                        anlageErwerbsSteuerstatus == UmsatzsteuerStatusArt.Regelbesteuerung);
                    // ??= keeps the first error found, so a quota error takes precedence over one
                    // from the calculation.
                    fehler ??= anlageErgebnis.Fehler;
                    // A business asset needs a register entry, and either the input or the
                    // Forderung may supply it.
                    if (anlageErgebnis.IstBetriebsvermoegen && !eingabe.AnlagegutImRegister && !f.AnlagegutImRegister && fehler == null)
                    {
                        fehler = "Zum betrieblichen Anlagenkauf fehlt ein rechenbarer Registereintrag.";
                    }
                }
            }
            // Any asset-data error becomes AnlageSteuerdatenUngeklaert. Without an error, only
            // expenses without asset data get the ordinary input-tax check; its last argument is
            // false for a Kleinunternehmer.
            var vorsteuerHinweis = fehler == null
                ? f is { Art: EuerVorgangArt.Ausgabe } && anlageDaten == null ? VorsteuerAufteilung.Pruefe(betrieblicherAnteil, vorsteuerAbzugBetrieblich, nachweis, istSonstigeLeistung, eingabe.Steuerstatus != UmsatzsteuerStatusArt.Kleinunternehmer) : null
                : EuerHinweisGrund.AnlageSteuerdatenUngeklaert;
            // This runs only if no other input-tax reason was found. A registered asset that is
            // partly used privately, for example with a business share of 60, has no asset tax
            // data to split it, so it is blocked as well.
            if (vorsteuerHinweis == null && anlageDaten == null && f?.Art == EuerVorgangArt.Ausgabe
                && betrieblicherAnteil.HasValue && betrieblicherAnteil.Value < 100m
                && (eingabe.AnlagegutImRegister || f.AnlagegutImRegister))
            {
                vorsteuerHinweis = EuerHinweisGrund.GemischtGenutzteAnlageUngeklaert;
            }
            // Every reason found so far blocks, and the same value later sends the payment to
            // Unclassified.
            if (vorsteuerHinweis != null)
            {
                Melde(hinweise, vorsteuerHinweis.Value);
                status = Verschaerfe(status, EuerPruefstatus.Sperrend);
            }
            var zweifelhafteAngabe = f?.SteuerangabenMehrdeutig == true;
            if (zweifelhafteAngabe)
            {
                Melde(hinweise, EuerHinweisGrund.SteuerangabenMehrdeutig);
                status = Verschaerfe(status, EuerPruefstatus.Sperrend);
            }
            // A nonzero Ust on an income Forderung while the status is Kleinunternehmer blocks.
            // The same flag also selects Unclassified further down.
            var kleinunternehmerUmsatzsteuerkonflikt = eingabe.Steuerstatus == UmsatzsteuerStatusArt.Kleinunternehmer
                && f?.Art == EuerVorgangArt.Einnahme
                && f.Ust != 0m;
            if (kleinunternehmerUmsatzsteuerkonflikt)
            {
                Melde(hinweise, EuerHinweisGrund.KleinunternehmerMitAusgangsumsatzsteuer);
                status = Verschaerfe(status, EuerPruefstatus.Sperrend);
            }
            var forderungsHinweis = eingabe.ForderungsHinweis ?? f?.Hinweis;
            // If parsed asset data without an error marks the item as not business property, a
            // carried-over AnlagegutOhneAfaRechnung reason is dropped.
            if (anlageDaten != null && fehler == null && !AnlageSteuerdatenRegeln.IstBetriebsvermoegen(anlageDaten)
                && forderungsHinweis == EuerHinweisGrund.AnlagegutOhneAfaRechnung)
            {
                forderungsHinweis = null;
            }
            if (forderungsHinweis != null)
            {
                Melde(hinweise, forderungsHinweis.Value);
                // SperrtDieZahl decides whether a carried-over reason blocks or only warns.
                status = Verschaerfe(status, SperrtDieZahl(forderungsHinweis.Value) ? EuerPruefstatus.Sperrend : EuerPruefstatus.Warnung);
            }
            var kontierungsHinweis = eingabe.KontierungsHinweis ?? f?.KontierungsHinweis;
            if (kontierungsHinweis != null)
            {
                Melde(hinweise, kontierungsHinweis.Value);
                status = Verschaerfe(status, SperrtDieZahl(kontierungsHinweis.Value) ? EuerPruefstatus.Sperrend : EuerPruefstatus.Warnung);
            }
            // NichtAngegeben on the input counts as unset and falls back to the Forderung's
            // deduction kind, then to NichtAngegeben.
            var art = eingabe.Abzugsart != EuerAbzugsart.NichtAngegeben ? eingabe.Abzugsart : f?.Abzugsart ?? EuerAbzugsart.NichtAngegeben;
            // The register flag is true if either source sets it.
            var anlagegutImRegister = eingabe.AnlagegutImRegister || (f?.AnlagegutImRegister ?? false);
            var abzugsartHinweis = BefundZurAbzugsart(art, anlagegutImRegister);
            if (abzugsartHinweis != null)
            {
                Melde(hinweise, abzugsartHinweis.Value);
                status = Verschaerfe(status, SperrtDieZahl(abzugsartHinweis.Value) ? EuerPruefstatus.Sperrend : EuerPruefstatus.Warnung);
            }
            // Gifts always add GeschenkegrenzeNichtPruefbar. That reason is in neither list
            // checked by SperrtDieZahl, so it only warns.
            if (art == EuerAbzugsart.BeschraenktGeschenk)
            {
                Melde(hinweise, EuerHinweisGrund.GeschenkegrenzeNichtPruefbar);
                status = Verschaerfe(status, SperrtDieZahl(EuerHinweisGrund.GeschenkegrenzeNichtPruefbar) ? EuerPruefstatus.Sperrend : EuerPruefstatus.Warnung);
            }
            // Without a Forderung the whole payment becomes one Unclassified component.
            // ZahlungOhneForderung is added only when the carried-over reason does not already
            // explain the missing Forderung; the explaining reasons block through SperrtDieZahl
            // anyway.
            if (f == null)
            {
                komponenten.Add(new EuerTaxComponent { Feld = EuerFieldKey.Unclassified, Betrag = eingabe.Zahlbetrag, Gewinnwirksam = false, Grundlage = ErklaertDieFehlendeForderung(forderungsHinweis) ? "keine gerechnete Zuordnung" : "keine Zuordnung" });
                if (!ErklaertDieFehlendeForderung(forderungsHinweis))
                {
                    Melde(hinweise, EuerHinweisGrund.ZahlungOhneForderung);
                    status = Verschaerfe(status, EuerPruefstatus.Sperrend);
                }
            }
            else
            {
                // Inconsistent amounts only warn, and the split still runs.
                if (BetraegeUnstimmig(f))
                {
                    Melde(hinweise, EuerHinweisGrund.ForderungsbetraegeUnstimmig);
                    status = Verschaerfe(status, EuerPruefstatus.Warnung);
                }
                // Any blocking tax condition keeps the full payment out of profit as one
                // Unclassified component. The Grundlage text names the first matching cause in
                // this order: ambiguous data, input-tax split (which includes asset-data errors),
                // Kleinunternehmer VAT, unknown status.
                if (steuerstatusUnbekannt || kleinunternehmerUmsatzsteuerkonflikt || vorsteuerHinweis != null || zweifelhafteAngabe)
                {
                    komponenten.Add(new EuerTaxComponent
                    {
                        Feld = EuerFieldKey.Unclassified,
                        Betrag = eingabe.Zahlbetrag,
                        Gewinnwirksam = false,
                        Grundlage = zweifelhafteAngabe ? "Steuerliche Angaben aus mehreren Belegquellen sind nicht eindeutig"
                            : vorsteuerHinweis != null ? "Betrieblicher Anteil und Vorsteueraufteilung sind nicht vollständig belegt"
                            : kleinunternehmerUmsatzsteuerkonflikt ? "Ausgangsumsatzsteuer bei Kleinunternehmerstatus ungeklärt" : "Steuerstatus nicht ermittelbar",
                    });
                }
                else
                {
                    // Only cases without those conditions reach Zerlege, and they receive the
                    // resolved values rather than the raw input.
                    komponenten.AddRange(Zerlege(eingabe.Zahlbetrag, f, eingabe.Steuerstatus, anlagegutImRegister, betrieblicherAnteil, vorsteuerAbzugBetrieblich, nachweis, istSonstigeLeistung, anlageDaten, anlageErwerbsSteuerstatus));
                }
            }
            var periode = TaxDatum.IstGesetzt(eingabe.TaxCashFlowDate) ? EuerPeriode.AusStichtag(eingabe.TaxCashFlowDate!.Value, eingabe.WirtschaftsjahrBeginnMonat) : default(EuerPeriode);
            // OderNull is applied to each source before coalescing, so the Forderung's date is
            // used whenever the input's yields null.
            var faelligkeit = TaxDatum.OderNull(eingabe.DueDate) ?? TaxDatum.OderNull(f?.FaelligAm);
            var zahlungseingang = TaxDatum.OderNull(eingabe.TaxCashFlowDate);
            var wirtschaftlichesJahr = eingabe.EuerWirtschaftlichesJahr ?? f?.EuerWirtschaftlichesJahr;
            var gesetzlicheFaelligkeit = TaxDatum.OderNull(eingabe.EuerGesetzlicheFaelligkeit) ?? TaxDatum.OderNull(f?.EuerGesetzlicheFaelligkeit);
            var istSteuerzahlung = f?.Art == EuerVorgangArt.Steuer;
            var regelmaessigWiederkehrend = eingabe.RegelmaessigWiederkehrend || (f?.RegelmaessigWiederkehrend ?? false);
            // The ten-day rule gets a provisional event holding only the dates and flags. The
            // recurring flag passes as set only if no component is nonzero, or if at least one
            // nonzero component is not a private contribution or withdrawal. A Neutral payment of
            // 50 booked entirely as PrivateContribution is therefore not checked as recurring.
            var zehnTageBefund = ZehnTageRegel.Pruefe(
                new EuerTaxEvent
                {
                    TaxCashFlowDate = zahlungseingang,
                    DueDate = faelligkeit,
                    EuerWirtschaftlichesJahr = wirtschaftlichesJahr,
                    EuerGesetzlicheFaelligkeit = gesetzlicheFaelligkeit,
                    IstSteuerzahlung = istSteuerzahlung,
                    Periode = periode,
                    RegelmaessigWiederkehrend = regelmaessigWiederkehrend
                        && (!komponenten.Any(k => k.Betrag != 0m)
                        || !komponenten.All(k => k.Betrag == 0m || k.Feld is EuerFieldKey.PrivateContribution or EuerFieldKey.PrivateWithdrawal)),
                    Zahlbetrag = eingabe.Zahlbetrag,
                },
                eingabe.Zuflussregelwerk,
                eingabe.WirtschaftsjahrBeginnMonat);
            // The period decided by the rule replaces the one computed from the cash-flow date.
            periode = zehnTageBefund.Periode;
            if (zehnTageBefund.Hinweis != null)
            {
                Melde(hinweise, zehnTageBefund.Hinweis.Value);
                // NichtEntscheidbar blocks; every other finding that carries a reason only warns.
                status = Verschaerfe(status, zehnTageBefund.Art == ZehnTageBefundArt.NichtEntscheidbar ? EuerPruefstatus.Sperrend : EuerPruefstatus.Warnung);
            }
            // The final event carries the unfiltered recurring flag, not the one given to the
            // ten-day rule. Text prefers a non-blank input text, falls back to the Forderung's
            // text or to empty, and appends " — " plus the asset error when there is one.
            var ereignis = new EuerTaxEvent
            {
                Quelle = f?.Quelle ?? EuerVorgangQuelle.Dokument,
                QuelleId = f?.QuelleId ?? 0,
                Nummer = f?.Nummer ?? 0,
                Text = (string.IsNullOrWhiteSpace(eingabe.Text) ? f?.Text ?? string.Empty : eingabe.Text) + (fehler == null ? string.Empty : " — " + fehler),
                ZahlungsvorgangId = eingabe.ZahlungsvorgangId,
                ZuordnungId = eingabe.ZuordnungId,
                Belegartbezeichnung = eingabe.Belegartbezeichnung,
                Konto = f?.Kontierung?.Nummer,
                InvoiceDate = TaxDatum.OderNull(eingabe.InvoiceDate),
                SupplyDate = TaxDatum.OderNull(eingabe.SupplyDate),
                DueDate = faelligkeit,
                EuerWirtschaftlichesJahr = wirtschaftlichesJahr,
                EuerGesetzlicheFaelligkeit = gesetzlicheFaelligkeit,
                IstSteuerzahlung = istSteuerzahlung,
                BetrieblicherAnteilProzent = betrieblicherAnteil,
                VorsteuerAbzugBetrieblichProzent = vorsteuerAbzugBetrieblich,
                VorsteuerIstSonstigeLeistung = istSonstigeLeistung,
                SteuerlicheAngabenNachweis = nachweis,
                AnlageSteuerdatenJson = anlageSteuerdatenJson,
                SteuerangabenBelegId = f?.SteuerangabenBelegId,
                PaymentDate = TaxDatum.OderNull(eingabe.PaymentDate),
                BankBookingDate = TaxDatum.OderNull(eingabe.BankBookingDate),
                TaxCashFlowDate = zahlungseingang,
                Herkunft = eingabe.Herkunft,
                Periode = periode,
                RegelmaessigWiederkehrend = regelmaessigWiederkehrend,
                Zahlbetrag = eingabe.Zahlbetrag,
                Pruefstatus = status,
                Hinweise = hinweise,
                Komponenten = komponenten,
            };
            return ereignis;
        }

        /// <summary>
        /// Adds a reason only once, so the list keeps the order in which reasons were first
        /// reported.
        /// </summary>
        private static void Melde(List<EuerHinweisGrund> hinweise, EuerHinweisGrund grund)
        {
            if (!hinweise.Contains(grund))
            {
                hinweise.Add(grund);
            }
        }

        /// <summary>
        /// Returns whichever status has the higher underlying enum value. The combined status
        /// therefore depends only on the strongest value passed, not on the order of the calls.
        /// </summary>
        private static EuerPruefstatus Verschaerfe(EuerPruefstatus bisher, EuerPruefstatus neu)
        {
            return (EuerPruefstatus)Math.Max((int)bisher, (int)neu);
        }

        /// <summary>
        /// Public, so other code can classify reasons the same way. Every reason that explains a
        /// missing Forderung counts as blocking too.
        /// </summary>
        public static bool SperrtDieZahl(EuerHinweisGrund grund)
        {
            return grund == EuerHinweisGrund.KeinBelegtyp
                || grund == EuerHinweisGrund.AbschreibungNichtGerechnet
                || grund == EuerHinweisGrund.AnlagegutOhneAfaRechnung
                || grund == EuerHinweisGrund.GebuehrNichtGerechnet
                || grund == EuerHinweisGrund.BelegtypNichtEingeordnet
                || grund == EuerHinweisGrund.KleinunternehmerMitAusgangsumsatzsteuer
                || grund == EuerHinweisGrund.VorsteuerAufteilungUnvollstaendig
                || grund == EuerHinweisGrund.VorsteuerAufteilungUngueltig
                || grund == EuerHinweisGrund.VorsteuerAufteilungOhneNachweis
                || grund == EuerHinweisGrund.VorsteuerGegenstandsgrenzeUngeklaert
                || grund == EuerHinweisGrund.SteuerangabenMehrdeutig
                || grund == EuerHinweisGrund.GemischtGenutzteAnlageUngeklaert
                || grund == EuerHinweisGrund.AnlageSteuerdatenUngeklaert
                || grund == EuerHinweisGrund.ZehnTageRegelOhneGesetzlicheFaelligkeit
                || grund == EuerHinweisGrund.ZehnTageGrenzeNichtHinterlegt
                || grund == EuerHinweisGrund.ZehnTageRegelOhneWirtschaftlichesJahr
                || grund == EuerHinweisGrund.ZehnTageRegelWirtschaftlichesJahrUngueltig
                || grund == EuerHinweisGrund.ZehnTageRegelOhneFaelligkeit
                || grund == EuerHinweisGrund.AbzugsbeschraenkungNichtGerechnet
                || grund == EuerHinweisGrund.NichtAbziehbareAusgabeNichtNeutralisiert
                || grund == EuerHinweisGrund.AbzugsbeschraenkungAmAnlagegutNichtGerechnet
                || grund == EuerHinweisGrund.AnzahlungsbetragNichtBestimmbar
                || grund == EuerHinweisGrund.AnzahlungsZuflussNichtBestimmbar
                || grund == EuerHinweisGrund.AnlagekontoOhneWirtschaftsgutUeberGwgGrenze
                || ErklaertDieFehlendeForderung(grund);
        }

        /// <summary>
        /// No kind given and full deductibility give no reason. Any restriction on a registered
        /// asset maps to AbzugsbeschraenkungAmAnlagegutNichtGerechnet whatever its kind. Without a
        /// register entry, NichtAbziehbar gets its own reason and every other restricted kind, such
        /// as BeschraenktGeschenk, gives AbzugsbeschraenkungNichtGerechnet.
        /// </summary>
        private static EuerHinweisGrund? BefundZurAbzugsart(EuerAbzugsart art, bool anlagegutImRegister)
        {
            if (art == EuerAbzugsart.NichtAngegeben || art == EuerAbzugsart.VollAbziehbar)
            {
                return null;
            }
            if (anlagegutImRegister)
            {
                return EuerHinweisGrund.AbzugsbeschraenkungAmAnlagegutNichtGerechnet;
            }
            return art == EuerAbzugsart.NichtAbziehbar
                ? EuerHinweisGrund.NichtAbziehbareAusgabeNichtNeutralisiert
                : EuerHinweisGrund.AbzugsbeschraenkungNichtGerechnet;
        }

        /// <summary>
        /// Reasons under which a payment without a Forderung is expected. The parameter is
        /// nullable, so Erzeuge can pass the resolved Forderung reason directly; null yields false.
        /// </summary>
        private static bool ErklaertDieFehlendeForderung(EuerHinweisGrund? grund)
        {
            return grund == EuerHinweisGrund.GebuehrNichtGerechnet
                || grund == EuerHinweisGrund.ZahlungAufSpiegelbelegOhneDeckung
                || grund == EuerHinweisGrund.ZahlungAufStorniertemDokument
                || grund == EuerHinweisGrund.ZahlungAufStorniertemBeleg
                || grund == EuerHinweisGrund.ZahlungAufNichtGerechneterBelegart
                || grund == EuerHinweisGrund.ZahlungAufEntwurfsdokument
                || grund == EuerHinweisGrund.ZuordnungsartNichtGerechnet;
        }

        /// <summary>
        /// Flags a net whose magnitude exceeds the gross (for example Netto 120 with Brutto 100),
        /// or a nonzero net with zero gross. The first test ignores signs.
        /// </summary>
        private static bool BetraegeUnstimmig(Forderung f)
        {
            return Math.Abs(f.Netto) > Math.Abs(f.Brutto) || (f.Brutto == 0m && f.Netto != 0m);
        }

        /// <summary>
        /// Splits a payment by Forderungsart. Because this is an iterator, nothing runs until
        /// Erzeuge's AddRange enumerates it. Each branch ends with yield break, and the optional
        /// VAT and private components are emitted only when nonzero.
        /// </summary>
        private static IEnumerable<EuerTaxComponent> Zerlege(decimal zahlbetrag, Forderung f,
            UmsatzsteuerStatusArt status, bool anlagegutImRegister,
            decimal? betrieblicherAnteil, decimal? vorsteuerAbzugBetrieblich, string? nachweis, bool? istSonstigeLeistung,
            AnlageSteuerdaten? anlageDaten, UmsatzsteuerStatusArt anlageErwerbsstatus)
        {
            switch (f.Art)
            {
                case EuerVorgangArt.Steuer:
                    // Tax payments count towards profit. The sign alone picks a refund (zero or
                    // positive) or a back payment (negative).
                    yield return new EuerTaxComponent { Feld = zahlbetrag >= 0m ? EuerFieldKey.TaxRefund : EuerFieldKey.GewerbesteuerNachzahlung, Betrag = zahlbetrag, Gewinnwirksam = true, Grundlage = P11 };
                    yield break;
                case EuerVorgangArt.Neutral:
                    // Neutral movements never affect profit; a zero amount counts as a
                    // contribution.
                    yield return new EuerTaxComponent { Feld = zahlbetrag >= 0m ? EuerFieldKey.PrivateContribution : EuerFieldKey.PrivateWithdrawal, Betrag = zahlbetrag, Gewinnwirksam = false, Grundlage = "§ 4 Abs. 1 Satz 2/8 EStG" };
                    yield break;
                case EuerVorgangArt.Einnahme:
                    // A Kleinunternehmer books the whole payment as tax-free revenue without
                    // splitting off VAT.
                    if (status == UmsatzsteuerStatusArt.Kleinunternehmer)
                    {
                        yield return new EuerTaxComponent { Feld = EuerFieldKey.OperatingRevenueTaxFree, KleinunternehmerUmsatz = true, Betrag = zahlbetrag, Grundlage = "§ 19 Abs. 1 UStG" };
                        yield break;
                    }
                    // Revenue is split in proportion to the Forderung's net/gross ratio, as traced
                    // in TeileMitVorzeichen.
                    var (netto, ust) = TeileMitVorzeichen(zahlbetrag, f);
                    yield return new EuerTaxComponent { Feld = EuerFieldKey.OperatingRevenueTaxable, Betrag = netto, Grundlage = P11 };
                    if (ust != 0m)
                    {
                        yield return new EuerTaxComponent { Feld = EuerFieldKey.ReceivedVat, Betrag = ust, Grundlage = P11 };
                    }
                    yield break;
                case EuerVorgangArt.Ausgabe:
                    var feld = EuerKontenGliederung.AusgabenFeld(f.Kontierung);
                    // With asset tax data, the amounts come from the acquisition calculation
                    // scaled by the share of gross actually paid. Example: Brutto 1190 and a
                    // payment of 595 give a share of 0.5; with 190 deductible input tax that is
                    // 95. A business asset without a private capital movement then books 595 - 95
                    // = 500 as acquisition, leaving no private part.
                    if (anlageDaten != null)
                    {
                        var ergebnis = AnlageSteuerdatenRegeln.BerechneErwerb(
                            f.Netto, f.Ust, f.Brutto, anlageDaten, anlageErwerbsstatus == UmsatzsteuerStatusArt.Regelbesteuerung);
                        // Zero gross is caught here because the share below divides by it.
                        if (!ergebnis.IstBerechenbar || f.Brutto == 0m)
                        {
                            yield return new EuerTaxComponent { Feld = EuerFieldKey.Unclassified, Betrag = zahlbetrag, Gewinnwirksam = false, Grundlage = ergebnis.Fehler ?? "Anlagenbetrag fehlt" };
                            yield break;
                        }
                        var anlageAnteil = zahlbetrag / f.Brutto;
                        var anlageUst = Math.Round(ergebnis.AbziehbareVorsteuer * anlageAnteil, 2, MidpointRounding.AwayFromZero);
                        // A non-business asset books nothing as acquisition, so everything but the
                        // input tax ends up in the private component. Without a private capital
                        // movement, the acquisition takes the exact remainder after input tax;
                        // otherwise it is scaled and rounded.
                        var anlageAusgabe = !ergebnis.IstBetriebsvermoegen ? 0m
                            : ergebnis.PrivateKapitalbewegung == 0m ? zahlbetrag - anlageUst
                            : Math.Round(ergebnis.Anschaffungskosten * anlageAnteil, 2, MidpointRounding.AwayFromZero);
                        if (ergebnis.IstBetriebsvermoegen)
                        {
                            yield return new EuerTaxComponent { Feld = EuerFieldKey.AssetAcquisition, Betrag = anlageAusgabe, Gewinnwirksam = false, Grundlage = "§ 4 Abs. 3, § 9b EStG; ausdrückliche Betriebsvermögenszuordnung" };
                        }
                        if (anlageUst != 0m)
                        {
                            yield return new EuerTaxComponent { Feld = EuerFieldKey.DeductibleInputVat, Betrag = anlageUst, Grundlage = "§ 15 UStG; § 9b und § 11 EStG; dokumentierte Unternehmenszuordnung" };
                        }
                        // The private part is the remainder, so the emitted components always add
                        // up to the payment amount. Its sign picks withdrawal or contribution.
                        var privatanteil = zahlbetrag - anlageAusgabe - anlageUst;
                        if (privatanteil != 0m)
                        {
                            yield return new EuerTaxComponent { Feld = privatanteil < 0m ? EuerFieldKey.PrivateWithdrawal : EuerFieldKey.PrivateContribution, Betrag = privatanteil, Gewinnwirksam = false, Grundlage = "§ 12 EStG; Erwerb des privaten Vermögensanteils, keine Nutzungsentnahme" };
                        }
                        yield break;
                    }
                    // For ordinary expenses, net and VAT are split as for revenue.
                    // VorsteuerAufteilung then divides them into business cost, deductible input
                    // tax and a private part, with input tax deductible only outside
                    // Kleinunternehmer status.
                    var (aNetto, aUst) = TeileMitVorzeichen(zahlbetrag, f);
                    var aufteilung = VorsteuerAufteilung.Berechne(
                        aNetto,
                        aUst,
                        zahlbetrag,
                        betrieblicherAnteil,
                        vorsteuerAbzugBetrieblich,
                        nachweis,
                        vorsteuerAbziehbar: status != UmsatzsteuerStatusArt.Kleinunternehmer,
                        istSonstigeLeistung);
                    // A registered asset goes to AssetAcquisition and does not count towards
                    // profit. Otherwise the field from the account mapping is used and does count.
                    // For a Kleinunternehmer the asset basis text states a gross acquisition.
                    yield return new EuerTaxComponent { Feld = anlagegutImRegister ? EuerFieldKey.AssetAcquisition : feld, Betrag = aufteilung.BetrieblicheKosten, Gewinnwirksam = !anlagegutImRegister, Grundlage = anlagegutImRegister ? (status == UmsatzsteuerStatusArt.Kleinunternehmer ? PAnlageBrutto : "§ 4 Abs. 3 Satz 3 EStG i. V. m. § 7 EStG — Anschaffung, ueber die Nutzungsdauer verteilt; § 9b EStG") : (status == UmsatzsteuerStatusArt.Kleinunternehmer ? P19 : P11) };
                    if (aufteilung.AbziehbareVorsteuer != 0m)
                    {
                        yield return new EuerTaxComponent { Feld = EuerFieldKey.DeductibleInputVat, Betrag = aufteilung.AbziehbareVorsteuer, Grundlage = "§ 15 UStG; § 11 Abs. 2 EStG" };
                    }
                    if (aufteilung.Privatanteil != 0m)
                    {
                        yield return new EuerTaxComponent { Feld = aufteilung.Privatanteil < 0m ? EuerFieldKey.PrivateWithdrawal : EuerFieldKey.PrivateContribution, Betrag = aufteilung.Privatanteil, Gewinnwirksam = false, Grundlage = "§ 12 Nr. 1 EStG; belegter privater Nutzungsanteil" };
                    }
                    yield break;
                // Any other Forderungsart is left Unclassified and outside profit.
                default:
                    yield return new EuerTaxComponent { Feld = EuerFieldKey.Unclassified, Betrag = zahlbetrag, Gewinnwirksam = false, Grundlage = "nicht eingeordnet" };
                    yield break;
            }
        }

        /// <summary>
        /// Splits a payment into net and VAT using the Forderung's magnitudes and the payment's
        /// sign, so the signs on the Forderung do not matter. Example: Netto 100, Brutto 119 and a
        /// payment of -59.50 give a net of round(100 × 59.50 / 119) = 50.00, signed -50.00, and VAT
        /// of -9.50. VAT is the remainder, so the two always add up to the payment.
        /// </summary>
        private static (decimal Netto, decimal Ust) TeileMitVorzeichen(decimal zahlbetrag, Forderung f)
        {
            var betrag = Math.Abs(f.Brutto);
            if (betrag == 0m)
            {
                // Zero gross gives no ratio, so the whole payment is treated as net.
                return (zahlbetrag, 0m);
            }
            var netto = Math.Round(Math.Abs(f.Netto) * (Math.Abs(zahlbetrag) / betrag), 2, MidpointRounding.AwayFromZero);
            var vorzeichen = zahlbetrag < 0m ? -1m : 1m;
            netto *= vorzeichen;
            return (netto, zahlbetrag - netto);
        }

    }
