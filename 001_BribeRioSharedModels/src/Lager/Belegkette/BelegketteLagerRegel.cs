/*
 * Decides from the facts passed in whether a document chain's stock movements count as booked, not
 * booked or unclear. Bestimme stops early on an unreadable journal or an incomplete chain.
 * Otherwise it maps four reference strings per chain number to that number and a key kind, then
 * walks the journal to sum outflows and returns per product and net outflow per number. It
 * collects reasons from dates, origin and flags, then compares each product's net against the
 * quantity on the document lines. The local BildeStand attaches the shared hint list, article
 * list, chain numbers and outflow source to every later result.
 */
using BribeRio.SharedModels.Lager.Reservierung;

namespace BribeRio.SharedModels.Lager.Belegkette;

/// <summary>
/// Die einzige Regel: Fakten hereinreichen, regelnden Stand erhalten.
/// </summary>
public static class BelegketteLagerRegel
{
    /// <summary>
    /// Beginn des Lagerjournals. Ältere Belege gelten als Altbelege vor dem Journal.
    /// </summary>
    public static readonly DateTime JournalBeginn = new(2026, 7, 9);

    /// <summary>
    /// Gründe, die den Stand „gebucht“ sperren, obwohl der Netto-Stand zur Soll-Menge passt.
    /// </summary>
    private static readonly HashSet<BelegketteLagerGrund> SperrenGebucht
        = new()
        {
            BelegketteLagerGrund.Webshop,
            BelegketteLagerGrund.Ebay,
            BelegketteLagerGrund.RueckgabeDokumentiert,
            BelegketteLagerGrund.GutschriftVorhanden,
            BelegketteLagerGrund.ManuelleBuchungMitBelegbezug,
        };

    /// <summary>
    /// These prefixes are tested only against trimmed references that matched no chain key; the
    /// test ignores case, and the trailing space belongs to each prefix.
    /// </summary>
    private const string ShipmentPraefix = "Shipment ";
    private const string WebshopPraefix = "Webshop-Bestellung ";
    private const string RetourePraefix = "Retoure ";

    public static BelegketteLagerstand Bestimme(BelegketteLagerFakten fakten)
    {
        if (fakten == null) throw new ArgumentNullException(nameof(fakten));

        var gruende = new List<BelegketteLagerGrund>();
        var hinweise = new List<BelegketteLagerHinweis>();

        // KettenNummern builds a new list on every access, so it is read once here; it holds
        // positive, distinct numbers with predecessors first and the invoice last.
        var nummern = fakten.KettenNummern;
        var referenzen = VerkaufsLagerbuchung.KettenReferenzen(nummern);
        var rechnungNr = fakten.Rechnung.Nr;

        // ── Unvollständige oder unlesbare Fakten: ohne Regel kein Stand.
        if (fakten.JournalNichtLesbar || fakten.KetteUnvollstaendig)
        {
            // This return comes before the journal is read, so the result carries no hints and no
            // articles, and an incomplete chain is listed before an unreadable journal.
            var frueh = new List<BelegketteLagerGrund>();
            if (fakten.KetteUnvollstaendig) frueh.Add(BelegketteLagerGrund.KetteUnvollstaendig);
            if (fakten.JournalNichtLesbar) frueh.Add(BelegketteLagerGrund.JournalNichtLesbar);
            return new BelegketteLagerstand
            {
                Art = BelegketteLagerart.Unklar,
                Gruende = frueh,
                KettenNummern = nummern,
                KettenReferenzen = referenzen,
                RechnungNr = rechnungNr,
            };
        }

        // ── Zugehörige Referenzen auf Zweck und Beleg auflösen.
        var schluessel = new Dictionary<string, (int Nr, Schluesselart Art)>(StringComparer.OrdinalIgnoreCase);
        // The dictionary ignores case, and the indexer overwrites, so if two reference builders
        // return the same string the kind written last wins.
        foreach (var nr in nummern)
        {
            schluessel[StornoLagerRueckbuchung.AbgangsReferenz(nr)] = (nr, Schluesselart.Abgang);
            schluessel[StornoLagerRueckbuchung.RueckbuchungsReferenz(nr)] = (nr, Schluesselart.Storno);
            schluessel[VerkaufsLagerbuchung.LoeschReferenz(nr)] = (nr, Schluesselart.Loeschung);
            schluessel[VerkaufsLagerbuchung.RueckgabeReferenz(nr)] = (nr, Schluesselart.Rueckgabe);
        }

        // abgang and zurueck are keyed by product id; mengeProNummer is keyed by chain number and
        // holds net outflow, positive when stock left.
        var abgang = new Dictionary<int, int>();
        var zurueck = new Dictionary<int, int>();
        var abgangsNummern = new HashSet<int>();
        var nummernMitStorno = new HashSet<int>();
        var mengeProNummer = new Dictionary<int, int>();
        bool belegbufftBewegt = false;
        bool loeschungBewegt = false;

        // A null journal counts as empty, and null movements are skipped.
        foreach (var b in fakten.Journal ?? Array.Empty<Lagerbewegung>())
        {
            if (b is null) continue;

            var referenz = (b.Referenz ?? string.Empty).Trim();

            // A movement matching a chain key only affects quantities when its type is
            // Belegbuchung or VerkaufStorno; any other type adds only a reason.
            if (schluessel.TryGetValue(referenz, out var bezug))
            {
                // Eine zur Kette passende Referenz auf einer Bewegung, die keine
                // Belegbuchung sein kann, gilt als manuelle Buchung mit Belegbezug.
                if (b.Typ != LagerbewegungTyp.Belegbuchung
                    && b.Typ != LagerbewegungTyp.VerkaufStorno)
                {
                    HinzufuegenGrund(gruende, BelegketteLagerGrund.ManuelleBuchungMitBelegbezug);
                    continue;
                }

                belegbufftBewegt = true;
                // Deltas are subtracted, so for one number a delta of -3 followed by +1 gives a
                // net outflow of 2.
                mengeProNummer[bezug.Nr] = mengeProNummer.TryGetValue(bezug.Nr, out var menge)
                    ? menge - b.MengeDelta
                    : -b.MengeDelta;

                // A zero delta still marks the chain as moved but adds nothing to abgang or
                // zurueck.
                if (b.MengeDelta < 0)
                {
                    abgang[b.ProduktId] = (abgang.TryGetValue(b.ProduktId, out var a) ? a : 0) - b.MengeDelta;
                    abgangsNummern.Add(bezug.Nr);
                }
                else if (b.MengeDelta > 0)
                {
                    // Returns under any key kind count in zurueck, but only those under a Storno
                    // key are remembered in nummernMitStorno.
                    zurueck[b.ProduktId] = (zurueck.TryGetValue(b.ProduktId, out var z) ? z : 0) + b.MengeDelta;

                    // Nummern mit Storno-Rückbuchung für die Diagnose merken.
                    if (bezug.Art == Schluesselart.Storno)
                        nummernMitStorno.Add(bezug.Nr);
                }

                // This flag is set for a deletion key whatever the sign of the delta.
                if (bezug.Art == Schluesselart.Loeschung) loeschungBewegt = true;

                continue;
            }

            // Referenz auf einen Versand-, Webshop- oder Retourenvorgang außerhalb der Kette.
            if (referenz.StartsWith(ShipmentPraefix, StringComparison.OrdinalIgnoreCase)
                || referenz.StartsWith(WebshopPraefix, StringComparison.OrdinalIgnoreCase)
                || referenz.StartsWith(RetourePraefix, StringComparison.OrdinalIgnoreCase))
            {
                HinzufuegenGrund(gruende, BelegketteLagerGrund.JournalOhneBestand);
                continue;
            }

            // Every other non-empty reference, even one unrelated to the chain, counts as a manual
            // booking, while an empty reference adds nothing.
            if (referenz.Length > 0)
                HinzufuegenGrund(gruende, BelegketteLagerGrund.ManuelleBuchungMitBelegbezug);
        }

        // ── Datum und Herkunft
        foreach (var gl in fakten.Vorgaenger.Append(fakten.Rechnung))
        {
            // The predecessors are checked first and then the invoice; a null entry is skipped.
            if (gl == null) continue;

            // Only the calendar day is compared, so a document dated on the journal start day is
            // not an old document.
            if (!gl.Datum.HasValue)
                HinzufuegenGrund(gruende, BelegketteLagerGrund.DatumFehlt);
            else if (gl.Datum.Value.Date < fakten.JournalBeginn.Date)
                HinzufuegenGrund(gruende, BelegketteLagerGrund.AltbelegVorJournal);

            if (!string.IsNullOrWhiteSpace(gl.AngelegtVon))
                HinzufuegenGrund(gruende, BelegketteLagerGrund.ImportOderVorfuehrung);

            // A webshop origin adds only Webshop; any other non-blank origin adds
            // ImportOderVorfuehrung.
            if (BelegHerkunft.IstWebshop(gl.Herkunft))
                HinzufuegenGrund(gruende, BelegketteLagerGrund.Webshop);
            else if (!string.IsNullOrWhiteSpace(gl.Herkunft))
                HinzufuegenGrund(gruende, BelegketteLagerGrund.ImportOderVorfuehrung);

            if (gl.EbayOrderId > 0)
                HinzufuegenGrund(gruende, BelegketteLagerGrund.Ebay);
        }

        // These four flags always add a reason; the first two are also emitted as hints later, but
        // only on the path that reaches the quantity check.
        if (fakten.LieferscheinBezug) HinzufuegenGrund(gruende, BelegketteLagerGrund.LieferscheinBezug);
        if (fakten.VersandBezug) HinzufuegenGrund(gruende, BelegketteLagerGrund.VersandBezug);
        if (fakten.RueckgabeDokumentiert) HinzufuegenGrund(gruende, BelegketteLagerGrund.RueckgabeDokumentiert);
        if (fakten.GutschriftVorhanden) HinzufuegenGrund(gruende, BelegketteLagerGrund.GutschriftVorhanden);

        // ── Sollmenge aus den Belegzeilen
        var bestandsgefuehrt = fakten.BestandsgefuehrteProduktIds;
        // Lines with a null entry, non-positive product id or non-positive quantity are dropped,
        // as are products outside the stock set when it is known. Two lines for product 7 with 2
        // and 3 give a target of 5.
        var soll = (fakten.SollZeilen ?? Array.Empty<VerkaufsBuchungsZeile>())
            .Where(z => z != null && z.ProduktId > 0 && z.LagerMenge > 0
                        && (bestandsgefuehrt == null || bestandsgefuehrt.Contains(z.ProduktId)))
            .GroupBy(z => z.ProduktId)
            .ToDictionary(g => g.Key, g => g.Sum(z => z.LagerMenge));

        // The article list is the union of target, outflow and return products, sorted by id, so
        // products that were moved but never billed also show up.
        var artikel = soll.Keys
            .Concat(abgang.Keys)
            .Concat(zurueck.Keys)
            .Distinct()
            .OrderBy(id => id)
            .Select(id => new ArtikelLagerstand(
                id,
                soll.TryGetValue(id, out var s) ? s : 0,
                abgang.TryGetValue(id, out var a) ? a : 0,
                zurueck.TryGetValue(id, out var z) ? z : 0))
            .ToList();

        // Von welcher Nummer der Abgang rechnerisch ausgeht — für Diagnose und Text.
        // Das ist die erste Nummer der Kette mit positivem Netto-Abgang.
        int? abgangAus = null;
        // Because predecessors come first, a positive net on an older number wins over the
        // invoice.
        foreach (var nr in nummern)
        {
            if (mengeProNummer.TryGetValue(nr, out var d) && d > 0)
            {
                abgangAus = nr;
                break;
            }
        }

        // Ohne wirkenden Abgang gilt die erste Nummer, zu der ein Abgang gebucht wurde.
        if (abgangAus is null)
        {
            // This fallback lets a chain whose outflows were fully returned still name a source
            // number.
            foreach (var nr in nummern)
                if (abgangsNummern.Contains(nr)) { abgangAus = nr; break; }
        }

        // Belege ohne jede Bestandsposition sind keine Buchungslücke.
        if (soll.Count == 0)
        {
            // Reasons collected so far are dropped by BildeStand on the not-booked path, but they
            // stay on the unclear path.
            var keineBestandszeilen = artikel.All(a => a.Netto == 0);
            if (keineBestandszeilen && !gruende.Contains(BelegketteLagerGrund.ManuelleBuchungMitBelegbezug))
            {
                HinzufuegenHinweis(hinweise, BelegketteLagerHinweis.KeineLagerpositionen);
                return BildeStand(BelegketteLagerart.NichtGebucht, gruende);
            }

            HinzufuegenGrund(gruende, BelegketteLagerGrund.ArtikelNichtImBeleg);
            return BildeStand(BelegketteLagerart.Unklar, gruende);
        }

        // ── Keine Belegbuchung zur Kette im Journal: ungebucht, sofern kein
        // Grund dagegen spricht.
        if (!belegbufftBewegt)
        {
            // Any reason at all, even only LieferscheinBezug, turns a chain without chain bookings
            // into unclear.
            if (gruende.Count == 0)
            {
                HinzufuegenHinweis(hinweise, BelegketteLagerHinweis.OhneKettenbuchung);
                return BildeStand(BelegketteLagerart.NichtGebucht, gruende);
            }

            return BildeStand(BelegketteLagerart.Unklar, gruende);
        }

        // ── Mengenprüfung. Jede wirkende Bewegung zählt einmal; der Vergleich
        // gilt für den Netto-Stand gegen die Summe der Belegzeilen.
        var mengengruende = new List<BelegketteLagerGrund>();
        // Examples with a target of 5: net 5 adds nothing, net 3 gives MengeWeichtAb, net -1 gives
        // MehrZurueckAlsAbgegangen, and net 0 gives MehrGebuchtAlsGeliefert if something came
        // back, otherwise Abgezogen. Duplicates are removed before the result is built.
        foreach (var einzel in artikel)
        {
            if (einzel.Netto == einzel.Soll) continue;

            if (einzel.Soll == 0)
                mengengruende.Add(BelegketteLagerGrund.ArtikelNichtImBeleg);
            else if (einzel.Netto < 0)
                mengengruende.Add(BelegketteLagerGrund.MehrZurueckAlsAbgegangen);
            else if (einzel.Netto == 0)
                mengengruende.Add(einzel.Zurueck > 0
                    ? BelegketteLagerGrund.MehrGebuchtAlsGeliefert
                    : BelegketteLagerGrund.Abgezogen);
            else
                mengengruende.Add(BelegketteLagerGrund.MengeWeichtAb);
        }

        // ── Diagnosehinweise.
        if (loeschungBewegt)
        {
            // Zur Kette gibt es eine Bewegung aus einer Löschung.
            HinzufuegenHinweis(hinweise, BelegketteLagerHinweis.NummerWiederverwendet);
        }

        // No hint is added when no source number was found.
        if (abgangAus is { } offen && offen != rechnungNr)
            HinzufuegenHinweis(hinweise, BelegketteLagerHinweis.AbgangAusVorgaenger);

        // The hint needs a storno return on a number other than the invoice and an outflow on some
        // number that has no storno return.
        if (nummernMitStorno.Any(n => n != rechnungNr)
            && abgangsNummern.Any(n => !nummernMitStorno.Contains(n)))
        {
            HinzufuegenHinweis(hinweise, BelegketteLagerHinweis.AltmusterRueckbuchungUndNeuabgang);
        }

        if (fakten.LieferscheinBezug) HinzufuegenHinweis(hinweise, BelegketteLagerHinweis.LieferscheinBezug);
        if (fakten.VersandBezug) HinzufuegenHinweis(hinweise, BelegketteLagerHinweis.VersandBezug);

        // Eine Kette ist gebucht, wenn die Mengen stimmen und kein sperrender Grund vorliegt.
        if (mengengruende.Count == 0 && !gruende.Any(SperrenGebucht.Contains))
        {
            // Reasons that do not block, such as AltbelegVorJournal, still allow a booked result,
            // and BildeStand leaves its reason list empty.
            return BildeStand(BelegketteLagerart.Gebucht, gruende);
        }

        // Die Mengengründe stehen vorn; übrige Gründe folgen ohne Dopplungen.
        var mengen = mengengruende.Distinct().ToList();
        // gruende is already free of duplicates through HinzufuegenGrund, so only reasons that are
        // also quantity reasons need filtering.
        var alles = mengen.Concat(gruende.Where(g => !mengengruende.Contains(g))).ToList();

        return BildeStand(BelegketteLagerart.Unklar, alles);

        // The hints, articles and outflow source are read when the result is built, so every hint
        // must be added before BildeStand is called; the parameter hides the outer gruende.
        BelegketteLagerstand BildeStand(
            BelegketteLagerart art,
            IEnumerable<BelegketteLagerGrund> gruende)
            => new()
            {
                Art = art,
                // Gründe werden nur für einen unklaren Stand geführt.
                Gruende = art == BelegketteLagerart.Unklar ? gruende.ToList() : Array.Empty<BelegketteLagerGrund>(),
                Hinweise = hinweise.ToList(),
                Artikel = artikel,
                KettenNummern = nummern,
                KettenReferenzen = referenzen,
                AbgangAusNr = abgangAus,
                RechnungNr = rechnungNr,
            };
    }

    /// <summary>
    /// The linear search keeps the order in which each reason was first added.
    /// </summary>
    private static void HinzufuegenGrund(List<BelegketteLagerGrund> liste, BelegketteLagerGrund g)
    {
        if (!liste.Contains(g)) liste.Add(g);
    }

    private static void HinzufuegenHinweis(List<BelegketteLagerHinweis> liste, BelegketteLagerHinweis h)
    {
        if (!liste.Contains(h)) liste.Add(h);
    }

    /// <summary>
    /// Records which reference builder produced a key, so that storno returns and deletion
    /// movements can be told apart.
    /// </summary>
    private enum Schluesselart
    {
        Abgang,
        Storno,
        Loeschung,
        Rueckgabe,
    }
}
