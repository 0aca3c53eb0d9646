/*
 * Works out the VAT case for a document from a VatContext through two separate decision chains.
 * Decide returns a plain VatDecision with rate, rule code and reason. DecideDetailed returns a
 * TaxDecisionResult that also carries reporting route, place of supply, warnings and review flags.
 * Both chains resolve the delivery country and the company country to upper-case two-letter codes,
 * then test rules in a fixed order where the first match returns. DecideDetailed also consults a
 * webshop preset, a territory registry and OSS threshold evaluators, and hands EU cases to
 * EntscheideEu and then EntscheideEuB2C; every detailed result is assembled by CreateResult, and
 * ManualCheck wraps it for blocking review results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Helper;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Implementierung des Entscheidungsbaums für die Ermittlung des USt-Falls.
    /// </summary>
    public sealed class TaxDecisionService : ITaxDecisionService
    {
        /// <summary>
        /// Standard rate in percent. ErmittleStandardOderErmaessigt returns it whenever the product
        /// rates do not unambiguously point to the reduced rate, including when no rates are given.
        /// </summary>
        private const double StandardSatz = 19.0;
        /// <summary>
        /// Reduced rate in percent. It is returned only when every positive product rate rounds to
        /// this value.
        /// </summary>
        private const double ErmaessigterSatz = 7.0;

        /// <summary>
        /// Simple chain, in this order: manual export, small business, company special rule, third
        /// country, EU business customer with VAT ID, EU private customer, inland. The first
        /// matching branch returns, so moving a block changes which rule wins. For example, a small
        /// business delivering abroad is reported as small business, not as export.
        /// </summary>
        public VatDecision Decide(VatContext ctx)
        {
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));

            // This chain does not replace an empty delivery country with the company country. With
            // no delivery country, isInland and isEu are both false, the third-country test also
            // fails, and control falls through to the inland branch at the end.
            var lieferlandIso = ResolveLieferlandIso(ctx);
            // Never empty. ResolveFirmaLandIso falls back to "DE" when neither a code nor a
            // resolvable plain-text country is set.
            var firmaIso = ResolveFirmaLandIso(ctx);

            var euIsos = CountryLookup.GetEULanderIso2Codes();

            // Both codes must be non-empty and equal ignoring case. For example, AT and at gives
            // true, while an empty delivery country gives false even though the company country is
            // always set.
            bool isInland = !string.IsNullOrEmpty(lieferlandIso)
                         && !string.IsNullOrEmpty(firmaIso)
                         && string.Equals(lieferlandIso, firmaIso, StringComparison.OrdinalIgnoreCase);

            // True for any listed EU code, including the company's own country. That is why the EU
            // branches below also require !isInland.
            bool isEu = !string.IsNullOrEmpty(lieferlandIso)
                     && euIsos.Contains(lieferlandIso);

            // 1) manueller Override – Exportlieferung
            if (ctx.AusfuhrlieferungManuell)
            {
                // The manual export flag wins over every other rule, including small business, and
                // always yields 0 %.
                return new VatDecision
                {
                    UstProzent = 0.0,
                    Rule = VatRuleType.Ausfuhrlieferung,
                    RuleCode = "EXPORT_MANUAL",
                    Reason = "Manuell als Ausfuhrlieferung markiert (steuerfrei nach §6 UStG).",
                    IstSteuerfrei = true,
                    IstAusfuhrlieferung = true,
                    SteuerbefreiungGrund = "Steuerfreie Ausfuhrlieferung gemäß §6 UStG."
                };
            }

            // 2) Kleinunternehmer
            if (ctx.IstKleinunternehmer)
            {
                // Checked before the company special rule and before any country logic, so a small
                // business never reaches the country-based rates here.
                return new VatDecision
                {
                    UstProzent = 0.0,
                    Rule = VatRuleType.Kleinunternehmer,
                    RuleCode = "DE_KU",
                    Reason = "Kleinunternehmer gemäß §19 UStG – kein USt-Ausweis.",
                    IstSteuerfrei = true,
                    SteuerbefreiungGrund = "Gemäß §19 UStG wird keine Umsatzsteuer berechnet."
                };
            }

            // 2b) Firmen-Sonderregel:
            //   - Lieferland DE            → steuerpflichtig 19 %.
            //   - Lieferland EU-Ausland    → steuerfreie innergemeinschaftliche Lieferung §6a UStG (0 %).
            //   - Lieferland Drittland     → steuerfreie Ausfuhrlieferung §6 UStG (0 %).
            if (FirmenMwStSonderregel.GiltFuer(ctx.FirmaName))
            {
                // Uses the company country when no delivery country is known. Because the company
                // country defaults to DE, a context with no country data at all lands in the 19 %
                // branch.
                string land = string.IsNullOrEmpty(lieferlandIso) ? firmaIso : lieferlandIso;

                // This branch sets 19 % directly, without looking at the product rates. A document
                // with only 7 % positions still gets the standard rate under the special rule.
                if (string.IsNullOrEmpty(land) || string.Equals(land, "DE", StringComparison.OrdinalIgnoreCase))
                {
                    return new VatDecision
                    {
                        UstProzent = StandardSatz,
                        Rule = VatRuleType.InlandStandard,
                        RuleCode = "DE_STD",
                        Reason = "Firmen-Sonderregel (Solvaren GmbH): Lieferland " +
                                 "Deutschland – immer Regelsteuersatz 19 %."
                    };
                }

                // Any listed EU code other than DE gets 0 %. The reverse-charge hint is set only
                // when HatUstId accepts the customer VAT ID, meaning at least four non-blank
                // characters.
                if (euIsos.Contains(land))
                {
                    return new VatDecision
                    {
                        UstProzent = 0.0,
                        Rule = VatRuleType.InnergemeinschaftlichB2B,
                        RuleCode = "EU_RC",
                        Reason = "Firmen-Sonderregel (Solvaren GmbH): Lieferland " +
                                 $"{land} (EU) – immer 0 %.",
                        IstSteuerfrei = true,
                        IstInnergemeinschaftlich = true,
                        ReverseChargeHinweis = HatUstId(ctx.KundeUstIdNr),
                        SteuerbefreiungGrund = "Steuerfreie innergemeinschaftliche Lieferung gemäß §6a UStG."
                    };
                }

                // Every remaining code, including one missing from the EU list, is treated as a
                // third-country export.
                return new VatDecision
                {
                    UstProzent = 0.0,
                    Rule = VatRuleType.Ausfuhrlieferung,
                    RuleCode = "EXPORT",
                    Reason = "Firmen-Sonderregel (Solvaren GmbH): Lieferland " +
                             $"{land} (Drittland) – immer 0 %.",
                    IstSteuerfrei = true,
                    IstAusfuhrlieferung = true,
                    SteuerbefreiungGrund = "Steuerfreie Ausfuhrlieferung gemäß §6 UStG."
                };
            }

            // 3) Drittland (Ausfuhrlieferung)
            if (!isInland && !isEu && !string.IsNullOrEmpty(lieferlandIso))
            {
                // Requires a known delivery country that differs from the company country and is
                // not in the EU list. For example, company DE and delivery CH gives EXPORT at 0 %.
                return new VatDecision
                {
                    UstProzent = 0.0,
                    Rule = VatRuleType.Ausfuhrlieferung,
                    RuleCode = "EXPORT",
                    Reason = $"Lieferung in Drittland ({lieferlandIso}) – steuerfreie Ausfuhrlieferung gemäß §6 UStG.",
                    IstSteuerfrei = true,
                    IstAusfuhrlieferung = true,
                    SteuerbefreiungGrund = "Steuerfreie Ausfuhrlieferung gemäß §6 UStG."
                };
            }

            // 4) EU B2B mit USt-IdNr. → Reverse Charge (innergemeinschaftlich)
            if (isEu && !isInland && ctx.IstFirmenkunde && HatUstId(ctx.KundeUstIdNr)
                && !(ctx.UstIdGeprueft && !ctx.UstIdGueltig))
            {
                // The branch condition already excludes a VAT ID that was checked and found
                // invalid. So this warning appears only for an ID that has not been checked, and a
                // checked, valid ID gives an empty warning.
                string uidWarning = !ctx.UstIdGeprueft || !ctx.UstIdGueltig
                                    ? "USt-IdNr. wurde noch nicht über VIES geprüft – bitte vor dem Speichern prüfen."
                                    : string.Empty;

                // Business customer in another EU country: 0 % with the reverse-charge hint. This
                // requires IstFirmenkunde and a VAT ID of at least four characters.
                return new VatDecision
                {
                    UstProzent = 0.0,
                    Rule = VatRuleType.InnergemeinschaftlichB2B,
                    RuleCode = "EU_RC",
                    Reason = $"Innergemeinschaftliche Lieferung an Firmenkunde in {lieferlandIso} – Steuerschuldnerschaft des Leistungsempfängers (Reverse Charge).",
                    Warning = uidWarning,
                    IstSteuerfrei = true,
                    IstInnergemeinschaftlich = true,
                    ReverseChargeHinweis = true,
                    SteuerbefreiungGrund = "Steuerschuldnerschaft des Leistungsempfängers (Reverse Charge, §13b UStG)."
                };
            }

            // 5) EU B2C → ggf. OSS-Hinweis, Satz aktuell wie Inland (vereinfacht)
            if (isEu && !isInland)
            {
                // EU private customers are charged the German rate here (19 % or 7 %), with a
                // fixed OSS hint as the warning.
                double ustEu = ErmittleStandardOderErmaessigt(ctx);
                return new VatDecision
                {
                    UstProzent = ustEu,
                    Rule = VatRuleType.EuB2C,
                    RuleCode = "EU_B2C",
                    Reason = $"Lieferung an Privatkunde in {lieferlandIso} – aktuell mit deutschem Steuersatz berechnet.",
                    Warning = "Hinweis: Bei EU-B2C ggf. OSS-Verfahren prüfen (Schwellenwert 10.000 € EU-weit).",
                    IstInnergemeinschaftlich = true
                };
            }

            // 6) Inland → 19 % regulär, 7 % ermäßigt bei entsprechender Position
            double ust = ErmittleStandardOderErmaessigt(ctx);
            // Also reached when the delivery country is empty. RuleCode and Reason compare with ==
            // against the reduced-rate constant; this is exact because
            // ErmittleStandardOderErmaessigt returns the constant itself.
            return new VatDecision
            {
                UstProzent = ust,
                Rule = VatRuleType.InlandStandard,
                RuleCode = ust == ErmaessigterSatz ? "DE_RED" : "DE_STD",
                Reason = ust == ErmaessigterSatz
                         ? "Inland: ermäßigter Steuersatz (7 %), da alle Positionen mit 7 % geführt sind."
                         : "Inland: Regelsteuersatz 19 %."
            };
        }

        /// <summary>
        /// Detailed chain, in this order: manual choice, small business (including the
        /// distance-sale check), webshop preset, country resolution, company special rule, special
        /// territories, goods-only EU territories, inland, EU, third country. Throws on a null
        /// context. Every return goes through CreateResult, directly or via ManualCheck or the EU
        /// helpers.
        /// </summary>
        public TaxDecisionResult DecideDetailed(VatContext ctx)
        {
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));

            // Computed once, before any branch. It serves as the fallback rate for manual cases,
            // manual checks and EU private-customer results that keep the German rate.
            double satz = ErmittleStandardOderErmaessigt(ctx);

            // 1) Manuelle Steuerfallwahl gewinnt früh (explizit vom Benutzer gesetzt)
            if (ctx.BenutzerHatSteuerManuellGesetzt || ctx.ManuellerSteuerfall != null || ctx.AusfuhrlieferungManuell)
            {
                // An explicit ManuellerSteuerfall wins. Otherwise the export flag gives
                // ThirdCountryExport, and BenutzerHatSteuerManuellGesetzt alone gives
                // ManualCheckRequired. For example, the flag set with no case and no export yields
                // ManualCheckRequired at the rate satz.
                var manualCase = ctx.ManuellerSteuerfall ?? (ctx.AusfuhrlieferungManuell ? TaxCase.ThirdCountryExport : TaxCase.ManualCheckRequired);
                // Tax-free cases get 0. ManualCheckRequired and all other cases keep satz, for
                // example 19 for mixed-rate positions.
                var manualRate = ResolveManualRate(manualCase, satz);
                var manualIsTaxFree = IsTaxFreeCase(manualCase);
                // No warning code or review flag is passed, so the result carries no warning and
                // Confidence 1. The explicit ManualApproved status overrides the TaxReviewRequired
                // that CreateResult would otherwise derive. The rule code follows the export flag,
                // not the chosen case.
                return CreateResult(
                    taxCase: manualCase,
                    taxProfile: ToTaxProfile(manualCase),
                    ruleCode: ctx.AusfuhrlieferungManuell ? "EXPORT_MANUAL" : "MANUAL",
                    mwStSatz: manualRate,
                    isTaxFree: manualIsTaxFree,
                    pdfTaxNote: ResolveManualPdfNote(manualCase, manualRate, ctx.AusfuhrlieferungManuell),
                    developerReason: ctx.AusfuhrlieferungManuell
                        ? "Manuell als Ausfuhrlieferung markiert."
                        : "Steuerfall wurde manuell gesetzt.",
                    ctx: ctx,
                    decisionStatus: TaxDecisionStatus.ManualApproved);
            }

            // 1b) Kleinunternehmer – beim EU-Fernverkauf oberhalb der Lieferschwelle
            //     greift §19 UStG nicht; dann ist eine manuelle Prüfung nötig.
            if (ctx.IstKleinunternehmer || ctx.TaxProfile == TaxProfileCode.SmallBusiness)
            {
                // Returns a blocking manual check only for goods sold to a private customer in
                // another EU country above the delivery threshold; otherwise it returns null.
                var fernverkaufWarnung = KleinunternehmerFernverkaufOberhalbDerSchwelle(ctx);
                if (fernverkaufWarnung is not null)
                {
                    // Returned before the small-business result, so the §19 exemption is not
                    // applied to such a distance sale.
                    return fernverkaufWarnung;
                }

                // Either the flag or a SmallBusiness tax profile leads here, always at 0 % and tax
                // free.
                return CreateResult(
                    taxCase: TaxCase.SmallBusiness,
                    taxProfile: TaxProfileCode.SmallBusiness,
                    ruleCode: "DE_KU",
                    mwStSatz: 0.0,
                    isTaxFree: true,
                    pdfTaxNote: "Gemäß §19 UStG wird keine Umsatzsteuer berechnet.",
                    developerReason: "Kleinunternehmer gemäß §19 UStG.",
                    ctx: ctx);
            }

            // 1c) Webshop-Steuervorgabe aus der Kasse hat Vorrang vor der Firmen-Sonderregel.
            var webshopDecision = AusWebshopVorgabe(ctx);
            // A non-null preset ends the decision. It takes precedence over the company special
            // rule and over all country-based rules below.
            if (webshopDecision is not null)
            {
                return webshopDecision;
            }

            var lieferlandIso = ResolveLieferlandIso(ctx);
            var firmaLandIso = ResolveFirmaLandIso(ctx);
            var euIsos = CountryLookup.GetEULanderIso2Codes();
            // From here on the delivery country is never empty, because the company country itself
            // is never empty.
            if (string.IsNullOrEmpty(lieferlandIso))
            {
                // Fallback: wenn kein Lieferland hinterlegt ist, gilt das Firmenland als Lieferland.
                lieferlandIso = firmaLandIso;
            }

            // Because of the fallback above, a context without a delivery country is treated as
            // inland.
            bool istInland = !string.IsNullOrEmpty(firmaLandIso)
                          && string.Equals(lieferlandIso, firmaLandIso, StringComparison.OrdinalIgnoreCase);
            // Excludes inland first, so a company in an EU country delivering at home is never
            // handled as an EU case.
            bool istEu = !istInland && euIsos.Contains(lieferlandIso);

            // 2) Firmen-Sonderregel:
            //   - Lieferland DE            → steuerpflichtig 19 %.
            //   - Lieferland EU-Ausland    → steuerfreie innergemeinschaftliche Lieferung §6a UStG (0 %).
            //   - Lieferland Drittland     → steuerfreie Ausfuhrlieferung (0 %).
            if (FirmenMwStSonderregel.GiltFuer(ctx.FirmaName))
            {
                // Compares with the literal DE, not with the company country. For example, with
                // company AT and delivery AT the inland branch is skipped and the EU branch below
                // returns 0 %.
                if (string.Equals(lieferlandIso, "DE", StringComparison.OrdinalIgnoreCase))
                {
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

                // Uses rule code EU_IGL here, whereas Decide uses EU_RC for the same situation.
                if (euIsos.Contains(lieferlandIso))
                {
                    // Mit USt-IdNr. zusätzlich Reverse-Charge-Hinweis auf dem Beleg.
                    bool istMitUstId = HatUstId(ctx.KundeUstIdNr);
                    // The reverse-charge flag and the extra note on the document depend only on
                    // whether a VAT ID of at least four characters is present. The customer type
                    // is not checked.
                    return CreateResult(
                        taxCase: TaxCase.EuB2BIntraCommunitySupply,
                        taxProfile: TaxProfileCode.EuB2B,
                        ruleCode: "EU_IGL",
                        mwStSatz: 0.0,
                        isTaxFree: true,
                        pdfTaxNote: istMitUstId
                            ? "Steuerfreie innergemeinschaftliche Lieferung gemäß §6a UStG. Reverse-Charge-Verfahren – Steuerschuldnerschaft des Leistungsempfängers."
                            : "Steuerfreie innergemeinschaftliche Lieferung gemäß §6a UStG.",
                        developerReason: $"Firmen-Sonderregel (Solvaren GmbH): Lieferland {lieferlandIso} (EU) – immer 0 %.",
                        isReverseCharge: istMitUstId,
                        userWarning: SonderregelOssHinweis(ctx, lieferlandIso),
                        ctx: ctx);
                }

                // Every code not in the EU list, including unknown or plain-text values passed
                // through ResolveIso, ends here at 0 %.
                return CreateResult(
                    taxCase: TaxCase.ThirdCountryExport,
                    taxProfile: TaxProfileCode.ThirdCountryExport,
                    ruleCode: "EXPORT",
                    mwStSatz: 0.0,
                    isTaxFree: true,
                    pdfTaxNote: "Steuerfreie Ausfuhrlieferung.",
                    developerReason: $"Firmen-Sonderregel (Solvaren GmbH): Lieferland {lieferlandIso} (Drittland) – immer 0 %.",
                    ctx: ctx);
            }

            // 3) Steuerliche Sondergebiete nach der Territoriums-Tabelle.
            var resolved = VatTerritoryRegistry.Resolve(lieferlandIso, ctx.LieferadressePlz, ctx.TaxPointDate ?? DateTime.Today);
            // The registry takes delivery country, delivery postcode and tax point date, with
            // today's date when none is set. Territory may be null when no special area matches,
            // and then both territory blocks are skipped.
            var territory = resolved.Territory;
            // Matches an EU member area outside the EU VAT territory that is not treated as EU for
            // goods. Only services, mixed supplies and goods with export proof get different
            // outcomes here.
            if (territory is not null && territory.IsEuMember && !territory.IsEuVatTerritory && !territory.IsGoodsOnlyEuTreatment)
            {
                // EU-Mitglied ohne Umsatzsteuergebiet: Leistungen werden manuell geprüft,
                // Waren sind nur mit Ausfuhrnachweis steuerfrei.
                if (IstDienstleistung(ctx) || IstMischfall(ctx))
                {
                    // Services and mixed supplies cannot be decided automatically here. They are
                    // blocked for review at the rate satz.
                    return ManualCheck(ctx, satz, "VAT_TERRITORY_SERVICE",
                        "Die Leistungsart im steuerlichen Sondergebiet muss fachlich geprüft werden.", resolved.Reason);
                }
                else if (!ctx.AusfuhrnachweisVorhanden)
                {
                    // Goods without export proof are blocked at 0 % with requiresExportProof. The
                    // resulting warning is therefore marked as needing user confirmation.
                    return ManualCheck(ctx, 0.0, "VAT_TERRITORY_EXPORT_PROOF",
                        "Für die Lieferung ins steuerliche Sondergebiet fehlt der Ausfuhrnachweis.", resolved.Reason, requiresExportProof: true);
                }
                else
                {
                    // Goods with export proof are treated as a tax-free export, with the
                    // registry's reason as the developer text and the delivery country as place of
                    // supply.
                    return CreateResult(
                        taxCase: TaxCase.ThirdCountryExport,
                        taxProfile: TaxProfileCode.ThirdCountryExport,
                        ruleCode: "EXPORT",
                        mwStSatz: 0.0,
                        isTaxFree: true,
                        pdfTaxNote: "Steuerfreie Ausfuhrlieferung gemäß §6 UStG.",
                        developerReason: resolved.Reason,
                        ctx: ctx,
                        placeOfSupply: lieferlandIso,
                        legalBasis: "§6 UStG; Art. 278-280 MwStSystRL");
                }
            }

            // Goods-only-EU-Territorien werden bei Warenlieferungen wie EU-Lieferungen behandelt.
            if (!istInland)
            {
                territory = resolved.Territory;
                // A goods-only territory, for goods that are not services and not a mixed supply.
                // Services and mixed supplies to such a territory continue to the inland, EU or
                // export branches below.
                if (territory != null && territory.IsGoodsOnlyEuTreatment && !IstDienstleistung(ctx) && !IstMischfall(ctx))
                {
                    // Passes the fixed code "XI" instead of lieferlandIso. EntscheideEuB2C checks
                    // for that code and, for private customers without OSS, returns its specific
                    // manual check.
                    return EntscheideEu(ctx, "XI", firmaLandIso, satz);
                }
            }

            if (istInland)
            {
                // Inland → 19 % regulär, 7 % ermäßigt bei entsprechender Position
                double ust = ErmittleStandardOderErmaessigt(ctx);
                // Compares with a tolerance of 0.01, unlike Decide, which compares exactly.
                bool erm = Math.Abs(ust - ErmaessigterSatz) < 0.01;
                // Inland results use the company country as place of supply. The tax case
                // distinguishes reduced from standard while the profile stays DomesticGermany.
                return CreateResult(
                    taxCase: erm ? TaxCase.DomesticReduced : TaxCase.DomesticGermany,
                    taxProfile: TaxProfileCode.DomesticGermany,
                    ruleCode: erm ? "DE_RED" : "DE_STD",
                    mwStSatz: ust,
                    isTaxFree: false,
                    pdfTaxNote: $"zzgl. MwSt. {ust:0.##} %",
                    developerReason: erm
                                ? "Inland: ermäßigter Steuersatz (7 %)."
                                : "Inland: Regelsteuersatz (19 %).",
                    ctx: ctx,
                    placeOfSupply: firmaLandIso);
            }

            // Only non-inland EU codes reach EntscheideEu. Everything else, including codes
            // missing from the EU list, falls through to the export result below.
            if (istEu)
            {
                return EntscheideEu(ctx, lieferlandIso, firmaLandIso, satz);
            }

            // 4) Drittland (Ausfuhrlieferung)
            return CreateResult(
                taxCase: TaxCase.ThirdCountryExport,
                taxProfile: TaxProfileCode.ThirdCountryExport,
                ruleCode: "EXPORT",
                mwStSatz: 0.0,
                isTaxFree: true,
                pdfTaxNote: "Steuerfreie Ausfuhrlieferung.",
                developerReason: $"Drittland-Lieferung nach {lieferlandIso}.",
                ctx: ctx,
                placeOfSupply: lieferlandIso);
        }

        // =====================================================
        // EU-Behandlung: Warenlieferung vs. sonstige Leistung
        // =====================================================

        /// <summary>
        /// Entscheidung für ein EU-Land außerhalb des Firmenlands.
        ///  - Mischfall Ware/Dienstleistung → manuelle Prüfung.
        ///  - Unternehmer ohne USt-IdNr. → manuelle Prüfung.
        ///  - Unternehmer mit USt-IdNr.: sonstige Leistung → Reverse Charge (§3a Abs. 2 UStG),
        ///    Ware → steuerfreie innergemeinschaftliche Lieferung (§6a UStG).
        ///  - Unklarer Status mit USt-IdNr. oder Dienstleistung ohne Leistungsort → manuelle Prüfung.
        ///  - Sonst EU-B2C-Entscheidung.
        /// </summary>
        private static TaxDecisionResult EntscheideEu(VatContext ctx, string lieferlandIso, string firmaLandIso, double satz)
        {
            // A mixed supply counts as mixed even though IstDienstleistung also matches it. For
            // example, "Ware + Dienstleistung" gives mixed true and service false.
            bool mixed = IstMischfall(ctx);
            bool service = IstDienstleistung(ctx) && !mixed;

            // Tri-state: true is a business, false is private, null is undetermined. For example,
            // a KundenTyp containing "privat" gives false.
            bool? kundeIstUnternehmer = ResolveKundeIstUnternehmer(ctx);
            bool hatUstId = HatUstId(ctx.KundeUstIdNr);

            // Mixed supplies are checked before the customer status, so they always require review
            // regardless of VAT ID.
            if (mixed)
            {
                return ManualCheck(ctx, satz, "TAX_MIXED_GOODS_AND_SERVICES",
                    "Mischfall: Der Beleg enthält Waren und Dienstleistungen. Für beide gelten " +
                    "unterschiedliche Ortsregeln (§3c bzw. §3a UStG); der Steuerfall muss fachlich " +
                    "entschieden werden.",
                    $"Mischfall Ware/Dienstleistung bei EU-Lieferung nach {lieferlandIso}.");
            }

            // Only a definite business customer enters this branch. False and null continue to the
            // private-customer checks below.
            if (kundeIstUnternehmer == true)
            {
                // Missing ID: the result asks for both a VAT ID and intra-community proof. This
                // marks the warning as needing confirmation and blocks document generation.
                if (!hatUstId)
                {
                    return ManualCheck(ctx, satz, "TAX_EU_B2B_VATID_MISSING",
                        "Der Kunde tritt als Unternehmer auf, eine USt-IdNr. fehlt jedoch. Ohne gültige USt-IdNr. ist weder die steuerfreie innergemeinschaftliche Lieferung noch das Reverse-Charge-Verfahren nachweisbar.",
                        $"EU-B2B nach {lieferlandIso} ohne USt-IdNr.",
                        requiresVatId: true,
                        requiresIntraCommunityProof: true);
                }

                // Reuses the missing-ID warning code for an ID that was checked and found invalid,
                // so callers cannot tell the two cases apart by code.
                if (ctx.UstIdGeprueft && !ctx.UstIdGueltig)
                {
                    return ManualCheck(ctx, satz, "TAX_EU_B2B_VATID_MISSING",
                        "Die USt-IdNr. des Kunden wurde geprüft und ist ungültig. Ohne gültige USt-IdNr. ist weder die steuerfreie innergemeinschaftliche Lieferung noch das Reverse-Charge-Verfahren nachweisbar.",
                        $"EU-B2B nach {lieferlandIso} mit ungültiger USt-IdNr.",
                        requiresVatId: true,
                        requiresIntraCommunityProof: true);
                }

                // After the invalid case has been returned above, this warning is non-empty only
                // when the ID has not been checked. A checked, valid ID gives an empty warning.
                string uidWarning = !ctx.UstIdGeprueft || !ctx.UstIdGueltig
                                    ? "USt-IdNr. wurde noch nicht über VIES bestätigt – bitte vor dem Speichern prüfen."
                                    : string.Empty;

                // A service to a business customer is reverse charge. The place of supply is the
                // configured LeistungsortIso2, or the delivery country when none is set.
                if (service)
                {
                    return CreateResult(
                        taxCase: TaxCase.ReverseChargeService,
                        taxProfile: TaxProfileCode.ReverseCharge,
                        ruleCode: "RC_SERVICE",
                        mwStSatz: 0.0,
                        isTaxFree: true,
                        pdfTaxNote: "Steuerschuldnerschaft des Leistungsempfängers / Reverse Charge.",
                        developerReason: $"Sonstige Leistung an Unternehmer in {lieferlandIso}: Leistungsort beim Empfänger (§3a Abs. 2 UStG), Steuerschuldnerschaft des Leistungsempfängers.",
                        isReverseCharge: true,
                        userWarning: uidWarning,
                        ctx: ctx,
                        placeOfSupply: string.IsNullOrEmpty(ctx.LeistungsortIso2) ? lieferlandIso : ctx.LeistungsortIso2,
                        legalBasis: "§3a Abs. 2 UStG");
                }

                // Goods to a business customer are a tax-free intra-community supply, with the
                // company country as place of supply. RequiresIntraCommunityProof is set on the
                // result, but no warning code is passed, so no TaxWarning entry is created.
                return CreateResult(
                    taxCase: TaxCase.EuB2BIntraCommunitySupply,
                    taxProfile: TaxProfileCode.EuB2B,
                    ruleCode: "EU_IGL",
                    mwStSatz: 0.0,
                    isTaxFree: true,
                    pdfTaxNote: "Steuerfreie innergemeinschaftliche Lieferung gemäß §6a UStG.",
                    developerReason: $"Innergemeinschaftliche Lieferung an Unternehmer in {lieferlandIso} mit USt-IdNr.",
                    isReverseCharge: true,
                    requiresIntraCommunityProof: true,
                    userWarning: uidWarning,
                    ctx: ctx,
                    placeOfSupply: firmaLandIso,
                    legalBasis: "§4 Nr. 1 Buchst. b i. V. m. §6a UStG");
            }

            if (kundeIstUnternehmer is null && ctx.KundeSteuerstatus == CustomerTaxStatus.Unknown && hatUstId)
            {
                return ManualCheck(ctx, satz, "TAX_CUSTOMER_STATUS_UNCLEAR",
                    "Es liegt eine USt-IdNr. vor, der Kunde ist aber nicht eindeutig als Unternehmer eingestuft. Eine USt-IdNr. allein begründet die Unternehmereigenschaft nicht.",
                    $"Empfängerstatus unklar bei EU-Lieferung nach {lieferlandIso}.",
                    requiresVatId: true);
            }

            // Reached for private or undetermined customers. A service without a configured place
            // of supply is blocked rather than derived from the description.
            if (service && string.IsNullOrWhiteSpace(ctx.LeistungsortIso2))
            {
                return ManualCheck(ctx, satz, "TAX_SERVICE_PLACE_OF_SUPPLY_UNKNOWN",
                    "Dienstleistung an EU-Privatkunde: Für die sonstige Leistung ist kein Leistungsort hinterlegt. Der Leistungsort wird nicht aus der Leistungsbeschreibung abgeleitet.",
                    $"B2C-Dienstleistung nach {lieferlandIso} ohne Leistungsort.");
            }

            // Goods, and services that have a place of supply, to customers not known to be
            // businesses go to the private-customer decision.
            return EntscheideEuB2C(ctx, lieferlandIso, firmaLandIso, satz);
        }

        // =====================================================
        // EU-B2C: Ware nach OSS oder zonale nationale Regel
        // =====================================================

        private static TaxDecisionResult EntscheideEuB2C(VatContext ctx, string lieferlandIso, string firmaLandIso, double satz)
        {
            // Ohne OSS-Teilnahme: deutsche MwSt., außer bei unbekannter Konfiguration,
            // Nordirland oder überschrittener Lieferschwelle.
            if (!ctx.OssAktiv)
            {
                // Checked before the XI and threshold checks. Without a loaded OSS configuration,
                // every private-customer EU case is blocked for review.
                if (ctx.OssKonfigurationUnbekannt)
                {
                    // OSS-Konfiguration nicht verfügbar: die Lage ist unbekannt → manuelle Prüfung.
                    return ManualCheck(ctx, satz,
                        "OSS_CONFIGURATION_UNAVAILABLE",
                        $"Die OSS-Konfiguration dieses Mandanten konnte nicht geladen werden. Ob die Lieferung an den Privatkunden in {lieferlandIso} mit ausländischer Umsatzsteuer über das OSS-Verfahren abzurechnen ist, ist damit unbekannt. Bitte später erneut speichern oder den Steuerfall bewusst bestätigen.",
                        $"EU-B2C nach {lieferlandIso}: OSS-Konfiguration nicht geladen.");
                }

                // Ware an Privatkunden in Nordirland: Fernverkauf statt Ausfuhr, Nutzer bestätigt.
                if (string.Equals(lieferlandIso, "XI", StringComparison.OrdinalIgnoreCase))
                {
                    // Matches both a real XI delivery country and the fixed "XI" passed in for
                    // goods-only territories.
                    return ManualCheck(ctx, satz,
                        "TAX_XI_GOODS_DISTANCE_SALE",
                        "Lieferung an einen Privatkunden in Nordirland: Für Waren gilt dort EU-Umsatzsteuerrecht (Windsor-Rahmen). Das ist keine steuerfreie Ausfuhr, sondern ein Fernverkauf – unterhalb der Lieferschwelle mit deutscher Umsatzsteuer. Bitte den Steuerfall bestätigen.",
                        "Nordirland (XI), Ware an Privatkunden: Fernverkauf statt Ausfuhr.");
                }

                // Schwelle überschritten ohne OSS: Bestimmungsland steuerpflichtig → manuelle Prüfung.
                if (ctx.SchwellenStand is not null && IstWare(ctx))
                {
                    // Evaluates the goods threshold with the document's net amount in euro, or 0
                    // when it is missing. It runs only when a threshold state exists and the
                    // supply counts as goods, which includes an empty LeistungsArt.
                    var thresholdNoOss = OssThresholdEvaluator.Evaluate(
                        ctx.SchwellenStand,
                        OssSupplyType.Goods,
                        ctx.NettobetragEur ?? 0m);
                    // Above the threshold without OSS, the destination country would be liable.
                    // German VAT is therefore not applied, and the case is blocked.
                    if (thresholdNoOss.AppliesDestinationPrinciple)
                    {
                        return ManualCheck(ctx, satz,
                            "TAX_EU_B2C_DESTINATION_WITHOUT_OSS",
                            $"{thresholdNoOss.Reason} Der Fernverkauf an den Privatkunden in {lieferlandIso} ist damit im Bestimmungsland " +
                            "steuerpflichtig (§3c UStG); die deutsche Umsatzsteuer wäre falsch. OSS ist für diesen Mandanten nicht eingeschaltet: " +
                            "entweder das OSS-Verfahren einschalten oder den Steuerfall mit der Registrierung in " + lieferlandIso + " festlegen.",
                            $"EU-B2C nach {lieferlandIso}: Schwelle ({thresholdNoOss.Code}), OSS nicht eingeschaltet.");
                    }
                }

                // Default hint for private-customer EU sales below the threshold. A sentence is
                // appended to it only when a tax point date is set and TaxRuleVersion has no
                // version for that date.
                var warnungText = "Hinweis: Bei EU-B2C ggf. OSS-Verfahren prüfen (Schwellenwert 10.000 € EU-weit).";
                if (ctx.TaxPointDate.HasValue && TaxRuleVersion.GueltigAm(ctx.TaxPointDate.Value) is null)
                    warnungText += $" Für den {ctx.TaxPointDate.Value:dd.MM.yyyy} ist zudem keine geprüfte OSS-Regelversion hinterlegt – vor einer OSS-Teilnahme ist das zu klären.";

                // German rate without OSS. The explicit GermanDomesticVat route matches what
                // AbleiteErgebnisse would give for EuB2C.
                return CreateResult(
                    taxCase: TaxCase.EuB2C,
                    taxProfile: TaxProfileCode.EuB2C,
                    ruleCode: "EU_B2C",
                    mwStSatz: satz,
                    isTaxFree: false,
                    pdfTaxNote: $"zzgl. MwSt. {satz:0.##} %",
                    developerReason: $"EU-Privatkunde in {lieferlandIso}: deutsche MwSt. OSS ist für diesen Mandanten nicht eingerichtet.",
                    userWarning: warnungText,
                    ctx: ctx,
                    placeOfSupply: firmaLandIso,
                    destination: lieferlandIso,
                    reportingRoute: ReportingRoute.GermanDomesticVat);
            }

            // Only reached when OSS is active. OssFernverkaufRegel decides whether the destination
            // principle applies and supplies the rate, route and legal basis.
            var oss = OssFernverkaufRegel.Evaluate(ctx, lieferlandIso, firmaLandIso);
            if (oss.RequiresReview)
            {
                // The user text joins the OSS warning and the review reason with a space. For
                // example, warning "A" and reason "B" give "A B"; without a warning, only the
                // reason is used.
                return ManualCheck(ctx, satz,
                    oss.ReviewCode,
                    string.IsNullOrEmpty(oss.UserWarning) ? oss.ReviewReason : $"{oss.UserWarning} {oss.ReviewReason}",
                    string.IsNullOrEmpty(oss.DeveloperReason) ? oss.ReviewReason : oss.DeveloperReason,
                    oss: oss);
            }

            // Below the threshold the German rate stays. The oss object is still passed so that
            // CreateResult copies its threshold and route fields.
            if (!oss.AppliesDestinationPrinciple)
            {
                // Unter der OSS-Schwelle bleibt es beim deutschen Regelsteuersatz.
                return CreateResult(
                    taxCase: TaxCase.EuB2C,
                    taxProfile: TaxProfileCode.EuB2C,
                    ruleCode: "EU_B2C",
                    mwStSatz: satz,
                    isTaxFree: false,
                    pdfTaxNote: $"zzgl. MwSt. {satz:0.##} %",
                    developerReason: oss.DeveloperReason,
                    ctx: ctx,
                    oss: oss,
                    placeOfSupply: firmaLandIso);
            }

            // The OSS rate is a nullable decimal. A missing rate becomes 0.
            var ustSatz = (double)oss.VatRate.GetValueOrDefault();

            // The OssUnion route gives EU_OSS; any other route, such as national registration in
            // the destination country, gives EU_DEST_NATIONAL.
            return CreateResult(
                taxCase: TaxCase.EuB2C,
                taxProfile: TaxProfileCode.EuB2C,
                ruleCode: oss.ReportingRoute == ReportingRoute.OssUnion
                    ? "EU_OSS"
                    : "EU_DEST_NATIONAL",
                mwStSatz: ustSatz,
                isTaxFree: false,
                pdfTaxNote: $"zzgl. MwSt. {ustSatz:0.##} %",
                developerReason: oss.DeveloperReason,
                userWarning: oss.UserWarning,
                ctx: ctx,
                oss: oss,
                placeOfSupply: oss.PlaceOfSupplyCountry,
                legalBasis: oss.LegalBasisCode);
        }

        /// <summary>
        /// Kleinunternehmer mit EU-Fernverkauf von Waren an Privatkunden oberhalb der
        /// Lieferschwelle: §19 UStG gilt nur im Inland, daher manuelle Prüfung statt
        /// steuerfreier Kleinunternehmer-Rechnung. In allen anderen Fällen null.
        /// </summary>
        private static TaxDecisionResult? KleinunternehmerFernverkaufOberhalbDerSchwelle(VatContext ctx)
        {
            // Without a threshold state, no check is possible, and the caller issues the ordinary
            // small-business result.
            if (ctx.SchwellenStand is null) return null;

            // Only pure goods are checked. An empty LeistungsArt counts as goods, while anything
            // matching the service or mixed tokens returns null.
            if (!IstWare(ctx) || IstMischfall(ctx) || IstDienstleistung(ctx)) return null;

            bool? kundeIstUnternehmer = ResolveKundeIstUnternehmer(ctx);
            // Only a customer positively classified as private is checked. Business and
            // undetermined customers get the ordinary small-business result.
            if (kundeIstUnternehmer != false) return null;

            var lieferlandIso = ResolveLieferlandIso(ctx);
            var firmaLandIso = ResolveFirmaLandIso(ctx);
            // Unlike DecideDetailed, there is no fallback to the company country here. A missing
            // delivery country, a domestic one or one outside the EU list returns null.
            if (string.IsNullOrEmpty(lieferlandIso)
                || string.Equals(lieferlandIso, firmaLandIso, StringComparison.OrdinalIgnoreCase)
                || !CountryLookup.GetEULanderIso2Codes().Contains(lieferlandIso))
            {
                return null;
            }

            var thresholdEval = OssThresholdEvaluator.Evaluate(
                ctx.SchwellenStand, OssSupplyType.Goods, ctx.NettobetragEur ?? 0m);
            // Below the threshold the §19 exemption is kept, and the caller issues the
            // small-business result.
            if (!thresholdEval.AppliesDestinationPrinciple) return null;

            // Blocks at 0 % with the threshold reason embedded in the user text. The developer
            // text carries the threshold code.
            return ManualCheck(ctx, 0.0, "TAX_SMALL_BUSINESS_DISTANCE_SALE_ABROAD",
                $"Kleinunternehmer: Die Befreiung nach §19 UStG gilt nur für Umsätze im Inland. {thresholdEval.Reason} " +
                $"Der Fernverkauf an den Privatkunden in {lieferlandIso} ist damit dort steuerbar; befreit ist er " +
                $"nur, wenn dort die EU-Kleinunternehmerregelung greift (§19a UStG). Bitte den Steuerfall festlegen.",
                $"Kleinunternehmer, EU-Fernverkauf nach {lieferlandIso} oberhalb der Lieferschwelle ({thresholdEval.Code}).");
        }

        private static TaxDecisionResult? AusWebshopVorgabe(VatContext ctx)
        {
            WebshopSteuervorgabe? steuer = ctx.WebshopSteuer;
            // A missing preset, or a preset of type "Inland", leaves the decision to the
            // country-based rules.
            if (steuer is null || steuer.Steuerart == "Inland") return null;

            // Vorgabe nur anwenden, wenn deren Lieferland zum hier erkannten Lieferland passt.
            var lieferlandIso = ResolveLieferlandIso(ctx);
            // A mismatch rejects the preset only when both countries are known. If either is
            // empty, the preset is applied.
            if (!string.IsNullOrEmpty(steuer.LieferlandIso2) && !string.IsNullOrEmpty(lieferlandIso) &&
                !string.Equals(steuer.LieferlandIso2, lieferlandIso, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The preset's own country wins, then the resolved delivery country, and an empty
            // string only when both are missing.
            var land = steuer.LieferlandIso2 ?? lieferlandIso ?? string.Empty;
            var bestellText = steuer.BestellNummer is not null ? $"Webshop-Bestellung {steuer.BestellNummer}" : "Webshop-Bestellung";

            // Matches the type strings exactly and case-sensitively.
            switch (steuer.Steuerart)
            {
                case "Oss":
                {
                    // Takes the rate calculated at checkout as is, for example 21 for a 21 %
                    // preset, without consulting the OSS rules.
                    var ust = (double)steuer.SatzProzent;
                    return CreateResult(
                        taxCase: TaxCase.EuB2C,
                        taxProfile: TaxProfileCode.EuB2C,
                        ruleCode: "EU_OSS",
                        mwStSatz: ust,
                        isTaxFree: false,
                        pdfTaxNote: $"zzgl. MwSt. {ust:0.##} %",
                        developerReason: $"{bestellText}: Fernverkauf an einen Privatkunden in {land} – Steuer des " +
                                         $"Lieferlands ({ust:0.##} %), wie in der Kasse berechnet (OSS, §3c UStG).",
                        ctx: ctx,
                        placeOfSupply: land,
                        destination: land,
                        reportingRoute: ReportingRoute.OssUnion,
                        legalBasis: "§3c UStG");
                }
                // Trusts the VAT ID check done at checkout and sets neither the reverse-charge nor
                // the proof flags.
                case "Innergemeinschaftlich":
                {
                    return CreateResult(
                        taxCase: TaxCase.EuB2BIntraCommunitySupply,
                        taxProfile: TaxProfileCode.EuB2B,
                        ruleCode: "EU_IGL",
                        mwStSatz: 0.0,
                        isTaxFree: true,
                        pdfTaxNote: "Steuerfreie innergemeinschaftliche Lieferung gemäß §4 Nr. 1b i. V. m. §6a UStG.",
                        developerReason: $"{bestellText}: Unternehmen in {land}, USt-IdNr. in der Kasse per VIES geprüft – " +
                                         "steuerfreie innergemeinschaftliche Lieferung.",
                        ctx: ctx,
                        destination: land);
                }
                case "Ausfuhr":
                {
                    return CreateResult(
                        taxCase: TaxCase.ThirdCountryExport,
                        taxProfile: TaxProfileCode.ThirdCountryExport,
                        ruleCode: "EXPORT",
                        mwStSatz: 0.0,
                        isTaxFree: true,
                        pdfTaxNote: "Steuerfreie Ausfuhrlieferung.",
                        developerReason: $"{bestellText}: Lieferung nach {land} – steuerfreie Ausfuhr, wie in der Kasse berechnet.",
                        ctx: ctx,
                        destination: land);
                }
                default:
                    // An unknown type is ignored, and the normal chain continues as if no preset
                    // existed.
                    return null;
            }
        }

        /// <summary>Hinweis zur Firmen-Sonderregel bei aktivem OSS und einem Kunden,
        /// der nicht als Unternehmer erkannt ist; sonst leer.</summary>
        private static string? SonderregelOssHinweis(VatContext ctx, string lieferlandIso)
        {
            // Returns an empty string rather than null when OSS is inactive, so no hint is shown.
            if (!ctx.OssAktiv) return string.Empty;

            // Only a customer classified as a business suppresses the hint. Private and
            // undetermined customers both get it.
            bool istUnternehmer = ResolveKundeIstUnternehmer(ctx) == true;
            if (istUnternehmer) return string.Empty;

            return $"Hinweis: Lieferung an einen Privatkunden in {lieferlandIso}. " +
                   "Die Firmen-Sonderregel weist den Umsatz als steuerfreie innergemeinschaftliche " +
                   "Lieferung aus. Bei einem Fernverkauf nach §3c UStG kann stattdessen " +
                   "ausländische Umsatzsteuer anfallen – bitte fachlich prüfen.";
        }

        /// <summary>Erzeugt ein Ergebnis, das eine manuelle Steuerprüfung verlangt.</summary>
        private static TaxDecisionResult ManualCheck(
            VatContext ctx,
            double mwStSatz,
            string warningCode,
            string userWarning,
            string developerReason,
            bool requiresVatId = false,
            bool requiresExportProof = false,
            bool requiresIntraCommunityProof = false,
            OssEvaluation? oss = null)
        {
            // Every manual check has the same case, profile and rule code. Because a warning code
            // is always passed, it always carries exactly one blocking warning that needs
            // confirmation, a TaxReviewRequired status, and the user text as review reason.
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
                decisionStatus: TaxDecisionStatus.TaxReviewRequired,
                reviewReason: userWarning);
        }

        /// <summary>
        /// Builds every detailed result. Values from an OSS evaluation override explicit arguments,
        /// and explicit arguments override the defaults derived from the tax case. Most optional
        /// arguments default to empty strings or false.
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
            VatContext? ctx = null,
            OssEvaluation? oss = null,
            string placeOfSupply = "",
            string destination = "",
            ReportingRoute? reportingRoute = null,
            string legalBasis = "",
            TaxDecisionStatus? decisionStatus = null,
            string reviewReason = "")
        {
            // Creates at most one warning, and only when a warning code is given. Confirmation is
            // required when any review or proof flag is set, for example requiresExportProof
            // alone.
            var warnings = !string.IsNullOrWhiteSpace(warningCode)
                ? new List<TaxWarning>
                {
                    new()
                    {
                        Code = warningCode,
                        Message = userWarning,
                        BlocksDocumentGeneration = blocksDocumentGeneration,
                        RequiresUserConfirmation = requiresManualReview || requiresExportProof || requiresVatId || requiresIntraCommunityProof
                    }
                }
                : new List<TaxWarning>();

            // Default treatment, liability and route for the tax case. These are used only where
            // the OSS evaluation gives Unknown or nothing.
            var (vatTreatment, taxLiability, fallbackReportingRoute) = AbleiteErgebnisse(taxCase);
            // Order of precedence: the OSS route unless it is Unknown, then the explicit route,
            // then the derived default. For example, the webshop OSS preset passes OssUnion, which
            // replaces the GermanDomesticVat default of EuB2C.
            var effectiveReportingRoute = oss?.ReportingRoute is not null && oss.ReportingRoute != ReportingRoute.Unknown
                ? oss.ReportingRoute
                : reportingRoute ?? fallbackReportingRoute;
            // An empty OSS place of supply falls back to the argument, which may itself be empty,
            // as in the webshop intra-community result.
            var placeOfSupplyCountry = !string.IsNullOrEmpty(oss?.PlaceOfSupplyCountry) ? oss!.PlaceOfSupplyCountry : placeOfSupply;
            // The last fallback normalises the raw LieferlandIso2 from the context rather than the
            // resolved country. A plain-text or three-letter value there therefore gives an empty
            // destination.
            var destinationCountry = !string.IsNullOrEmpty(oss?.DestinationCountry) ? oss!.DestinationCountry
                : !string.IsNullOrEmpty(destination) ? destination
                : NormalisiereIso(ctx?.LieferlandIso2);

            // Confidence is 0 and IsHeuristic is true exactly when manual review is requested. The
            // rule version falls back to the version valid on the tax point date. The status is
            // explicit if given, otherwise TaxReviewRequired or AutomaticApproved depending on the
            // review flag.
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
                Confidence = requiresManualReview ? 0.0 : 1.0,
                IsHeuristic = requiresManualReview,
                PlaceOfSupplyCountry = placeOfSupplyCountry,
                DestinationCountry = destinationCountry,
                DispatchCountry = !string.IsNullOrEmpty(oss?.DispatchCountry)
                    ? oss!.DispatchCountry
                    : NormalisiereIso(ctx?.VersandStartLandIso2),
                VatTreatment = oss?.VatTreatment is not null && oss.VatTreatment != VatTreatment.Unknown
                    ? oss.VatTreatment
                    : vatTreatment,
                TaxLiability = oss?.TaxLiability is not null && oss.TaxLiability != TaxLiability.Unknown
                    ? oss.TaxLiability
                    : taxLiability,
                ReportingRoute = effectiveReportingRoute,
                SpecialScheme = oss?.SpecialScheme ?? SpecialVatScheme.None,
                OssSupplyType = oss?.SupplyType ?? OssSupplyType.Unknown,
                ThresholdRelevant = oss?.ThresholdRelevant ?? false,
                ThresholdStatus = oss?.ThresholdStatus ?? OssThresholdStatus.Unknown,
                ThresholdValueBefore = oss?.ThresholdValueBefore ?? decimal.Zero,
                ThresholdValueAfter = oss?.ThresholdValueAfter ?? decimal.Zero,
                AppliedVatCategory = oss?.Category ?? ctx?.ProduktSteuerkategorie ?? ProductVatCategory.Unclassified,
                AppliedVatRateType = oss?.RateType ?? VatRateType.Unknown,
                VatRuleId = oss?.VatRuleId,
                TaxPointDate = ctx?.TaxPointDate,
                LegalBasisCode = !string.IsNullOrEmpty(oss?.LegalBasisCode) ? oss!.LegalBasisCode : legalBasis,
                RuleVersion = !string.IsNullOrEmpty(oss?.RuleVersion)
                    ? oss!.RuleVersion
                    : ctx?.TaxPointDate is null
                        ? string.Empty
                        : TaxRuleVersion.GueltigAm(ctx.TaxPointDate.Value)?.Code ?? string.Empty,
                DecisionStatus = decisionStatus is not null
                    ? decisionStatus.Value
                    : requiresManualReview
                        ? TaxDecisionStatus.TaxReviewRequired
                        : TaxDecisionStatus.AutomaticApproved,
                ReviewReason = !string.IsNullOrEmpty(reviewReason)
                    ? reviewReason
                    : oss?.ReviewReason ?? string.Empty,
                OssRegistrationId = oss?.OssRegistrationId
            };
        }

        /// <summary>
        /// Maps each tax case to treatment, liability and reporting route. CreateResult uses these
        /// only as defaults that OSS values can override.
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
                // Private-customer EU sales default to German domestic VAT. The OSS routes come
                // from the evaluation or from explicit arguments.
                case TaxCase.EuB2C:
                    return (VatTreatment.Taxable, TaxLiability.Supplier, ReportingRoute.GermanDomesticVat);
                // Exports have no VAT liability on either side, while intra-community supplies
                // shift liability to the customer.
                case TaxCase.ThirdCountryExport:
                    return (VatTreatment.ExemptWithCredit, TaxLiability.None, ReportingRoute.Export);
                case TaxCase.ReverseChargeService:
                    return (VatTreatment.NotTaxable, TaxLiability.Customer, ReportingRoute.ReverseCharge);
                case TaxCase.SmallBusiness:
                    return (VatTreatment.SmallBusinessNoVat, TaxLiability.None, ReportingRoute.GermanDomesticVat);
                case TaxCase.ManualCheckRequired:
                    return (VatTreatment.Unknown, TaxLiability.Unknown, ReportingRoute.ManualReview);
                // Unlisted cases get Unknown in all three parts.
                default:
                    return (VatTreatment.Unknown, TaxLiability.Unknown, ReportingRoute.Unknown);
            }
        }

        /// <summary>
        /// Accepts only codes of exactly two letters after trimming. For example, " at " gives
        /// "AT", while "AUT" and null give an empty string.
        /// </summary>
        private static string NormalisiereIso(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var t = value.Trim();
            return t.Length == 2 ? t.ToUpperInvariant() : string.Empty;
        }

        /// <summary>
        /// All three domestic cases share the DomesticGermany profile, and unlisted cases get
        /// Unknown.
        /// </summary>
        private static TaxProfileCode ToTaxProfile(TaxCase taxCase) => taxCase switch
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
            _ => TaxProfileCode.Unknown,
        };

        /// <summary>
        /// Tax-free cases return 0. ManualCheckRequired and every other case keep the fallback rate
        /// passed in.
        /// </summary>
        private static double ResolveManualRate(TaxCase taxCase, double fallbackRate) => taxCase switch
        {
            TaxCase.ThirdCountryExport => 0.0,
            TaxCase.EuB2BIntraCommunitySupply => 0.0,
            TaxCase.ReverseChargeService => 0.0,
            TaxCase.SmallBusiness => 0.0,
            TaxCase.ManualCheckRequired => fallbackRate,
            _ => fallbackRate,
        };

        /// <summary>
        /// Exactly the four 0 % cases count as tax free. Domestic, EU private-customer and manual
        /// cases do not.
        /// </summary>
        private static bool IsTaxFreeCase(TaxCase taxCase) => taxCase switch
        {
            TaxCase.EuB2BIntraCommunitySupply => true,
            TaxCase.ThirdCountryExport => true,
            TaxCase.ReverseChargeService => true,
            TaxCase.SmallBusiness => true,
            _ => false,
        };

        /// <summary>
        /// Manual checks get no document note. Cases without a specific note show the rate, for
        /// example "zzgl. MwSt. 19 %" for 19.0.
        /// </summary>
        private static string ResolveManualPdfNote(TaxCase taxCase, double mwStSatz, bool exportManual) => taxCase switch
        {
            TaxCase.ThirdCountryExport => exportManual ? "Steuerfreie Ausfuhrlieferung gemäß §6 UStG." : "Steuerfreie Ausfuhrlieferung.",
            TaxCase.EuB2BIntraCommunitySupply => "Steuerfreie innergemeinschaftliche Lieferung.",
            TaxCase.ReverseChargeService => "Steuerschuldnerschaft des Leistungsempfängers / Reverse Charge.",
            TaxCase.SmallBusiness => "Gemäß §19 UStG wird keine Umsatzsteuer berechnet.",
            TaxCase.ManualCheckRequired => string.Empty,
            _ => $"zzgl. MwSt. {mwStSatz:0.##} %",
        };

        /// <summary>
        /// Tests in order: the explicit flag, business words in KundenTyp, private words in
        /// KundenTyp, a salutation of exactly "Firma", a VAT ID, then a personal salutation. The
        /// first hit decides. For example, salutation "Frau" with a VAT ID gives true, because the
        /// ID test comes first.
        /// </summary>
        private static bool? ResolveKundeIstUnternehmer(VatContext ctx)
        {
            if (ctx.KundeIstUnternehmer.HasValue) return ctx.KundeIstUnternehmer.Value;

            if (ContainsAny(ctx.KundenTyp, "firma", "geschäftskunde", "geschaeftskunde", "unternehmen", "unternehmer", "business"))
                return true;
            if (ContainsAny(ctx.KundenTyp, "privat", "privatkunde", "verbraucher", "consumer"))
                return false;

            if (string.Equals(ctx.KundeAnrede?.Trim(), "Firma", StringComparison.OrdinalIgnoreCase))
                return true;

            if (HatUstId(ctx.KundeUstIdNr))
                return true;

            if (ContainsAny(ctx.KundeAnrede, "herr", "frau", "privat"))
                return false;

            return null;
        }

        /// <summary>
        /// Case-insensitive substring match, so "Privatkunde" also matches "privat". A null or
        /// blank value never matches.
        /// </summary>
        private static bool ContainsAny(string? value, params string[] tokens)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            return tokens.Any(t => value.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Checks only for at least four non-blank characters after trimming. For example, "DE1" is
        /// rejected and "DE12" is accepted; the format is not validated.
        /// </summary>
        private static bool HatUstId(string? ustId)
            => !string.IsNullOrWhiteSpace(ustId) && ustId!.Trim().Length >= 4;

        /// <summary>
        /// Also matches mixed descriptions such as "Ware + Dienstleistung". That is why callers
        /// test IstMischfall before or alongside this.
        /// </summary>
        private static bool IstDienstleistung(VatContext ctx)
            => ContainsAny(ctx.LeistungsArt, "dienst", "service", "leistung");

        private static bool IstMischfall(VatContext ctx)
            => ContainsAny(ctx.LeistungsArt, "misch", "mixed", "ware + dienst", "goods + service");

        /// <summary>
        /// An empty or blank LeistungsArt counts as goods, so contexts without a description follow
        /// the goods paths.
        /// </summary>
        private static bool IstWare(VatContext ctx)
            => string.IsNullOrWhiteSpace(ctx.LeistungsArt) ||
               ContainsAny(ctx.LeistungsArt, "ware", "produkt", "goods");

        /// <summary>
        /// Ignores zero and negative rates, rounds the rest to two decimals and de-duplicates them.
        /// For example, [7, 7, 0] gives {7} and returns 7, [7, 19] returns 19, and [0] or an empty
        /// list returns 19.
        /// </summary>
        private static double ErmittleStandardOderErmaessigt(VatContext ctx)
        {
            if (ctx.ProduktSteuersaetze != null && ctx.ProduktSteuersaetze.Count > 0)
            {
                var eindeutig = ctx.ProduktSteuersaetze
                                    .Where(s => s > 0)
                                    .Select(s => Math.Round(s, 2))
                                    .Distinct()
                                    .ToList();

                if (eindeutig.Count == 1 && Math.Abs(eindeutig[0] - ErmaessigterSatz) < 0.01)
                    return ErmaessigterSatz;
            }

            return StandardSatz;
        }

        /// <summary>
        /// The ISO field wins, normalised by ResolveIso. Otherwise the plain-text customer country
        /// is looked up, and the result is an empty string when neither resolves.
        /// </summary>
        private static string ResolveLieferlandIso(VatContext ctx)
        {
            if (!string.IsNullOrWhiteSpace(ctx.LieferlandIso2))
                return ResolveIso(ctx.LieferlandIso2);

            if (!string.IsNullOrWhiteSpace(ctx.KundeLandKlartext) &&
                CountryLookup.TryGetCode(ctx.KundeLandKlartext!, out var iso))
            {
                return iso.ToUpperInvariant();
            }

            return string.Empty;
        }

        private static string ResolveKundeLandIso(VatContext ctx)
        {
            if (!string.IsNullOrWhiteSpace(ctx.KundeLandKlartext) &&
                CountryLookup.TryGetCode(ctx.KundeLandKlartext!, out var iso))
            {
                return iso.ToUpperInvariant();
            }

            return string.Empty;
        }

        /// <summary>
        /// Same order as the delivery country, but never empty because of the default below.
        /// </summary>
        private static string ResolveFirmaLandIso(VatContext ctx)
        {
            if (!string.IsNullOrWhiteSpace(ctx.FirmaLandIso2))
                return ResolveIso(ctx.FirmaLandIso2);

            if (!string.IsNullOrWhiteSpace(ctx.FirmaLandKlartext) &&
                CountryLookup.TryGetCode(ctx.FirmaLandKlartext!, out var iso))
            {
                return iso.ToUpperInvariant();
            }

            // Used when neither a code nor a resolvable plain-text company country is set.
            return "DE"; // Default
        }

        /// <summary>
        /// Two-character input is only upper-cased. Longer input is looked up, and if the lookup
        /// fails it is returned upper-cased as is, so a value like "XYZ" stays "XYZ" and later
        /// counts as a third country.
        /// </summary>
        private static string ResolveIso(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            var trimmed = value.Trim();
            if (trimmed.Length == 2)
                return trimmed.ToUpperInvariant();
            if (!CountryLookup.TryGetCode(trimmed, out var iso) || string.IsNullOrWhiteSpace(iso))
                return trimmed.ToUpperInvariant();
            return iso.ToUpperInvariant();
        }
    }
}
