/*
 * Judges how far already billed partial invoices cover the positions of an order base, and derives
 * an overall coverage state from that. Bewerte first turns the base positions into BasisZeile
 * records. It then walks each receipt, matches its lines to base lines by source position id or,
 * as a fallback, by article, and computes the receipt's order share from its line values per VAT
 * rate. Matched quantities are queued and only spread onto the base lines after all receipts are
 * read, with sure matches placed before article matches. SperrtDurchPositionen and
 * WaereVollOhneSichereZuordnung then interpret the resulting AuftragsAbdeckung.
 */
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Services;

namespace BribeRio.SharedModels.Abrechnung;

/// <summary>Beurteilt, wie weit die bereits abgerechneten Teilrechnungen ihre
/// Auftragsbasis abdecken — je Beleg, je Position und als Ganzes.</summary>
public static class AuftragsAbdeckungRegel
{
    /// <summary>
    /// Slack for decimal quantity comparisons: a line counts as covered when its assigned quantity
    /// is at most 0.0001 short of its Anzahl.
    /// </summary>
    private const decimal MengenToleranz = 0.0001m;

    public static AuftragsAbdeckung Bewerte(Dokument? basis, IReadOnlyList<DokumentPositionSnapshot>? basisPositionen, IEnumerable<AbdeckungsBeleg>? rechnungen)
    {
        var belege = (rechnungen ?? Enumerable.Empty<AbdeckungsBeleg>()).Where(r => r != null).ToList();
        // With no non-null receipts, the result is AuftragsAbdeckung.Leer before any base position
        // is examined.
        if (belege.Count == 0)
            return AuftragsAbdeckung.Leer;

        int basisId = basis?.ID ?? 0;
        bool basisIstAngebot = AbrechnungsVorbelegRegel.IstArt(basis, DokumentArt.Angebot);
        var zeilen = new List<BasisZeile>();
        // Blank lines are skipped, but idx still counts them, so the key passed to
        // EffektiverPositionsKey reflects the position's place in the full list.
        for (int idx = 0; idx < (basisPositionen?.Count ?? 0); idx++)
        {
            var pos = basisPositionen![idx];
            if (pos == null || IstLeerzeile(pos))
                continue;
            zeilen.Add(new BasisZeile(
                LieferscheinTeillieferung.EffektiverPositionsKey(basisId, pos, idx),
                string.IsNullOrWhiteSpace(pos.QuellPositionId) ? null : pos.QuellPositionId.Trim(),
                pos,
                IstAbzurechnen(pos)));
        }

        // Without any billable base line, position matching is skipped and every receipt is
        // recorded as amount-only below.
        bool hatAbzurechnende = zeilen.Any(b => b.Abzurechnen);
        // Collected over all receipts and distributed only after the loop, so sure matches from
        // any receipt fill base lines before article matches from any receipt.
        var zuweisungen = new List<(BasisZeile[] Treffer, decimal Menge, bool Sicher)>();
        var ergebnisse = new List<RechnungsAbdeckung>();
        bool nurBetrag = false;

        foreach (var beleg in belege)
        {
            var positionen = (beleg.Positionen ?? Enumerable.Empty<DokumentPositionSnapshot>())
                .Where(z => z != null && !IstLeerzeile(z))
                .ToList();
            // A receipt without usable lines, or a base without billable lines, counts with its
            // full claimed amount and makes NurBetrag a possible overall state.
            if (!hatAbzurechnende || positionen.Count == 0)
            {
                nurBetrag = true;
                ergebnisse.Add(new RechnungsAbdeckung
                {
                    BelegId = beleg.BelegId,
                    Nr = beleg.Nr,
                    Gefordert = beleg.Gefordert,
                    Auftragsanteil = beleg.Gefordert,
                    Zuordnung = AbdeckungsZuordnung.NurBetrag,
                });
                continue;
            }

            bool hatHerkunft = positionen.Any(z => !string.IsNullOrWhiteSpace(z.QuellPositionId));
            var zuordnung = AbdeckungsZuordnung.Eindeutig;
            var zusatz = new List<string>();
            // Keyed by VAT rate, holding the receipt's total line value and the part of it
            // attributed to the order.
            var wertJeSatz = new Dictionary<decimal, (decimal Gesamt, decimal Auftrag)>();

            foreach (var zeile in positionen)
            {
                decimal wert = Wert(zeile);
                string? herkunft = string.IsNullOrWhiteSpace(zeile.QuellPositionId) ? null : zeile.QuellPositionId.Trim();
                BasisZeile[] treffer;
                bool sicher = false;
                if (herkunft != null)
                {
                    // A source id matches a base line either by its effective key or by its own
                    // trimmed source id.
                    treffer = zeilen.Where(b => b.Schluessel == herkunft || b.Herkunft == herkunft).ToArray();
                    if (treffer.Length != 0)
                    {
                        sicher = true;
                    }
                    else if (basisIstAngebot)
                    {
                        treffer = GleicherArtikel(zeilen, zeile);
                        zuordnung = Schwaecher(zuordnung, AbdeckungsZuordnung.UeberArtikel);
                    }
                }
                else
                {
                    treffer = GleicherArtikel(zeilen, zeile);
                    // Parsed as treffer.Length != 0 || (!hatHerkunft && wert > 0), so an unmatched
                    // positive line also downgrades the receipt when none of its lines carries a
                    // source id.
                    if (treffer.Length != 0 || !hatHerkunft && wert > decimal.Zero)
                        zuordnung = Schwaecher(zuordnung, AbdeckungsZuordnung.UeberArtikel);
                }

                bool getroffen = treffer.Length != 0;
                // Only positive quantities are queued for distribution; matched lines with zero or
                // negative Anzahl still count toward the order value.
                if (getroffen && zeile.Anzahl > decimal.Zero)
                    zuweisungen.Add((treffer, zeile.Anzahl, sicher));

                // Unmatched positive lines are listed by their trimmed description, and each text
                // is listed once.
                if (!getroffen && wert > decimal.Zero)
                {
                    string text = (zeile.Bezeichnung ?? string.Empty).Trim();
                    if (text.Length > 0 && !zusatz.Contains(text, StringComparer.Ordinal))
                        zusatz.Add(text);
                }

                // Negative lines such as discounts count toward the order even without a match,
                // which lowers the order's part.
                bool zumAuftrag = getroffen || wert < decimal.Zero;
                wertJeSatz.TryGetValue(zeile.UmsatzsteuerProzent, out var bisher);
                wertJeSatz[zeile.UmsatzsteuerProzent] = (bisher.Gesamt + wert, bisher.Auftrag + (zumAuftrag ? wert : decimal.Zero));
            }

            decimal summe = wertJeSatz.Values.Sum(w => w.Gesamt);
            decimal auftragsSumme = wertJeSatz.Values.Sum(w => w.Auftrag);
            // The claimed amount is scaled down when the order's part is smaller than the line
            // total, for example Gefordert 119 with summe 119 and auftragsSumme 100 gives 100. A
            // negative auftragsSumme yields 0, and a summe of zero or less keeps the full amount.
            decimal anteil = summe > decimal.Zero && auftragsSumme < summe
                ? AbrechnungsRechner.Runde(beleg.Gefordert * Math.Max(decimal.Zero, auftragsSumme) / summe)
                : beleg.Gefordert;
            ergebnisse.Add(new RechnungsAbdeckung
            {
                BelegId = beleg.BelegId,
                Nr = beleg.Nr,
                Gefordert = beleg.Gefordert,
                Auftragsanteil = anteil,
                Zuordnung = zuordnung,
                Zusatzpositionen = zusatz,
                WertJeSatz = wertJeSatz,
            });
        }

        // Sichere Zuordnungen zuerst verteilen, danach die ueber den Artikel gefundenen.
        foreach (var (treffer, menge, sicher) in zuweisungen.Where(z => z.Sicher))
            Verteile(treffer, menge, sicher);
        foreach (var (treffer, menge, sicher) in zuweisungen.Where(z => !z.Sicher))
            Verteile(treffer, menge, sicher);

        var abzurechnen = zeilen.Where(b => b.Abzurechnen).ToList();
        // Both checks need at least one billable base line, so with none the state falls to
        // NurBetrag or Teilweise; sure coverage counts only quantity matched by source id.
        bool vollSicher = abzurechnen.Count > 0 && abzurechnen.All(b => b.Sicher >= b.Position.Anzahl - MengenToleranz);
        bool vollAlle = abzurechnen.Count > 0 && abzurechnen.All(b => b.Alle >= b.Position.Anzahl - MengenToleranz);

        // Full sure coverage is checked before full coverage that relies on article matches, and
        // NurBetrag applies only when neither holds.
        return new AuftragsAbdeckung
        {
            Stand = vollSicher ? AbdeckungsStand.VollstaendigSicher
                : vollAlle ? AbdeckungsStand.VollstaendigUnsicher
                : nurBetrag ? AbdeckungsStand.NurBetrag
                : AbdeckungsStand.Teilweise,
            Rechnungen = ergebnisse,
            OffenePositionen = abzurechnen
                .Where(b => b.Alle < b.Position.Anzahl - MengenToleranz)
                .Select(b => (b.Position.Bezeichnung ?? string.Empty).Trim())
                .Where(b => b.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToList(),
        };
    }

    /// <summary>
    /// Blocks only when every billable line is covered by sure matches and the summed order share
    /// exceeds half a cent.
    /// </summary>
    public static bool SperrtDurchPositionen(AuftragsAbdeckung? abdeckung)
        => abdeckung != null
           && abdeckung.Stand == AbdeckungsStand.VollstaendigSicher
           && abdeckung.SummeAuftragsanteil > 0.005m;

    /// <summary>
    /// Returns false when blocking already applies or no unsure receipt exists, and true for
    /// VollstaendigUnsicher. Otherwise it adds the deductions, the order shares of clear receipts
    /// and the full claimed amounts of unsure receipts, and passes that total to IstVollBerechnet.
    /// </summary>
    public static bool WaereVollOhneSichereZuordnung(AuftragsAbdeckung? abdeckung, decimal gesamtsummeBasis, decimal summeAbschlaege)
    {
        if (abdeckung == null || SperrtDurchPositionen(abdeckung))
            return false;
        var unsichere = abdeckung.Unsichere;
        if (unsichere.Count == 0)
            return false;
        if (abdeckung.Stand == AbdeckungsStand.VollstaendigUnsicher)
            return true;
        decimal summe = summeAbschlaege
            + abdeckung.Rechnungen.Where(r => r.IstEindeutig).Sum(r => r.Auftragsanteil)
            + unsichere.Sum(r => r.Gefordert);
        return AbrechnungsVorbelegRegel.IstVollBerechnet(gesamtsummeBasis, summe);
    }

    /// <summary>
    /// Gross line value after discount; a zero gross unit price is derived from net plus VAT.
    /// Example: net 10, VAT 19, Anzahl 2 and Rabatt 10 give 11.90 × 2 × 0.9 = 21.42. Null and blank
    /// lines are worth 0.
    /// </summary>
    public static decimal Wert(DokumentPositionSnapshot? p)
    {
        if (p == null || IstLeerzeile(p))
            return decimal.Zero;
        decimal einzelpreis = p.EinzelpreisBrutto != decimal.Zero
            ? p.EinzelpreisBrutto
            : p.EinzelpreisNetto * (decimal.One + p.UmsatzsteuerProzent / 100m);
        return p.Anzahl * einzelpreis * (decimal.One - p.RabattProzent / 100m);
    }

    /// <summary>
    /// Shipping lines, quantities at or below the tolerance and lines without a positive value are
    /// not counted as billable.
    /// </summary>
    internal static bool IstAbzurechnen(DokumentPositionSnapshot p)
        => !IstLeerzeile(p)
           && !string.Equals(p.Zeilentyp?.Trim(), "Versand", StringComparison.OrdinalIgnoreCase)
           && p.Anzahl > MengenToleranz
           && Wert(p) > decimal.Zero;

    private static bool IstLeerzeile(DokumentPositionSnapshot p)
        => string.Equals(p.Zeilentyp?.Trim(), "Leerzeile", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns whichever assignment has the larger underlying value, so within one receipt
    /// zuordnung can only move upward from Eindeutig.
    /// </summary>
    private static AbdeckungsZuordnung Schwaecher(AbdeckungsZuordnung a, AbdeckungsZuordnung b)
        => (AbdeckungsZuordnung)Math.Max((int)a, (int)b);

    /// <summary>
    /// With a product id, every base line of that product matches. Otherwise only base lines
    /// without a product id match, and only when their trimmed description is equal ignoring case.
    /// An empty description matches nothing.
    /// </summary>
    private static BasisZeile[] GleicherArtikel(List<BasisZeile> basis, DokumentPositionSnapshot z)
    {
        if (z.ProduktID > 0)
            return basis.Where(b => b.Position.ProduktID == z.ProduktID).ToArray();
        string bez = (z.Bezeichnung ?? string.Empty).Trim();
        if (bez.Length == 0)
            return Array.Empty<BasisZeile>();
        return basis.Where(b => b.Position.ProduktID <= 0
                && string.Equals((b.Position.Bezeichnung ?? string.Empty).Trim(), bez, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <summary>
    /// Fills each hit in array order up to its remaining capacity Anzahl − Alle, so Alle can end
    /// above Anzahl. Example: hits A (Anzahl 2, Alle 1) and B (Anzahl 3, Alle 0) with menge 5 leave
    /// A at 2 and B at 4.
    /// </summary>
    private static void Verteile(BasisZeile[] treffer, decimal menge, bool sicher)
    {
        decimal rest = menge;
        foreach (var zeile in treffer)
        {
            if (rest <= decimal.Zero)
                break;
            decimal anteil = Math.Min(rest, Math.Max(decimal.Zero, zeile.Position.Anzahl - zeile.Alle));
            if (anteil <= decimal.Zero)
                continue;
            zeile.Alle += anteil;
            if (sicher)
                zeile.Sicher += anteil;
            rest -= anteil;
        }
        // Ueberschuss landet auf dem letzten Treffer.
        if (rest > decimal.Zero && treffer.Length != 0)
        {
            var letzte = treffer[^1];
            letzte.Alle += rest;
            if (sicher)
                letzte.Sicher += rest;
        }
    }

    /// <summary>
    /// Mutable state per base position for one Bewerte call: Sicher holds quantity from source-id
    /// matches and Alle holds quantity from all matches, both accumulated across every receipt.
    /// </summary>
    private sealed class BasisZeile(string schluessel, string? herkunft, DokumentPositionSnapshot position, bool abzurechnen)
    {
        public string Schluessel { get; } = schluessel;
        public string? Herkunft { get; } = herkunft;
        public DokumentPositionSnapshot Position { get; } = position;
        public bool Abzurechnen { get; } = abzurechnen;
        public decimal Sicher { get; set; }
        public decimal Alle { get; set; }
    }
}
