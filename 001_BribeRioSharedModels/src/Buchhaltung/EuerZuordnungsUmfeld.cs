/*
 * Holds the lookup context for judging allocations: documents and receipts by id, and per-document
 * payment sums for the reporting period. The constructor builds every table once, and
 * EuerZuordnungsRegel then only reads them. Money enters one of two tables: money booked directly
 * on a document, or money booked on an income receipt that mirrors a document. DokumentseiteDeckt
 * compares the two after rounding to two places and taking absolute values. For example, 100.004
 * on the document and -100 on the mirror both become 100.00, which counts as covered. A document
 * with no direct sum is never covered. Ohne is built from nulls, so it knows no documents or
 * receipts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>
    /// Was ein EÜR-Graph über seine Dokumente, Belege und Zuordnungen im Berichtszeitraum weiß.
    /// </summary>
    public sealed class EuerZuordnungsUmfeld
    {
        /// <summary>
        /// When an id is duplicated, the first entry wins, because the groups are reduced with
        /// First().
        /// </summary>
        private readonly Dictionary<int, Dokument> _dokumente;
        private readonly Dictionary<int, BelegModel> _belege;
        /// <summary>
        /// Sum of money-movement allocations in the period that point directly at a document, keyed
        /// by document id.
        /// </summary>
        private readonly Dictionary<int, decimal> _dokumentSumme = new Dictionary<int, decimal>();
        /// <summary>
        /// Sum of allocations on live mirror receipts, keyed by the id of the mirrored document,
        /// not by the receipt id.
        /// </summary>
        private readonly Dictionary<int, decimal> _spiegelSumme = new Dictionary<int, decimal>();
        private readonly DateTime _von;
        private readonly DateTime _bis;

        public EuerZuordnungsUmfeld(
            IEnumerable<Dokument> dokumente,
            IEnumerable<BelegModel> belege,
            IEnumerable<ZahlungsZuordnung> zuordnungen,
            DateTime von, DateTime bis)
        {
            // Both bounds are truncated to whole days, and ZaehltImBericht compares only dates, so
            // the period includes both end days completely. These must be set before the loop
            // below, because the loop calls ZaehltImBericht.
            _von = von.Date;
            _bis = bis.Date;

            _dokumente = (dokumente ?? Enumerable.Empty<Dokument>())
                .Where(d => d != null).GroupBy(d => d.ID).ToDictionary(g => g.Key, g => g.First());

            _belege = (belege ?? Enumerable.Empty<BelegModel>())
                .Where(b => b != null).GroupBy(b => b.Id).ToDictionary(g => g.Key, g => g.First());

            // Only complete allocations whose type moves money and whose effective date lies in
            // the period contribute. This is the same type filter that Beurteile applies.
            foreach (var z in zuordnungen ?? Enumerable.Empty<ZahlungsZuordnung>())
            {
                if (z?.Zuordnung == null || z.Transaktion == null
                    || !EuerZuordnungsRegel.IstGeldbewegung(z.Zuordnung.Typ) || !ZaehltImBericht(z))
                    continue;

                var steht = ZahlungsLedger.Zahlbetrag(z);

                // Document id before receipt id, the same precedence Beurteile uses. This keeps
                // the sums consistent with the verdicts.
                if (z.Zuordnung.DokumentId is int d && d > 0)
                    _dokumentSumme[d] = Hole(_dokumentSumme, d) + steht;
                else if (z.Zuordnung.BelegId is int b && b > 0
                         && _belege.TryGetValue(b, out var beleg)
                         && !beleg.IstStorniert && !beleg.Archiviert
                         && SpiegeltEinDokument(beleg, out var dok))
                    // Nur nicht stornierte, nicht archivierte Einnahmebelege mit
                    // Dokumentbezug zählen als Spiegel.
                    _spiegelSumme[dok] = Hole(_spiegelSumme, dok) + steht;
            }
        }

        /// <summary>Das Wirksamkeitsdatum liegt im Berichtszeitraum.</summary>
        internal bool ZaehltImBericht(ZahlungsZuordnung zuordnung)
            => zuordnung?.Wirksamkeitsdatum is DateTime w && w.Date >= _von && w.Date <= _bis;

        internal bool KennstDuDasDokument(int id, out Dokument dokument) => _dokumente.TryGetValue(id, out dokument);
        internal bool KennstDuDenBeleg(int id, out BelegModel beleg) => _belege.TryGetValue(id, out beleg);

        /// <summary>Einnahmebeleg mit Dokumentbezug = Spiegel einer Seite im Graphen.</summary>
        internal static bool SpiegeltEinDokument(BelegModel beleg, out int dokumentId)
        {
            dokumentId = 0;
            // A null receipt, or any receipt type other than Einnahme, is not a mirror, and
            // dokumentId stays 0.
            if (beleg == null || beleg.Belegtyp != Belegtyp.Einnahme) return false;
            if (beleg.DokumentId is int id && id > 0) { dokumentId = id; return true; }
            return false;
        }

        /// <summary>Summe auf der Seite gleich Summe auf dem Spiegelbeleg (auf zwei Stellen gerundet).</summary>
        internal bool DokumentseiteDeckt(int dokumentId)
            => _dokumentSumme.TryGetValue(dokumentId, out var seite)
               && Math.Abs(Math.Round(seite, 2)) == Math.Abs(Math.Round(Hole(_spiegelSumme, dokumentId), 2));

        /// <summary>
        /// A missing key reads as 0. A document with no mirror payments is therefore compared
        /// against zero.
        /// </summary>
        private static decimal Hole(Dictionary<int, decimal> tabelle, int schluessel)
            => tabelle.TryGetValue(schluessel, out var v) ? v : 0m;

        /// <summary>Für die Regeln, die nichts prüfen und nichts melden dürfen.</summary>
        public static EuerZuordnungsUmfeld Ohne { get; } = new EuerZuordnungsUmfeld(null, null, null, DateTime.MinValue, DateTime.MinValue);
    }
}
