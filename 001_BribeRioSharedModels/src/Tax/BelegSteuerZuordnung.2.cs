/*
 * Maps a document's tax decision to an SKR04 revenue account for the DATEV export. Ermittle first
 * asks AusSnapshot to translate the snapshot's ReportingRoute. If there is no snapshot, or the
 * route is not handled, it falls back to the legacy rule based on the VAT rate and delivery
 * country. ErmittleAusRegelcode turns a rule-code string into a route through RouteAusRegelcode,
 * wraps it in a minimal snapshot and hands it to Ermittle. Unknown codes go straight to the legacy
 * rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Among the results built in this file, Sachkonto is null exactly when PruefungErforderlich is
    /// true. Only the OSS, destination-country, reverse-charge, marketplace and manual-review
    /// routes leave the account open.
    /// </summary>
    public sealed class BelegSteuerZuordnungErgebnis
    {
        /// <summary>Innergemeinschaftliche Lieferung (§4 Nr. 1b iVm §6a UStG).</summary>
        public bool IstInnergemeinschaftlich { get; init; }

        /// <summary>Ausfuhrlieferung (§4 Nr. 1a iVm §6 UStG).</summary>
        public bool IstAusfuhr { get; init; }

        /// <summary>SKR04-Erloeskonto. Null bei ungeklaerter Zuordnung.</summary>
        public string? Sachkonto { get; init; }

        public bool PruefungErforderlich { get; init; }
        /// <summary>
        /// A stable code naming why no account was chosen. It stays empty on every path that yields
        /// an account.
        /// </summary>
        public string HinweisCode { get; init; } = string.Empty;
        public string Hinweis { get; init; } = string.Empty;
        /// <summary>
        /// Shows which path produced the result. Snapshot results start with "Steuer-Snapshot" and
        /// fallback results with "Altverhalten".
        /// </summary>
        public string Grundlage { get; init; } = string.Empty;
    }

    public static class BelegSteuerZuordnung
    {
        /// <summary>Hinweiscode, wenn fuer einen Umsatz kein Erloeskonto gebildet wird.</summary>
        public const string UnresolvedOssKonto = "UNRESOLVED_SKR04_OSS_ACCOUNT";

        // SKR04-Erloeskonten.
        public const string KontoErloese19 = "4400";
        /// <summary>
        /// The two accounts below are also returned by the snapshot routes IntraCommunitySupply and
        /// Export, not only by the fallback.
        /// </summary>
        public const string KontoInnergemeinschaftlich = "4125";
        public const string KontoAusfuhr = "4120";

        /// <summary>
        /// Ermittelt die Steuerzuordnung eines Belegs fuer den DATEV-Export.
        ///
        /// Grundsatz: ist ein Steuer-Snapshot vorhanden, entscheidet AUSSCHLIESSLICH dieser.
        /// Der Export rechnet nichts um und trifft keine steuerliche Ersatzentscheidung.
        /// Die alte Logik (Satz 0 & Nicht-EU-Land -> Ausfuhr, Satz 0 & EU -> innergemeinschaftlich,
        /// sonst 4400) bleibt nur fuer aeltere Daten ohne Snapshot als Rueckfall erhalten.
        /// </summary>
        public static BelegSteuerZuordnungErgebnis Ermittle(
            DocumentTaxSnapshot? snapshot,
            decimal ustProzent,
            string? lieferlandIso,
            IReadOnlyCollection<string> euCodes)
        {
            // A snapshot whose route AusSnapshot does not handle returns null and falls through to
            // the legacy rule. In that case the method uses the ustProzent argument, not the
            // snapshot's MwStSatz.
            if (snapshot != null)
            {
                var ausSnapshot = AusSnapshot(snapshot);
                if (ausSnapshot != null)
                    return ausSnapshot;
            }

            // Rueckfall fuer Daten ohne Snapshot (Altbestand). Bewusst unveraenderte Bestandslogik.
            if (ustProzent == 0)
            {
                // A null or blank country is compared as an empty string. It therefore counts as
                // non-EU, giving export, unless euCodes contains an empty entry.
                var land = (lieferlandIso ?? string.Empty).Trim();
                // The comparison ignores case, so "fr" matches "FR". A null euCodes makes the `?.`
                // chain yield null, and `== true` then treats every country as non-EU.
                bool istEuLand = euCodes?.Any(c => c.Equals(land, StringComparison.OrdinalIgnoreCase)) == true;

                // Example: rate 0 and country "CH" not in euCodes gives IstAusfuhr with account
                // 4120.
                if (!istEuLand)
                {
                    return new BelegSteuerZuordnungErgebnis
                    {
                        IstAusfuhr = true,
                        Sachkonto = KontoAusfuhr,
                        Grundlage = "Altverhalten: 0 % und Nicht-EU-Lieferland."
                    };
                }

                // Example: rate 0, country " fr " trimmed to "fr", and "FR" in euCodes gives
                // IstInnergemeinschaftlich with account 4125.
                return new BelegSteuerZuordnungErgebnis
                {
                    IstInnergemeinschaftlich = true,
                    Sachkonto = KontoInnergemeinschaftlich,
                    Grundlage = "Altverhalten: 0 % und EU-Lieferland."
                };
            }

            // Any non-zero rate ends here, so 7 maps to 4400 just like 19.
            return new BelegSteuerZuordnungErgebnis
            {
                Sachkonto = KontoErloese19,
                Grundlage = "Altverhalten: Steuersatz > 0 %."
            };
        }

        /// <summary>
        /// Leitet die Steuerzuordnung aus einem Regelcode ab.
        ///
        /// Diese Funktion rechnet keine Steuer neu; sie wertet nur den Regelcode bzw. das
        /// Leistungsort-Land aus. Fuer OSS-Erloese wird bewusst KEIN Default-Konto gebildet;
        /// der Beleg wird als ungeklaert markiert.
        /// </summary>
        public static BelegSteuerZuordnungErgebnis ErmittleAusRegelcode(
            string? vatRuleCode,
            decimal ustProzent,
            string? lieferlandIso,
            IReadOnlyCollection<string> euCodes,
            string? leistungsortIso = null)
        {
            // Returns null for a null, blank or unrecognised code, which sends the call to the
            // legacy rule with no snapshot.
            var route = RouteAusRegelcode(vatRuleCode);
            if (route == null)
                return Ermittle(null, ustProzent, lieferlandIso, euCodes);

            // Only three fields are set. The place of supply prefers leistungsortIso and uses the
            // delivery country only when it is null.
            var snapshot = new DocumentTaxSnapshot
            {
                ReportingRoute = route.Value,
                PlaceOfSupplyCountry = leistungsortIso ?? lieferlandIso,
                MwStSatz = (double)ustProzent
            };
            // Every route RouteAusRegelcode can return is handled by AusSnapshot, so for a
            // recognised code the legacy rule is never reached. Here ustProzent only ends up in
            // MwStSatz.
            return Ermittle(snapshot, ustProzent, lieferlandIso, euCodes);
        }

        /// <summary>
        /// Trims and upper-cases invariantly, so " eu_rc " matches. EU_IGL and EU_RC both become
        /// IntraCommunitySupply, and both export codes become Export.
        /// </summary>
        public static ReportingRoute? RouteAusRegelcode(string? vatRuleCode)
        {
            if (string.IsNullOrWhiteSpace(vatRuleCode))
                return null;

            return vatRuleCode.Trim().ToUpperInvariant() switch
            {
                "EU_OSS" => ReportingRoute.OssUnion,
                "EU_DEST_NATIONAL" => ReportingRoute.DestinationCountryNationalVat,
                "EU_IGL" => ReportingRoute.IntraCommunitySupply,
                "EU_RC" => ReportingRoute.IntraCommunitySupply,
                "RC_SERVICE" => ReportingRoute.ReverseCharge,
                "EXPORT" or "EXPORT_MANUAL" => ReportingRoute.Export,
                "MANUAL_CHECK" => ReportingRoute.ManualReview,
                _ => null
            };
        }

        /// <summary>
        /// Reads only ReportingRoute, PlaceOfSupplyCountry, RuleVersion and ReviewReason. OssUnion
        /// and DestinationCountryNationalVat share the UnresolvedOssKonto code. ManualReview
        /// appends ReviewReason only when it is not blank. Any other route returns null.
        /// </summary>
        private static BelegSteuerZuordnungErgebnis? AusSnapshot(DocumentTaxSnapshot s) => s.ReportingRoute switch
        {
            ReportingRoute.OssUnion => new BelegSteuerZuordnungErgebnis
            {
                IstInnergemeinschaftlich = false,
                IstAusfuhr = false,
                Sachkonto = null, // bewusst kein Default-Erloeskonto
                PruefungErforderlich = true,
                HinweisCode = UnresolvedOssKonto,
                Hinweis =
                    $"Umsatz mit Leistungsort {s.PlaceOfSupplyCountry ?? "im Ausland"} (Union-OSS). " +
                    "Fuer OSS-Erloese ist in BribeRio kein SKR04-Konto hinterlegt; bitte fachlich zuordnen. " +
                    "Das Konto wird nicht geraten.",
                Grundlage = $"Steuer-Snapshot: ReportingRoute=OssUnion, Regel {s.RuleVersion}."
            },

            ReportingRoute.DestinationCountryNationalVat => new BelegSteuerZuordnungErgebnis
            {
                Sachkonto = null,
                PruefungErforderlich = true,
                HinweisCode = UnresolvedOssKonto,
                Hinweis = $"Leistungsort {s.PlaceOfSupplyCountry ?? "im Ausland"}: im Bestimmungsland zu erklaeren. " +
                          "Erloeskonto bitte fachlich zuordnen.",
                Grundlage = "Steuer-Snapshot: ReportingRoute=DestinationCountryNationalVat."
            },

            ReportingRoute.IntraCommunitySupply => new BelegSteuerZuordnungErgebnis
            {
                IstInnergemeinschaftlich = true,
                Sachkonto = KontoInnergemeinschaftlich,
                Grundlage = "Steuer-Snapshot: steuerfreie innergemeinschaftliche Lieferung."
            },

            ReportingRoute.Export => new BelegSteuerZuordnungErgebnis
            {
                IstAusfuhr = true,
                Sachkonto = KontoAusfuhr,
                Grundlage = "Steuer-Snapshot: Ausfuhrlieferung."
            },

            ReportingRoute.ReverseCharge => new BelegSteuerZuordnungErgebnis
            {
                Sachkonto = null,
                PruefungErforderlich = true,
                HinweisCode = "USTVA_REVERSE_CHARGE_ACCOUNT",
                Hinweis = "Steuerschuldnerschaft des Leistungsempfaengers. Erloeskonto bitte fachlich zuordnen.",
                Grundlage = "Steuer-Snapshot: ReverseCharge."
            },

            ReportingRoute.MarketplaceDeemedSupplier => new BelegSteuerZuordnungErgebnis
            {
                Sachkonto = null,
                PruefungErforderlich = true,
                HinweisCode = "USTVA_MARKETPLACE_DEEMED_SUPPLIER",
                Hinweis = "Der Marktplatz gilt als fiktiver Lieferer. Buchung und Meldung sind fachlich zu klaeren.",
                Grundlage = "Steuer-Snapshot: MarketplaceDeemedSupplier."
            },

            ReportingRoute.ManualReview => new BelegSteuerZuordnungErgebnis
            {
                Sachkonto = null,
                PruefungErforderlich = true,
                HinweisCode = "USTVA_TAX_REVIEW_REQUIRED",
                Hinweis = "Die Steuerentscheidung dieses Belegs ist nicht abgeschlossen" +
                          (string.IsNullOrWhiteSpace(s.ReviewReason) ? "." : $": {s.ReviewReason}"),
                Grundlage = "Steuer-Snapshot: TaxReviewRequired."
            },

            // Alle uebrigen Routen: zurueck ins Altverhalten.
            _ => null
        };
    }
}
