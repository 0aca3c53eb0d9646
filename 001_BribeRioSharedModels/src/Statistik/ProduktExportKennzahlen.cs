/*
 * Computes per-product export figures for one company entirely in memory, from products, stock
 * records, storage locations and documents that are all filtered by `firmaId`. The static
 * `Berechne` builds one instance per product id in three passes. The first pass fills family,
 * stock and location fields. The second adds up the child figures and needs the first pass to be
 * complete. The third walks the qualifying sale documents from newest to oldest and sets the
 * last-sale fields at most once per product. All setters are private, so only `Berechne` fills the
 * values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Statistik;

/// <summary>
/// Aggregierte Kennzahlen pro Produkt für ein einzelnes Produktlisten-Exportformat.
/// In-memory aus den bereits vorhandenen Stammdaten gerechnet (Produkte, Lagerbestände, Lagerorte)
/// sowie aus den Verkaufsdokumenten fuer den letzten Verkauf.
/// </summary>
public sealed class ProduktExportKennzahlen
{
    // ----- Varianten / Familie ------------------------------------------------

    public int? VaterProduktId { get; private set; }
    /// <summary>
    /// The default is overwritten in `Berechne` from `IstKindArtikel` and `IstVaterArtikel`.
    /// </summary>
    public string Artikelrolle { get; private set; } = "Einzelartikel";
    /// <summary>
    /// Only a positive parent id makes a child; null, 0 or negative values do not.
    /// </summary>
    public bool IstKindArtikel => VaterProduktId is > 0;
    /// <summary>
    /// A product that has a parent and also has its own children counts as a child, not a parent.
    /// </summary>
    public bool IstVaterArtikel => !IstKindArtikel && KindArtikelAnzahl > 0;
    public int KindArtikelAnzahl { get; private set; }
    public string VaterArtikelNrText { get; private set; } = "";
    public string VaterBezeichnung { get; private set; } = "";
    public string KindArtikelnummern { get; private set; } = "";
    public string KindBezeichnungen { get; private set; } = "";

    // ----- Bestand ---------------------------------------------------------

    public int LagerbestandMenge { get; private set; }
    public int ReserviertMenge { get; private set; }
    /// <summary>
    /// This can be negative when reservations exceed stock, e.g. 3 in stock and 5 reserved gives
    /// -2.
    /// </summary>
    public int VerfuegbarMenge => LagerbestandMenge - ReserviertMenge;
    public int VerfuegbarAnzeige => VerfuegbarMenge;
    /// <summary>
    /// Gesamtverfuegbarkeit: der eigene Bestand abzgl. Reservierung.
    /// </summary>
    public int VerfuegbarGesamt => VerfuegbarMenge;
    /// <summary>Lagerprodukt ohne verfuegbaren eigenen Bestand; Vaterartikel gelten nie als nicht verfuegbar.</summary>
    public bool IstNichtVerfuegbar { get; private set; }
    public int BestelltMenge { get; private set; }
    /// <summary>
    /// These totals are sums over all stock records of the product, with null values counted as 0.
    /// </summary>
    public int MindestbestandGesamt { get; private set; }
    public int MeldebestandGesamt { get; private set; }
    public int MaximalbestandGesamt { get; private set; }
    /// <summary>Bestandswert netto: Summe(Bestand) x Einkaufspreis netto des Produkts.</summary>
    public decimal LagerwertNetto { get; private set; }
    /// <summary>
    /// Holds the latest `Letztes_Update` among the stock records, ignoring default values; it is
    /// null when no record has one.
    /// </summary>
    public DateTime? LetzteBestandsaenderung { get; private set; }
    public string LagerorteAnzeigeText { get; private set; } = "";
    public string LagerortKurzcodes { get; private set; } = "";
    public string Lagerdetails { get; private set; } = "";
    /// <summary>
    /// Counts the distinct `LagerOrtId` values in the product's stock records.
    /// </summary>
    public int LagerplatzAnzahl { get; private set; }
    /// <summary>Aggregate ueber Kindartikel (nur bei Vaterartikeln belegt).</summary>
    public int KinderBestandMenge { get; private set; }
    public int KinderReserviertMenge { get; private set; }
    /// <summary>
    /// Derived from the summed child values, so it can also be negative.
    /// </summary>
    public int KinderVerfuegbarMenge => KinderBestandMenge - KinderReserviertMenge;
    public int KinderBestelltMenge { get; private set; }
    public decimal KinderLagerwertNetto { get; private set; }

    // ----- Letzter Verkauf ----------------------------------------------------

    public DateTime? LetzterVerkaufDatum { get; private set; }
    public string LetzteVerkaufsDokumentnummer { get; private set; } = "";
    public string LetzteVerkaufsDokumentart { get; private set; } = "";
    public decimal? LetzteVerkaufsmenge { get; private set; }
    public decimal? LetzterVerkaufPreisNetto { get; private set; }
    public decimal? LetzterVerkaufPreisBrutto { get; private set; }
    public string LetzterVerkaufKunde { get; private set; } = "";

    // ----- Lagerdaten kompakt ----------------------------------------------

    /// <summary>Kompakte Lagerdaten aus den summierten Bestandswerten.</summary>
    public Lagerbestand Lagerbestand => new()
    {
        BestandMenge = LagerbestandMenge,
        ReserviertMenge = ReserviertMenge,
        BestelltMenge = BestelltMenge,
        Mindestbestand = MindestbestandGesamt,
        Meldebestand = MeldebestandGesamt,
        Maximalbestand = MaximalbestandGesamt
    };

    // ======================================================================
    // Berechnung
    // ======================================================================

    /// <summary>
    /// Berechnet die Kennzahlen je <see cref="Produkt.ProduktID"/> aus den bereits vorhandenen
    /// Stammdatenlisten — kein zusätzlicher Round-Trip, alles in-memory.
    /// </summary>
    /// <param name="dokumente">
    /// Dokumente, aus denen der letzte Verkauf je Produkt ermittelt wird.
    /// </param>
    public static IReadOnlyDictionary<int, ProduktExportKennzahlen> Berechne(
        IEnumerable<Produkt> produkte,
        IEnumerable<Lagerbestand> bestaende,
        IEnumerable<LagerOrt> lagerorte,
        IEnumerable<Dokument> dokumente,
        int firmaId)
    {
        // `ToDictionary` throws if the same `ProduktID` occurs twice within the company.
        var produkteP = produkte.Where(p => p.FirmaID == firmaId && p.ProduktID is > 0).ToDictionary(p => p.ProduktID!.Value);

        // Every filtered product gets an entry, even one with no stock or sales.
        var result = produkteP.Keys.ToDictionary(k => k, _ => new ProduktExportKennzahlen());

        // The lookup returns an empty sequence for ids without children, so the lookups below need
        // no null checks.
        var kinderByVater = produkteP.Values.Where(p => p.VaterProduktId is > 0).ToLookup(p => p.VaterProduktId!.Value);
        var byProdukt = bestaende.Where(b => b.FirmaId == firmaId).ToLookup(b => b.ProduktId);

        var orte = lagerorte.Where(o => o.FirmaId == firmaId).ToDictionary(o => o.Id);
        // Builds the location path from the root down by following `ParentLagerortId`. For
        // example, id 5 "Fach" with Regal "R1" and Platz "P3", under parent 2 "Halle", gives
        // "Halle / Fach (R1 / P3)".
        string Pfad(int id)
        {
            var teile = new List<string>();
            var gesehen = new HashSet<int>();
            // The loop ends on id 0 (a null parent) or on a repeated id, so cyclic parent chains
            // cannot loop forever.
            while (id > 0 && gesehen.Add(id))
            {
                // An unknown id adds a placeholder and ends the walk, because no parent can be
                // read for it.
                if (!orte.TryGetValue(id, out var o)) { teile.Add($"Lagerort #{id}"); break; }
                var bezeichnung = o.DisplayName;
                var untergruppe = string.Join(" / ", new[] { o.Regal, o.Platz }.Where(s => !string.IsNullOrWhiteSpace(s)));
                teile.Add(string.IsNullOrEmpty(untergruppe) ? bezeichnung : $"{bezeichnung} ({untergruppe})");
                id = o.ParentLagerortId ?? 0;
            }
            // The walk collects from leaf to root, so the list is reversed to put the root first.
            teile.Reverse();
            return string.Join(" / ", teile);
        }

        foreach (var (id, p) in produkteP)
        {
            var r = result[id];
            r.VaterProduktId = p.VaterProduktId;
            // The parent is only found among this company's filtered products; otherwise both
            // parent texts stay empty.
            if (p.VaterProduktId is > 0 && produkteP.TryGetValue(p.VaterProduktId.Value, out var vater))
            {
                r.VaterArtikelNrText = vater.ArtikelNr ?? "";
                r.VaterBezeichnung = vater.Bezeichnung ?? "";
            }
            // Sorting case-insensitively by article number, then by id, keeps the joined lists in
            // a fixed order.
            var kinder = kinderByVater[id].OrderBy(c => c.ArtikelNr, StringComparer.OrdinalIgnoreCase).ThenBy(c => c.ProduktID).ToList();
            r.KindArtikelAnzahl = kinder.Count;
            r.KindArtikelnummern = string.Join("; ", kinder.Select(c => c.ArtikelNr));
            r.KindBezeichnungen = string.Join("; ", kinder.Select(c => c.Bezeichnung));
            // This must come after `KindArtikelAnzahl` is set, because `IstVaterArtikel` reads it.
            r.Artikelrolle = r.IstKindArtikel ? "Kindartikel" : r.IstVaterArtikel ? "Vaterartikel" : "Einzelartikel";

            var liste = byProdukt[id].ToList();
            r.LagerbestandMenge = liste.Sum(b => b.BestandMenge);
            r.ReserviertMenge = liste.Sum(b => b.ReserviertMenge);
            // This needs `ReserviertMenge` to be set first. Non-stock products and parent articles
            // are never flagged.
            r.IstNichtVerfuegbar = p.IstLagerProdukt && !r.IstVaterArtikel && r.VerfuegbarMenge <= 0;
            r.BestelltMenge = liste.Sum(b => b.BestelltMenge ?? 0);
            r.MindestbestandGesamt = liste.Sum(b => b.Mindestbestand ?? 0);
            r.MeldebestandGesamt = liste.Sum(b => b.Meldebestand ?? 0);
            r.MaximalbestandGesamt = liste.Sum(b => b.Maximalbestand ?? 0);
            // `Math.Round` on decimal rounds half to even, e.g. 3 × 1.255 = 3.765 becomes 3.76.
            r.LagerwertNetto = Math.Round(r.LagerbestandMenge * p.EinkaufspreisNetto, 2);
            r.LetzteBestandsaenderung = liste.Where(b => b.Letztes_Update != default).Select(b => (DateTime?)b.Letztes_Update).Max();

            // Stock records are grouped per location and ordered by path text, then by id. `Pfad`
            // is recomputed for each use.
            var lagerplaetze = liste.GroupBy(b => b.LagerOrtId).OrderBy(g => Pfad(g.Key), StringComparer.OrdinalIgnoreCase).ThenBy(g => g.Key).ToList();
            r.LagerplatzAnzahl = lagerplaetze.Count;
            r.LagerorteAnzeigeText = string.Join("; ", lagerplaetze.Select(g => Pfad(g.Key)));
            // Locations that are unknown or have a blank short code are left out, so this list can
            // be shorter than `LagerplatzAnzahl`.
            r.LagerortKurzcodes = string.Join("; ", lagerplaetze.Select(g => orte.GetValueOrDefault(g.Key)?.Kurzcode).Where(s => !string.IsNullOrWhiteSpace(s)));
            // One line per location with that location's own sums; available is stock minus
            // reserved, added up record by record.
            r.Lagerdetails = string.Join(Environment.NewLine, lagerplaetze.Select(g => $"{Pfad(g.Key)} [#{g.Key}]: Bestand: {g.Sum(b => b.BestandMenge)}, reserviert: {g.Sum(b => b.ReserviertMenge)}, verfügbar: {g.Sum(b => b.BestandMenge - b.ReserviertMenge)}, bestellt: {g.Sum(b => b.BestelltMenge ?? 0)}"));
        }

        // This runs as a separate pass because the child entries must already hold their own
        // totals. Products without children get sums of 0.
        foreach (var (id, r) in result)
        {
            // Vaterarktikel haben selbst meist keinen Bestand; die Summen der Kinder werden hier gebildet.
            var kinder = kinderByVater[id].Select(c => result[c.ProduktID!.Value]).ToList();
            r.KinderBestandMenge = kinder.Sum(c => c.LagerbestandMenge);
            r.KinderReserviertMenge = kinder.Sum(c => c.ReserviertMenge);
            r.KinderBestelltMenge = kinder.Sum(c => c.BestelltMenge);
            r.KinderLagerwertNetto = kinder.Sum(c => c.LagerwertNetto);
        }

        // Positionen ohne ProduktID werden ueber die Artikelnummer zugeordnet; Artikelnummern,
        // die im Produktstamm mehr als einmal vorkommen, sind mehrdeutig und werden nicht zugeordnet.
        var artikelnummern = produkteP.Values.Where(p => !string.IsNullOrWhiteSpace(p.ArtikelNr))
            .GroupBy(p => p.ArtikelNr!.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single().ProduktID!.Value, StringComparer.OrdinalIgnoreCase);

        // A document counts only if it belongs to the company, is not flagged as cancelled, has a
        // trimmed status other than "Entwurf" or "Storniert" (ignoring case), and is classified as
        // a positive turnover effect.
        bool zaehlt(Dokument d) => d.FirmaID == firmaId && !d.Storniert
            && !string.Equals(d.DokumentStatus?.Trim(), "Entwurf", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(d.DokumentStatus?.Trim(), "Storniert", StringComparison.OrdinalIgnoreCase)
            && StatistikRegeln.Klassifiziere(d.DokumentTyp).Wirkung == StatistikUmsatzWirkung.Positiv;

        // Jedes Produkt hoechstens einmal ueber sein juengstes Verkaufsdokument.
        foreach (var letzteDoku in dokumente.Where(zaehlt).OrderByDescending(d => d.Datum).ThenByDescending(d => d.ID))
        {
            // Only positions with a positive quantity are used. A position without a positive
            // `ProduktID` is matched by a unique trimmed article number; if there is no match it
            // falls to key 0, which no entry in the result has.
            foreach (var g in letzteDoku.Positionen.ExcludeLeerzeilen().Where(p => p.Anzahl > 0)
                .GroupBy(p => p.ProduktID > 0 ? p.ProduktID : artikelnummern.GetValueOrDefault(p.ArtikelNr?.Trim() ?? "")))
            {
                // Documents come newest first (by date, then by ID), so an entry that already has
                // a date was filled from a newer document and is skipped.
                if (!result.TryGetValue(g.Key, out var r) || r.LetzterVerkaufDatum.HasValue)
                    continue;
                // Several positions for the same product in one document are merged; the sum is
                // positive because of the quantity filter.
                var menge = g.Sum(p => p.Anzahl);
                r.LetzterVerkaufDatum = letzteDoku.Datum;
                r.LetzteVerkaufsDokumentnummer = letzteDoku.Nr.ToString(CultureInfo.InvariantCulture);
                r.LetzteVerkaufsDokumentart = letzteDoku.DokumentTyp ?? "";
                r.LetzteVerkaufsmenge = menge;
                // Quantity-weighted average price, e.g. 2 at 10 and 1 at 13 gives 33 / 3 = 11.
                r.LetzterVerkaufPreisNetto = Math.Round(g.Sum(p => p.Anzahl * p.EinzelpreisNetto) / menge, 4);
                r.LetzterVerkaufPreisBrutto = Math.Round(g.Sum(p => p.Anzahl * p.EinzelpreisBrutto) / menge, 4);
                // Blank first or last names are dropped; if both are missing the customer text is
                // empty.
                r.LetzterVerkaufKunde = string.Join(" ", new[] { letzteDoku.KundeVorname, letzteDoku.KundeNachname }.Where(s => !string.IsNullOrWhiteSpace(s)));
            }
        }

        return result;
    }
}
