/*
 * Runs the position id backfill for one firm through IE2aBackfillSpeicher. FuehreAusAsync gets the
 * firm's seed anchor, resumes the last run or starts a new one, then takes every document the
 * store still reports open through read, plan, backup, write and log. Each outcome goes into an
 * E2aBelegProtokoll and into the run row's counters. The run is marked finished and saved once the
 * loop ends. Positions are written only when the planner's verdict is Stempeln.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Ein Lauf des Nachtragens der Positionskennungen: setzt einen offenen Lauf fort oder beginnt
    /// einen neuen, plant jeden offenen Beleg mit <see cref="E2aBackfillPlaner"/>, sichert den alten
    /// Stand, schreibt die Kennungen und protokolliert jeden Beleg.
    /// </summary>
    public sealed class E2aBackfillLauf
    {
        /// <summary>
        /// A last run recorded with a different seed version is not resumed; a new run starts with
        /// this version.
        /// </summary>
        private const int SeedVersion = 2;
        private const string Abgeschlossen = "Abgeschlossen";
        private const string Laeuft = "Laeuft";

        private readonly IE2aBackfillSpeicher _speicher;

        public E2aBackfillLauf(IE2aBackfillSpeicher speicher)
        {
            _speicher = speicher ?? throw new ArgumentNullException(nameof(speicher));
        }

        /// <summary>
        /// A failure inside one document is logged and counted, and the loop goes on. Cancellation
        /// and failures outside the loop propagate, so the closing status update never happens.
        /// </summary>
        public async Task<E2aLaufBericht> FuehreAusAsync(int firmaId, E2aLaufOptionen optionen, CancellationToken abbruch)
        {
            if (firmaId <= 0) throw new ArgumentOutOfRangeException(nameof(firmaId), "Keine Firma gewählt.");

            // Fetched on every call and handed to the planner, also when an existing run is
            // resumed.
            Guid anker = await _speicher.HoleOderErzeugeSeedAnkerAsync(firmaId, abbruch).ConfigureAwait(false);
            E2aLaufZeile lauf = await _speicher.LiesLetztenLaufAsync(firmaId, abbruch).ConfigureAwait(false);
            if (lauf is null || lauf.Status == Abgeschlossen || lauf.SeedVersion != SeedVersion)
            {
                lauf = await _speicher.StarteLaufAsync(new E2aLaufZeile
                {
                    FirmaId = firmaId,
                    SeedAnker = anker,
                    SeedVersion = SeedVersion,
                    NamespaceId = PositionsSeed.NamensraumV1.ToString("D"),
                    Status = Laeuft,
                }, abbruch).ConfigureAwait(false);
            }

            // A null list counts as empty, and the run is then closed with nothing processed.
            IReadOnlyList<int> offene = await _speicher.LiesOffeneDokumentIdsAsync(firmaId, lauf.RunId, abbruch).ConfigureAwait(false)
                                        ?? Array.Empty<int>();
            // Added, not assigned. If a resumed run's row already holds 40 and 15 documents are
            // still open, the total becomes 55.
            lauf.DokumenteGesamt += offene.Count;

            foreach (int dokumentId in offene)
            {
                // Checked before each document. The catch filter lets the cancellation escape
                // instead of logging it as Fehler.
                abbruch.ThrowIfCancellationRequested();
                var protokoll = new E2aBelegProtokoll { RunId = lauf.RunId, DokumentId = dokumentId };
                try
                {
                    E2aRohbeleg roh = await _speicher.LiesBelegAsync(dokumentId, abbruch).ConfigureAwait(false);
                    if (roh is null)
                    {
                        protokoll.Status = "NichtGefunden";
                        lauf.DokumenteUebersprungen++;
                        await _speicher.ProtokolliereBelegAsync(protokoll, abbruch).ConfigureAwait(false);
                        continue;
                    }

                    // The planner works on batches; here it gets one input, and Single() requires
                    // exactly one plan back.
                    E2aBelegPlan plan = E2aBackfillPlaner.Plane(new[]
                    {
                        new E2aBelegEingabe
                        {
                            DokumentId = roh.DokumentId,
                            FirmaId = roh.FirmaId,
                            SeedAnker = anker,
                            DokumenttypCode = roh.DokumenttypCode,
                            Belegnummer = roh.Belegnummer,
                            Belegdatum = roh.Belegdatum,
                            IstEntwurf = roh.IstEntwurf,
                            PositionenUnlesbar = roh.PositionenUnlesbar,
                            Positionen = roh.Positionen,
                        }
                    }).Single();

                    protokoll.Status = plan.Befund.ToString();
                    protokoll.AlterFingerprint = plan.ListenFingerprintVorher;
                    protokoll.AlterRowVer = roh.Nebenlaeufigkeitsmarke;
                    if (plan.Befund != E2aBefund.Stempeln)
                    {
                        // Sperrgrund is filled only for verdicts whose name starts with Gesperrt.
                        // Any other verdict that is not Stempeln is simply skipped.
                        if (plan.IstGesperrt) protokoll.Sperrgrund = plan.Begruendung;
                        lauf.DokumenteUebersprungen++;
                        await _speicher.ProtokolliereBelegAsync(protokoll, abbruch).ConfigureAwait(false);
                        continue;
                    }

                    // The raw JSON and the marker are saved before any change is written.
                    await _speicher.SichereAsync(lauf.RunId, dokumentId, roh.PositionenJsonRoh, roh.Nebenlaeufigkeitsmarke, abbruch).ConfigureAwait(false);
                    // Vergabe.Index is a position's place in roh.Positionen, so the copy keeps
                    // that order.
                    var positionen = roh.Positionen.ToList();
                    foreach (var vergabe in plan.Vergaben)
                        positionen[vergabe.Index].PositionId = vergabe.Kennung;

                    // The write carries the marker read with the document, so the store can report
                    // a concurrency conflict instead of overwriting.
                    E2aSchreibErgebnis geschrieben = await _speicher.SchreibePositionenAsync(new E2aSchreibauftrag
                    {
                        DokumentId = dokumentId,
                        ErwarteteMarke = roh.Nebenlaeufigkeitsmarke,
                        NeuePositionen = positionen,
                    }, abbruch).ConfigureAwait(false);

                    // A null result counts as a failed write. A conflict is logged as Konflikt and
                    // any other failure as NichtGeschrieben; both count as skipped.
                    if (geschrieben is null || !geschrieben.Erfolgreich)
                    {
                        protokoll.Status = geschrieben?.Nebenlaeufigkeitskonflikt == true ? "Konflikt" : "NichtGeschrieben";
                        lauf.DokumenteUebersprungen++;
                    }
                    else
                    {
                        protokoll.NeuerFingerprint = PositionsFingerprint.BildeFuerListe(positionen);
                        protokoll.NeuerRowVer = geschrieben.NeueMarke;
                        protokoll.AnzahlErgaenzterPositionen = plan.Vergaben.Count;
                        lauf.DokumenteErfolgreich++;
                        lauf.PositionenErgaenzt += plan.Vergaben.Count;
                    }
                    await _speicher.ProtokolliereBelegAsync(protokoll, abbruch).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    protokoll.Status = "Fehler";
                    protokoll.Fehler = ex.Message;
                    lauf.DokumenteUebersprungen++;
                    lauf.LetzterFehler = ex.Message;
                    await _speicher.ProtokolliereBelegAsync(protokoll, abbruch).ConfigureAwait(false);
                }
            }

            // Marked finished even when documents were skipped. For example, 10 open with 7
            // stamped, 2 blocked and 1 conflict ends with 7 successful and 3 skipped.
            lauf.Status = Abgeschlossen;
            await _speicher.AktualisiereLaufAsync(lauf, abbruch).ConfigureAwait(false);
            return new E2aLaufBericht { Lauf = lauf };
        }
    }
}
