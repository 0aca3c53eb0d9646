/*
 * Turns a VatContext into a VAT rate and explanatory texts for invoices, in two forms: Decide
 * returns a compact VatDecision, and DecideDetailed returns a TaxDecisionResult with flags,
 * warnings, countries and reporting data. Both resolve the delivery and company countries to
 * upper-case codes and then walk an ordered chain of cases in which the first match returns:
 * manual flags, small business, the company special rule reported by
 * FirmenMwStSonderregel.GiltFuer, and then the country-based rules. DecideDetailed passes
 * deliveries to another EU country to EntscheideEu, which sends private-customer cases to
 * EntscheideEuB2C and its OSS evaluation. Every detailed result is built by CreateResult, which
 * takes defaults from the tax case and lets set OSS evaluation values win. The class keeps no
 * mutable state, and all private helpers are static.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Helper;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Standard Synchronous Tax Engine:
    /// Normalizes data, resolves delivery and company country, then applies the
    /// appropriate rule and returns the tax decision.
    /// </summary>
    public sealed class TaxDecisionService : ITaxDecisionService
    {
        /// <summary>
        /// Regular rate in percent. ErmittleStandardOderErmaessigt returns it unless the product
        /// rates are uniformly 7. The special rule uses it unconditionally for deliveries to
        /// Germany.
        /// </summary>
        private const double StandardSatz = 19d;
        private const double ErmaessigterSatz = 7d;

        /// <summary>
        /// Base method to calculate the tax result.
        /// <see cref="FirmenMwStSonderregel"/> takes precedence over the standard logic.
        /// </summary>
        public VatDecision Decide(VatContext ctx)
        {
            // Both public entry points reject a null context, because every later step
            // dereferences ctx without checks.
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));

            // This is empty when neither the ISO field nor the plain-text customer country yields
            // a code. The export and EU checks below require a non-empty delivery country, so such
            // a context ends in the domestic branch.
            string lieferlandIso = ResolveLieferlandIso(ctx);
            // Falls back to "DE" when neither company field is filled, so a missing company
            // country is treated as Germany.
            string firmaLandIso = ResolveFirmaLandIso(ctx);
            // The list is fetched once and reused by the special rule and by the EU checks below.
            var euList = CountryLookup.GetEULanderIso2Codes();

            // Domestic only when both countries are known and equal, ignoring case. For example,
            // delivery "AT" with company "DE" gives false, and an empty delivery country also
            // gives false.
            bool istDomestik = !string.IsNullOrEmpty(lieferlandIso) && !string.IsNullOrEmpty(firmaLandIso) && string.Equals(lieferlandIso, firmaLandIso, StringComparison.OrdinalIgnoreCase);
            // EU membership is tested on the delivery country alone and is not reduced by
            // istDomestik, so the EU branches below add !istDomestik themselves.
            bool istEu = !string.IsNullOrEmpty(lieferlandIso) && euList.Contains(lieferlandIso);

            // 1. Manuelle Ausfuhrlieferung (Vorrang)
            if (ctx.AusfuhrlieferungManuell)
            {
                // A manual export mark wins over every other input, including small-business
                // status and the company special rule.
                return new VatDecision
                {
                    UstProzent = 0d,
                    Rule = VatRuleType.Ausfuhrlieferung,
                    RuleCode = "EXPORT_MANUAL",
                    Reason = "Manuell als Ausfuhrlieferung markiert (steuerfrei nach §6 UStG).",
                    IstSteuerfrei = true,
                    IstAusfuhrlieferung = true,
                    SteuerbefreiungGrund = "Steuerfreie Ausfuhrlieferung gemäß §6 UStG."
                };
            }

            // 2. Kleinunternehmer
            if (ctx.IstKleinunternehmer)
            {
                // Small business is checked before any country logic, so such companies get 0 %
                // and no VAT line for every destination.
                return new VatDecision
                {
                    UstProzent = 0d,
                    Rule = VatRuleType.Kleinunternehmer,
                    RuleCode = "DE_KU",
                    Reason = "Kleinunternehmer gemäß §19 UStG – kein USt-Ausweis.",
                    IstSteuerfrei = true,
                    SteuerbefreiungGrund = "Gemäß §19 UStG wird keine Umsatzsteuer berechnet."
                };
            }

            // 3. Firmen-Sonderregel (hat Vorrang vor der Standardlogik)
            if (FirmenMwStSonderregel.GiltFuer(ctx.FirmaName))
            {
                // Effektives Lieferland aus Firmen-Sicht:
                // Falls kein Lieferland explizit gesetzt ist, Firmenland als Lieferland nehmen (= Inland)
                string effektivesLieferland = string.IsNullOrEmpty(lieferlandIso) ? firmaLandIso : lieferlandIso;

                // 1. Inland: immer Regelsteuersatz
                if (string.IsNullOrEmpty(effektivesLieferland) || string.Equals(effektivesLieferland, "DE", StringComparison.OrdinalIgnoreCase))
                {
                    // An empty delivery country is replaced by the company country, and an empty
                    // effective country also counts as Germany here. A blank delivery country with
                    // company "DE" therefore yields 19 % even when all products carry 7 %.
                    return new VatDecision
                    {
                        UstProzent = StandardSatz,
                        Rule = VatRuleType.InlandStandard,
                        RuleCode = "DE_STD",
                        Reason = "Firmen-Sonderregel (Solvaren GmbH): Lieferland Deutschland – immer Regelsteuersatz 19 %."
                    };
                }

                // 2. EU: immer 0 %
                if (euList.Contains(effektivesLieferland))
                {
                    // Germany has already returned above, so this covers other EU countries at 0
                    // %, B2B or not. ReverseChargeHinweis only reflects whether a VAT ID of at
                    // least four characters exists: "DE1" gives false.
                    return new VatDecision
                    {
                        UstProzent = 0d,
                        Rule = VatRuleType.InnergemeinschaftlichB2B,
                        RuleCode = "EU_RC",
                        Reason = $"Firmen-Sonderregel (Solvaren GmbH): Lieferland {effektivesLieferland} (EU) – immer 0 %.",
                        IstSteuerfrei = true,
                        IstInnergemeinschaftlich = true,
                        ReverseChargeHinweis = HatUstId(ctx.KundeUstIdNr),
                        SteuerbefreiungGrund = "Steuerfreie innergemeinschaftliche Lieferung gemäß §6a UStG."
                    };
                }

                // 3. Drittland: immer 0 %
                return new VatDecision
                {
                    UstProzent = 0d,
                    Rule = VatRuleType.Ausfuhrlieferung,
                    RuleCode = "EXPORT",
                    Reason = $"Firmen-Sonderregel (Solvaren GmbH): Lieferland {effektivesLieferland} (Drittland) – immer 0 %.",
                    IstSteuerfrei = true,
                    IstAusfuhrlieferung = true,
                    SteuerbefreiungGrund = "Steuerfreie Ausfuhrlieferung gemäß §6 UStG."
                };
            }

            // 4. Drittland → Ausfuhrlieferung (0 %)
            if (!istDomestik && !istEu && !string.IsNullOrEmpty(lieferlandIso))
            {
                // Reached only for a known delivery country that is neither domestic nor in the EU
                // list. A blank delivery country skips this branch and ends in the domestic rule.
                return new VatDecision
                {
                    UstProzent = 0d,
                    Rule = VatRuleType.Ausfuhrlieferung,
                    RuleCode = "EXPORT",
                    Reason = $"Lieferung in Drittland ({lieferlandIso}) – steuerfreie Ausfuhrlieferung gemäß §6 UStG.",
                    IstSteuerfrei = true,
                    IstAusfuhrlieferung = true,
                    SteuerbefreiungGrund = "Steuerfreie Ausfuhrlieferung gemäß §6 UStG."
                };
            }

            // 5. EU: B2B mit UStId → Reverse Charge
            if (istEu && !istDomestik && ctx.IstFirmenkunde && HatUstId(ctx.KundeUstIdNr))
            {
                // The VIES reminder is dropped only when the VAT ID was both checked and found
                // valid. If either flag is false the warning remains, but the rate stays 0 %.
                string hinweis = ctx.UstIdGeprueft && ctx.UstIdGueltig
                    ? string.Empty
                    : "USt-IdNr. wurde noch nicht über VIES geprüft – bitte vor dem Speichern prüfen.";
                return new VatDecision
                {
                    UstProzent = 0d,
                    Rule = VatRuleType.InnergemeinschaftlichB2B,
                    RuleCode = "EU_RC",
                    Reason = $"Innergemeinschaftliche Lieferung an Firmenkunde in {lieferlandIso} – Steuerschuldnerschaft des Leistungsempfängers (Reverse Charge).",
                    Warning = hinweis,
                    IstSteuerfrei = true,
                    IstInnergemeinschaftlich = true,
                    ReverseChargeHinweis = true,
                    SteuerbefreiungGrund = "Steuerschuldnerschaft des Leistungsempfängers (Reverse Charge, §13b UStG)."
                };
            }

            // 6. EU: B2C ohne VAT-ID → Hinweis (außerhalb Sonderregel)
            if (istEu && !istDomestik)
            {
                // EU private customers get the German rate, 7 or 19, computed as for domestic
                // sales. Decide only hints at OSS here, whereas DecideDetailed evaluates it.
                double euB2cSatz = ErmittleStandardOderErmaessigt(ctx);
                return new VatDecision
                {
                    UstProzent = euB2cSatz,
                    Rule = VatRuleType.EuB2C,
                    RuleCode = "EU_B2C",
                    Reason = $"Lieferung an Privatkunde in {lieferlandIso} – aktuell mit deutschem Steuersatz berechnet.",
                    Warning = "Hinweis: Bei EU-B2C ggf. OSS-Verfahren prüfen (Schwellenwert 10.000 € EU-weit).",
                    IstInnergemeinschaftlich = true
                };
            }

            // 7. Inland: Regelsteuersatz oder ermäßigter Steuersatz
            double satz = ErmittleStandardOderErmaessigt(ctx);
            // The exact comparison with 7d works because ErmittleStandardOderErmaessigt returns
            // either the literal 7d or StandardSatz. This branch also catches every case with an
            // unknown delivery country.
            return new VatDecision
            {
                UstProzent = satz,
                Rule = VatRuleType.InlandStandard,
                RuleCode = satz == 7d ? "DE_RED" : "DE_STD",
                Reason = satz == 7d
                    ? "Inland: ermäßigter Steuersatz (7 %), da alle Positionen mit 7 % geführt sind."
                    : "Inland: Regelsteuersatz 19 %."
            };
        }

        /// <summary>
        /// Detailed tax decision including statutory notes, role
        /// and status – for PDF output and UI display.
        /// </summary>
        public TaxDecisionResult DecideDetailed(VatContext ctx)
        {
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));

            // Computed up front because the manual, domestic and EU paths all use it, either as
            // their rate or as a provisional rate.
            double satzDe = ErmittleStandardOderErmaessigt(ctx);

            // Any one of the three manual signals bypasses every automatic rule, including small
            // business and the company special rule.
            if (ctx.BenutzerHatSteuerManuellGesetzt || ctx.ManuellerSteuerfall.HasValue || ctx.AusfuhrlieferungManuell)
            {
                // An explicit manual case wins. Otherwise a manual export mark means
                // ThirdCountryExport, and BenutzerHatSteuerManuellGesetzt alone yields
                // ManualCheckRequired. For example, only AusfuhrlieferungManuell set gives
                // ThirdCountryExport with rule code EXPORT_MANUAL.
                var manualCase = ctx.ManuellerSteuerfall ?? (ctx.AusfuhrlieferungManuell ? TaxCase.ThirdCountryExport : TaxCase.ManualCheckRequired);
                // Zero for the tax-free cases and the German rate otherwise. A manual
                // DomesticGermany case whose products are all at 7 keeps 7.
                double manualRate = ResolveManualRate(manualCase, satzDe);
                bool taxFree = IsTaxFreeCase(manualCase);

                // Marked ManualApproved, without review flags or warnings, even for
                // ManualCheckRequired. The PDF note for that case is empty.
                return CreateResult(
                    taxCase: manualCase,
                    taxProfile: ToTaxProfile(manualCase),
                    ruleCode: ctx.AusfuhrlieferungManuell ? "EXPORT_MANUAL" : "MANUAL",
                    mwStSatz: manualRate,
                    isTaxFree: taxFree,
                    pdfTaxNote: ResolveManualPdfNote(manualCase, manualRate, ctx.AusfuhrlieferungManuell),
                    developerReason: ctx.AusfuhrlieferungManuell ? "Manuell als Ausfuhrlieferung markiert." : "Steuerfall wurde manuell gesetzt.",
                    isReverseCharge: false,
                    requiresManualReview: false,
                    requiresVatId: false,
                    requiresExportProof: false,
                    requiresIntraCommunityProof: false,
                    warningCode: "",
                    userWarning: "",
                    blocksDocumentGeneration: false,
                    ctx: ctx,
                    oss: null,
                    placeOfSupply: "",
                    destination: "",
                    reportingRoute: null,
                    legalBasis: "",
                    decisionStatus: TaxDecisionStatus.ManualApproved);
            }

            // Triggered by the context's tax profile as well as by the flag, so either source
            // makes the result 0 % with the small-business note.
            if (ctx.IstKleinunternehmer || ctx.TaxProfile == TaxProfileCode.SmallBusiness)
            {
                return CreateResult(
                    taxCase: TaxCase.SmallBusiness,
                    taxProfile: TaxProfileCode.SmallBusiness,
                    ruleCode: "DE_KU",
                    mwStSatz: 0d,
                    isTaxFree: true,
                    pdfTaxNote: "Gemäß §19 UStG wird keine Umsatzsteuer berechnet.",
                    developerReason: "Kleinunternehmer gemäß §19 UStG.",
                    isReverseCharge: false,
                    requiresManualReview: false,
                    requiresVatId: false,
                    requiresExportProof: false,
                    requiresIntraCommunityProof: false,
                    warningCode: "",
                    userWarning: "",
                    blocksDocumentGeneration: false,
                    ctx: ctx);
            }

            // Countries are resolved only after the manual and small-business exits, because those
            // two paths do not depend on them.
            string lieferlandIso = ResolveLieferlandIso(ctx);
            string firmaLandIso = ResolveFirmaLandIso(ctx);
            var euList = CountryLookup.GetEULanderIso2Codes();
            // An empty delivery country is replaced by the company country. For example, a blank
            // delivery with company "DE" becomes "DE" and then counts as domestic.
            if (string.IsNullOrEmpty(lieferlandIso))
                lieferlandIso = firmaLandIso;
            // Compared ignoring case. The company country must be non-empty, so two empty values
            // do not count as domestic.
            bool istDomestik = !string.IsNullOrEmpty(firmaLandIso) && string.Equals(lieferlandIso, firmaLandIso, StringComparison.OrdinalIgnoreCase);
            // Domestic deliveries are excluded first, so a company shipping into its own EU
            // country takes the domestic path, not EntscheideEu.
            bool istEu = !istDomestik && euList.Contains(lieferlandIso);

            // Firmen-Sonderregel: hat Vorrang vor OSS- und anderer Logik
            if (FirmenMwStSonderregel.GiltFuer(ctx.FirmaName))
            {
                // Inland: immer Regelsteuersatz
                if (string.Equals(lieferlandIso, "DE", StringComparison.OrdinalIgnoreCase))
                {
                    // The special rule compares against the literal "DE" rather than the company
                    // country. It uses StandardSatz instead of satzDe, so reduced-rate products
                    // still get 19 % here.
                    return CreateResult(
                        taxCase: TaxCase.DomesticGermany,
                        taxProfile: TaxProfileCode.DomesticGermany,
                        ruleCode: "DE_STD",
                        mwStSatz: StandardSatz,
                        isTaxFree: false,
                        pdfTaxNote: $"zzgl. MwSt. {StandardSatz:0.##} %",
                        developerReason: "Firmen-Sonderregel (Solvaren GmbH): Lieferland Deutschland – immer 19 %.",
                        ctx: ctx);
                }

                // EU: immer 0 %
                if (euList.Contains(lieferlandIso))
                {
                    // The VAT ID only controls the reverse-charge wording and flag. The rate is 0
                    // % either way, and no VAT ID is demanded.
                    bool hasUstId = HatUstId(ctx.KundeUstIdNr);
                    // userWarning is non-empty only for OSS-enabled companies whose customer is
                    // not resolved as a business. It comes without a warning code, so the Warnings
                    // list stays empty.
                    return CreateResult(
                        taxCase: TaxCase.EuB2BIntraCommunitySupply,
                        taxProfile: TaxProfileCode.EuB2B,
                        ruleCode: "EU_IGL",
                        mwStSatz: 0d,
                        isTaxFree: true,
                        pdfTaxNote: hasUstId ? "Steuerfreie innergemeinschaftliche Lieferung gemäß §6a UStG. Reverse-Charge-Verfahren – Steuerschuldnerschaft des Leistungsempfängers." : "Steuerfreie innergemeinschaftliche Lieferung gemäß §6a UStG.",
                        developerReason: $"Firmen-Sonderregel (Solvaren GmbH): Lieferland {lieferlandIso} (EU) – immer 0 %.",
                        isReverseCharge: hasUstId,
                        requiresManualReview: false,
                        requiresVatId: false,
                        requiresExportProof: false,
                        requiresIntraCommunityProof: false,
                        warningCode: string.Empty,
                        userWarning: SonderregelOssHinweis(ctx, lieferlandIso),
                        blocksDocumentGeneration: false,
                        ctx: ctx);
                }

                // Drittland: immer 0 %
                return CreateResult(
                    taxCase: TaxCase.ThirdCountryExport,
                    taxProfile: TaxProfileCode.ThirdCountryExport,
                    ruleCode: "EXPORT",
                    mwStSatz: 0d,
                    isTaxFree: true,
                    pdfTaxNote: "Steuerfreie Ausfuhrlieferung.",
                    developerReason: $"Firmen-Sonderregel (Solvaren GmbH): Lieferland {lieferlandIso} (Drittland) – immer 0 %.",
                    ctx: ctx);
            }

            if (istDomestik)
            {
                // Uses a tolerance check on the German rate. satzDe is 7 only when every positive
                // product rate rounds to 7.
                bool reduced = Math.Abs(satzDe - 7d) < 0.01;
                // Place of supply is the company country. With no destination argument,
                // CreateResult falls back to the normalised raw ctx.LieferlandIso2, so a blank
                // field gives an empty destination even though lieferlandIso was filled from the
                // company country.
                return CreateResult(
                    taxCase: reduced ? TaxCase.DomesticReduced : TaxCase.DomesticGermany,
                    taxProfile: TaxProfileCode.DomesticGermany,
                    ruleCode: reduced ? "DE_RED" : "DE_STD",
                    mwStSatz: satzDe,
                    isTaxFree: false,
                    pdfTaxNote: $"zzgl. MwSt. {satzDe:0.##} %",
                    developerReason: reduced ? "Inland: ermäßigter Steuersatz (7 %)." : "Inland: Regelsteuersatz (19 %).",
                    ctx: ctx,
                    placeOfSupply: firmaLandIso);
            }

            if (istEu)
            {
                // Domestic deliveries are already excluded, so EntscheideEu only sees deliveries
                // to another EU country.
                return EntscheideEu(ctx, lieferlandIso, firmaLandIso, satzDe);
            }

            // Anything neither domestic nor in the EU list ends here as a tax-free export. This
            // includes unresolved names that ResolveIso returned upper-cased.
            return CreateResult(
                taxCase: TaxCase.ThirdCountryExport,
                taxProfile: TaxProfileCode.ThirdCountryExport,
                ruleCode: "EXPORT",
                mwStSatz: 0d,
                isTaxFree: true,
                pdfTaxNote: "Steuerfreie Ausfuhrlieferung.",
                developerReason: $"Drittland-Lieferung nach {lieferlandIso}.",
                ctx: ctx,
                placeOfSupply: lieferlandIso);
        }

        /// <summary>
        /// Decides deliveries to another EU country. A mixed goods/service document, or a business
        /// customer without a VAT ID, goes to manual review. A business customer with a VAT ID gets
        /// reverse charge for services or an intra-community supply for goods. Other customers pass
        /// a service place-of-supply check and then go to EntscheideEuB2C. satz serves as the
        /// provisional rate of manual results and as the German rate for B2C.
        /// </summary>
        private static TaxDecisionResult EntscheideEu(VatContext ctx, string lieferlandIso, string firmaLandIso, double satz)
        {
            // Checked first because a text like "Ware + Dienstleistung" also contains "dienst".
            // service excludes mixed, so a document is at most one of the two.
            bool mixed = IstMischfall(ctx);
            bool service = IstDienstleistung(ctx) && !mixed;
            // Tri-state value: null means no source in ResolveKundeIstUnternehmer identified the
            // customer.
            bool? empfaengerUnternehmer = ResolveKundeIstUnternehmer(ctx);
            bool hasUstId = HatUstId(ctx.KundeUstIdNr);

            if (mixed)
            {
                return ManualCheck(
                    ctx, satz,
                    warningCode: "TAX_MIXED_GOODS_AND_SERVICES",
                    userWarning: "Mischfall: Der Beleg enthält Waren und Dienstleistungen. Für beide gelten unterschiedliche Ortsregeln (§3c bzw. §3a UStG); der Steuerfall muss fachlich entschieden werden.",
                    developerReason: $"Mischfall Ware/Dienstleistung bei EU-Lieferung nach {lieferlandIso}.");
            }

            // The comparison with true treats false and null alike as non-business for all later
            // branches.
            if (empfaengerUnternehmer == true)
            {
                if (!hasUstId)
                {
                    // A business customer without a usable VAT ID blocks the document and requests
                    // both the ID and intra-community proof.
                    return ManualCheck(
                        ctx, satz,
                        warningCode: "TAX_EU_B2B_VATID_MISSING",
                        userWarning: "Der Kunde tritt als Unternehmer auf, eine USt-IdNr. fehlt jedoch. Ohne gültige USt-IdNr. ist weder die steuerfreie innergemeinschaftliche Lieferung noch das Reverse-Charge-Verfahren nachweisbar.",
                        developerReason: $"EU-B2B nach {lieferlandIso} ohne USt-IdNr.",
                        requiresVatId: true,
                        requiresIntraCommunityProof: true);
                }

                // Same reminder rule as in Decide: the text is empty only when the ID is both
                // checked and valid.
                string innerHinweis = ctx.UstIdGeprueft && ctx.UstIdGueltig
                    ? string.Empty
                    : "USt-IdNr. wurde noch nicht über VIES bestätigt – bitte vor dem Speichern prüfen.";

                if (service)
                {
                    // Place of supply prefers the explicit Leistungsort and falls back to the
                    // delivery country. The legal basis string is passed through unchanged.
                    return CreateResult(
                        taxCase: TaxCase.ReverseChargeService,
                        taxProfile: TaxProfileCode.ReverseCharge,
                        ruleCode: "RC_SERVICE",
                        mwStSatz: 0d,
                        isTaxFree: true,
                        pdfTaxNote: "Steuerschuldnerschaft des Leistungsempfängers / Reverse Charge.",
                        developerReason: $"Sonstige Leistung an Unternehmer in {lieferlandIso}: Leistungsort beim Empfänger (§3a Abs. 2 UStG), Steuerschuldnerschaft des Leistungsempfängers.",
                        isReverseCharge: true,
                        requiresManualReview: false,
                        requiresVatId: false,
                        requiresExportProof: false,
                        requiresIntraCommunityProof: false,
                        warningCode: string.Empty,
                        userWarning: innerHinweis,
                        blocksDocumentGeneration: false,
                        ctx: ctx,
                        oss: null,
                        placeOfSupply: string.IsNullOrEmpty(ctx.LeistungsortIso2) ? lieferlandIso : ctx.LeistungsortIso2,
                        destination: "",
                        reportingRoute: null,
                        legalBasis: "§3a Abs. 2 UStG");
                }

                // Goods to a business with a VAT ID: the place of supply is the company country.
                // RequiresIntraCommunityProof is set on the result even though no warning entry is
                // created, because the warning code is empty.
                return CreateResult(
                    taxCase: TaxCase.EuB2BIntraCommunitySupply,
                    taxProfile: TaxProfileCode.EuB2B,
                    ruleCode: "EU_IGL",
                    mwStSatz: 0d,
                    isTaxFree: true,
                    pdfTaxNote: "Steuerfreie innergemeinschaftliche Lieferung gemäß §6a UStG. Reverse-Charge-Verfahren – Steuerschuldnerschaft des Leistungsempfängers.",
                    developerReason: $"Innergemeinschaftliche Lieferung an Unternehmer in {lieferlandIso} mit USt-IdNr.",
                    isReverseCharge: true,
                    requiresManualReview: false,
                    requiresVatId: false,
                    requiresExportProof: false,
                    requiresIntraCommunityProof: true,
                    warningCode: string.Empty,
                    userWarning: innerHinweis,
                    blocksDocumentGeneration: false,
                    ctx: ctx,
                    oss: null,
                    placeOfSupply: firmaLandIso,
                    destination: "",
                    reportingRoute: null,
                    legalBasis: "§4 Nr. 1 Buchst. b i. V. m. §6a UStG");
            }

            if (empfaengerUnternehmer == null && ctx.KundeSteuerstatus == CustomerTaxStatus.Unknown && hasUstId)
            {
                return ManualCheck(
                    ctx, satz,
                    warningCode: "TAX_CUSTOMER_STATUS_UNCLEAR",
                    userWarning: "Es liegt eine USt-IdNr. vor, der Kunde ist aber nicht eindeutig als Unternehmer eingestuft. Eine USt-IdNr. allein begründet die Unternehmereigenschaft nicht.",
                    developerReason: $"Empfängerstatus unklar bei EU-Lieferung nach {lieferlandIso}.",
                    requiresVatId: true);
            }

            // Only reached for customers not resolved as businesses. For them a service needs an
            // explicit Leistungsort, which is not derived from LeistungsArt.
            if (service && string.IsNullOrWhiteSpace(ctx.LeistungsortIso2))
            {
                return ManualCheck(
                    ctx, satz,
                    warningCode: "TAX_SERVICE_PLACE_OF_SUPPLY_UNKNOWN",
                    userWarning: "Dienstleistung an EU-Privatkunde: Für die sonstige Leistung ist kein Leistungsort hinterlegt. Der Leistungsort wird nicht aus der Leistungsbeschreibung abgeleitet.",
                    developerReason: $"B2C-Dienstleistung nach {lieferlandIso} ohne Leistungsort.");
            }

            // Remaining cases are goods, or services with a set Leistungsort, for private or
            // unclassified customers.
            return EntscheideEuB2C(ctx, lieferlandIso, firmaLandIso, satz);
        }

        /// <summary>
        /// EU-B2C: without OSS German VAT applies; with OSS the result depends on the
        /// evaluated place of supply and the current <see cref="TaxRuleVersion"/>.
        /// </summary>
        private static TaxDecisionResult EntscheideEuB2C(VatContext ctx, string lieferlandIso, string firmaLandIso, double satz)
        {
            // Without OSS the German rate applies, and the reporting route is set explicitly to
            // German domestic VAT.
            if (!ctx.OssAktiv)
            {
                string warning = "Hinweis: Bei EU-B2C ggf. OSS-Verfahren prüfen (Schwellenwert 10.000 € EU-weit).";
                // The extra sentence is added only when a tax point date is known and
                // TaxRuleVersion.GueltigAm finds no version for it. With no date, the base hint
                // stands alone.
                if (ctx.TaxPointDate.HasValue && TaxRuleVersion.GueltigAm(ctx.TaxPointDate.Value) == null)
                {
                    warning += $" Für den {ctx.TaxPointDate.Value:dd.MM.yyyy} ist zudem keine geprüfte OSS-Regelversion hinterlegt – vor einer OSS-Teilnahme ist das zu klären.";
                }
                // destination is passed explicitly, so the result carries the resolved EU delivery
                // country instead of the raw context field.
                return CreateResult(
                    taxCase: TaxCase.EuB2C,
                    taxProfile: TaxProfileCode.EuB2C,
                    ruleCode: "EU_B2C",
                    mwStSatz: satz,
                    isTaxFree: false,
                    pdfTaxNote: $"zzgl. MwSt. {satz:0.##} %",
                    developerReason: $"EU-Privatkunde in {lieferlandIso}: deutsche MwSt. OSS ist für diesen Mandanten nicht eingerichtet.",
                    isReverseCharge: false,
                    requiresManualReview: false,
                    requiresVatId: false,
                    requiresExportProof: false,
                    requiresIntraCommunityProof: false,
                    warningCode: string.Empty,
                    userWarning: warning,
                    blocksDocumentGeneration: false,
                    ctx: ctx,
                    oss: null,
                    placeOfSupply: firmaLandIso,
                    destination: lieferlandIso,
                    reportingRoute: ReportingRoute.GermanDomesticVat);
            }

            // From here on OSS is active. Inside CreateResult the evaluation may override the
            // reporting route, countries, treatment and liability.
            var ev = OssFernverkaufRegel.Evaluate(ctx, lieferlandIso, firmaLandIso);

            // Review cases combine texts: with user warning "A" and review reason "B" the message
            // is "A B", otherwise just "B". ev.ReviewCode becomes the warning code of the blocking
            // manual result.
            if (ev.RequiresReview)
            {
                return ManualCheck(
                    ctx, satz,
                    warningCode: ev.ReviewCode,
                    userWarning: string.IsNullOrEmpty(ev.UserWarning) ? ev.ReviewReason : ev.UserWarning + " " + ev.ReviewReason,
                    developerReason: string.IsNullOrEmpty(ev.DeveloperReason) ? ev.ReviewReason : ev.DeveloperReason,
                    requiresVatId: false,
                    requiresExportProof: false,
                    requiresIntraCommunityProof: false,
                    oss: ev);
            }

            // Origin principle: the German rate stays. ev is still passed so its OSS fields, such
            // as threshold values, reach the result.
            if (!ev.AppliesDestinationPrinciple)
            {
                return CreateResult(
                    taxCase: TaxCase.EuB2C,
                    taxProfile: TaxProfileCode.EuB2C,
                    ruleCode: "EU_B2C",
                    mwStSatz: satz,
                    isTaxFree: false,
                    pdfTaxNote: $"zzgl. MwSt. {satz:0.##} %",
                    developerReason: ev.DeveloperReason,
                    isReverseCharge: false,
                    requiresManualReview: false,
                    requiresVatId: false,
                    requiresExportProof: false,
                    requiresIntraCommunityProof: false,
                    warningCode: string.Empty,
                    userWarning: string.Empty,
                    blocksDocumentGeneration: false,
                    ctx: ctx,
                    oss: ev,
                    placeOfSupply: firmaLandIso,
                    destination: "");
            }

            // A missing VatRate becomes 0 through GetValueOrDefault. Otherwise the evaluated rate
            // replaces satz on the result and in the PDF note.
            var oSatz = (double)ev.VatRate.GetValueOrDefault();
            // The rule code separates the union OSS route from other destination-principle routes.
            // An empty destination lets CreateResult take the OSS destination country first.
            return CreateResult(
                taxCase: TaxCase.EuB2C,
                taxProfile: TaxProfileCode.EuB2C,
                ruleCode: ev.ReportingRoute == ReportingRoute.OssUnion ? "EU_OSS" : "EU_DEST_NATIONAL",
                mwStSatz: oSatz,
                isTaxFree: false,
                pdfTaxNote: $"zzgl. MwSt. {oSatz:0.##} %",
                developerReason: ev.DeveloperReason,
                isReverseCharge: false,
                requiresManualReview: false,
                requiresVatId: false,
                requiresExportProof: false,
                requiresIntraCommunityProof: false,
                warningCode: string.Empty,
                userWarning: ev.UserWarning,
                blocksDocumentGeneration: false,
                ctx: ctx,
                oss: ev,
                placeOfSupply: ev.PlaceOfSupplyCountry,
                destination: "",
                reportingRoute: null,
                legalBasis: ev.LegalBasisCode);
        }

        /// <summary>
        /// Adds a hint to special-rule EU results only when OSS is enabled and the customer is not
        /// resolved as a business. An unknown status (null) therefore also gets the hint.
        /// </summary>
        private static string SonderregelOssHinweis(VatContext ctx, string lieferlandIso)
        {
            if (!ctx.OssAktiv)
                return string.Empty;
            if (ResolveKundeIstUnternehmer(ctx) == true)
                return string.Empty;
            return $"Hinweis: Lieferung an einen Privatkunden in {lieferlandIso}. Die Firmen-Sonderregel weist den Umsatz als steuerfreie innergemeinschaftliche Lieferung aus. Bei einem Fernverkauf nach §3c UStG kann stattdessen ausländische Umsatzsteuer anfallen – bitte fachlich prüfen.";
        }

        /// <summary>
        /// Builds the automatic review results: tax case ManualCheckRequired, an empty PDF note, a
        /// blocking warning and status TaxReviewRequired. The passed rate is kept as a provisional
        /// value, and the user warning doubles as the review reason.
        /// </summary>
        private static TaxDecisionResult ManualCheck(
            VatContext ctx,
            double mwStSatz,
            string warningCode,
            string userWarning,
            string developerReason,
            bool requiresVatId = false,
            bool requiresExportProof = false,
            bool requiresIntraCommunityProof = false,
            OssEvaluation oss = null)
        {
            return CreateResult(
                taxCase: TaxCase.ManualCheckRequired,
                taxProfile: TaxProfileCode.ManualCheckRequired,
                ruleCode: "MANUAL_CHECK",
                mwStSatz: mwStSatz,
                isTaxFree: false,
                pdfTaxNote: string.Empty,
                developerReason: developerReason,
                isReverseCharge: false,
                requiresManualReview: true,
                requiresVatId: requiresVatId,
                requiresExportProof: requiresExportProof,
                requiresIntraCommunityProof: requiresIntraCommunityProof,
                warningCode: warningCode,
                userWarning: userWarning,
                blocksDocumentGeneration: true,
                ctx: ctx,
                oss: oss,
                placeOfSupply: "",
                destination: "",
                reportingRoute: null,
                legalBasis: "",
                decisionStatus: TaxDecisionStatus.TaxReviewRequired,
                reviewReason: userWarning);
        }

        /// <summary>
        /// Central builder for TaxDecisionResult. Callers pass only what differs from the defaults.
        /// An optional OssEvaluation takes precedence for countries, treatment, liability, route,
        /// legal basis and rule version whenever its values are set and known.
        /// </summary>
        private static TaxDecisionResult CreateResult(
            TaxCase taxCase,
            TaxProfileCode taxProfile,
            string ruleCode,
            double mwStSatz,
            bool isTaxFree,
            string pdfTaxNote,
            string developerReason,
            bool isReverseCharge = false,
            bool requiresManualReview = false,
            bool requiresVatId = false,
            bool requiresExportProof = false,
            bool requiresIntraCommunityProof = false,
            string warningCode = "",
            string userWarning = "",
            bool blocksDocumentGeneration = false,
            VatContext ctx = null,
            OssEvaluation oss = null,
            string placeOfSupply = "",
            string destination = "",
            ReportingRoute? reportingRoute = null,
            string legalBasis = "",
            TaxDecisionStatus? decisionStatus = null,
            string reviewReason = "")
        {
            // A warning entry exists only when the code is non-blank. A user warning without a
            // code, as in the special rule, appears only in UserWarning.
            var warnings = string.IsNullOrWhiteSpace(warningCode)
                ? new List<TaxWarning>()
                : new List<TaxWarning>
                {
                    new TaxWarning
                    {
                        // The user must confirm whenever review, a proof or a VAT ID is required.
                        // Blocking is decided separately by the caller.
                        Code = warningCode,
                        Message = userWarning,
                        BlocksDocumentGeneration = blocksDocumentGeneration,
                        RequiresUserConfirmation = requiresManualReview || requiresExportProof || requiresVatId || requiresIntraCommunityProof
                    }
                };

            // Defaults derived from the tax case alone. They are used wherever the OSS evaluation
            // has no value or Unknown.
            var (vatTreatment, liability, defaultRoute) = AbleiteErgebnisse(taxCase);
            // Order of precedence is a known OSS route, then the reportingRoute argument, then the
            // case default. For example, EuB2C without OSS and without an argument gives
            // GermanDomesticVat.
            var esRoute = oss?.ReportingRoute is { } orr && orr != ReportingRoute.Unknown ? orr : reportingRoute ?? defaultRoute;
            var placeOfSupplyCountry = !string.IsNullOrEmpty(oss?.PlaceOfSupplyCountry) ? oss.PlaceOfSupplyCountry : placeOfSupply;
            // Three-step fallback: OSS destination, then the explicit destination, then the raw
            // ctx.LieferlandIso2 normalised to two letters. A plain-text country name in that
            // field therefore yields an empty destination.
            var destinationCountry = !string.IsNullOrEmpty(oss?.DestinationCountry) ? oss.DestinationCountry : !string.IsNullOrEmpty(destination) ? destination : NormalisiereIso(ctx?.LieferlandIso2);
            // Confidence is binary: 0 when manual review is required, else 1. DecisionStatus
            // follows the same flag unless a status is passed, as the manual path does with
            // ManualApproved. RuleVersion falls back to the version valid on the tax point date,
            // or empty.
            return new TaxDecisionResult
            {
                TaxCase = taxCase,
                TaxProfile = taxProfile,
                RuleCode = ruleCode,
                MwStSatz = mwStSatz,
                IsTaxFree = isTaxFree,
                IsReverseCharge = isReverseCharge,
                RequiresManualReview = requiresManualReview,
                RequiresVatId = requiresVatId,
                RequiresExportProof = requiresExportProof,
                RequiresIntraCommunityProof = requiresIntraCommunityProof,
                PdfTaxNote = pdfTaxNote,
                UserWarning = userWarning,
                DeveloperReason = developerReason,
                Warnings = warnings,
                Confidence = requiresManualReview ? 0d : 1d,
                IsHeuristic = requiresManualReview,
                PlaceOfSupplyCountry = placeOfSupplyCountry,
                DestinationCountry = destinationCountry,
                DispatchCountry = !string.IsNullOrEmpty(oss?.DispatchCountry) ? oss.DispatchCountry : NormalisiereIso(ctx?.VersandStartLandIso2),
                VatTreatment = oss?.VatTreatment is { } vt && vt != VatTreatment.Unknown ? vt : vatTreatment,
                TaxLiability = oss?.TaxLiability is { } tl && tl != TaxLiability.Unknown ? tl : liability,
                ReportingRoute = esRoute,
                SpecialScheme = oss?.SpecialScheme ?? SpecialVatScheme.None,
                OssSupplyType = oss?.SupplyType ?? OssSupplyType.Unknown,
                ThresholdRelevant = oss?.ThresholdRelevant ?? false,
                ThresholdStatus = oss?.ThresholdStatus ?? OssThresholdStatus.Unknown,
                ThresholdValueBefore = oss?.ThresholdValueBefore ?? 0m,
                ThresholdValueAfter = oss?.ThresholdValueAfter ?? 0m,
                AppliedVatCategory = oss?.Category ?? ctx?.ProduktSteuerkategorie ?? ProductVatCategory.Unclassified,
                AppliedVatRateType = oss?.RateType ?? VatRateType.Unknown,
                VatRuleId = oss?.VatRuleId,
                TaxPointDate = ctx?.TaxPointDate,
                LegalBasisCode = !string.IsNullOrEmpty(oss?.LegalBasisCode) ? oss.LegalBasisCode : legalBasis,
                RuleVersion = !string.IsNullOrEmpty(oss?.RuleVersion) ? oss.RuleVersion : ctx?.TaxPointDate is { } tp ? TaxRuleVersion.GueltigAm(tp)?.Code ?? string.Empty : string.Empty,
                DecisionStatus = decisionStatus ?? (requiresManualReview ? TaxDecisionStatus.TaxReviewRequired : TaxDecisionStatus.AutomaticallyClassified),
                ReviewReason = !string.IsNullOrEmpty(reviewReason) ? reviewReason : oss?.ReviewReason ?? string.Empty,
                OssRegistrationId = oss?.OssRegistrationId
            };
        }

        /// <summary>
        /// Maps a tax case to the default treatment, liability and reporting route for
        /// CreateResult. Cases not listed map to all Unknown.
        /// </summary>
        private static (VatTreatment treatment, TaxLiability liability, ReportingRoute route) AbleiteErgebnisse(TaxCase taxCase)
        {
            switch (taxCase)
            {
                case TaxCase.DomesticGermany:
                case TaxCase.DomesticReduced:
                case TaxCase.DomesticWithForeignCustomer:
                    return (VatTreatment.Taxable, TaxLiability.Supplier, ReportingRoute.GermanDomesticVat);
                case TaxCase.EuB2BIntraCommunitySupply:
                    return (VatTreatment.ExemptWithCredit, TaxLiability.Customer, ReportingRoute.IntraCommunitySupply);
                // EU B2C defaults to German domestic VAT. CreateResult replaces this when an OSS
                // evaluation carries a known route.
                case TaxCase.EuB2C:
                    return (VatTreatment.Taxable, TaxLiability.Supplier, ReportingRoute.GermanDomesticVat);
                // Exports are exempt with credit, and neither side owes the tax.
                case TaxCase.ThirdCountryExport:
                    return (VatTreatment.ExemptWithCredit, TaxLiability.None, ReportingRoute.Export);
                // Reverse-charge services count as not taxable for the supplier, with the customer
                // liable.
                case TaxCase.ReverseChargeService:
                    return (VatTreatment.NotTaxable, TaxLiability.Customer, ReportingRoute.ReverseCharge);
                case TaxCase.SmallBusiness:
                    return (VatTreatment.SmallBusinessNoVat, TaxLiability.None, ReportingRoute.GermanDomesticVat);
                // Review cases get the ManualReview route and leave treatment and liability open.
                case TaxCase.ManualCheckRequired:
                    return (VatTreatment.Unknown, TaxLiability.Unknown, ReportingRoute.ManualReview);
                default:
                    return (VatTreatment.Unknown, TaxLiability.Unknown, ReportingRoute.Unknown);
            }
        }

        /// <summary>
        /// Accepts only exactly two characters after trimming: " at " gives "AT", while "AUT" or
        /// "Austria" give an empty string. Unlike ResolveIso, no lookup is done.
        /// </summary>
        private static string NormalisiereIso(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var t = value.Trim();
            if (t.Length != 2) return string.Empty;
            return t.ToUpperInvariant();
        }

        /// <summary>
        /// Used only by the manual path. Several domestic cases share DomesticGermany, and unlisted
        /// cases become Unknown.
        /// </summary>
        private static TaxProfileCode ToTaxProfile(TaxCase taxCase)
        {
            return taxCase switch
            {
                TaxCase.DomesticGermany => TaxProfileCode.DomesticGermany,
                TaxCase.DomesticReduced => TaxProfileCode.DomesticGermany,
                TaxCase.DomesticWithForeignCustomer => TaxProfileCode.DomesticGermany,
                TaxCase.EuB2BIntraCommunitySupply => TaxProfileCode.EuB2B,
                TaxCase.EuB2C => TaxProfileCode.EuB2C,
                TaxCase.ThirdCountryExport => TaxProfileCode.ThirdCountryExport,
                TaxCase.ReverseChargeService => TaxProfileCode.ReverseCharge,
                TaxCase.SmallBusiness => TaxProfileCode.SmallBusiness,
                TaxCase.ManualCheckRequired => TaxProfileCode.ManualCheckRequired,
                _ => TaxProfileCode.Unknown
            };
        }

        /// <summary>
        /// Zero for the four tax-free cases and the German rate otherwise. The explicit
        /// ManualCheckRequired arm returns the same value as the default.
        /// </summary>
        private static double ResolveManualRate(TaxCase taxCase, double fallbackRate)
        {
            return taxCase switch
            {
                TaxCase.ManualCheckRequired => fallbackRate,
                TaxCase.ThirdCountryExport or TaxCase.EuB2BIntraCommunitySupply or TaxCase.ReverseChargeService or TaxCase.SmallBusiness => 0d,
                _ => fallbackRate
            };
        }

        /// <summary>
        /// Lists the same cases that ResolveManualRate sets to zero, so the tax-free flag and the
        /// rate agree on the manual path.
        /// </summary>
        private static bool IsTaxFreeCase(TaxCase taxCase)
        {
            return taxCase is TaxCase.ThirdCountryExport
                or TaxCase.EuB2BIntraCommunitySupply
                or TaxCase.ReverseChargeService
                or TaxCase.SmallBusiness;
        }

        /// <summary>
        /// The wording with the legal reference is used only when the export came from the manual
        /// export flag. Unlisted cases print the rate: 19 becomes "zzgl. MwSt. 19 %", because
        /// "0.##" drops trailing zeros.
        /// </summary>
        private static string ResolveManualPdfNote(TaxCase taxCase, double mwStSatz, bool exportManual)
        {
            return taxCase switch
            {
                TaxCase.ThirdCountryExport => exportManual ? "Steuerfreie Ausfuhrlieferung gemäß §6 UStG." : "Steuerfreie Ausfuhrlieferung.",
                TaxCase.EuB2BIntraCommunitySupply => "Steuerfreie innergemeinschaftliche Lieferung.",
                TaxCase.ReverseChargeService => "Steuerschuldnerschaft des Leistungsempfängers / Reverse Charge.",
                TaxCase.SmallBusiness => "Gemäß §19 UStG wird keine Umsatzsteuer berechnet.",
                TaxCase.ManualCheckRequired => string.Empty,
                _ => $"zzgl. MwSt. {mwStSatz:0.##} %"
            };
        }

        /// <summary>
        /// Resolves business status in a fixed order: explicit flag, business words in KundenTyp,
        /// private words in KundenTyp, salutation "Firma", a VAT ID, then private salutations. It
        /// returns null only when nothing matches. Example: salutation "Frau" with VAT ID "XX1234"
        /// returns true because the VAT ID is checked first.
        /// </summary>
        private static bool? ResolveKundeIstUnternehmer(VatContext ctx)
        {
            if (ctx.KundeIstUnternehmer.HasValue)
                return ctx.KundeIstUnternehmer;

            // Substring matching with business words tried before private ones, so a type such as
            // "Privat/Firma" counts as business.
            if (ContainsAny(ctx.KundenTyp, "firma", "geschäftskunde", "geschaeftskunde", "unternehmen", "unternehmer", "business"))
                return true;
            if (ContainsAny(ctx.KundenTyp, "privat", "privatkunde", "verbraucher", "consumer"))
                return false;

            // Exact match after trimming, unlike the substring test for private salutations below.
            if (string.Equals(ctx.KundeAnrede?.Trim(), "Firma", StringComparison.OrdinalIgnoreCase))
                return true;
            // Ranks above private salutations. A VAT ID therefore makes the customer a business
            // unless KundenTyp already decided otherwise.
            if (HatUstId(ctx.KundeUstIdNr))
                return true;
            if (ContainsAny(ctx.KundeAnrede, "herr", "frau", "privat"))
                return false;

            return null;
        }

        /// <summary>
        /// Case-insensitive substring test. Blank input returns false, so a missing field matches
        /// no token.
        /// </summary>
        private static bool ContainsAny(string value, params string[] tokens)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            return tokens.Any(t => value.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Only a length check: four or more characters after trimming count. " DE12 " is true and
        /// "DE1" is false, and the format itself is not checked.
        /// </summary>
        private static bool HatUstId(string ustId)
        {
            return !string.IsNullOrWhiteSpace(ustId) && ustId.Trim().Length >= 4;
        }

        /// <summary>
        /// Substring match on LeistungsArt. EntscheideEu applies it only after ruling out a mixed
        /// case.
        /// </summary>
        private static bool IstDienstleistung(VatContext ctx)
        {
            return ContainsAny(ctx.LeistungsArt, "dienst", "service", "leistung");
        }

        /// <summary>
        /// Detects mixed documents by substring, e.g. "Mischfall" or "Ware + Dienstleistung".
        /// </summary>
        private static bool IstMischfall(VatContext ctx)
        {
            return ContainsAny(ctx.LeistungsArt, "misch", "mixed", "ware + dienst", "goods + service");
        }

        private static bool IstWare(VatContext ctx)
        {
            return string.IsNullOrWhiteSpace(ctx.LeistungsArt) ||
                   ContainsAny(ctx.LeistungsArt, "ware", "produkt", "goods");
        }

        /// <summary>
        /// Returns 7 only when every positive product rate rounds to the same value 7. Zero rates
        /// are ignored, and anything else gives StandardSatz. Examples: [7, 7.001, 0] gives 7; [7,
        /// 19] gives 19; a null or empty list, or only zeros, gives 19.
        /// </summary>
        private static double ErmittleStandardOderErmaessigt(VatContext ctx)
        {
            if (ctx.ProduktSteuersaetze != null && ctx.ProduktSteuersaetze.Count > 0)
            {
                var distinct = ctx.ProduktSteuersaetze
                    .Where(s => s > 0d)
                    .Select(s => Math.Round(s, 2))
                    .Distinct()
                    .ToList();
                if (distinct.Count == 1 && Math.Abs(distinct[0] - 7d) < 0.01)
                    return 7d;
            }
            return StandardSatz;
        }

        /// <summary>
        /// Prefers the ISO field, resolved through ResolveIso, then the plain-text customer country
        /// via CountryLookup. Returns empty when both fail.
        /// </summary>
        private static string ResolveLieferlandIso(VatContext ctx)
        {
            if (!string.IsNullOrWhiteSpace(ctx.LieferlandIso2))
                return ResolveIso(ctx.LieferlandIso2);
            if (!string.IsNullOrWhiteSpace(ctx.KundeLandKlartext) &&
                CountryLookup.TryGetCode(ctx.KundeLandKlartext, out var iso))
                return iso.ToUpperInvariant();
            return string.Empty;
        }

        private static string ResolveKundeLandIso(VatContext ctx)
        {
            if (!string.IsNullOrWhiteSpace(ctx.KundeLandKlartext) &&
                CountryLookup.TryGetCode(ctx.KundeLandKlartext, out var iso))
                return iso.ToUpperInvariant();
            return string.Empty;
        }

        /// <summary>
        /// Same order for the company, but the result defaults to "DE" instead of empty when no
        /// field is set.
        /// </summary>
        private static string ResolveFirmaLandIso(VatContext ctx)
        {
            if (!string.IsNullOrWhiteSpace(ctx.FirmaLandIso2))
                return ResolveIso(ctx.FirmaLandIso2);
            if (!string.IsNullOrWhiteSpace(ctx.FirmaLandKlartext) &&
                CountryLookup.TryGetCode(ctx.FirmaLandKlartext, out var iso))
                return iso.ToUpperInvariant();
            return "DE";
        }

        /// <summary>
        /// Two characters are taken as a code and only upper-cased: "de" gives "DE". Longer text is
        /// looked up, and if the lookup fails or returns blank the trimmed text comes back
        /// upper-cased.
        /// </summary>
        private static string ResolveIso(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var t = value.Trim();
            if (t.Length == 2) return t.ToUpperInvariant();
            if (!CountryLookup.TryGetCode(t, out var iso) || string.IsNullOrWhiteSpace(iso))
                return t.ToUpperInvariant();
            return iso.ToUpperInvariant();
        }
    }
}
