/*
 * Prices a shipment from a carrier's rate table and one or more parcels, and supplies a built-in
 * rate table for three carrier codes. Berechne sorts the rates, charges each parcel by its
 * volumetric or actual weight, picks the first rate whose limits fit, and sums the prices into a
 * TarifErgebnis with a German-formatted preview line. GetStandardTarife returns tables whose
 * SortOrder and prices rise together, so first-fit picks the cheapest fitting tier. An unknown
 * code yields an empty table, which Berechne reports as not found.
 */
using BribeRio.SharedModels.Versand;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.Services.Versand
{
    /// <summary>
    /// Price and billable weight are meaningful only when Gefunden is true; otherwise Preis stays
    /// null.
    /// </summary>
    public class TarifErgebnis
    {
        public bool Gefunden { get; set; }
        public decimal? Preis { get; set; }
        public decimal BerechnungsGewichtKg { get; set; }
        public string? ProduktCode { get; set; }
        public string? ProduktName { get; set; }
        public string Vorschautext { get; set; } = "";
    }

    public class CarrierTarifRechner
    {
        /// <summary>
        /// German formatting, so 4.8 renders as "4,80" in the preview.
        /// </summary>
        private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

        public TarifErgebnis Berechne(
            IEnumerable<CarrierTarifEintrag> tarife,
            IEnumerable<Paket> pakete)
        {
            // First-fit below depends on this order; rates with equal SortOrder keep their input
            // order.
            var tarifListe = tarife.OrderBy(t => t.SortOrder).ToList();
            // Parcels missing weight or any dimension are dropped silently rather than failing the
            // request.
            var paketListe = pakete
                .Where(p => p.GewichtKg.HasValue && p.LaengeCm.HasValue && p.BreiteCm.HasValue && p.HoeheCm.HasValue)
                .ToList();

            // No usable parcels or no rates gives an empty preview, unlike the explicit message
            // when a parcel fits no rate.
            if (paketListe.Count == 0 || tarifListe.Count == 0)
                return new TarifErgebnis { Gefunden = false, Vorschautext = "" };

            decimal gesamtPreis = 0;
            decimal gesamtBerechnungsgewicht = 0;
            bool hatVolumengewicht = false;
            string? lastProduktCode = null;
            string? lastProduktName = null;

            foreach (var paket in paketListe)
            {
                decimal l = paket.LaengeCm!.Value;
                decimal b = paket.BreiteCm!.Value;
                decimal h = paket.HoeheCm!.Value;
                decimal g = paket.GewichtKg!.Value;

                // Example: 40 × 30 × 20 cm gives 24000 / 5000 = 4.8 kg, so a 3 kg parcel is billed
                // at 4.8 kg.
                decimal volumengewicht = (l * b * h) / 5000m;
                decimal berechnungsgewicht = Math.Max(g, volumengewicht);
                // For the same parcel: 40 + 2 × (30 + 20) = 140 cm.
                decimal gurtmass = l + 2 * (b + h);

                // One heavier-by-volume parcel marks the whole total as volumetric in the preview.
                if (volumengewicht > g) hatVolumengewicht = true;

                gesamtBerechnungsgewicht += berechnungsgewicht;

                CarrierTarifEintrag? passenderTarif = null;
                // Dimensions are compared as given, with no reordering of length, width and
                // height; the first rate meeting all five limits wins.
                foreach (var tarif in tarifListe)
                {
                    if (berechnungsgewicht <= tarif.MaxGewichtKg &&
                        l <= tarif.MaxLaengeCm &&
                        b <= tarif.MaxBreiteCm &&
                        h <= tarif.MaxHoeheCm &&
                        gurtmass <= tarif.MaxGurtmassCm)
                    {
                        passenderTarif = tarif;
                        break;
                    }
                }

                // One unfitting parcel fails the whole shipment and discards the totals built so
                // far.
                if (passenderTarif == null)
                    return new TarifErgebnis
                    {
                        Gefunden = false,
                        Vorschautext = "Kein passender Tarif — bitte manuell eingeben"
                    };

                gesamtPreis += passenderTarif.Preis;
                // Only the last parcel's product is kept, even when earlier parcels matched
                // different rates.
                lastProduktCode = passenderTarif.ProduktCode;
                lastProduktName = passenderTarif.ProduktName;
            }

            string gewichtAnzeige = hatVolumengewicht
                ? gesamtBerechnungsgewicht.ToString("N2", De) + " kg (Vol.gew.)"
                : gesamtBerechnungsgewicht.ToString("N2", De) + " kg";

            // Several parcels show as "2× name" using that last product name.
            string produktAnzeige = paketListe.Count > 1
                ? $"{paketListe.Count}× {lastProduktName}"
                : lastProduktName ?? "";

            // With the built-in first table, the 3 kg 40 × 30 × 20 parcel fails the first two
            // tiers on weight and fits the third: "… · 4,80 kg (Vol.gew.) → 6,49 €".
            string vorschautext = $"{produktAnzeige} · {gewichtAnzeige} → {gesamtPreis.ToString("N2", De)} €";

            return new TarifErgebnis
            {
                Gefunden = true,
                Preis = gesamtPreis,
                BerechnungsGewichtKg = gesamtBerechnungsgewicht,
                ProduktCode = lastProduktCode,
                ProduktName = lastProduktName,
                Vorschautext = vorschautext
            };
        }

        /// <summary>
        /// The code is matched case-insensitively; every entry gets the given carrier and firm IDs,
        /// and a null code throws on ToUpperInvariant.
        /// </summary>
        public static List<CarrierTarifEintrag> GetStandardTarife(string carrierCode, int carrierId, int firmaId)
        {
            return carrierCode.ToUpperInvariant() switch
            {
                "DHL" => new List<CarrierTarifEintrag>
                {
                    new() { CarrierId = carrierId, FirmaId = firmaId, SortOrder = 1, ProduktCode = "KLEINPAKET", ProduktName = "DHL Kleinpaket",
                            MaxGewichtKg = 2m, MaxLaengeCm = 35m, MaxBreiteCm = 25m, MaxHoeheCm = 10m, MaxGurtmassCm = 80m, Preis = 3.89m },
                    new() { CarrierId = carrierId, FirmaId = firmaId, SortOrder = 2, ProduktCode = "PAKET_S", ProduktName = "DHL Paket S",
                            MaxGewichtKg = 2m, MaxLaengeCm = 60m, MaxBreiteCm = 30m, MaxHoeheCm = 15m, MaxGurtmassCm = 180m, Preis = 4.89m },
                    new() { CarrierId = carrierId, FirmaId = firmaId, SortOrder = 3, ProduktCode = "PAKET_M", ProduktName = "DHL Paket M",
                            MaxGewichtKg = 10m, MaxLaengeCm = 60m, MaxBreiteCm = 30m, MaxHoeheCm = 30m, MaxGurtmassCm = 180m, Preis = 6.49m },
                    new() { CarrierId = carrierId, FirmaId = firmaId, SortOrder = 4, ProduktCode = "PAKET_L", ProduktName = "DHL Paket L",
                            MaxGewichtKg = 31.5m, MaxLaengeCm = 120m, MaxBreiteCm = 60m, MaxHoeheCm = 60m, MaxGurtmassCm = 360m, Preis = 9.49m },
                    new() { CarrierId = carrierId, FirmaId = firmaId, SortOrder = 5, ProduktCode = "PAKET_XL", ProduktName = "DHL Paket XL",
                            MaxGewichtKg = 31.5m, MaxLaengeCm = 150m, MaxBreiteCm = 100m, MaxHoeheCm = 100m, MaxGurtmassCm = 600m, Preis = 14.99m },
                },
                "HERMES" => new List<CarrierTarifEintrag>
                {
                    new() { CarrierId = carrierId, FirmaId = firmaId, SortOrder = 1, ProduktCode = "HERMES_S", ProduktName = "Hermes S-Paket",
                            MaxGewichtKg = 2m, MaxLaengeCm = 35m, MaxBreiteCm = 25m, MaxHoeheCm = 10m, MaxGurtmassCm = 80m, Preis = 3.99m },
                    new() { CarrierId = carrierId, FirmaId = firmaId, SortOrder = 2, ProduktCode = "HERMES_M", ProduktName = "Hermes M-Paket",
                            MaxGewichtKg = 5m, MaxLaengeCm = 60m, MaxBreiteCm = 35m, MaxHoeheCm = 35m, MaxGurtmassCm = 210m, Preis = 5.49m },
                    new() { CarrierId = carrierId, FirmaId = firmaId, SortOrder = 3, ProduktCode = "HERMES_L", ProduktName = "Hermes L-Paket",
                            MaxGewichtKg = 14m, MaxLaengeCm = 100m, MaxBreiteCm = 50m, MaxHoeheCm = 50m, MaxGurtmassCm = 400m, Preis = 7.99m },
                    new() { CarrierId = carrierId, FirmaId = firmaId, SortOrder = 4, ProduktCode = "HERMES_XL", ProduktName = "Hermes XL-Paket",
                            MaxGewichtKg = 25m, MaxLaengeCm = 130m, MaxBreiteCm = 70m, MaxHoeheCm = 70m, MaxGurtmassCm = 550m, Preis = 10.99m },
                },
                "DPD" => new List<CarrierTarifEintrag>
                {
                    new() { CarrierId = carrierId, FirmaId = firmaId, SortOrder = 1, ProduktCode = "CL", ProduktName = "DPD Classic (S)",
                            MaxGewichtKg = 5m, MaxLaengeCm = 60m, MaxBreiteCm = 40m, MaxHoeheCm = 30m, MaxGurtmassCm = 200m, Preis = 5.49m },
                    new() { CarrierId = carrierId, FirmaId = firmaId, SortOrder = 2, ProduktCode = "CL", ProduktName = "DPD Classic (M)",
                            MaxGewichtKg = 15m, MaxLaengeCm = 100m, MaxBreiteCm = 60m, MaxHoeheCm = 60m, MaxGurtmassCm = 300m, Preis = 7.99m },
                    new() { CarrierId = carrierId, FirmaId = firmaId, SortOrder = 3, ProduktCode = "CL", ProduktName = "DPD Classic (L)",
                            MaxGewichtKg = 31.5m, MaxLaengeCm = 175m, MaxBreiteCm = 100m, MaxHoeheCm = 100m, MaxGurtmassCm = 300m, Preis = 10.99m },
                    new() { CarrierId = carrierId, FirmaId = firmaId, SortOrder = 4, ProduktCode = "E12", ProduktName = "DPD Express 12:00",
                            MaxGewichtKg = 31.5m, MaxLaengeCm = 175m, MaxBreiteCm = 100m, MaxHoeheCm = 100m, MaxGurtmassCm = 300m, Preis = 22.99m },
                },
                _ => new List<CarrierTarifEintrag>()
            };
        }
    }
}
