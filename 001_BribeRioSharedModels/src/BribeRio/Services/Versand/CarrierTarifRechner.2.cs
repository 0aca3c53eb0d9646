/*
 * Prices a shipment against a carrier tariff list, and supplies built-in default lists per carrier
 * code. Berechne keeps only packages that have a weight and all three dimensions, then sorts the
 * tariffs by SortOrder. For each package it computes a chargeable weight and a girth and takes the
 * first tier whose limits all fit. It sums prices and weights over the packages and returns them
 * with a German preview line. GetStandardTarife builds fixed tier lists that can feed Berechne;
 * the only state shared between the two is the formatting culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BribeRio.SharedModels.Versand;

namespace BribeRio.Services.Versand;

/// <summary>
/// Berechnet anhand einer Carrier-Tarifmatrix + einer Paketliste
/// Preis und Berechnungsgewicht (inkl. Volumengewicht, 1:5000 für Paketdienste).
/// Pure logic — no UI dependencies, testbar und wiederverwendbar.
/// </summary>
public class CarrierTarifRechner
{
    /// <summary>
    /// German formatting for the "N2" outputs, so 1234.5 becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public TarifErgebnis Berechne(IEnumerable<CarrierTarifEintrag> tarife, IEnumerable<Paket> pakete)
    {
        // The first tier in this order that fits is taken, so SortOrder alone decides which tier
        // wins when several would fit.
        var matrix = tarife.OrderBy(t => t.SortOrder).ToList();
        // Packages missing any of the four measurements are dropped without error. If every
        // package is dropped, the result is "not found" with an empty preview.
        var paketListe = pakete.Where(p =>
                p.GewichtKg.HasValue && p.LaengeCm.HasValue && p.BreiteCm.HasValue && p.HoeheCm.HasValue)
            .ToList();

        // The empty preview text separates "nothing to calculate" from the explicit no-tariff
        // message further down.
        if (paketListe.Count == 0 || matrix.Count == 0)
            return new TarifErgebnis { Gefunden = false, Vorschautext = "" };

        decimal gesamtPreis = 0m;
        decimal gesamtBerechnungsGewicht = 0m;
        bool volumengewichtGenutzt = false;
        // Only the code and name of the last package's tier survive the loop and are reported.
        string? letzterCode = null;
        string? letzterName = null;

        foreach (var p in paketListe)
        {
            // The filter above guarantees these four values are present.
            decimal l = p.LaengeCm!.Value;
            decimal b = p.BreiteCm!.Value;
            decimal h = p.HoeheCm!.Value;
            decimal gewicht = p.GewichtKg!.Value;

            // Volumengewicht (Paketdienste): L*B*H/5000
            decimal volumengewicht = (l * b * h) / 5000m;
            // Example: a package of 40×30×20 cm and 3 kg has a volumetric weight of 24000 / 5000 =
            // 4.8 kg, so 4.8 kg is charged.
            decimal berechnungsGewicht = Math.Max(gewicht, volumengewicht);
            // Girth is length plus twice width and height: 40 + 2 × (30 + 20) = 140 cm.
            decimal gurtmass = l + 2m * (b + h);

            // Set if any single package was charged by volume; it only changes the label of the
            // total weight.
            if (volumengewicht > gewicht)
                volumengewichtGenutzt = true;

            // Length, width and height are each compared to their own limit with no rotation, so
            // the order in which dimensions are entered affects the match.
            gesamtBerechnungsGewicht += berechnungsGewicht;

            // Kleinste passende Tarifstufe finden
            var tarif = matrix.FirstOrDefault(t =>
                berechnungsGewicht <= t.MaxGewichtKg &&
                l <= t.MaxLaengeCm &&
                b <= t.MaxBreiteCm &&
                h <= t.MaxHoeheCm &&
                gurtmass <= t.MaxGurtmassCm);

            // One package that fits no tier aborts the whole calculation, and the partial sums are
            // discarded.
            if (tarif is null)
            {
                return new TarifErgebnis
                {
                    Gefunden = false,
                    Vorschautext = "Kein passender Tarif — bitte manuell eingeben",
                };
            }

            // Each package is priced on its own tier, and the prices simply add up.
            gesamtPreis += tarif.Preis;
            letzterCode = tarif.ProduktCode;
            letzterName = tarif.ProduktName;
        }

        // With the example package on the default list with sort order 1 to 5, tiers 1 and 2 fail
        // on weight and tier 3 fits (4.8 ≤ 10, 40 ≤ 60, 30 ≤ 30, 20 ≤ 30, 140 ≤ 180). The label is
        // then "4,80 kg (Vol.gew.)".
        var gewichtText = volumengewichtGenutzt
            ? $"{gesamtBerechnungsGewicht.ToString("N2", De)} kg (Vol.gew.)"
            : $"{gesamtBerechnungsGewicht.ToString("N2", De)} kg";

        // A single package shows just the tier name. Several show the count and the last tier
        // name, for example "3× …".
        string produktText = paketListe.Count == 1
            ? (letzterName ?? "")
            : $"{paketListe.Count}× {letzterName}";

        // The parts are joined as "name · weight → price €"; for the example this ends in "→ 6,49
        // €".
        var vorschautext = $"{produktText} · {gewichtText} → {gesamtPreis.ToString("N2", De)} €";

        return new TarifErgebnis
        {
            Gefunden = true,
            Preis = gesamtPreis,
            BerechnungsGewichtKg = gesamtBerechnungsGewicht,
            ProduktCode = letzterCode,
            ProduktName = letzterName,
            Vorschautext = vorschautext,
        };
    }

    /// <summary>
    /// Liefert die hartcodierten Default-Tarifmatrizen für DHL, Hermes und DPD.
    /// </summary>
    public static List<CarrierTarifEintrag> GetStandardTarife(string carrierCode, int carrierId, int firmaId)
    {
        // Matching ignores case. Any unrecognized code yields an empty list, which Berechne
        // answers with "not found".
        return carrierCode.ToUpperInvariant() switch
        {
            "DHL" => new List<CarrierTarifEintrag>
            {
                new()
                {
                    // Each entry is stamped with the caller's carrier and firm ids. SortOrder runs
                    // from 1 upward within each list, and prices rise with it.
                    CarrierId = carrierId, FirmaId = firmaId, SortOrder = 1,
                    ProduktCode = "KLEINPAKET", ProduktName = "DHL Kleinpaket",
                    MaxGewichtKg = 2, MaxLaengeCm = 35, MaxBreiteCm = 25, MaxHoeheCm = 10, MaxGurtmassCm = 80,
                    Preis = 3.89m,
                },
                new()
                {
                    CarrierId = carrierId, FirmaId = firmaId, SortOrder = 2,
                    ProduktCode = "PAKET_S", ProduktName = "DHL Paket S",
                    MaxGewichtKg = 2, MaxLaengeCm = 60, MaxBreiteCm = 30, MaxHoeheCm = 15, MaxGurtmassCm = 180,
                    Preis = 4.89m,
                },
                new()
                {
                    CarrierId = carrierId, FirmaId = firmaId, SortOrder = 3,
                    ProduktCode = "PAKET_M", ProduktName = "DHL Paket M",
                    MaxGewichtKg = 10, MaxLaengeCm = 60, MaxBreiteCm = 30, MaxHoeheCm = 30, MaxGurtmassCm = 180,
                    Preis = 6.49m,
                },
                new()
                {
                    CarrierId = carrierId, FirmaId = firmaId, SortOrder = 4,
                    ProduktCode = "PAKET_L", ProduktName = "DHL Paket L",
                    MaxGewichtKg = 31.5m, MaxLaengeCm = 120, MaxBreiteCm = 60, MaxHoeheCm = 60, MaxGurtmassCm = 360,
                    Preis = 9.49m,
                },
                new()
                {
                    CarrierId = carrierId, FirmaId = firmaId, SortOrder = 5,
                    ProduktCode = "PAKET_XL", ProduktName = "DHL Paket XL",
                    MaxGewichtKg = 31.5m, MaxLaengeCm = 150, MaxBreiteCm = 100, MaxHoeheCm = 100, MaxGurtmassCm = 600,
                    Preis = 14.99m,
                },
            },
            "HERMES" => new List<CarrierTarifEintrag>
            {
                new()
                {
                    // Same shape as the list above: tiers ordered by rising limits and price.
                    CarrierId = carrierId, FirmaId = firmaId, SortOrder = 1,
                    ProduktCode = "HERMES_S", ProduktName = "Hermes S-Paket",
                    MaxGewichtKg = 2, MaxLaengeCm = 35, MaxBreiteCm = 25, MaxHoeheCm = 10, MaxGurtmassCm = 80,
                    Preis = 3.99m,
                },
                new()
                {
                    CarrierId = carrierId, FirmaId = firmaId, SortOrder = 2,
                    ProduktCode = "HERMES_M", ProduktName = "Hermes M-Paket",
                    MaxGewichtKg = 5, MaxLaengeCm = 60, MaxBreiteCm = 35, MaxHoeheCm = 35, MaxGurtmassCm = 210,
                    Preis = 5.49m,
                },
                new()
                {
                    CarrierId = carrierId, FirmaId = firmaId, SortOrder = 3,
                    ProduktCode = "HERMES_L", ProduktName = "Hermes L-Paket",
                    MaxGewichtKg = 14, MaxLaengeCm = 100, MaxBreiteCm = 50, MaxHoeheCm = 50, MaxGurtmassCm = 400,
                    Preis = 7.99m,
                },
                new()
                {
                    CarrierId = carrierId, FirmaId = firmaId, SortOrder = 4,
                    ProduktCode = "HERMES_XL", ProduktName = "Hermes XL-Paket",
                    MaxGewichtKg = 25, MaxLaengeCm = 130, MaxBreiteCm = 70, MaxHoeheCm = 70, MaxGurtmassCm = 550,
                    Preis = 10.99m,
                },
            },
            "DPD" => new List<CarrierTarifEintrag>
            {
                new()
                {
                    // The first three entries of this list share the product code "CL" and differ
                    // only in name and limits, so the code alone does not identify the tier.
                    CarrierId = carrierId, FirmaId = firmaId, SortOrder = 1,
                    ProduktCode = "CL", ProduktName = "DPD Classic (S)",
                    MaxGewichtKg = 5, MaxLaengeCm = 60, MaxBreiteCm = 40, MaxHoeheCm = 30, MaxGurtmassCm = 200,
                    Preis = 5.49m,
                },
                new()
                {
                    CarrierId = carrierId, FirmaId = firmaId, SortOrder = 2,
                    ProduktCode = "CL", ProduktName = "DPD Classic (M)",
                    MaxGewichtKg = 15, MaxLaengeCm = 100, MaxBreiteCm = 60, MaxHoeheCm = 60, MaxGurtmassCm = 300,
                    Preis = 7.99m,
                },
                new()
                {
                    CarrierId = carrierId, FirmaId = firmaId, SortOrder = 3,
                    ProduktCode = "CL", ProduktName = "DPD Classic (L)",
                    MaxGewichtKg = 31.5m, MaxLaengeCm = 175, MaxBreiteCm = 100, MaxHoeheCm = 100, MaxGurtmassCm = 300,
                    Preis = 10.99m,
                },
                new()
                {
                    CarrierId = carrierId, FirmaId = firmaId, SortOrder = 4,
                    ProduktCode = "E12", ProduktName = "DPD Express 12:00",
                    MaxGewichtKg = 31.5m, MaxLaengeCm = 175, MaxBreiteCm = 100, MaxHoeheCm = 100, MaxGurtmassCm = 300,
                    Preis = 22.99m,
                },
            },
            _ => new List<CarrierTarifEintrag>(),
        };
    }
}
