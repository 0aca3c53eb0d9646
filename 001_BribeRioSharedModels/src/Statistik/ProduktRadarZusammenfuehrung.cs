/*
 * Merges sales analysis rows, product master records and stock rows into one
 * ProduktVerkaufsAnalyseDto per product. Fuehre indexes master records by positive ProduktID,
 * builds an article-number bridge from numbers held by exactly one product, and groups stock rows
 * per product. Sales rows claim identities first, and rows with the same ID are summed by Addiere.
 * Products without sales join only with a master record plus stock or open orders. Master and
 * stock fields are then filled in. The incoming sales DTOs are changed in place and returned as
 * result rows, and rows without a resolvable ID are appended unmerged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Statistik
{
    /// <summary>
    /// Zusammenführung von Verkaufs-, Stamm- und Lagerdaten zu einer Produktzeile.
    /// Verkauf liefert Zeitraum-Menge und ist bei Konflikt vorrangige Identität.
    /// </summary>
    public static class ProduktRadarZusammenfuehrung
    {
        /// <summary>Führt die Quellen zusammen. Reines Laufzeit-Ergebnis — kein persistenter Snapshot.</summary>
        public static List<ProduktVerkaufsAnalyseDto> Fuehre(
            IEnumerable<ProduktVerkaufsAnalyseDto> verkauf,
            IEnumerable<Produkt> produkte,
            IEnumerable<Lagerbestand> lager,
            IReadOnlyDictionary<int, int>? offenAusBestellungen)
        {
            // Only verkauf is required; null produkte or lager act as empty sequences, and a null
            // order map becomes an empty dictionary.
            ArgumentNullException.ThrowIfNull(verkauf);
            IReadOnlyDictionary<int, int> offenMap = offenAusBestellungen ?? new Dictionary<int, int>();

            // Nur echte (positive) Produkt-IDs indizieren.
            // Produkt.ProduktID ist gemeinsam mit Lagerbestand.ProduktId die Identität der Verkaufsanalyse.
            Dictionary<int, Produkt> stammIndex = (produkte ?? Enumerable.Empty<Produkt>())
                .Where(p => p?.ProduktID is > 0)
                .GroupBy(p => p.ProduktID!.Value)
                .ToDictionary(g => g.Key, g => g.First());

            // ARTIKELNR-Brücke NUR für Verkaufszeilen OHNE ProduktId (Altdaten).
            // Mehrdeutige Nummern werden bewusst NICHT aufgelöst.
            Dictionary<string, Produkt> artikelNrBruecke = stammIndex.Values
                .Where(p => !string.IsNullOrWhiteSpace(p.ArtikelNr))
                .GroupBy(p => p.ArtikelNr!.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Lagerzeilen je Produkt gruppieren (echte Produkt-IDs).
            Dictionary<int, List<Lagerbestand>> lagerJeProdukt = (lager ?? Enumerable.Empty<Lagerbestand>())
                .Where(l => l is not null && l.ProduktId > 0)
                .GroupBy(l => l.ProduktId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Keyed by resolved product ID, so each ID yields exactly one result row.
            var ergebnis = new Dictionary<int, ProduktVerkaufsAnalyseDto>();
            var offeneVerkaufArtikel = new List<ProduktVerkaufsAnalyseDto>();

            // 1) Verkauf ist vorrangig. Identität nach ProduktId.
            foreach (ProduktVerkaufsAnalyseDto? z in verkauf)
            {
                if (z is null)
                    continue;

                // Example: a row with ProduktId 0 and ArtikelNr " a-1 " is trimmed and matched
                // case-insensitively against bridge key "A-1", taking that product's ID.
                int id = z.ProduktId;
                if (id <= 0 && !string.IsNullOrWhiteSpace(z.ArtikelNr))
                {
                    if (artikelNrBruecke.TryGetValue(z.ArtikelNr.Trim(), out Produkt? p))
                        id = p.ProduktID!.Value;
                }
                // Still no ID: either no usable ArtikelNr, or the number is unknown or shared by
                // several products.
                if (id <= 0)
                {
                    // Verkaufszeile ohne ID und ohne eindeutige ARTIKELNR-Brücke: offen halten,
                    // darf NICHT mit einem anderen Produkt zusammenfallen.
                    offeneVerkaufArtikel.Add(z);
                    continue;
                }

                // The first row for an ID becomes the target object itself; later rows, such as a
                // bridged legacy row, are added into it.
                if (ergebnis.TryGetValue(id, out ProduktVerkaufsAnalyseDto? ziel))
                    Addiere(ziel, z);
                else
                {
                    // Writes the resolved ID back, so a bridged legacy row leaves with the master
                    // ID.
                    z.ProduktId = id;
                    ergebnis[id] = z;
                }
            }

            // 2) Ohne Verkauf: aufnehmen, wenn Stammsatz vorhanden UND Lagerbestand ODER
            //    offene Bestellungen vorhanden sind. Produkte ohne jegliche Bewegung
            //    bleiben bewusst draußen (Dienstleistungen ohne Aktivität).
            foreach ((int lagerProduktId, List<Lagerbestand> zeilenLager) in lagerJeProdukt)
            {
                // Products with sales were added in step 1 and keep their sales row.
                if (ergebnis.ContainsKey(lagerProduktId))
                    continue;
                if (!stammIndex.ContainsKey(lagerProduktId))
                    continue;
                // Stock is summed over all locations, so rows of 3 and -3 total 0 and count as no
                // stock.
                bool habenBestand = zeilenLager.Sum(z => z.BestandMenge) > 0;
                // Same open value as step 3 uses: the larger of stock-row open receipts and the
                // order map.
                bool habenOffen = Offen(zeilenLager, offenMap, lagerProduktId) > 0;
                if (!habenBestand && !habenOffen)
                    continue;
                ergebnis[lagerProduktId] = OhneVerkauf(lagerProduktId);
            }
            // Catches products that have open orders but no stock row at all; counts of zero or
            // below are ignored.
            foreach ((int offenProduktId, int anzahl) in offenMap)
            {
                if (anzahl <= 0 || ergebnis.ContainsKey(offenProduktId))
                    continue;
                if (!stammIndex.ContainsKey(offenProduktId))
                    continue;
                ergebnis[offenProduktId] = OhneVerkauf(offenProduktId);
            }

            // 3) Stamm und Lager auflösen.
            foreach ((int produktId, ProduktVerkaufsAnalyseDto dto2) in ergebnis)
            {
                // Sales rows whose ID has no master record skip this step and keep their
                // sales-supplied name and number.
                if (stammIndex.TryGetValue(produktId, out Produkt? stammProd))
                    UebernimmStamm(dto2, stammProd);
                // Without stock rows zeilenLager stays null; both Offen and UebernimmLager accept
                // null.
                lagerJeProdukt.TryGetValue(produktId, out List<Lagerbestand>? zeilenLager);
                UebernimmLager(dto2, zeilenLager, Offen(zeilenLager, offenMap, produktId));
            }

            // 4) Nur Verkauf (ohne stabile Produktidentität/Stammzuordnung) — offen zeigen.
            foreach (ProduktVerkaufsAnalyseDto z in offeneVerkaufArtikel)
            {
                // Unresolved rows get zeroed stock figures and no open quantity.
                UebernimmLager(z, null, 0);
            }

            // Resolved rows come first, then unresolved rows one per input row, so two legacy rows
            // sharing an ambiguous number appear separately.
            return ergebnis.Values.Concat(offeneVerkaufArtikel).ToList();
        }

        /// <summary>Hauptlager-Offen: größter Wert aus Zeilen-Summe und Live-Bestellsumme.</summary>
        public static int Offen(
            IReadOnlyCollection<Lagerbestand>? zeilen,
            IReadOnlyDictionary<int, int> ausBestellungen,
            int produktId)
        {
            // A null row list counts as 0.
            int rohAusLager = zeilen?.Sum(z => z.OffenerWareneingang) ?? 0;
            int ausBest = ausBestellungen.TryGetValue(produktId, out int b) ? b : 0;
            // Maximum, not sum: stock rows with 4 open and orders with 6 give 6, not 10.
            return Math.Max(rohAusLager, ausBest);
        }

        /// <summary>Effektiver Mindestbestand je Zeile: Mindest hat Vorrang vor Melde (individuelle Meldebestände).</summary>
        public static int EffektivMindest(Lagerbestand z)
        {
            // Example: Mindest 0 and Melde 20 gives 20; both null gives 0.
            if (z.Mindestbestand is > 0)
                return z.Mindestbestand.Value;
            if (z.Meldebestand is > 0)
                return z.Meldebestand.Value;
            return 0;
        }

        /// <summary>
        /// Placeholder for products with stock or orders only; all sales quantities and amounts
        /// keep their defaults.
        /// </summary>
        private static ProduktVerkaufsAnalyseDto OhneVerkauf(int produktId) => new()
        {
            ProduktId = produktId,
            // Ohne Verkauf gilt das Produkt als sehr lange nicht verkauft.
            TageSeitLetztemVerkauf = 9999
        };

        /// <summary>
        /// Master data overrides sales data: number and name only when not blank, the remaining
        /// fields always.
        /// </summary>
        private static void UebernimmStamm(ProduktVerkaufsAnalyseDto a, Produkt p)
        {
            a.HatStammdaten = true;
            if (!string.IsNullOrWhiteSpace(p.ArtikelNr))
                a.ArtikelNr = p.ArtikelNr.Trim();
            if (!string.IsNullOrWhiteSpace(p.Bezeichnung))
                a.Bezeichnung = p.Bezeichnung.Trim();
            // Prices of 0 or below become null rather than 0, marking them as unknown.
            a.EkStammNetto = p.EinkaufspreisNetto > 0 ? p.EinkaufspreisNetto : null;
            a.VkStammNetto = p.VerkaufspreisNetto > 0 ? p.VerkaufspreisNetto : null;
            // Manufacturer and image name are always overwritten, with an empty string when the
            // master value is null.
            a.Hersteller = p.Hersteller?.Trim() ?? "";
            // Produktkategorie-Text (NULL → bleibt Verkaufs-Snapshot).
            a.KategoriePfad = !string.IsNullOrWhiteSpace(p.KategoriePfadText)
                ? p.KategoriePfadText!.Trim()
                : a.KategorieSnapshot;
            a.HauptBildName = p.HauptBildName ?? "";
            a.IstAktiv = p.IstAktiv;
            a.IstDienstleistung = p.IstDienstleistung;
        }

        /// <summary>
        /// Called for every result row, with or without master data; offen arrives already computed
        /// by Offen.
        /// </summary>
        private static void UebernimmLager(ProduktVerkaufsAnalyseDto a, List<Lagerbestand>? zeilen, int offen)
        {
            // Rows that skipped UebernimmStamm still get a category path from their sales
            // snapshot.
            if (string.IsNullOrEmpty(a.KategoriePfad))
                a.KategoriePfad = a.KategorieSnapshot;

            // Offen kommt vom Caller (bereits auf Hauptlager normalisiert).
            a.BestelltOffen = Math.Max(0, offen);

            // Stock figures are reset explicitly, overwriting anything the sales row carried.
            if (zeilen is null || zeilen.Count == 0)
            {
                // Keine Lagerzeile: Lagerkennzahlen bleiben 0, Produkt kann trotzdem aufgeführt werden
                // (Stamm vorhanden) — z. B. Dienstleistung mit Verkauf, ohne Lagerbestand.
                a.HatLagerfuehrung = false;
                a.BestandLager = 0m;
                a.VerfuegbarLager = 0m;
                a.ReserviertLager = 0m;
                a.Mindestbestand = 0m;
                a.Maximalbestand = 0m;
                a.AnzahlLagerorte = 0;
                return;
            }

            a.HatLagerfuehrung = true;
            // All quantities are summed over every location row of the product.
            a.BestandLager = zeilen.Sum(z => (decimal)z.BestandMenge);
            a.VerfuegbarLager = zeilen.Sum(z => (decimal)z.Verfuegbar);
            a.ReserviertLager = zeilen.Sum(z => z.ReserviertGesamtMenge);
            // Sums each row's effective minimum, so one row with Mindest 10 and another with only
            // Melde 5 give 15.
            a.Mindestbestand = zeilen.Sum(z => (decimal)EffektivMindest(z));
            // KEIN Fallback "Max = Min". Mindest 100 / Max NULL = 0 Puffer,
            // gemessene Realwerte bleiben erhalten.
            a.Maximalbestand = zeilen.Where(z => z.Maximalbestand is > 0).Sum(z => (decimal)z.Maximalbestand!.Value);
            // Counts distinct locations, so two rows for the same location count once.
            a.AnzahlLagerorte = zeilen.Select(z => z.LagerOrtId).Distinct().Count();
        }

        /// <summary>
        /// Merges sales row q into ziel: quantities and amounts add up, and derived ratios are
        /// recomputed from the sums.
        /// </summary>
        private static void Addiere(ProduktVerkaufsAnalyseDto ziel, ProduktVerkaufsAnalyseDto q)
        {
            ziel.Menge7 += q.Menge7;
            ziel.Menge30 += q.Menge30;
            ziel.Menge90 += q.Menge90;
            ziel.Menge365 += q.Menge365;
            ziel.MengeZeitraum += q.MengeZeitraum;
            ziel.UmsatzNetto += q.UmsatzNetto;
            ziel.UmsatzBrutto += q.UmsatzBrutto;

            // Marge / Zeitraum zusammenführen (NULL nur wenn keine Seite EK hatte).
            if (q.MargeNetto.HasValue)
                ziel.MargeNetto = (ziel.MargeNetto ?? 0m) + q.MargeNetto.Value;
            // Margin percent is recomputed from the summed values: margins 10 and 5 over
            // NettoMitEk 100 and 50 give 15 / 150 × 100 = 10 %.
            ziel.NettoMitEk += q.NettoMitEk;
            ziel.MargeProzent = (ziel.MargeNetto.HasValue && ziel.NettoMitEk != 0)
                ? ziel.MargeNetto.Value / ziel.NettoMitEk * 100m
                : null;
            // Average price from totals: UmsatzNetto 300 over MengeZeitraum 12 gives 25; zero
            // quantity gives 0.
            ziel.DurchschnittspreisNetto = ziel.MengeZeitraum != 0 ? ziel.UmsatzNetto / ziel.MengeZeitraum : 0m;

            ziel.MengeVorzeitraum += q.MengeVorzeitraum;
            ziel.UmsatzVorzeitraum += q.UmsatzVorzeitraum;
            // The shorter week array is padded with zeros: lengths 3 and 5 give 5 entries; two
            // null arrays give an empty array, not null.
            decimal[] wochen = new decimal[Math.Max(ziel.WochenMengen?.Length ?? 0, q.WochenMengen?.Length ?? 0)];
            for (int i = 0; i < wochen.Length; i++)
            {
                wochen[i] = (ziel.WochenMengen is not null && i < ziel.WochenMengen.Length ? ziel.WochenMengen[i] : 0m)
                          + (q.WochenMengen is not null && i < q.WochenMengen.Length ? q.WochenMengen[i] : 0m);
            }
            ziel.WochenMengen = wochen;

            ziel.AnzahlKunden += q.AnzahlKunden;
            ziel.AnzahlBelege += q.AnzahlBelege;
            // Largest single document quantity, taken as a maximum rather than summed.
            ziel.GroessterBelegMenge = Math.Max(ziel.GroessterBelegMenge, q.GroessterBelegMenge);

            // Last sale date and days since it are taken together from the later row, so the two
            // stay consistent.
            if (q.LetzterVerkauf.HasValue
                && (!ziel.LetzterVerkauf.HasValue || q.LetzterVerkauf.Value > ziel.LetzterVerkauf.Value))
            {
                ziel.LetzterVerkauf = q.LetzterVerkauf;
                ziel.TageSeitLetztemVerkauf = q.TageSeitLetztemVerkauf;
            }

            // A row counts as a service if either merged row is one.
            ziel.IstDienstleistung |= q.IstDienstleistung;

            // The first non-empty category snapshot wins.
            if (string.IsNullOrEmpty(ziel.KategorieSnapshot))
                ziel.KategorieSnapshot = q.KategorieSnapshot;
        }
    }
}
