namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Gebietszuordnung fuer Land + Postleitzahl.
/// </summary>
public static class VatTerritoryRegistry
{
    private const string QuelleUStG = "§1 Abs. 2 UStG";
    private const string QuelleMwStSystRL = "Art. 6 MwStSystRL (RL 2006/112/EG)";
    private const string QuelleWindsor = "Windsor Framework / Protokoll zu Irland und Nordirland";

    /// <summary>
    /// A country code not in this list and not among the special entries below resolves to a third
    /// country.
    /// </summary>
    private static readonly string[] EuMitgliedstaaten =
    {
        "AT","BE","BG","CY","CZ","DE","DK","EE","ES","FI","FR","GR",
        "HR","HU","IE","IT","LT","LU","LV","MT","NL","PL","PT","RO","SE","SI","SK",
    };
    /// <summary>
    /// Built once when the type is first used. The list is never changed afterwards.
    /// </summary>
    private static readonly List<VatTerritory> Territories = Erzeuge();

    private static List<VatTerritory> Erzeuge()
    {
        var liste = new List<VatTerritory>();

        // Special territories lie outside both the VAT and the customs territory. An empty prefix
        // list marks the entry for manual checking, because no postcode could ever select it.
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

        // Regional-rate areas stay inside the VAT and customs territory, so only
        // HatRegionalenSteuersatz sets them apart from the core.
        void RegionalerSatz(string land, string code, string name, string[] plzPraefixe)
        {
            liste.Add(new VatTerritory
            {
                CountryCode = land,
                TerritoryCode = code,
                Name = name,
                IsEuMember = true,
                IsEuVatTerritory = true,
                IsEuCustomsTerritory = true,
                HatRegionalenSteuersatz = true,
                PostalCodePrefixes = plzPraefixe,
                Source = "UStG 1994 (AT) § 10 Abs. 4; nicht in Art. 6 MwStSystRL",
            });
        }

        // Core entries use the country code as the territory code and have no prefixes. Resolve
        // relies on this to tell them apart from special territories.
        foreach (var code in EuMitgliedstaaten)
        {
            liste.Add(new VatTerritory
            {
                CountryCode = code,
                TerritoryCode = code,
                Name = code,
                IsEuMember = true,
                IsEuVatTerritory = true,
                IsEuCustomsTerritory = true,
                Source = QuelleMwStSystRL,
            });
        }

        // Deutschlands Sondergebiete: ausserhalb des EU-USt-Gebiets und des Zollgebiets.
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

        // Spanische Sondergebiete: zollrechtlich wie Drittland, USt-Gebiet ausserhalb.
        Sondergebiet("ES", "ES-CN", "Kanarische Inseln", new[] { "35", "38" });
        Sondergebiet("ES", "ES-CE", "Ceuta", new[] { "51" });
        Sondergebiet("ES", "ES-ML", "Melilla", new[] { "52" });

        // Finnland, Italien, Griechenland, Frankreich (Ueberseedepartements).
        Sondergebiet("FI", "FI-AX", "Aaland", new[] { "22" });
        Sondergebiet("IT", "IT-LIV", "Livigno", new[] { "23041" });
        Sondergebiet("IT", "IT-CAM", "Campione d'Italia", new[] { "22061" });
        Sondergebiet("GR", "GR-ATH", "Berg Athos", new[] { "63086" });
        // These prefixes match the start of the postcode, for example "97400" through "974".
        Sondergebiet("FR", "FR-DOM", "Franzoesische Ueberseedepartements", new[]
        {
            "971", "972", "973", "974", "976", "988", "987", "986",
        });

        // Oesterreich: Jungholz und Mittelberg liegen im USt- und Zollgebiet,
        // haben aber einen regionalen Steuersatz.
        RegionalerSatz("AT", "AT-JUN", "Jungholz", new[] { "6691" });
        RegionalerSatz("AT", "AT-MIT", "Mittelberg / Kleinwalsertal", new[]
        {
            "6991", "6992", "6993",
        });

        // Nordirland mit eigenem Code "XI".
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

        // Vereinigtes Koenigreich als Gesamtstaat (Standard wenn keine NI-PLZ) ...
        liste.Add(new VatTerritory
        {
            CountryCode = "GB",
            TerritoryCode = "GB",
            Name = "Vereinigtes Koenigreich",
            IsEuMember = false,
            IsEuVatTerritory = false,
            IsEuCustomsTerritory = false,
            Source = "Drittlandsgebiet seit 01.01.2021",
        });

        // ... und Nordirland als Sonderregion unter GB, angesteuert ueber die BT-Praefixe.
        liste.Add(new VatTerritory
        {
            CountryCode = "GB",
            TerritoryCode = "GB-NIR",
            Name = "Nordirland",
            IsEuMember = false,
            IsEuVatTerritory = false,
            IsEuCustomsTerritory = false,
            IsGoodsOnlyEuTreatment = true,
            PostalCodePrefixes = new[] { "BT" },
            Source = QuelleWindsor,
        });

        return liste;
    }

    /// <summary>
    /// Ordnet Land und PLZ einem Gebiet zu.
    /// </summary>
    /// <remarks>
    /// <para><b>Die PLZ wird ausgewertet, wenn eine vorhanden ist.</b> Gefunden wird das
    /// Gebiet, in dessen <see cref="VatTerritory.PostalCodePrefixes"/> die PLZ beginnt.</para>
    /// <para>Passt die PLZ nicht in eine Liste, gilt das <b>Landesgebiet</b>; nur Sondergebiete,
    /// die ausdruecklich eine manuelle Pruefung verlangen, setzen dann noch einen Pruefhinweis.</para>
    /// </remarks>
    public static VatTerritoryResolution Resolve(string? countryIso2, string? postalCode, DateTime stichtag)
    {
        // A value that is not exactly two characters after trimming yields no territory at all,
        // only a manual-check result.
        var iso = (countryIso2 ?? string.Empty).Trim().ToUpperInvariant();
        if (iso.Length != 2)
        {
            return new VatTerritoryResolution
            {
                RequiresManualCheck = true,
                Reason = "Land nicht bestimmbar -- eine Gebietszuordnung ist ohne Land nicht moeglich.",
            };
        }

        var kandidaten = Territories
            .Where(t => t.CountryCode.Equals(iso, StringComparison.OrdinalIgnoreCase) && t.IstGueltigAm(stichtag))
            .ToList();

        if (kandidaten.Count == 0)
        {
            // A country with no entries, for example "CH" or "US", gets a synthetic third-country
            // territory. It is built for each call and never added to the registry.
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

        // Das Landes-Voll-Gebiet (Code = ISO) ist der Fallback; Sondergebiete
        // (FR-DOM etc.) haengen am selben ISO mit eigenem Code.
        var standard = kandidaten.FirstOrDefault(t => t.TerritoryCode == iso)
            ?? kandidaten[0];

        // These are everything except the core entry. XI has only its core entry, so it never
        // needs a check.
        var sonderkandidaten = kandidaten.Where(t => t.TerritoryCode != iso).ToList();

        // 1) Die PLZ wird ausgewertet, wenn sie vorhanden ist.
        if (plz.Length > 0)
        {
            // The first matching special territory in list order wins. If prefixes ever overlap,
            // the order of entries in Erzeuge decides.
            var treffer = sonderkandidaten.FirstOrDefault(t => t.PasstZuPlz(plz));
            if (treffer is not null)
            {
                return new VatTerritoryResolution
                {
                    Territory = treffer,
                    Reason = $"PLZ {plz} liegt im Sondergebiet {treffer.Name} ({treffer.Source}).",
                };
            }
        }

        // 2) Sonst einheitlich: die Sondergebiete, die aus Land + PLZ allein nicht
        //    zuverlaessig trennbar sind, melden sich mit Pruefhinweis. Ohne diese
        //    Regel wuerden Helgoland/Buesingen/NI bei fehlender PLZ als unauffaellig
        //    durchlaufen.
        var manuell = sonderkandidaten.Where(t => t.RequiresManualCheck || plz.Length == 0).ToList();
        // The filter above treats the cases differently. Without a postcode, every special
        // territory of the country is listed. With a postcode that matched none, only those
        // flagged RequiresManualCheck are listed. For example, "DE" without a postcode names
        // Helgoland and Buesingen and asks for a check, while "DE" with "10115" falls through to
        // the core territory. "AT" without a postcode also lists Jungholz and Mittelberg, even
        // though both lie inside the VAT area.
        if (manuell.Count > 0)
        {
            var warum = plz.Length == 0
                ? "Ohne Postleitzahl der Lieferadresse laesst sich das Kerngebiet nicht abgrenzen."
                : "Diese Gebiete sind aus Land und PLZ allein nicht sicher abgrenzbar.";
            return new VatTerritoryResolution
            {
                Territory = standard,
                RequiresManualCheck = true,
                Reason = $"{iso} enthaelt umsatzsteuerliche Sondergebiete " +
                         $"({string.Join(", ", manuell.Select(u => u.Name))}). {warum} " +
                         $"Bitte fachlich bestaetigen, ob die Lieferadresse im Kerngebiet liegt.",
            };
        }

        // Reached when a postcode is given but matched no prefix and no special territory demands
        // a check.
        return new VatTerritoryResolution
        {
            Territory = standard,
            Reason = $"Kerngebiet {standard.Name}.",
        };
    }

    /// <summary>Alle zum Stichtag gueltigen Gebiete (fuer Anzeige und Stichproben).</summary>
    public static IReadOnlyList<VatTerritory> Alle(DateTime stichtag)
        => Territories.Where(t => t.IstGueltigAm(stichtag)).ToList();
}
