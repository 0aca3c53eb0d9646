/*
 * Builds an inventory report over a batch of documents and their plans. Werte drops null inputs
 * and plans, then makes several independent passes. Per document it counts drafts, unreadable or
 * empty snapshots, missing base data and duplicate identifiers within the document. Per plan it
 * tallies findings and records each blocked case with details from the matching document. Across
 * all documents it maps identifiers to documents to list reused identifiers and to classify
 * BezugsPositionId references. A document can appear in several counters at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// One entry per blocked plan; document fields come from the matching input and stay null when
    /// none is found.
    /// </summary>
    public sealed class E2aSperrfall
    {
        public int    DokumentId { get; set; }
        public string DokumenttypCode { get; set; }
        public string Belegnummer { get; set; }
        public string BelegdatumIso { get; set; }
        public E2aBefund Befund { get; set; }
        public string Sperrgrund { get; set; }
    }

    /// <summary>
    /// An identifier found in more than one document, with its document ids in ascending order.
    /// </summary>
    public sealed class E2aWiederverwendeteKennung
    {
        public string Kennung { get; set; }
        public int    AnzahlBelege { get; set; }
        public List<int> Belege { get; set; } = new List<int>();
    }

    /// <summary>
    /// Bestandsauswertung. Beantwortet drei Fragen ausdrücklich getrennt:
    /// Wo nötig und erlaubt wird gestempelt? Wo ist es nötig, aber gesperrt?
    /// Wo ist es nach bestehenden Regeln nicht nötig?
    /// </summary>
    public sealed class E2aBestandsAuswertung
    {
        /// <summary>
        /// Counts the non-null inputs, drafts included.
        /// </summary>
        public int DokumenteGesamt { get; set; }
        public int Entwuerfe       { get; set; }

        /// <summary>Belege mit lesbarem, aber leerem Schnappschuss — nach bestehender Logik
        /// kein Positionsproblem.</summary>
        public int OhnePositionen { get; set; }

        /// <summary>Finalisierte Belege mit lesbarem, nicht-leerem Schnappschuss.</summary>
        public int FinalisiertMitPositionen { get; set; }
        /// <summary>
        /// Sums positions only over finalised documents with readable, non-empty snapshots.
        /// </summary>
        public int PositionenGesamt         { get; set; }

        public int BelegeZuStempeln        { get; set; }
        public int PositionenZuStempeln    { get; set; }
        public int BereitsVollstaendigGestempelt { get; set; }

        /// <summary>
        /// These four counters cover every document, drafts and empty ones included, so they can
        /// exceed the number of blocked plans.
        /// </summary>
        public int OhneBelegnummer        { get; set; }
        public int OhneDokumenttyp        { get; set; }
        public int OhneBelegdatum         { get; set; }
        public int OhneSeedAnker          { get; set; }
        public int PositionsJsonUnlesbar  { get; set; }
        /// <summary>
        /// Counts blocked plans, not distinct keys: two documents sharing a key add 2.
        /// </summary>
        public int SeedKollisionen        { get; set; }
        public int BelegeMitDoppelterKennung { get; set; }

        public int EingehendeBezugsReferenzen  { get; set; }
        public int VerwaisteBezugsReferenzen   { get; set; }
        public int MehrdeutigeBezugsReferenzen { get; set; }

        /// <summary>
        /// Only findings that actually occur get an entry.
        /// </summary>
        public Dictionary<E2aBefund, int> NachBefund { get; }
            = new Dictionary<E2aBefund, int>();
        public List<E2aWiederverwendeteKennung> WiederverwendeteKennungen { get; }
            = new List<E2aWiederverwendeteKennung>();
        public List<E2aSperrfall> Sperrfaelle { get; }
            = new List<E2aSperrfall>();

        public static E2aBestandsAuswertung Werte(
            IEnumerable<E2aBelegEingabe> eingaben,
            IEnumerable<E2aBelegPlan>    plaene)
        {
            if (eingaben == null) throw new ArgumentNullException("eingaben");
            if (plaene == null)  throw new ArgumentNullException("plaene");

            // Nulls are dropped from both inputs before counting.
            var belege = eingaben.Where(e => e != null).ToList();
            var planListe = plaene.Where(p => p != null).ToList();
            // Doppelte DokumentIds in den Plänen lassen ToDictionary scheitern.
            planListe.ToDictionary(p => p.DokumentId);

            var sicht = new E2aBestandsAuswertung { DokumenteGesamt = belege.Count };

            foreach (var b in belege)
            {
                // A null list is treated as empty here and in the later passes.
                var positionen = b.Positionen ?? Array.Empty<DokumentPositionSnapshot>();

                if (b.IstEntwurf) sicht.Entwuerfe++;

                // An unreadable snapshot is counted only as unreadable, never also as without
                // positions.
                if (b.PositionenUnlesbar) sicht.PositionsJsonUnlesbar++;
                else if (positionen.Count == 0) sicht.OhnePositionen++;

                // Drafts and unreadable documents stay out of the finalised and position totals.
                if (!b.IstEntwurf && !b.PositionenUnlesbar && positionen.Count > 0)
                {
                    sicht.FinalisiertMitPositionen++;
                    sicht.PositionenGesamt += positionen.Count;
                }

                // Checked regardless of draft or position state.
                if (!PositionsSeed.SeedAnkerBrauchbar(b.SeedAnker))           sicht.OhneSeedAnker++;
                if (!PositionsSeed.DokumenttypBrauchbar(b.DokumenttypCode))   sicht.OhneDokumenttyp++;
                if (!PositionsSeed.BelegnummerBrauchbar(b.Belegnummer))       sicht.OhneBelegnummer++;
                if (!b.Belegdatum.HasValue)                                   sicht.OhneBelegdatum++;

                var kennungenImBeleg = positionen
                    .Select(p => p?.PositionId)
                    .Where(k => !string.IsNullOrWhiteSpace(k))
                    .ToList();
                // Compares the count with and without repeats, ignoring blank identifiers. With A,
                // A, B the counts are 3 and 2, so the document is counted once, however many
                // repeats it holds.
                if (kennungenImBeleg.Count != kennungenImBeleg.Distinct(StringComparer.Ordinal).Count())
                    sicht.BelegeMitDoppelterKennung++;
            }

            foreach (var plan in planListe)
            {
                // Every plan is tallied by its finding before the specific counters below.
                Zaehle(sicht.NachBefund, plan.Befund);

                switch (plan.Befund)
                {
                    case E2aBefund.Stempeln:
                        sicht.BelegeZuStempeln++;
                        // Vergaben is filled on the Stempeln path, so its count is the number of
                        // positions to stamp.
                        sicht.PositionenZuStempeln += plan.Vergaben.Count;
                        break;
                    case E2aBefund.UebersprungenBereitsVollstaendig:
                        sicht.BereitsVollstaendigGestempelt++;
                        break;
                }

                if (plan.Befund == E2aBefund.GesperrtSeedKollision) sicht.SeedKollisionen++;

                // Every plan with IstGesperrt true becomes a blocked case, whatever its finding.
                if (plan.IstGesperrt)
                {
                    // Linear search per blocked plan; with duplicate ids in the input, the first
                    // one wins.
                    var beleg = belege.FirstOrDefault(x => x.DokumentId == plan.DokumentId);
                    sicht.Sperrfaelle.Add(new E2aSperrfall
                    {
                        DokumentId   = plan.DokumentId,
                        DokumenttypCode = beleg == null ? null : beleg.DokumenttypCode,
                        Belegnummer  = beleg == null ? null : beleg.Belegnummer,
                        BelegdatumIso = beleg == null || !beleg.Belegdatum.HasValue
                                        ? null
                                        : beleg.Belegdatum.Value.ToString(
                                              "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        Befund       = plan.Befund,
                        Sperrgrund   = plan.Begruendung
                    });
                }
            }

            // Maps each identifier to the set of documents holding it; a repeat inside one
            // document adds its id only once.
            var dokumenteJeKennung = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);

            foreach (var b in belege)
            foreach (var p in b.Positionen ?? Array.Empty<DokumentPositionSnapshot>())
            {
                string kennung = p?.PositionId;
                if (string.IsNullOrWhiteSpace(kennung)) continue;

                if (!dokumenteJeKennung.TryGetValue(kennung, out var liste))
                    dokumenteJeKennung[kennung] = liste = new HashSet<int>();
                liste.Add(b.DokumentId);
            }

            // Lists identifiers held by more than one document, those in the most documents first.
            // Ties are broken by ordinal identifier order.
            foreach (var eintrag in dokumenteJeKennung
                         .Where(e => e.Value.Count > 1)
                         .OrderByDescending(e => e.Value.Count)
                         .ThenBy(e => e.Key, StringComparer.Ordinal))
            {
                sicht.WiederverwendeteKennungen.Add(new E2aWiederverwendeteKennung
                {
                    Kennung      = eintrag.Key,
                    AnzahlBelege = eintrag.Value.Count,
                    Belege       = eintrag.Value.OrderBy(i => i).ToList()
                });
            }

            foreach (var b in belege)
            foreach (var p in b.Positionen ?? Array.Empty<DokumentPositionSnapshot>())
            {
                // A reference to an identifier found nowhere counts only as orphaned. If the
                // identifier is found, the reference counts as incoming, and also as ambiguous
                // when the identifier sits in more than one document. A reference to X held by
                // documents 3 and 7 raises both incoming and ambiguous by one. A match inside the
                // referencing document itself also counts as incoming.
                string bezug = p?.BezugsPositionId;
                if (string.IsNullOrWhiteSpace(bezug)) continue;

                if (!dokumenteJeKennung.TryGetValue(bezug, out var ziele))
                {
                    sicht.VerwaisteBezugsReferenzen++;
                    continue;
                }
                sicht.EingehendeBezugsReferenzen++;
                if (ziele.Count > 1) sicht.MehrdeutigeBezugsReferenzen++;
            }

            return sicht;
        }

        /// <summary>
        /// TryGetValue yields 0 for a finding not seen yet, so the first call stores 1.
        /// </summary>
        private static void Zaehle(Dictionary<E2aBefund, int> zaehler, E2aBefund befund)
        {
            zaehler.TryGetValue(befund, out var n);
            zaehler[befund] = n + 1;
        }
    }
}
