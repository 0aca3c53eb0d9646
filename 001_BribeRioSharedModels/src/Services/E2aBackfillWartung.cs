/*
 * Reports a firm's backfill state and starts or resumes runs. PruefeAsync works through a series
 * of gates in order: a valid firm id, then the injected schema check judged by
 * E2aSchemaPreflight.Beurteile. Next come the last run from storage and its seed version, and
 * finally the count of open documents. Each gate that fails returns the state filled only up to
 * that point. StarteOderSetzeFortAsync hands the work to a fresh E2aBackfillLauf on the same
 * storage.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Result of PruefeAsync; fields after the gate where the check stopped keep their defaults.
    /// </summary>
    public sealed class E2aWartungsStand
    {
        public int     FirmaId { get; set; }
        public bool    SchemaBereit { get; set; }
        public Guid    SeedAnker { get; set; }
        /// <summary>
        /// Guid.Empty means no anchor has been recorded.
        /// </summary>
        public bool    SeedAnkerVorhanden => SeedAnker != Guid.Empty;

        public int     BelegeBearbeitet { get; set; }
        public int     BelegeOffen { get; set; }
        public int     BelegeGesperrt { get; set; }
        /// <summary>
        /// Set equal to BelegeOffen, i.e. one per open document, not a count of positions.
        /// </summary>
        public int     PositionenGeschaetzt { get; set; }
        public string  LetzterLaufStatus { get; set; }
        public int     LetzterLaufId { get; set; }
        public string  LetzterFehler { get; set; }
        public E2aUiMeldung LetzterFehlerUi { get; set; }

        /// <summary>Nachtrag offen: das Schema ist bereit und es gibt noch offene Belege.</summary>
        public bool    NachtragOffen => SchemaBereit && BelegeOffen > 0;

        /// <summary>
        /// In the shown code, set only when the last run used a different seed version.
        /// </summary>
        public bool    FirmaGesperrt { get; set; }
        public string  Sperrgrund { get; set; }
        public E2aUiMeldung SperrgrundUi { get; set; }

        /// <summary>
        /// Getter-only lists, filled in by PruefeAsync; the German text and the UI message are
        /// added side by side.
        /// </summary>
        public List<string> SchemaMaengel { get; } = new List<string>();
        public List<E2aUiMeldung> SchemaMaengelUi { get; } = new List<E2aUiMeldung>();
    }

    public sealed class E2aPositionIdBackfillService : IE2aPositionIdBackfillService
    {
        private readonly IE2aBackfillSpeicher _speicher;
        /// <summary>
        /// Supplies the schema findings; it is awaited once per PruefeAsync after the firm id
        /// check.
        /// </summary>
        private readonly Func<CancellationToken, Task<E2aSchemaBefund>> _schemapruefung;

        public E2aPositionIdBackfillService(
            IE2aBackfillSpeicher speicher,
            Func<CancellationToken, Task<E2aSchemaBefund>> schemapruefung)
        {
            _speicher      = speicher ?? throw new ArgumentNullException(nameof(speicher));
            _schemapruefung = schemapruefung ?? throw new ArgumentNullException(nameof(schemapruefung));
        }

        /// <summary>
        /// Prüft, ob für eine Firma überhaupt nachzutragen ist. Bewusst streng:
        /// fehlt das Schema oder arbeitete ein früherer Lauf mit einer anderen
        /// Seed-Fassung, kommt kein Nachtrag in Betrieb.
        /// </summary>
        public async Task<E2aWartungsStand> PruefeAsync(
            int firmaId,
            CancellationToken abbruch = default)
        {
            var stand = new E2aWartungsStand { FirmaId = firmaId };

            // A non-positive id returns before schema or storage are touched, with SchemaBereit
            // left false.
            if (firmaId <= 0)
            {
                stand.SchemaMaengel.Add("Keine Firma gewählt.");
                stand.SchemaMaengelUi.Add(new E2aUiMeldung(E2aUiMeldungCode.SchemaCompanyMissing));
                return stand;
            }

            // ConfigureAwait(false) keeps the continuation off any captured context; the same
            // holds for the storage calls below.
            E2aSchemaBefund schema = await _schemapruefung(abbruch).ConfigureAwait(false);
            E2aPreflightUrteil urteil = E2aSchemaPreflight.Beurteile(schema);

            stand.SchemaBereit = urteil.ApplyErlaubt;
            stand.SchemaMaengel.AddRange(urteil.Blocker);
            stand.SchemaMaengelUi.AddRange(urteil.BlockerUi);

            // Without schema approval, neither the last run nor the open documents are read, so
            // their counts stay 0.
            if (!urteil.ApplyErlaubt) return stand;

            E2aLaufZeile letzterLauf = await _speicher
                .LiesLetztenLaufAsync(firmaId, abbruch).ConfigureAwait(false);

            if (letzterLauf != null)
            {
                stand.LetzterLaufId     = letzterLauf.RunId;
                stand.LetzterLaufStatus = letzterLauf.Status;
                stand.LetzterFehler     = letzterLauf.LetzterFehler;
                // The UI message is attached only when the error text is not blank.
                if (!string.IsNullOrWhiteSpace(letzterLauf.LetzterFehler))
                    stand.LetzterFehlerUi = new E2aUiMeldung(E2aUiMeldungCode.LastRunError);
                stand.BelegeBearbeitet  = letzterLauf.DokumenteErfolgreich;
                stand.SeedAnker         = letzterLauf.SeedAnker;

                // The current seed version is 2. A last run with any other version blocks the
                // firm, and open documents are then not counted.
                if (letzterLauf.SeedVersion != 2)
                {
                    stand.FirmaGesperrt = true;
                    stand.Sperrgrund =
                        "Der frühere Lauf " + letzterLauf.RunId + " arbeitete mit Seed-Fassung " +
                        letzterLauf.SeedVersion + ", jetzt gilt " +
                        2 + ".";
                    stand.SperrgrundUi = new E2aUiMeldung(
                        E2aUiMeldungCode.SeedVersionMismatch,
                        letzterLauf.RunId,
                        letzterLauf.SeedVersion,
                        2);
                    return stand;
                }
            }

            // The last run's id is passed as the start value, or 0 when there has been no run.
            int startwert = letzterLauf == null ? 0 : letzterLauf.RunId;
            IReadOnlyList<int> offene = await _speicher
                .LiesOffeneDokumentIdsAsync(firmaId, startwert, abbruch).ConfigureAwait(false);

            // A null result from storage counts as zero open documents.
            stand.BelegeOffen          = offene == null ? 0 : offene.Count;
            stand.PositionenGeschaetzt = stand.BelegeOffen;

            return stand;
        }

        public Task<E2aLaufBericht> StarteOderSetzeFortAsync(
            int firmaId,
            E2aLaufOptionen optionen,
            CancellationToken abbruch = default)
        {
            // A new run object per call; the service itself holds no state beyond storage and the
            // schema delegate.
            return new E2aBackfillLauf(_speicher)
                .FuehreAusAsync(firmaId, optionen, abbruch);
        }
    }
}
