/*
 * Decides how one cross-border B2C sale is taxed and reported, and returns an immutable
 * OssEvaluation. Evaluate runs its checks in a fixed order: tax point date and rule version,
 * marketplace and excluded goods, supply type, destination territory, dispatch country or fixed
 * establishment, threshold, destination rate, and finally the OSS registration. Any check that
 * cannot be settled ends the evaluation early with a review result, mostly built by Review. The
 * later paths first build one complete destination-principle result and then derive variants from
 * it through Kopie and the mutable Bauer wrapper, so the template itself is never changed.
 */
namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Ergebnis der OSS-Pruefung einer Transaktion: Berichtsweg, Steuersatz, Schwellenstand,
    /// Rechtsgrundlage, Regelversion und gegebenenfalls der Grund fuer eine manuelle Pruefung.
    /// </summary>
    public sealed class OssEvaluation
    {
        /// <summary>
        /// Die Transaktion wird nach dem Bestimmungslandprinzip bewertet.
        /// </summary>
        public bool AppliesDestinationPrinciple { get; init; }

        /// <summary>
        /// Der Fall erfordert eine manuelle Pruefung.
        /// </summary>
        public bool RequiresReview { get; init; }

        /// <summary>
        /// Maschinenlesbarer Code des Pruefgrunds.
        /// </summary>
        public string ReviewCode { get; init; } = string.Empty;

        /// <summary>Nachvollziehbarer Grund fuer die Pruefung.</summary>
        public string ReviewReason { get; init; } = string.Empty;

        /// <summary>Land des Leistungsorts.</summary>
        public string PlaceOfSupplyCountry { get; init; } = string.Empty;

        /// <summary>Bestimmungsland.</summary>
        public string DestinationCountry { get; init; } = string.Empty;

        /// <summary>Abgangsland der Ware.</summary>
        public string DispatchCountry { get; init; } = string.Empty;

        /// <summary>Anzuwendender Satz (Bestimmungslandsatz); <c>null</c> wenn kein Satz bestimmt wurde.</summary>
        public decimal? VatRate { get; init; }

        /// <summary>Satzart des Listeneintrags.</summary>
        public VatRateType RateType { get; init; }

        /// <summary>Kategorie (Standard/Ermaessigt/Super-Reduziert/...).</summary>
        public ProductVatCategory Category { get; init; }

        /// <summary>Satz-/Regel-ID des Provider-Eintrags.</summary>
        public string VatRuleId { get; init; }

        /// <summary>Berichtsweg.</summary>
        public ReportingRoute ReportingRoute { get; init; }

        /// <summary>Fachliche Steuerbehandlung.</summary>
        public VatTreatment VatTreatment { get; init; }

        /// <summary>Steuerschuldner.</summary>
        public TaxLiability TaxLiability { get; init; }

        /// <summary>Sonderregel (<see cref="SpecialVatScheme.OssUnion"/>).</summary>
        public SpecialVatScheme SpecialScheme { get; init; }

        /// <summary>Umsatzart, nach der der Umsatz eingeordnet wurde.</summary>
        public OssSupplyType SupplyType { get; init; }

        /// <summary>Ob der Umsatz zur Bestimmungslandschwelle zaehlt.</summary>
        public bool ThresholdRelevant { get; init; }

        /// <summary>Schwellenstatus.</summary>
        public OssThresholdStatus ThresholdStatus { get; init; }

        /// <summary>Gesamtumsatz vor diesem Umsatz (EUR).</summary>
        public decimal ThresholdValueBefore { get; init; }

        /// <summary>Gesamtumsatz nach diesem Umsatz (EUR).</summary>
        public decimal ThresholdValueAfter { get; init; }

        /// <summary>Wenn OSS wirksam ist: die OSS-Registrierung.</summary>
        public int? OssRegistrationId { get; init; }

        /// <summary>Rechtsgrundlage im Code, z. B. <c>§3c Abs. 1 UStG</c> (reine Erklaerung).</summary>
        public string LegalBasisCode { get; init; } = string.Empty;

        /// <summary>Regelversion, die gewirkt hat.</summary>
        public string RuleVersion { get; init; } = string.Empty;

        /// <summary>Fachlich verstaendlich, ohne Code-Kenntnis.</summary>
        public string UserWarning { get; init; } = string.Empty;

        /// <summary>Technischer Grund fuer Entwickler.</summary>
        public string DeveloperReason { get; init; } = string.Empty;
    }

    /// <summary>
    /// Die Pruefung einer innergemeinschaftlichen Fernverkauf-Transaktion nach § 3c UStG.
    ///
    /// Die Regel ist in Bereiche aufgeteilt:
    /// <list type="number">
    /// <item><description>Ausnahmen (Marktplatz als fiktiver Lieferer, § 3c Abs. 5 UStG: neue Fahrzeuge,
    /// Installation, differenzbesteuert, verbrauchsteuerpflichtige Ware) werden vor aller
    /// Geschaeftslogik geprueft und stehen auf Review.</description></item>
    /// <item><description>Das Bestimmungslandprinzip selbst (Leistungsart, Destination, Einrichtungen).</description></item>
    /// <item><description>Die 10.000-Euro-Schwelle.</description></item>
    /// <item><description>Der anzuwendende Satz des Bestimmungslands.</description></item>
    /// <item><description>Die Wirksamkeit der OSS-Registrierung (<see cref="OssRegistration.WirksamAm"/>):
    /// ohne wirksame Teilnahme darf die Pflicht nicht im nationalen Verfahren untertauchen.</description></item>
    /// </list>
    /// </summary>
    public static class OssFernverkaufRegel
    {
        /// <summary>
        /// Prueft gemaess § 3c UStG.
        /// </summary>
        /// <param name="ctx">Sonderwarenart, Versandstart, Umsatzart, Schwellenstand und Steuersatzverzeichnis.</param>
        /// <param name="destinationIso">Bestimmungsland (ISO2).</param>
        /// <param name="firmaLandIso">Land des Mandanten.</param>
        public static OssEvaluation Evaluate(VatContext ctx, string destinationIso, string firmaLandIso)
        {
            // The null check comes first because every later step reads from ctx; destinationIso
            // and firmaLandIso are not checked here.
            if (ctx == null)
            {
                throw new ArgumentNullException(nameof(ctx));
            }

            // Die Regelversion haengt am LEISTUNGSDATUM. Gibt es keines, gibt es auch keine
            // verlaessliche Aussage.
            if (!ctx.TaxPointDate.HasValue)
            {
                // Built through Review without rule version or legal basis, so both stay empty
                // strings because no rule is known yet.
                return Review("OSS_MISSING_TAX_POINT_DATE",
                    "Ohne Leistungs-/Steuerstichtag koennen weder Regelversion noch Steuersatz noch Meldequartal bestimmt werden.");
            }

            // The same tax point date also feeds the territory, establishment, rate and
            // registration lookups below, so all of them judge the sale as of one day.
            var leistung = ctx.TaxPointDate.Value;
            var regel = TaxRuleVersion.GueltigAm(leistung);
            if (regel == null)
            {
                // The rule code is the first value the later results carry as RuleVersion; from
                // here on every Review call passes regel.Code.
                return Review("OSS_NO_RULE_VERSION",
                    $"Fuer den {leistung:dd.MM.yyyy} ist in BribeRio keine geprüfte Regelversion " +
                    "hinterlegt. Eine spaetere Regelversion wird ausdruecklich nicht vorzeitig angewendet.");
            }

            // Gilt der Marktplatz als fiktiver Lieferer, wird der Umsatz nicht als eigener
            // Endkundenumsatz gemeldet; das wird vor jeder weiteren Geschaeftslogik geprueft.
            if (ctx.MarktplatzIstFiktiverLieferer)
            {
                // This result says the destination principle applies but still needs review. It
                // sets no rate, threshold values, dispatch country or supply type, so those fields
                // keep their defaults (null, zero or empty).
                return new OssEvaluation
                {
                    AppliesDestinationPrinciple = true,
                    RequiresReview = true,
                    ReviewCode = "OSS_MARKETPLACE_DEEMED_SUPPLIER",
                    ReviewReason = "Der Marktplatz gilt fuer diesen Umsatz als fiktiver Lieferer " +
                        "(§3 Abs. 3a UStG). Der Umsatz darf nicht als eigener Endkundenumsatz ueber " +
                        "OSS gemeldet werden.",
                    DestinationCountry = destinationIso,
                    ReportingRoute = ReportingRoute.MarketplaceDeemedSupplier,
                    TaxLiability = TaxLiability.MarketplaceDeemedSupplier,
                    RuleVersion = regel.Code,
                    LegalBasisCode = "§3 Abs. 3a UStG",
                };
            }

            // The marketplace check above runs first, so a marketplace sale of, say, a new vehicle
            // reports the marketplace code and not the vehicle exclusion. The switch has no
            // default: other goods types fall through to the supply-type step.
            switch (ctx.SonderwarenArt)
            {
                // Each excluded goods type returns a review with its own code and the rule
                // version, and sets no destination or rate.
                case VatSpecialGoodsType.NewMeansOfTransport:
                    return Review("OSS_EXCLUDED_NEW_MEANS_OF_TRANSPORT",
                        "Neue Fahrzeuge sind vom Fernverkauf ausgenommen (§3c Abs. 5 Nr. 1 UStG). " +
                        "Der Fall gehoert in einen eigenen Steuerpfad.", regel.Code,
                        "§3c Abs. 5 UStG");
                case VatSpecialGoodsType.InstalledGoods:
                    return Review("OSS_EXCLUDED_INSTALLED_GOODS",
                        "Montage-/Installationslieferungen sind vom Fernverkauf ausgenommen " +
                        "(§3c Abs. 5 Nr. 2 UStG).", regel.Code, "§3c Abs. 5 UStG");
                case VatSpecialGoodsType.MarginScheme:
                    return Review("OSS_EXCLUDED_MARGIN_SCHEME",
                        "Differenzbesteuerte Gegenstaende sind vom Fernverkauf ausgenommen " +
                        "(§3c Abs. 5 Nr. 3 UStG i. V. m. §25a UStG).", regel.Code,
                        "§3c Abs. 5 UStG");
                // Unlike the three cases above, this case cites §3c UStG as a whole rather than
                // Abs. 5.
                case VatSpecialGoodsType.ExciseGoods:
                    return Review("OSS_EXCISE_GOODS",
                        "Verbrauchsteuerpflichtige Ware unterliegt Sonderregeln, die BribeRio nicht " +
                        "automatisch abbildet.", regel.Code, "§3c UStG");
            }

            // The supply type is read from ctx through BestimmeUmsatzart; only Unknown and
            // OtherB2CService are stopped here, and the remaining types continue to the territory
            // check.
            var umsatzart = BestimmeUmsatzart(ctx);
            if (umsatzart == OssSupplyType.Unknown)
            {
                return Review("OSS_UNKNOWN_SUPPLY_TYPE",
                    "Die Art der Leistung ist nicht bestimmbar. Der Leistungsort einer sonstigen " +
                    "Leistung wird ausdruecklich nicht aus der Beschreibung erraten.", regel.Code);
            }

            // Other B2C services always stop here, so the fixed-establishment branch below only
            // ever sees the remaining service types.
            if (umsatzart == OssSupplyType.OtherB2CService)
            {
                return Review(
                    "OSS_OTHER_SERVICE_LEGAL_BASIS_UNKNOWN",
                    "Fuer eine sonstige B2C-Leistung laesst sich die Rechtsgrundlage des Leistungsorts nicht automatisch bestimmen. Sie haengt von der konkreten Leistungsart ab und ist fachlich zu klaeren.",
                    regel.Code);
            }

            // ----- Bestimmungsort: nur ein Land des Mehrwertsteuergebiets der Union löst die Regel aus.
            var ziel = VatTerritoryRegistry.Resolve(destinationIso, ctx.LieferadressePlz, leistung);
            // The territory lookup gets the delivery postal code as well, so a destination that is
            // only partly inside the EU VAT area can be flagged here with the registry's own
            // reason text.
            if (ziel.RequiresManualCheck)
            {
                return Review("OSS_DESTINATION_TERRITORY_UNCLEAR", ziel.Reason, regel.Code,
                    "§1 Abs. 2 UStG");
            }
            // Outside the EU VAT area only goods into an area that counts as EU for goods go on.
            // Every other case returns a plain result with no review flag, no rate and the default
            // reporting route, with the territory reason in DeveloperReason.
            if (!ziel.IstEuUmsatzsteuergebiet)
            {
                // Ausserhalb des Mehrwertsteuergebiets der Union ist §3c nicht einschlaegig,
                // ausser bei Waren in ein Gebiet, das fuer Waren zur EU zaehlt.
                if (umsatzart != OssSupplyType.Goods || !ziel.IstWarenEuGebiet)
                {
                    return new OssEvaluation
                    {
                        AppliesDestinationPrinciple = false,
                        DestinationCountry = destinationIso,
                        RuleVersion = regel.Code,
                        DeveloperReason = $"{destinationIso} gehoert nicht zum Mehrwertsteuergebiet der Union " +
                                          $"({ziel.Reason}). §3c ist nicht einschlaegig.",
                    };
                }
            }

            // ----- Fernverkauf: Ware startet ausserhalb des Bestimmungslands, Endkunde
            var abgang = (ctx.VersandStartLandIso2 ?? string.Empty).Trim().ToUpperInvariant();
            // Before this branch the dispatch country is trimmed and upper-cased, so " de" becomes
            // "DE" and null becomes empty. A service keeps this value unchecked and only shows it
            // later as DispatchCountry.
            if (umsatzart == OssSupplyType.Goods)
            {
                // Anything that is not exactly two characters after trimming, including an empty
                // value, counts as unknown here; the company's own country is not used in its
                // place.
                if (abgang.Length != 2)
                {
                    return Review("OSS_DISPATCH_COUNTRY_UNKNOWN",
                        "Das Land des Transportbeginns ist nicht hinterlegt. §3c knuepft daran an; der " +
                        "Firmensitz darf dafuer nicht unterstellt werden.", regel.Code,
                        "§3c Abs. 1 UStG");
                }

                // The dispatch country is resolved without a postal code, so only the
                // country-level answer counts. Goods starting in an area that counts as EU for
                // goods pass this check.
                var abgangZiel = VatTerritoryRegistry.Resolve(abgang, null, leistung);
                if (!abgangZiel.IstEuUmsatzsteuergebiet && !abgangZiel.IstWarenEuGebiet)
                {
                    return Review("OSS_DISPATCH_OUTSIDE_EU",
                        $"Der Transport beginnt in {abgang}, ausserhalb des Mehrwertsteuergebiets der " +
                        "Union. Das ist kein innergemeinschaftlicher Fernverkauf, sondern ggf. ein " +
                        "Einfuhrfall (IOSS).", regel.Code, "§3c Abs. 1 UStG");
                }
                // Case-insensitive, so dispatch "FR" and destination "fr" are treated as the same
                // country and end in this review.
                if (string.Equals(abgang, destinationIso, StringComparison.OrdinalIgnoreCase))
                {
                    return Review("OSS_DOMESTIC_SUPPLY_IN_OTHER_MEMBER_STATE",
                        $"Ware und Kunde befinden sich beide in {destinationIso}. Das ist kein " +
                        "innergemeinschaftlicher Fernverkauf, sondern eine dortige Inlandslieferung; " +
                        "sie kann eine nationale Registrierung erfordern.", regel.Code,
                        "§3 Abs. 6 UStG");
                }
            }
            else
            {
                // Dienstleistungen bei fester Niederlassung im Verbrauchsmitgliedstaat gehoeren
                // in dessen nationales Verfahren.
                if (VatEstablishmentRules.HatFesteNiederlassungFuerDienstleistungen(ctx.Einrichtungen, destinationIso, leistung))
                {
                    // A service with a fixed establishment in the destination state is marked for
                    // review and routed to that state's national VAT. It carries the legal basis
                    // for its supply type but no rate or threshold values.
                    return new OssEvaluation
                    {
                        AppliesDestinationPrinciple = true,
                        PlaceOfSupplyCountry = destinationIso,
                        DestinationCountry = destinationIso,
                        RequiresReview = true,
                        ReviewCode = "OSS_FIXED_ESTABLISHMENT_IN_CONSUMPTION_STATE",
                        ReviewReason = $"Im Verbrauchsmitgliedstaat {destinationIso} besteht eine feste Niederlassung. Die dortige Dienstleistung gehoert grundsaetzlich in das nationale Verfahren dieses Mitgliedstaats und nicht in die Union-OSS-Meldung.",
                        ReportingRoute = ReportingRoute.DestinationCountryNationalVat,
                        VatTreatment = VatTreatment.Taxable,
                        TaxLiability = TaxLiability.Supplier,
                        SupplyType = umsatzart,
                        RuleVersion = regel.Code,
                        LegalBasisCode = RechtsgrundlageFuer(umsatzart),
                    };
                }
            }

            // ----- Schwelle.
            var stand = ctx.SchwellenStand ?? new OssThresholdState { Year = leistung.Year, PreviousYearIsReliable = false };
            // A missing net amount counts as 0 EUR for the threshold evaluator. A missing
            // threshold state is replaced by an empty state for the tax point year whose previous
            // year is marked unreliable.
            var nettobetrag = ctx.NettobetragEur ?? 0m;
            var schwelle = OssThresholdEvaluator.Evaluate(stand, umsatzart, nettobetrag);
            // The evaluator's own code and reason are passed through, so this review shows why the
            // threshold could not be judged.
            if (schwelle.RequiresManualReview)
            {
                return Review(schwelle.Code, schwelle.Reason, regel.Code, "§3c Abs. 4 UStG");
            }
            // Because a missing amount was counted as 0, a "below threshold" answer cannot be
            // trusted and goes to review. Any other status continues even though the amount is
            // unknown.
            if (ctx.NettobetragEur == null && schwelle.Status == OssThresholdStatus.BelowThreshold)
            {
                return Review("OSS_THRESHOLD_AMOUNT_UNKNOWN",
                    "Der Nettobetrag des Umsatzes ist nicht bekannt. Ob dieser Umsatz die 10.000-EUR-Grenze " +
                    "ueberschreitet, laesst sich damit nicht entscheiden.", regel.Code,
                    "§3c Abs. 4 UStG");
            }

            // Computed once and copied into both the domestic result below and the
            // destination-principle template. For example, a service that stays below the
            // threshold returns GermanDomesticVat with firmaLandIso as place of supply. Goods
            // dispatched from a country other than firmaLandIso go on to the rate lookup even
            // below the threshold.
            var zaehltZurSchwelle = OssSupplyTypeInfo.CountsTowardThreshold(umsatzart);
            // Below the threshold, taxation stays in the company's country (firmaLandIso) and no
            // destination rate is looked up; for goods this holds only when dispatch starts there.
            if (!schwelle.AppliesDestinationPrinciple
                && (umsatzart != OssSupplyType.Goods
                    || string.Equals(abgang, firmaLandIso, StringComparison.OrdinalIgnoreCase)))
            {
                // Bestimmungslandprinzip greift nicht: Versteuerung im Inland.
                return new OssEvaluation
                {
                    AppliesDestinationPrinciple = false,
                    DestinationCountry = destinationIso,
                    DispatchCountry = abgang,
                    PlaceOfSupplyCountry = firmaLandIso,
                    SupplyType = umsatzart,
                    ThresholdRelevant = zaehltZurSchwelle,
                    ThresholdStatus = schwelle.Status,
                    ThresholdValueBefore = schwelle.TurnoverBeforeThresholdTransaction,
                    ThresholdValueAfter = schwelle.TurnoverAfterThresholdTransaction,
                    ReportingRoute = ReportingRoute.GermanDomesticVat,
                    VatTreatment = VatTreatment.Taxable,
                    TaxLiability = TaxLiability.Supplier,
                    RuleVersion = regel.Code,
                    LegalBasisCode = "§3c Abs. 4 UStG",
                    DeveloperReason = schwelle.Reason,
                };
            }

            // ----- Steuersatz des Bestimmungslands.
            if (ctx.SteuersatzVerzeichnis is null)
            {
                // Without a rate directory the evaluation stops; no fallback rate is put in its
                // place.
                return Review("OSS_NO_RATE_PROVIDER",
                    "Es ist kein Steuersatzverzeichnis hinterlegt. Ein auslaendischer Steuersatz wird " +
                    "nicht geschaetzt und der deutsche Satz nicht ersatzweise verwendet.", regel.Code,
                    "§3c Abs. 1 UStG");
            }
            // The rate is looked up by destination, product category and tax point date, so a rate
            // change in the destination country takes effect on the sale's date.
            var satz = ctx.SteuersatzVerzeichnis.Resolve(destinationIso, ctx.ProduktSteuerkategorie, leistung);
            if (!satz.Found)
            {
                // The directory supplies its own missing code and reason, so the review names the
                // exact gap, for example a missing category.
                return Review(satz.MissingCode, satz.MissingReason, regel.Code, "§3c Abs. 1 UStG");
            }

            var regelSatz = satz.Rule;

            // ----- Registrierungsverfahren
            var registrierung = ctx.OssRegistrierung;
            // A null registration falls back to an effect built by NichtWirksam with the code
            // OSS_NO_REGISTRATION, so the checks below always have an effect to read.
            var wirkung = registrierung?.WirksamAm(leistung)
                          ?? OssRegistrationEffect.NichtWirksam("OSS_NO_REGISTRATION",
                              "Fuer diesen Mandanten ist keine wirksame OSS-Teilnahme hinterlegt.");

            // This template holds every destination-principle field that all remaining paths
            // share: country, rate, rate type, category, rule ID, threshold figures and legal
            // basis. The reporting route, review fields, special scheme and registration ID are
            // left to each Kopie call, because Bauer does not take them from the template.
            var eval = new OssEvaluation
            {
                AppliesDestinationPrinciple = true,
                PlaceOfSupplyCountry = destinationIso,
                DestinationCountry = destinationIso,
                DispatchCountry = abgang,
                VatRate = regelSatz.Rate,
                RateType = regelSatz.RateType,
                Category = regelSatz.VatCategory,
                VatRuleId = regelSatz.RuleId,
                VatTreatment = VatTreatment.Taxable,
                TaxLiability = TaxLiability.Supplier,
                SupplyType = umsatzart,
                ThresholdRelevant = zaehltZurSchwelle,
                ThresholdStatus = schwelle.Status,
                ThresholdValueBefore = schwelle.TurnoverBeforeThresholdTransaction,
                ThresholdValueAfter = schwelle.TurnoverAfterThresholdTransaction,
                RuleVersion = regel.Code,
                LegalBasisCode = RechtsgrundlageFuer(umsatzart),
            };

            // A registration that needs manual review keeps the full rate information but is
            // routed to ManualReview.
            if (wirkung.RequiresManualReview)
            {
                return Kopie(eval, e =>
                {
                    e.RequiresReview = true;
                    e.ReviewCode = wirkung.Code;
                    e.ReviewReason = wirkung.Reason;
                    e.ReportingRoute = ReportingRoute.ManualReview;
                });
            }

            // Without an effective registration the sale is routed to the destination state's
            // national VAT and marked for review. The warning shows the rate with format "0.##",
            // so 20 shows as "20" and 21.5 as "21.5".
            if (!wirkung.IstWirksam)
            {
                // Ohne wirksame OSS-Teilnahme darf die auslaendische Pflicht nicht im nationalen
                // Verfahren untertauchen.
                return Kopie(eval, e =>
                {
                    e.ReportingRoute = ReportingRoute.DestinationCountryNationalVat;
                    e.RequiresReview = true;
                    e.ReviewCode = wirkung.Code;
                    e.ReviewReason = wirkung.Reason;
                    e.UserWarning =
                        $"Fuer diesen Umsatz ist voraussichtlich {destinationIso}-Umsatzsteuer " +
                        $"({regelSatz.Rate:0.##} %) anzuwenden. Eine wirksame OSS-Teilnahme ist in BribeRio " +
                        "nicht hinterlegt. Bitte pruefen Sie, ob OSS oder eine nationale Registrierung im " +
                        "Bestimmungsland verwendet wird.";
                });
            }

            string? lagerWarnung = null;
            // The warehouse check only applies to goods leaving a country other than the
            // registration's member state of identification; the country comparison ignores case.
            if (umsatzart == OssSupplyType.Goods
                && !string.Equals(abgang, registrierung.MemberStateOfIdentification, StringComparison.OrdinalIgnoreCase))
            {
                // Versand ab einem EU-Lager ausserhalb des Identifizierungslands.
                var lagerCode = VatEstablishmentRules.PruefeVersandlager(ctx.Einrichtungen, abgang, leistung);
                // PruefeVersandlager returns a code when no declared establishment covers the
                // dispatch country, and null when there is no finding. A code keeps the sale on
                // the OSS route but marks it for review.
                if (lagerCode != null)
                {
                    lagerWarnung = $"Die Ware wird aus {abgang} versandt. Dazu ist in BribeRio keine in der " +
                                   $"OSS-Registrierung erklaerte Einrichtung hinterlegt.";
                    return Kopie(eval, e =>
                    {
                        e.ReportingRoute = ReportingRoute.OssUnion;
                        e.SpecialScheme = SpecialVatScheme.OssUnion;
                        e.OssRegistrationId = registrierung.Id;
                        e.RequiresReview = true;
                        e.ReviewCode = lagerCode;
                        e.ReviewReason = lagerWarnung;
                    });
                }
            }

            // This is the only path that returns an OSS result without review: RequiresReview
            // stays false because Bauer starts at false. The developer reason lists the threshold
            // code and the rate details used.
            return Kopie(eval, e =>
            {
                e.ReportingRoute = ReportingRoute.OssUnion;
                e.SpecialScheme = SpecialVatScheme.OssUnion;
                e.OssRegistrationId = registrierung.Id;
                e.DeveloperReason =
                    $"Innergemeinschaftlicher Fernverkauf {abgang} -> {destinationIso} an nicht " +
                    $"steuerpflichtigen Empfaenger. Bestimmungslandprinzip aktiv ({schwelle.Code}). " +
                    $"Satz {regelSatz.Rate:0.##} % ({regelSatz.RateType}, Kategorie {regelSatz.VatCategory}, " +
                    $"Regel {regelSatz.RuleId}). Meldung ueber Union-OSS.";
            });
        }

        /// <summary>
        /// Rechtsgrundlage im Code je Umsatzart: Waren nach § 3c Abs. 1 UStG; elektronische,
        /// Telekommunikations- und Rundfunkdienstleistungen nach § 3a Abs. 5 UStG.
        /// </summary>
        public static string RechtsgrundlageFuer(OssSupplyType art) => art switch
        {
            OssSupplyType.Goods => "§3c Abs. 1 UStG",
            OssSupplyType.ElectronicService => "§3a Abs. 5 UStG",
            OssSupplyType.TelecommunicationService => "§3a Abs. 5 UStG",
            OssSupplyType.BroadcastingService => "§3a Abs. 5 UStG",
            _ => null,
        };

        /// <summary>
        /// An explicit OssUmsatzart other than Unknown always wins. Otherwise the free-text
        /// LeistungsArt is matched case-insensitively: "Handelsware" gives Goods, while "Beratung"
        /// gives Unknown.
        /// </summary>
        public static OssSupplyType BestimmeUmsatzart(VatContext ctx)
        {
            if (ctx.OssUmsatzart != OssSupplyType.Unknown)
            {
                return ctx.OssUmsatzart;
            }
            var art = (ctx.LeistungsArt ?? string.Empty).Trim();
            if (art.Length == 0)
            {
                // An empty or whitespace-only description counts as goods, not as unknown.
                return OssSupplyType.Goods;
            }
            if (art.IndexOf("ware", StringComparison.OrdinalIgnoreCase) >= 0
                || art.IndexOf("produkt", StringComparison.OrdinalIgnoreCase) >= 0
                || art.IndexOf("goods", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return OssSupplyType.Goods;
            }
            // Any other text returns Unknown, which makes Evaluate return the
            // OSS_UNKNOWN_SUPPLY_TYPE review.
            return OssSupplyType.Unknown;
        }

        /// <summary>
        /// Every result built here has RequiresReview set and the ManualReview route.
        /// AppliesDestinationPrinciple stays false and VatRate stays null. Rule version and legal
        /// basis default to empty strings for checks that run before a rule is known.
        /// </summary>
        private static OssEvaluation Review(string code, string reason, string ruleVersion = "", string legalBasis = "")
            => new()
            {
                RequiresReview = true,
                ReviewCode = code,
                ReviewReason = reason,
                ReportingRoute = ReportingRoute.ManualReview,
                RuleVersion = ruleVersion,
                LegalBasisCode = legalBasis,
            };

        /// <summary>
        /// The template passed in is never changed: the lambda only edits the Bauer, and Bauen
        /// creates a new OssEvaluation.
        /// </summary>
        private static OssEvaluation Kopie(OssEvaluation basis, Action<Bauer> anpassen)
        {
            var bauer = new Bauer(basis);
            anpassen(bauer);
            return bauer.Bauen();
        }

        /// <summary>Veraenderbare Huelle, damit die (einmalig definierte) Evaluation unveraenderlich bleibt.</summary>
        internal sealed class Bauer
        {
            /// <summary>
            /// The template. Bauen copies every field from it except the ones Bauer holds itself.
            /// </summary>
            private readonly OssEvaluation _b;

            public Bauer(OssEvaluation b) { _b = b; }

            /// <summary>
            /// These fields start empty and are not taken from the template, so whatever a Kopie
            /// lambda does not set ends up empty. Only the path without an effective registration
            /// sets UserWarning.
            /// </summary>
            public string ReviewCode { get; set; } = string.Empty;
            public string ReviewReason { get; set; } = string.Empty;
            public string UserWarning { get; set; } = string.Empty;

            // Leer bedeutet: DeveloperReason der Vorlage bleibt erhalten
            public string DeveloperReason { get; set; } = string.Empty;

            /// <summary>
            /// Starts false, so a copy is only flagged for review when its lambda sets this.
            /// </summary>
            public bool RequiresReview {get;set;}

            /// <summary>
            /// Starts at the enum default, not the template's route. Every Kopie call in Evaluate
            /// sets it explicitly.
            /// </summary>
            public ReportingRoute ReportingRoute { get; set; }

            /// <summary>
            /// Only the two OSS-union paths set the scheme and registration ID; every other copy
            /// gets the default scheme and a null ID.
            /// </summary>
            public SpecialVatScheme SpecialScheme { get;  set; }
            public int? OssRegistrationId { get;  set; }

            /// <summary>
            /// Every field without a Bauer counterpart comes from the template. DeveloperReason
            /// takes the Bauer value only when it is not empty, so only the final OSS path replaces
            /// the template text.
            /// </summary>
            public OssEvaluation Bauen() => new()
            {
                AppliesDestinationPrinciple =
                    _b.AppliesDestinationPrinciple,
                RequiresReview = RequiresReview,
                ReviewCode = ReviewCode,
                ReviewReason = ReviewReason,
                PlaceOfSupplyCountry = _b.PlaceOfSupplyCountry,
                DestinationCountry = _b.DestinationCountry,
                DispatchCountry = _b.DispatchCountry,
                VatRate = _b.VatRate,
                RateType = _b.RateType,
                Category = _b.Category,
                VatRuleId = _b.VatRuleId,
                ReportingRoute = ReportingRoute,
                VatTreatment = _b.VatTreatment,
                TaxLiability = _b.TaxLiability,
                SpecialScheme = SpecialScheme,
                SupplyType = _b.SupplyType,
                ThresholdRelevant = _b.ThresholdRelevant,
                ThresholdStatus = _b.ThresholdStatus,
                ThresholdValueBefore = _b.ThresholdValueBefore,
                ThresholdValueAfter = _b.ThresholdValueAfter,
                LegalBasisCode = _b.LegalBasisCode,
                RuleVersion = _b.RuleVersion,
                OssRegistrationId = OssRegistrationId,
                UserWarning = UserWarning,
                DeveloperReason = string.IsNullOrEmpty(DeveloperReason)
                    ? _b.DeveloperReason
                    : DeveloperReason,
            };
        }
    }
}
