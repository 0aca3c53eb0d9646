/*
 * Builds the comma-separated filter expression for an eBay item search from an EbaySearchRequest,
 * a country and a price segment. Build appends one part per option that is set, in a fixed order.
 * BaueKategorieIds and BaueAspektFilter supply the category and aspect values separately. FuerUrl
 * percent-encodes a finished filter string so it can be placed in a copyable link.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Ebay
{
    // <summary>
    // Fasst die Suchoptionen zum <c>filter</c>-Parameter einer eBay-Suche (<c>item_summary/search</c>)
    // zusammen. Die Schreibweise folgt der eBay-Dokumentation:
    //   price:[1..500], priceCurrency:EUR, conditionIds:{3000},
    //   buyingOptions:{FIXED_PRICE|BEST_OFFER}, sellerAccountTypes:{BUSINESS},
    //   topRatedOnly:true, returnsAccepted:true, itemLocationCountry:US, excludeCategoryIds:{29792},
    //   sellers:{a|b}.
    // </summary>
    public static class EbayFilterQueryBuilder
    {
        /// <summary>
        /// Baut den Filterteil der Suchanfrage aus den Optionen der Anfrage, dem Land und dem Preissegment.
        /// </summary>
        public static string Build(EbaySearchRequest req, string land, (decimal Von, decimal Bis) segment)
        {
            // Parts are joined with commas only at the end. The price and priceCurrency parts are
            // added unconditionally, so a returned filter is never empty.
            var teile = new List<string>();

            // Positivfilter zuerst. eBay erlaubt im sellers-Filter höchstens 250 Verkäufernamen.
            if (!string.IsNullOrWhiteSpace(req.IncludeSellers))
            {
                // Sellers are split on comma or pipe, trimmed, and deduplicated without regard to
                // case, keeping the first spelling. For example, "a, B|b,,c" becomes
                // sellers:{a|B|c}.
                var namen = req.IncludeSellers.Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries)
                                              .Select(n => n.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // The limit is checked after deduplication, so repeated names do not count.
                // Exceeding it throws before anything is returned.
                if (namen.Count > 250)
                    throw new ArgumentException(
                        "eBay erlaubt höchstens 250 Verkäufer je Suchanfrage.");
                if (namen.Count > 0) teile.Add("sellers:{" + string.Join("|", namen) + "}");
            }

            // Ausgeschlossene Verkäufer, durch "|" getrennt.
            if (!string.IsNullOrWhiteSpace(req.ExcludeSellers))
            {
                // Spaces are removed and doubled commas are collapsed, then the remaining commas
                // become pipes. For example, "x, y" gives excludeSellers:{x|y}. Pipes already
                // present pass through unchanged.
                var aussehender = req.ExcludeSellers.Replace(" ", "").Replace(",,", ",");
                teile.Add("excludeSellers:{" + aussehender.Replace(",", "|") + "}");
            }

            // Preisspanne des Segments; ohne Obergrenze nur der Mindestpreis.
            var von = segment.Von.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The invariant culture keeps the decimal point as '.', so 12.5 is written "12.5"
            // rather than the German "12,5".
            var bis = segment.Bis.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // With OhnePreisobergrenze set, only the lower bound is written and Bis is ignored.
            // For example, segment (10, 50) yields price:[10] instead of price:[10..50].
            if (req.OhnePreisobergrenze)
                teile.Add("price:[" + von + "]");
            else
                teile.Add($"price:[{von}..{bis}]");
            teile.Add("priceCurrency:" + EbayMarktplatz.Waehrung(land));
            if (!string.IsNullOrWhiteSpace(req.ConditionId))
                teile.Add("conditionIds:{" + req.ConditionId + "}");

            // Kaufart und Preisvorschlag.
            var kaufarten = new List<string>();
            if (!string.IsNullOrWhiteSpace(req.BuyingOption)) kaufarten.Add(req.BuyingOption);
            // A BEST_OFFER flag is merged into the same set, without duplication. BuyingOption
            // "FIXED_PRICE" with BestOffer true gives buyingOptions:{FIXED_PRICE|BEST_OFFER}.
            // BuyingOption "BEST_OFFER" with BestOffer true gives {BEST_OFFER} only.
            if (req.BestOffer && !kaufarten.Contains("BEST_OFFER")) kaufarten.Add("BEST_OFFER");
            if (kaufarten.Count > 0) teile.Add("buyingOptions:{" + string.Join("|", kaufarten) + "}");

            if (!string.IsNullOrWhiteSpace(req.SellerType))
                teile.Add("sellerAccountTypes:{" + req.SellerType + "}");
            if (req.TopRatedOnly) teile.Add("topRatedOnly:true");
            if (req.ReturnsAccepted) teile.Add("returnsAccepted:true");
            // Artikelstandort nur, wenn nicht alle Standorte gewählt sind.
            if (!req.AlleArtikelstandorte && !string.IsNullOrWhiteSpace(land))
                teile.Add("itemLocationCountry:" + EbayMarktplatz.LandIso2(land));
            if (!string.IsNullOrWhiteSpace(req.ExcludeCategoryId))
                teile.Add("excludeCategoryIds:{" + req.ExcludeCategoryId + "}");
            if (req.FreeShipping) teile.Add("maxDeliveryCost:0");
            if (req.VersandNachDeutschland) teile.Add("deliveryCountry:DE");
            if (req.EbayPlus) teile.Add("qualifiedPrograms:{EBAY_PLUS}");

            return string.Join(",", teile);
        }

        /// <summary>
        /// Die Kategorie-ID der Anfrage, sonst ein leerer Text.
        /// </summary>
        public static string BaueKategorieIds(EbaySearchRequest req)
        {
            // A null request, a null Kategorie or HatKategorie other than true all return the
            // empty string. Otherwise the ID is trimmed.
            return req?.Kategorie?.HatKategorie == true
                ? req.Kategorie.KategorieId.Trim()
                : "";
        }

        /// <summary>
        /// Delegates to the category's own aspect filter and returns the empty string when the
        /// request or its category is null.
        /// </summary>
        public static string BaueAspektFilter(EbaySearchRequest req)
            => req?.Kategorie?.BaueAspektFilter() ?? "";

        /// <summary>
        /// Kodiert den Filter für einen kopierfähigen eBay-Angebotslink. <c>%20</c> statt <c>+</c>.
        /// </summary>
        public static string FuerUrl(string filter)
        {
            if (string.IsNullOrEmpty(filter)) return "";
            // Each encoded character grows from one to three characters, so the builder is given
            // some room beyond the input length.
            var sb = new System.Text.StringBuilder(filter.Length + 16);
            foreach (var c in filter)
            {
                // Only the listed characters are replaced by their percent-encodings; a space
                // becomes %20, not '+'. For example, "sellers:{a|b}" becomes
                // "sellers:%7Ba%7Cb%7D".
                switch (c)
                {
                    case '{': sb.Append("%7B"); break;
                    case '}': sb.Append("%7D"); break;
                    case '|': sb.Append("%7C"); break;
                    case ' ': sb.Append("%20"); break;
                    case '"': sb.Append("%22"); break;
                    case '\\': sb.Append("%5C"); break;
                    case '^': sb.Append("%5E"); break;
                    case '`': sb.Append("%60"); break;
                    case '<': sb.Append("%3C"); break;
                    case '>': sb.Append("%3E"); break;
                    // All other characters, including ':', ',', '[', ']' and '.', are copied
                    // unchanged.
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
