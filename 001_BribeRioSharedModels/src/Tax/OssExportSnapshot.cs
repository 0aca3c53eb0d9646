using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Eingefrorener Stand eines erzeugten OSS-Exports.
    ///
    /// Der Snapshot haelt die Identifikatoren der Meldung, die Kennwerte der erzeugten
    /// Austauschdatei, die Summen zum Erstellungszeitpunkt sowie die IDs der gemeldeten
    /// Umsaetze und Korrekturen fest.
    /// </summary>
    public sealed class OssExportSnapshot
    {
        /// <summary>Primaerschluessel der OSS-Meldung.</summary>
        public long MeldungId { get; init; }

        /// <summary>Mandant.</summary>
        public int FirmaId { get; init; }

        /// <summary>Meldejahr.</summary>
        public int Jahr { get; init; }

        /// <summary>Meldequartal.</summary>
        public int Quartal { get; init; }

        /// <summary>Version der Austauschdatei-Schnittstelle (<see cref="OssBopExportErgebnis.SchemaVersion"/>).</summary>
        public string CsvVersion { get; init; } = string.Empty;

        /// <summary>Hash der erzeugten Datei (<see cref="OssBopExportErgebnis.DateiHash"/>).</summary>
        public string GeneratedFileHash { get; init; } = string.Empty;

        /// <summary>Berechnungshash der <see cref="OssReturn"/> zum Erstellungszeitpunkt.</summary>
        public string CalculationHash { get; init; }

        /// <summary>Erstellungszeitpunkt.</summary>
        public DateTime GeneratedAt { get; init; }

        /// <summary>Erzeugender Benutzer.</summary>
        public string GeneratedBy { get; init; }

        /// <summary>IDs der gemeldeten Umsaetze, aufsteigend. Korrekturen stehen getrennt.</summary>
        public IReadOnlyList<long> TransactionIds { get; init; } = Array.Empty<long>();

        /// <summary>IDs der Korrektur-Umsaetze, aufsteigend.</summary>
        public IReadOnlyList<long> CorrectionIds { get; init; } = Array.Empty<long>();

        /// <summary>Bemessungsgrundlage zum Erstellungszeitpunkt.</summary>
        public decimal BemessungsgrundlageEur { get; init; }

        /// <summary>Steuerbetrag zum Erstellungszeitpunkt.</summary>
        public decimal SteuerbetragEur { get; init; }

        /// <summary>Anzahl der Datenzeilen des Exports.</summary>
        public int Datenzeilen { get; init; }

        /// <summary>Aus dem Export uebernommen: ob das Dateilayout amtlich geprueft ist.</summary>
        public bool LayoutAmtlichGeprueft { get; init; }

        /// <summary>
        /// Erzeugt den Stand aus einer berechneten Meldung, ihrer Austauschdatei und den
        /// zugrunde liegenden Umsaetzen.
        /// </summary>
        public static OssExportSnapshot Erzeuge(OssReturn meldung, OssBopExportErgebnis export,
            IEnumerable<OssTransaction> transaktionen, DateTime erzeugtAm, string erzeugtVon)
        {
            // Null input counts as no transactions and null entries are dropped, so the snapshot
            // can still be built from a partial or missing list.
            var liste = (transaktionen ?? Enumerable.Empty<OssTransaction>()).Where(t => t != null).ToList();
            // Transactions whose TransaktionsArt equals "Correction", ignoring case, go to
            // CorrectionIds; every other kind, including a null kind, goes to TransactionIds, so
            // each ID lands in exactly one list.
            var korrekturen = liste.Where(t => string.Equals(t.TransaktionsArt, "Correction",
                StringComparison.OrdinalIgnoreCase)).Select(t => t.Id).OrderBy(i => i).ToList();
            // Sorting both lists ascending keeps two snapshots of the same set equal regardless of
            // input order; for example IDs 7, 3, 5 are stored as 3, 5, 7.
            var haupt = liste.Where(t => !string.Equals(t.TransaktionsArt, "Correction",
                StringComparison.OrdinalIgnoreCase)).Select(t => t.Id).OrderBy(i => i).ToList();

            // Totals and the calculation hash are copied from the return as they stand now; later
            // recalculations do not change this snapshot. A null meldung or export throws
            // NullReferenceException here.
            return new OssExportSnapshot
            {
                MeldungId = meldung.Id,
                FirmaId = meldung.FirmaId,
                Jahr = meldung.Jahr,
                Quartal = meldung.Quartal,
                CsvVersion = export.SchemaVersion,
                GeneratedFileHash = export.DateiHash,
                CalculationHash = meldung.BerechnungHash,
                GeneratedAt = erzeugtAm,
                GeneratedBy = erzeugtVon,
                TransactionIds = haupt,
                CorrectionIds = korrekturen,
                BemessungsgrundlageEur = meldung.BemessungsgrundlageEur,
                SteuerbetragEur = meldung.SteuerbetragEur,
                Datenzeilen = export.Datenzeilen,
                LayoutAmtlichGeprueft = export.LayoutAmtlichGeprueft
            };
        }
    }
}
