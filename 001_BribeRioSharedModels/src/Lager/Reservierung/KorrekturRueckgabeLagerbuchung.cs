/*
 * Plans the stock booking for goods returned through an invoice correction. Mengen derives
 * per-product return quantities from the correction's negative lines. Entscheide decides from
 * metadata, status and prior bookings whether to book them. Soll computes target rows per product
 * from the invoice's chain journal, and Vorgabe wraps them with the return, reversal and chain
 * references. A correction's own journal rows are recognised by the invoice's return reference
 * together with the note from Notiz.
 */
using System.Globalization;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Reservierung;

public static class KorrekturRueckgabeLagerbuchung
{
    public const string BelegTyp = "Rechnungskorrektur";

    /// <summary>
    /// For correction 12 this yields "Rechnungskorrektur 12". Together with the return reference it
    /// tells this correction's journal rows apart from other corrections' rows.
    /// </summary>
    public static string Notiz(int korrekturNr) => $"{BelegTyp} {korrekturNr}";

    public static string SperrlagerReferenz(int korrekturNr) => $"Sperrlager zu {BelegTyp} {korrekturNr}";

    /// <summary>
    /// Null and any status not listed count as not effective.
    /// </summary>
    public static bool IstWirksam(Korrekturstatus? status) => status is
        Korrekturstatus.RueckgabeAngekuendigt or Korrekturstatus.Abgeschlossen or Korrekturstatus.Gebucht
            or Korrekturstatus.VerbindlichGebucht;

    /// <summary>
    /// Requires metadata and no cancellation, a stock effect of quality complaint or goods return,
    /// no goods return still in the announced state, and an effective status.
    /// </summary>
    public static bool BuchtRueckgabe(
        RechnungskorrekturMetadata? meta,
        Korrekturstatus? status,
        bool storniert) =>
        meta != null && !storniert
        && meta.Bestandswirksamkeit is Bestandswirksamkeit.Qualitaetsreklamation or Bestandswirksamkeit.Warenruecksendung
        && meta.Warenrueckgabe is not { Status: WarenrueckgabeStatus.RueckgabeAngekuendigt }
        && IstWirksam(status);

    /// <summary>
    /// A movement carrying the invoice's stock-reversal or deletion reference marks the invoice
    /// sale as undone.
    /// </summary>
    public static IReadOnlyList<string> AufhebungsReferenzen(int rechnungNr) =>
        new[]
        {
            StornoLagerRueckbuchung.RueckbuchungsReferenz(rechnungNr),
            VerkaufsLagerbuchung.LoeschReferenz(rechnungNr),
        };

    public static bool IstAufgehoben(IEnumerable<Lagerbewegung>? kettenJournal, int rechnungNr)
    {
        var aufhebung = new HashSet<string>(AufhebungsReferenzen(rechnungNr), StringComparer.Ordinal);

        // Only movements of type 5 or 7 with a positive product id count; references are trimmed
        // and compared ordinally.
        return (kettenJournal ?? Enumerable.Empty<Lagerbewegung>()).Any(b =>
            b is { ProduktId: > 0 } && b.BewegungTyp is 5 or 7 && aufhebung.Contains((b.Referenz ?? "").Trim()));
    }

    public static bool IstGebucht(IEnumerable<Lagerbewegung>? journal, int rechnungNr, int korrekturNr) =>
        EigeneZeilen(journal, rechnungNr, korrekturNr).Any();

    /// <summary>
    /// Net quantity per product of this correction's own rows, as the sum of MengeDelta.
    /// </summary>
    public static IReadOnlyDictionary<int, int> Gebucht(IEnumerable<Lagerbewegung>? journal, int rechnungNr, int korrekturNr) =>
        EigeneZeilen(journal, rechnungNr, korrekturNr)
            .GroupBy(b => b.ProduktId)
            .ToDictionary(g => g.Key, g => g.Sum(b => b.MengeDelta));

    /// <summary>
    /// Matches type 5 or 7 rows with a product whose trimmed reference equals the return reference
    /// and whose trimmed note equals Notiz(korrekturNr), both compared ordinally.
    /// </summary>
    private static IEnumerable<Lagerbewegung> EigeneZeilen(
        IEnumerable<Lagerbewegung>? journal,
        int rechnungNr,
        int korrekturNr)
    {
        var referenz = VerkaufsLagerbuchung.RueckgabeReferenz(rechnungNr);
        var notiz = Notiz(korrekturNr);

        return (journal ?? Enumerable.Empty<Lagerbewegung>())
            .Where(b => b is { ProduktId: > 0 }
                && b.BewegungTyp is 5 or 7
                && string.Equals(b.Referenz?.Trim(), referenz, StringComparison.Ordinal)
                && string.Equals(b.Notiz?.Trim(), notiz, StringComparison.Ordinal));
    }

    /// <summary>
    /// Rueckgabe holds the quantities to book and Buchen says whether a booking runs. Altkorrektur
    /// marks a return that qualifies but is neither booked nor flagged as booking stock.
    /// </summary>
    public sealed record Entscheidung(IReadOnlyDictionary<int, int> Rueckgabe, bool Buchen, bool Altkorrektur);

    public static Entscheidung Entscheide(
        RechnungskorrekturMetadata? meta,
        Korrekturstatus? status,
        bool storniert,
        bool loeschen,
        bool schonGebucht,
        IReadOnlyDictionary<int, int>? mengen)
    {
        // Entries with a product id ≤ 0 or a quantity ≤ 0 are dropped.
        var rueckgaben = (mengen ?? new Dictionary<int, int>())
            .Where(m => m.Key > 0 && m.Value > 0)
            .ToDictionary(m => m.Key, m => m.Value);

        // Deletion books no quantities but keeps Buchen equal to schonGebucht.
        if (loeschen)
            return new Entscheidung(new Dictionary<int, int>(), schonGebucht, false);

        var buchen = BuchtRueckgabe(meta, status, storniert) && rueckgaben.Count > 0;
        // Counts as arrived when the metadata says the return books stock or rows already exist.
        var angekommen = (meta?.RueckgabeBuchtLager ?? false) || schonGebucht;

        // Traces: if the rule passes with {7:2} and RueckgabeBuchtLager is set, {7:2} is booked.
        // If already booked but the rule now fails, Buchen stays true with no quantities. If the
        // rule passes but nothing has arrived or been booked, nothing is booked and Altkorrektur
        // is true.
        if (buchen && angekommen)
            return new Entscheidung(rueckgaben, true, false);

        if (schonGebucht)
            return new Entscheidung(new Dictionary<int, int>(), true, false);

        return new Entscheidung(new Dictionary<int, int>(), false, buchen && !angekommen);
    }

    public static IReadOnlyDictionary<int, int> Mengen(
        IEnumerable<DokumentPositionSnapshot>? korrektur,
        IEnumerable<DokumentPositionSnapshot>? original)
    {
        // Original lines are indexed by trimmed position id; blank ids are left out and the first
        // line wins on duplicates.
        var ori = (original ?? Enumerable.Empty<DokumentPositionSnapshot>())
            .Where(o => o != null && !string.IsNullOrWhiteSpace(o.PositionId))
            .GroupBy(o => o.PositionId!.Trim(), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        var mengen = new Dictionary<int, int>();
        foreach (var position in korrektur ?? Enumerable.Empty<DokumentPositionSnapshot>())
        {
            // Only negative quantities are returns.
            if (position == null || position.Anzahl >= 0)
                continue;

            var ziel = position;
            // A correction line without a product borrows the product of the original line named
            // by BezugsPositionId.
            if (position.ProduktID <= 0 && !string.IsNullOrWhiteSpace(position.BezugsPositionId)
                && ori.TryGetValue(position.BezugsPositionId.Trim(), out var bezug))
                ziel = bezug;

            // Service articles are skipped if either the correction line or the referenced line is
            // one.
            if (ziel.ProduktID <= 0 || IstDienstleistung(ziel.ArtikelTyp) || IstDienstleistung(position.ArtikelTyp))
                continue;

            // The quantity is negated before conversion, e.g. Anzahl -3 becomes ZuLagerMenge(3);
            // non-positive results are skipped.
            var lm = LagerMengenRegel.ZuLagerMenge(-position.Anzahl);
            if (lm <= 0)
                continue;

            // Quantities for the same product are summed.
            mengen[ziel.ProduktID] = mengen.TryGetValue(ziel.ProduktID, out var bisher) ? bisher + lm : lm;
        }

        return mengen;
    }

    /// <summary>
    /// Over all type 5 or 7 rows with a product, soll accumulates the negated MengeDelta and eigene
    /// the MengeDelta of this correction's own rows.
    /// </summary>
    public static IReadOnlyList<VerkaufsBuchungsZeile> Soll(
        IEnumerable<Lagerbewegung>? kettenJournal,
        int rechnungNr,
        int korrekturNr,
        IReadOnlyDictionary<int, int>? rueckgabe)
    {
        var rueckgabeReferenz = VerkaufsLagerbuchung.RueckgabeReferenz(rechnungNr);
        var notiz = Notiz(korrekturNr);
        var soll = new Dictionary<int, int>();
        var eigene = new Dictionary<int, int>();

        foreach (var b in kettenJournal ?? Enumerable.Empty<Lagerbewegung>())
        {
            if (b is not { ProduktId: > 0 } || b.BewegungTyp is not (5 or 7))
                continue;

            soll[b.ProduktId] = (soll.TryGetValue(b.ProduktId, out var k) ? k : 0) - b.MengeDelta;
            if (string.Equals(b.Referenz?.Trim(), rueckgabeReferenz, StringComparison.Ordinal)
                && string.Equals(b.Notiz?.Trim(), notiz, StringComparison.Ordinal))
                eigene[b.ProduktId] = (eigene.TryGetValue(b.ProduktId, out var e) ? e : 0) + b.MengeDelta;
        }

        // Once the sale is undone, the target is the remaining chain quantity floored at 0, and
        // the requested return is ignored.
        if (IstAufgehoben(kettenJournal, rechnungNr))
            return soll.Keys.OrderBy(k => k).Select(k => new VerkaufsBuchungsZeile(k, Math.Max(0, soll[k]), null)).ToArray();

        // Trace: a sale row of -5 and an earlier own return row of +2 give soll 3 and eigene 2, so
        // bestand is 5. A return of 2 then yields 5 - 2 = 3, so the earlier booking is replaced
        // rather than added to.
        return soll.Keys.OrderBy(k => k).Select(k =>
        {
            var eigen = eigene.TryGetValue(k, out var eby) ? eby : 0;
            var bestand = soll[k] + eigen;
            var weg = rueckgabe != null && rueckgabe.TryGetValue(k, out var w) ? w : 0;
            // The return is clamped to 0..bestand, so the target never goes negative.
            return new VerkaufsBuchungsZeile(k, Math.Max(0, bestand - Math.Clamp(weg, 0, Math.Max(0, bestand))), null);
        }).ToArray();
    }

    /// <summary>
    /// Throws for non-positive invoice or correction numbers; a null soll becomes an empty list.
    /// </summary>
    public static BelegLagerbuchungsVorgabe Vorgabe(
        int rechnungNr,
        int korrekturNr,
        IReadOnlyList<VerkaufsBuchungsZeile> soll)
    {
        if (rechnungNr <= 0)
            throw new ArgumentOutOfRangeException(nameof(rechnungNr));
        if (korrekturNr <= 0)
            throw new ArgumentOutOfRangeException(nameof(korrekturNr));

        return new BelegLagerbuchungsVorgabe(
            BelegTyp,
            korrekturNr.ToString(CultureInfo.InvariantCulture),
            VerkaufsBuchungsModus.Buchen,
            VerkaufsLagerbuchung.RueckgabeReferenz(rechnungNr),
            StornoLagerRueckbuchung.RueckbuchungsReferenz(rechnungNr),
            VerkaufsLagerbuchung.KettenReferenzen(new[] { rechnungNr }),
            soll ?? Array.Empty<VerkaufsBuchungsZeile>());
    }

    private static bool IstDienstleistung(string? artikelTyp) =>
        string.Equals(artikelTyp?.Trim(), "Dienstleistung", StringComparison.OrdinalIgnoreCase);
}
