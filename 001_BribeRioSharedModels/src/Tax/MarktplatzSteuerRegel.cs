using System;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Von einem Marktplatz gemeldete Steuerangaben eines Verkaufs.
    /// </summary>
    public sealed class MarktplatzSteuerInfo
    {
        /// <summary>
        /// Name used in every Hinweis text; the default applies when the source does not say.
        /// </summary>
        public string Marktplatz { get; init; } = "eBay";

        /// <summary>Bestell- bzw. Transaktionsreferenz, damit der Nachweis zuordenbar bleibt.</summary>
        public string? BestellReferenz { get; init; }

        /// <summary>Hat der Marktplatz die Steuer einbehalten und abgefuehrt?</summary>
        public bool CollectAndRemit { get; init; }

        /// <summary>
        /// EinfuhrUmsatzsteuer takes it out of Union-OSS; Unknown with CollectAndRemit forces a
        /// review.
        /// </summary>
        public MarktplatzSteuerArt SteuerArt { get; init; }

        /// <summary>Vom Marktplatz gemeldeter Einbehaltbetrag.</summary>
        public decimal EinbehalteneSteuer { get; init; }

        /// <summary>
        /// Used only in the mismatch text, where a missing value is shown as EUR.
        /// </summary>
        public string? Waehrung { get; init; }

        /// <summary>Steuerreferenz des Marktplatzes.</summary>
        public string? SteuerReferenz { get; init; }

        /// <summary>Lieferland nach Marktplatzangabe (ISO 3166-1 alpha-2).</summary>
        public string? LieferLandIso2 { get; init; }

        /// <summary>Postleitzahl der Lieferadresse nach Marktplatzangabe.</summary>
        public string? LieferPlz { get; init; }

        /// <summary>Artikelstandort nach Marktplatzangabe (ISO 3166-1 alpha-2).</summary>
        public string? ArtikelStandortIso2 { get; init; }

        /// <summary>Marktplatzangaben widersprechen sich; Klassifikation erst nach Review entscheiden.</summary>
        public bool AngabenWiderspruechlich { get; init; }
    }

    /// <summary>Ergebnis der Marktplatzsteuer-Bewertung.</summary>
    public sealed class MarktplatzSteuerBewertung
    {
        /// <summary>
        /// Unknown means the role could not be decided and the sale is kept out of the own OSS
        /// return until it is reviewed.
        /// </summary>
        public MarketplaceRole Rolle { get; init; }

        /// <summary>Gehoert der Umsatz in die eigene OSS-Meldung?</summary>
        public bool GehoertInEigeneOssMeldung { get; init; }

        /// <summary>Der Fall muss vor Freigabe fachlich geprueft werden.</summary>
        public bool RequiresReview { get; init; }

        /// <summary>Differenz zwischen Marktplatz-Angabe und eigener Berechnung, falls beide vorliegen.</summary>
        public decimal? Abweichung { get; init; }

        /// <summary>Stabiler Code des Bewertungsergebnisses.</summary>
        public string Code { get; init; } = string.Empty;

        /// <summary>Nachvollziehbarer Hinweis fuer Audit.</summary>
        public string Hinweis { get; init; } = string.Empty;
    }

    public static class MarktplatzSteuerRegel
    {
        /// <summary>Rundungs-Toleranz beim Abgleich zweier Steuerbetraege.</summary>
        public const decimal Toleranz = 0.02m;

        /// <summary>
        /// Bewertet Marktplatzangaben gegen die eigene Steuerberechnung.
        ///
        /// Reihenfolge ist wichtig: eine widerspruechliche Angabe kippt nie in die Eigenberechnung zurueck.
        /// Einfuhrumsatzsteuer liegt ausserhalb der Union-OSS-Meldung.
        /// </summary>
        public static MarktplatzSteuerBewertung Bewerte(
            MarktplatzSteuerInfo? info,
            decimal? eigeneBerechneteSteuer = null)
        {
            if (info == null)
            {
                return new MarktplatzSteuerBewertung
                {
                    Rolle = MarketplaceRole.SellerIsSupplier,
                    GehoertInEigeneOssMeldung = true,
                    Code = "MARKETPLACE_NONE",
                    Hinweis = string.Empty
                };
            }

            // Checked first, so inconsistent data never reaches the collect-and-remit branches
            // below.
            if (info.AngabenWiderspruechlich)
            {
                return Pruefung(
                    "OSS_MARKETPLACE_DATA_INCONSISTENT",
                    $"{info.Marktplatz} meldet einbehaltene Steuer, liefert dazu aber keine auswertbaren Steuerangaben. " +
                    "Die steuerliche Rolle des Marktplatzes ist damit nicht bestimmbar.");
            }

            // Einfuhr: eigener Steuerfall (IOSS / §18k UStG), nicht Union-OSS.
            if (info.SteuerArt == MarktplatzSteuerArt.EinfuhrUmsatzsteuer)
            {
                return new MarktplatzSteuerBewertung
                {
                    Rolle = MarketplaceRole.MarketplaceDeemedSupplier,
                    GehoertInEigeneOssMeldung = false,
                    RequiresReview = true,
                    Code = "OSS_MARKETPLACE_IMPORT_VAT",
                    Hinweis = $"{info.Marktplatz} hat Einfuhrumsatzsteuer einbehalten. Das betrifft das Import-One-Stop-Shop-Verfahren " +
                              "(§18k UStG) und gehoert ausdruecklich NICHT in die Union-OSS-Meldung."
                };
            }

            // No collection or a zero or negative amount counts as the seller supplying; only the
            // Unknown type with collection set still needs review.
            if (!info.CollectAndRemit || info.EinbehalteneSteuer <= 0m)
            {
                // Unklar ob Lieferer oder Fiktivlieferant -> nie still als Nicht-OSS behandeln.
                if (info.SteuerArt == MarktplatzSteuerArt.Unbekannt && info.CollectAndRemit)
                {
                    return Pruefung(
                        "OSS_MARKETPLACE_ROLE_UNKNOWN",
                        $"{info.Marktplatz} meldet einen Steuereinbehalt, dessen Art nicht bestimmbar ist. " +
                        "Die steuerliche Rolle muss fachlich geklaert werden.");
                }

                return new MarktplatzSteuerBewertung
                {
                    Rolle = MarketplaceRole.SellerIsSupplier,
                    GehoertInEigeneOssMeldung = true,
                    Code = "MARKETPLACE_SELLER_IS_SUPPLIER",
                    Hinweis = string.Empty
                };
            }

            // Positive means the marketplace kept more than the own calculation: 19.05 kept
            // against 19.00 computed gives 0.05.
            decimal? abweichung = eigeneBerechneteSteuer.HasValue
                ? Math.Round(info.EinbehalteneSteuer - eigeneBerechneteSteuer.Value, 2, MidpointRounding.AwayFromZero)
                : null;

            // Up to 0.02 in either direction is treated as rounding; 0.03 raises a mismatch.
            // Without an own figure this check is skipped.
            if (abweichung.HasValue && Math.Abs(abweichung.Value) > Toleranz)
            {
                return new MarktplatzSteuerBewertung
                {
                    Rolle = MarketplaceRole.MarketplaceDeemedSupplier,
                    GehoertInEigeneOssMeldung = false,
                    RequiresReview = true,
                    Abweichung = abweichung,
                    Code = "OSS_MARKETPLACE_VAT_MISMATCH",
                    Hinweis = $"{info.Marktplatz} hat {info.EinbehalteneSteuer:N2} {info.Waehrung ?? "EUR"} " +
                              $"Umsatzsteuer einbehalten, BribeRio errechnet {eigeneBerechneteSteuer!.Value:N2}. " +
                              $"Abweichung {abweichung.Value:N2}. Bitte pruefen, welche Angabe zutrifft."
                };
            }

            // Even a matching deemed-supplier case needs review before it is released.
            return new MarktplatzSteuerBewertung
            {
                Rolle = MarketplaceRole.MarketplaceDeemedSupplier,
                GehoertInEigeneOssMeldung = false,
                RequiresReview = true,
                Abweichung = abweichung,
                Code = "OSS_MARKETPLACE_DEEMED_SUPPLIER",
                Hinweis = $"{info.Marktplatz} gilt fuer diesen Umsatz als fiktiver Lieferer (§3 Abs. 3a UStG) und hat die " +
                          "Umsatzsteuer einbehalten. Der Umsatz gehoert nicht in die eigene OSS-Meldung; die Abgrenzung ist fachlich zu bestaetigen."
            };
        }

        /// <summary>
        /// Shared result for cases where the role cannot be decided; it keeps the sale out of the
        /// own OSS return.
        /// </summary>
        private static MarktplatzSteuerBewertung Pruefung(string code, string hinweis) =>
            new()
            {
                Rolle = MarketplaceRole.Unknown,
                GehoertInEigeneOssMeldung = false,
                RequiresReview = true,
                Code = code,
                Hinweis = hinweis
            };
    }
}
