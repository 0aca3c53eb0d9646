using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management;
using BribeRio.SharedModels.Tax;

namespace BribeRio.SharedModels.Ebay
{
    /// <summary>
    /// Liest die vom Marktplatz einbehaltenen Steuern einer eBay-Order
    /// (EbayCollectAndRemitTaxes je Line Item) sowie Liefer- und Artikelstandort.
    /// </summary>
    public static class EbayMarktplatzSteuerLeser
    {
        /// <summary>
        /// Die Marktplatz-eigenen Steuern der Order auflisten und daraus die
        /// Steuerinfo je Bestellung machen. null, wenn keine Order uebergeben wurde.
        /// Liest nur, bucht nichts.
        /// </summary>
        public static MarktplatzSteuerInfo Lies(OrderModel order)
        {
            if (order is null)
            {
                return null;
            }

            // Alle Steuerzeilen der Order, je Zeile einmal, ohne die gleich aussehenden
            // Zeilen zweier Line Items zu verlieren.
            var alle = SammleSteuern(order).ToList();

            // Einfuhrumsatzsteuer fuehrt, wenn vorhanden, sonst die Umsatzsteuer.
            var ust = alle.Where(s => s.Art == MarktplatzSteuerArt.Umsatzsteuer).ToList();
            // Import VAT and VAT are kept apart so only one kind feeds the sum; mixing them would
            // double-count a single order.
            var eust = alle.Where(s => s.Art == MarktplatzSteuerArt.EinfuhrUmsatzsteuer).ToList();
            // The leading list decides amount, currency and reference together, so all three
            // always describe the same tax kind.
            var fuehrend = eust.Count > 0 ? eust : ust;
            // Precedence is import VAT, then VAT, then any other levy, then unknown when no tax
            // line exists at all.
            var art = eust.Count > 0 ? MarktplatzSteuerArt.EinfuhrUmsatzsteuer
                : ust.Count > 0 ? MarktplatzSteuerArt.Umsatzsteuer
                : alle.Count > 0 ? MarktplatzSteuerArt.SonstigeAbgabe
                : MarktplatzSteuerArt.Unbekannt;

            // Other levies never enter the sum; with only SonstigeAbgabe lines the amount stays 0
            // while the kind is still reported.
            var summe = fuehrend.Sum(s => s.Betrag);

            // Widerspruechlich: die Order meldet einbehaltene Steuern, aber weder
            // Umsatz- noch Einfuhrumsatzsteuer ist erkennbar.
            var aufheben = order.EbayCollectAndRemitTax
                && (art == MarktplatzSteuerArt.Unbekannt || art == MarktplatzSteuerArt.SonstigeAbgabe);

            // CollectAndRemit is also set when the order flag is false but a positive tax amount
            // was found on the line items.
            return new MarktplatzSteuerInfo
            {
                Marktplatz = "eBay",
                BestellReferenz = order.OrderId,
                CollectAndRemit = order.EbayCollectAndRemitTax || summe > 0m,
                SteuerArt = art,
                EinbehalteneSteuer = summe,
                Waehrung = fuehrend.Select(s => s.Waehrung).FirstOrDefault(w => !string.IsNullOrWhiteSpace(w)),
                SteuerReferenz = fuehrend.Select(s => s.Referenz).FirstOrDefault(r => !string.IsNullOrWhiteSpace(r)),
                LieferLandIso2 = LieferLand(order),
                LieferPlz = LieferPlz(order),
                ArtikelStandortIso2 = ArtikelStandort(order),
                AngabenWiderspruechlich = aufheben,
            };
        }

        private readonly struct SteuerZeile
        {
            public SteuerZeile(MarktplatzSteuerArt art, decimal betrag, string waehrung, string referenz)
            {
                Art = art;
                Betrag = betrag;
                Waehrung = waehrung;
                Referenz = referenz;
            }

            public MarktplatzSteuerArt Art { get; }
            public decimal Betrag { get; }
            public string Waehrung { get; }
            public string Referenz { get; }
        }

        /// <summary>
        /// Null line-item lists, null line items and null tax entries are skipped, so a partial
        /// order still yields its readable rows.
        /// </summary>
        private static IEnumerable<SteuerZeile> SammleSteuern(OrderModel order)
        {
            foreach (var li in order.LineItems ?? new List<LineItem>())
            {
                foreach (var t in li?.EbayCollectAndRemitTaxes ?? new List<EbayCollectAndRemitTax>())
                {
                    if (t is null)
                    {
                        continue;
                    }
                    yield return new SteuerZeile(
                        Uebersetze(t.TaxType),
                        ParseBetrag(t.Amount?.Value),
                        t.Amount?.Currency.ToString(),
                        t.EbayReference?.Value);
                }
            }
        }

        /// <summary>
        /// Every tax type other than VAT and IMPORT_VAT counts as another levy rather than being
        /// dropped.
        /// </summary>
        private static MarktplatzSteuerArt Uebersetze(TaxTypeEnum typ) => typ switch
        {
            TaxTypeEnum.VAT => MarktplatzSteuerArt.Umsatzsteuer,
            TaxTypeEnum.IMPORT_VAT => MarktplatzSteuerArt.EinfuhrUmsatzsteuer,
            _ => MarktplatzSteuerArt.SonstigeAbgabe,
        };

        /// <summary>
        /// Lieferland (ISO-2) aus der Versandadresse; null, wenn die Adresse zum Zuordnen fehlt.
        /// </summary>
        public static string LieferLand(OrderModel order)
        {
            var adresse = Versandadresse(order);
            // The country counts only when the address also has a postal code, a city or a first
            // address line.
            return adresse is null ? null : IsoOderNull(adresse);
        }

        /// <summary>
        /// PLZ der Versandadresse, getrimmt; null, wenn keine vorhanden ist.
        /// </summary>
        public static string LieferPlz(OrderModel order)
        {
            var adresse = Versandadresse(order);
            // The null-forgiving operators hold because the blank check already proved address and
            // postal code present.
            return string.IsNullOrWhiteSpace(adresse?.PostalCode) ? null : adresse!.PostalCode!.Trim();
        }

        /// <summary>
        /// Eindeutiger Artikel-Standort ueber alle Line Items. Mehrdeutig oder leer: null.
        /// </summary>
        public static string ArtikelStandort(OrderModel order)
        {
            if (order?.LineItems is null)
            {
                return null;
            }
            // Line items without location, or with a non-two-letter code, are ignored before
            // distinctness is judged.
            var iso = order.LineItems
                .Where(li => li?.ItemLocation is not null)
                .Select(li => IsoWennBefuellt(li!.ItemLocation.CountryCode, li.ItemLocation.PostalCode, li.ItemLocation.Location))
                .Where(c => !string.IsNullOrEmpty(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Two different countries, say DE and AT, give null rather than picking one.
            return iso.Count == 1 ? iso[0] : null;
        }

        private static ContactAddress Versandadresse(OrderModel order)
        {
            // Erste vorhandene Adresse aus ShippingStep.ShipTo.ContactAddress der
            // FulfillmentStartInstructions.
            if (order?.FulfillmentStartInstructions is not { } fsi)
            {
                return null;
            }
            // Instructions without a full ShippingStep.ShipTo.ContactAddress chain are skipped,
            // not treated as the end.
            return fsi.Select(f => f?.ShippingStep?.ShipTo?.ContactAddress).FirstOrDefault(a => a != null);
        }

        private static string IsoOderNull(ContactAddress a)
            => IsoWennBefuellt(a.CountryCode, a.PostalCode, a.City ?? a.AddressLine1);

        /// <summary>
        /// Laendercode in Grossbuchstaben, wenn PLZ oder Ort befuellt ist und der Code
        /// zweistellig ist; sonst null.
        /// </summary>
        private static string IsoWennBefuellt(CountryCodeEnum code, string plz, string ort)
        {
            if (string.IsNullOrWhiteSpace(plz) && string.IsNullOrWhiteSpace(ort))
            {
                return null;
            }
            // The enum name serves as the code; only two-letter names pass, everything else
            // becomes null.
            var wort = code.ToString();
            return wort.Length == 2 ? wort.ToUpperInvariant() : null;
        }

        private static decimal ParseBetrag(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return 0m;
            }
            s = s.Trim();
            // Ein Komma ohne Punkt gilt als Dezimaltrenner; sonst wird invariant gelesen.
            if (s.IndexOf(',') >= 0 && s.IndexOf('.') < 0)
            {
                // "12,50" becomes "12.50"; "1.234,50" keeps both signs and is read invariant as
                // is.
                s = s.Replace(",", ".");
            }
            // Unparseable amounts count as 0, so a bad value lowers the sum instead of throwing.
            return decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                       System.Globalization.CultureInfo.InvariantCulture, out var value)
                ? value
                : 0m;
        }
    }
}
