/*
 * Maps a country code plus postal code to a VAT territory, using a fixed in-memory table built
 * once when the class is first used. The table holds one core row per member state, special-area
 * rows that carry postal-code prefixes, and a row for XI. Resolve filters the table by country and
 * reference date. A matching special area wins; otherwise the core row is returned, flagged for
 * manual review when special areas exist but cannot be ruled out. Alle exposes the date-filtered
 * table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Das stabile Gebietsverzeichnis fuer die USt-Gebietszuordnung.
/// </summary>
/// <remarks>
/// <para>
/// Das Verzeichnis haelt die EU-Mitgliedstaaten als Kerngebiete, die Sondergebiete innerhalb
/// betroffener Mitgliedstaaten und Nordirland.
/// </para>
/// <para>
/// <see cref="Resolve"/> behandelt den Sonderfall, der die Aufgabe ausmacht: Liegt die PLZ
/// in einem Sondergebiet, gewinnt das Sondergebiet. Laesst sich das Kerngebiet nicht sicher
/// abgrenzen, wird das Ergebnis als manuell zu pruefen markiert.
/// </para>
/// </remarks>
public static class VatTerritoryRegistry
{
    /// <summary>
    /// These texts are copied into each row's Source, and Resolve quotes the Source of a matched
    /// special area in its Reason.
    /// </summary>
    private const string QuelleUStG = "§1 Abs. 2 UStG";
    private const string QuelleMwStSystRL = "Art. 6 MwStSystRL (RL 2006/112/EG)";
    private const string QuelleWindsor = "Windsor Framework / Protokoll zu Irland und Nordirland";

    /// <summary>
    /// Die EU-Mitgliedstaaten (27) -- ohne UK.
    /// </summary>
    private static readonly string[] EuMitgliedstaaten =
    {
        "AT", "BE", "BG", "CY", "CZ", "DE", "DK", "EE", "ES", "FI", "FR", "GR", "HR", "HU",
        "IE", "IT", "LT", "LU", "LV", "MT", "NL", "PL", "PT", "RO", "SE", "SI", "SK",
    };

    /// <summary>
    /// Built once by the static initializer. This field must stay declared after EuMitgliedstaaten,
    /// because static field initializers run in textual order and Erzeuge reads that array, which
    /// would otherwise still be null.
    /// </summary>
    private static readonly List<VatTerritory> Territories = Erzeuge();

    private static List<VatTerritory> Erzeuge()
    {
        var liste = new List<VatTerritory>();

        // Local helper for special areas outside the EU VAT and customs territory. A row given no
        // prefixes is marked for manual check, because Resolve can never match it by postal code.
        void Sondergebiet(string land, string code, string name, string[] plzPraefixe)
        {
            liste.Add(new VatTerritory
            {
                CountryCode = land,
                TerritoryCode = code,
                Name = name,
                IsEuMember = true,
                IsEuVatTerritory = false,
                IsEuCustomsTerritory = false,
                PostalCodePrefixes = plzPraefixe,
                RequiresManualCheck = plzPraefixe.Length == 0,
                Source = QuelleMwStSystRL,
            });
        }

        // Core rows are added first and get TerritoryCode equal to CountryCode; Resolve identifies
        // the core row by exactly that equality.
        foreach (var land in EuMitgliedstaaten)
        {
            liste.Add(new VatTerritory
            {
                CountryCode = land,
                TerritoryCode = land,
                Name = land,
                IsEuMember = true,
                IsEuVatTerritory = true,
                IsEuCustomsTerritory = true,
                Source = QuelleMwStSystRL,
            });
        }

        // Helgoland und Buesingen gehoeren nicht zum umsatzsteuerlichen Inland.
        liste.Add(new VatTerritory
        {
            CountryCode = "DE",
            TerritoryCode = "DE-HGL",
            Name = "Insel Helgoland",
            IsEuMember = true,
            IsEuVatTerritory = false,
            IsEuCustomsTerritory = false,
            PostalCodePrefixes = new[] { "27498" },
            Source = QuelleUStG,
        });
        liste.Add(new VatTerritory
        {
            CountryCode = "DE",
            TerritoryCode = "DE-BUS",
            Name = "Gemeinde Buesingen am Hochrhein",
            IsEuMember = true,
            IsEuVatTerritory = false,
            IsEuCustomsTerritory = false,
            PostalCodePrefixes = new[] { "78266" },
            Source = QuelleUStG,
        });

        // Two-digit prefixes cover whole provinces, while longer ones target single localities;
        // how a prefix is compared with a postal code is decided by PasstZuPlz.
        Sondergebiet("ES", "ES-CN", "Kanarische Inseln", new[] { "35", "38" });
        Sondergebiet("ES", "ES-CE", "Ceuta", new[] { "51" });
        Sondergebiet("ES", "ES-ML", "Melilla", new[] { "52" });

        Sondergebiet("FI", "FI-AX", "Aaland", new[] { "22" });

        Sondergebiet("IT", "IT-LIV", "Livigno", new[] { "23041" });
        Sondergebiet("IT", "IT-CAM", "Campione d'Italia", new[] { "22061" });

        Sondergebiet("GR", "GR-ATH", "Berg Athos", new[] { "63086" });

        Sondergebiet(
            "FR",
            "FR-DOM",
            "Franzoesische Ueberseedepartements",
            new[] { "971", "972", "973", "974", "976", "988", "987", "986" });

        // These AT rows stay inside the EU VAT and customs territory, yet Resolve still treats
        // them as special areas because their code differs from "AT". An AT address without a
        // postal code is therefore flagged for manual check.
        liste.Add(new VatTerritory
        {
            CountryCode = "AT",
            TerritoryCode = "AT-JUN",
            Name = "Jungholz",
            IsEuMember = true,
            IsEuVatTerritory = true,
            IsEuCustomsTerritory = true,
            PostalCodePrefixes = new[] { "6691" },
            Source = QuelleMwStSystRL,
        });
        liste.Add(new VatTerritory
        {
            CountryCode = "AT",
            TerritoryCode = "AT-MIT",
            Name = "Mittelberg / Kleinwalsertal",
            IsEuMember = true,
            IsEuVatTerritory = true,
            IsEuCustomsTerritory = true,
            PostalCodePrefixes = new[] { "6991", "6992", "6993" },
            Source = QuelleMwStSystRL,
        });

        // Nordirland am Ende, nach den EU-Zeilen -- keine Mitgliedschaft, nur Sonderrechtspfad
        // fuer Waren.
        liste.Add(new VatTerritory
        {
            CountryCode = "XI",
            TerritoryCode = "XI",
            Name = "Nordirland",
            IsEuMember = false,
            IsEuVatTerritory = false,
            IsEuCustomsTerritory = false,
            IsGoodsOnlyEuTreatment = true,
            Source = QuelleWindsor,
        });

        return liste;
    }

    /// <summary>
    /// Ordnet ein Land samt PLZ dem gueltigen Gebiet zu.
    /// </summary>
    /// <remarks>
    /// Ohne PLZ wird kein Sondergebiet vergeben -- genau zwischen Kern- und Sondergebiet kann
    /// nur die Postleitzahl entscheiden. Hat das Land Sondergebiete und fehlt die PLZ, ist das
    /// Ergebnis als <see cref="VatTerritoryResolution.RequiresManualCheck"/> markiert.
    /// </remarks>
    public static VatTerritoryResolution Resolve(string? countryIso2, string? postalCode, DateTime stichtag)
    {
        // Null, blank or padded input is normalized, so " de " becomes "DE". Anything that is not
        // two characters long stops here with a manual-check result and no territory.
        var iso = (countryIso2 ?? string.Empty).Trim().ToUpperInvariant();
        if (iso.Length != 2)
        {
            return new VatTerritoryResolution
            {
                RequiresManualCheck = true,
                Reason = "Land nicht bestimmbar -- eine Gebietszuordnung ist ohne Land nicht moeglich.",
            };
        }

        // Only rows that IstGueltigAm accepts for the reference date take part, so a country whose
        // rows are all outside that date falls through to the third-country branch.
        var zeilen = Territories
            .Where(t => t.CountryCode.Equals(iso, StringComparison.OrdinalIgnoreCase)
                        && t.IstGueltigAm(stichtag))
            .ToList();

        // An unknown country is not an error. A third-country territory is synthesised on the fly,
        // it is not added to the table, and no manual check is requested.
        if (zeilen.Count == 0)
        {
            return new VatTerritoryResolution
            {
                Territory = new VatTerritory
                {
                    CountryCode = iso,
                    TerritoryCode = iso,
                    Name = iso,
                    IsEuMember = false,
                    IsEuVatTerritory = false,
                    IsEuCustomsTerritory = false,
                    Source = "Kein Eintrag im Gebietsverzeichnis -> Drittlandsgebiet.",
                },
                Reason = $"{iso} ist kein EU-Mitgliedstaat und kein gelistetes Sondergebiet.",
            };
        }

        var plz = (postalCode ?? string.Empty).Trim();
        // The core row is the one whose code equals the country. The fallback to the first row
        // only matters for a country that has special areas but no core row.
        var kerngebiet = zeilen.FirstOrDefault(t => t.TerritoryCode == iso) ?? zeilen[0];
        var sondergebiete = zeilen.Where(t => t.TerritoryCode != iso).ToList();

        // PLZ trifft: das Sondergebiet gewinnt.
        if (plz.Length > 0)
        {
            // Special areas are checked in insertion order, so when prefixes overlap, the first
            // listed area wins.
            var treffer = sondergebiete.FirstOrDefault(t => t.PasstZuPlz(plz));
            if (treffer is not null)
            {
                return new VatTerritoryResolution
                {
                    Territory = treffer,
                    Reason = $"PLZ {plz} liegt im Sondergebiet {treffer.Name} ({treffer.Source}).",
                };
            }
        }

        // Ohne PLZ -- oder bei Sondergebieten ohne PLZ-Praefixe: was so nicht
        // zuzuordnen ist, geht an den Bearbeiter.
        var pruefpflichtig = sondergebiete.Where(t => t.RequiresManualCheck || plz.Length == 0).ToList();
        // Example: "DE" without a postal code lists Helgoland and Buesingen and returns DE flagged
        // for review. "DE" with "10115" matches neither, and since both carry prefixes nothing is
        // flagged, so the plain core result below follows.
        if (pruefpflichtig.Count > 0)
        {
            var begruendung = plz.Length == 0
                ? "Ohne Postleitzahl der Lieferadresse laesst sich das Kerngebiet nicht abgrenzen."
                : "Diese Gebiete sind aus Land und PLZ allein nicht sicher abgrenzbar.";
            return new VatTerritoryResolution
            {
                Territory = kerngebiet,
                RequiresManualCheck = true,
                Reason = $"{iso} enthaelt umsatzsteuerliche Sondergebiete " +
                         $"({string.Join(", ", pruefpflichtig.Select(u => u.Name))}). {begruendung} " +
                         "Bitte fachlich bestaetigen, ob die Lieferadresse im Kerngebiet liegt.",
            };
        }

        // Reached for countries without special areas, such as "XI" or "BE". It is also reached
        // when the postal code matched no special area and every special area has prefixes.
        return new VatTerritoryResolution
        {
            Territory = kerngebiet,
            Reason = $"Kerngebiet {kerngebiet.Name}.",
        };
    }

    /// <summary>
    /// Alle am Stichtag geltenden Zeilen.
    /// </summary>
    public static IReadOnlyList<VatTerritory> Alle(DateTime stichtag)
    {
        // Returns a new list on each call, so callers cannot change the private table through it.
        return Territories.Where(t => t.IstGueltigAm(stichtag)).ToList();
    }
}
