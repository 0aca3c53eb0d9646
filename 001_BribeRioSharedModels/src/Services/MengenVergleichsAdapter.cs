using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.TextKatalog;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Übersetzt den Nettodokumentbestand in die Vergleichsform der mengenbasierten Korrekturmechanik
    /// und stellt je Originalposition Original, Vorgängerkorrekturen, aktuelle Korrektur und Rest gegenüber.
    ///
    /// Die Abbildung Nettobestand → Vergleichsform:
    /// <list type="bullet">
    ///   <item>Jede Originalposition des Nettobestands, die eine Kennung trägt, wird mit ihrer Menge und
    ///   ihrem Wert verglichen. Eine Position ohne Kennung oder mit doppelter Kennung wird gemeldet statt
    ///   verschluckt.</item>
    ///   <item>Jede Positionskorrektur der Vorgängerkorrekturen wirkt auf Menge und Wert, soweit ihr Status
    ///   mengen- bzw. wertwirksam ist. Eine Korrektur mit blockierendem Status (storniert, unbekannt oder
    ///   ohne Statuswert) macht die Lage unbelastbar und wird gemeldet.</item>
    ///   <item>Jede Korrekturzeile des aktuellen Belegs wirkt nur bei mindernder oder mehrender Richtung.
    ///   Ihr Vorzeichen kommt aus der Richtung des aktuellen Belegs: mindernd negativ, mehrend positiv.</item>
    /// </list>
    ///
    /// Die Berechnung ist reine Wertmathematik ohne Datenbankzugriff und ohne Ausgabegerät.
    /// </summary>
    public static class MengenVergleichsAdapter
    {
        // Textschlüsselpräfix der adapter-eigenen Meldungen.
        private const string P = "Correction.Mengenvergleich.";

        /// <summary>
        /// Toleranz für Wertrestwerte. Mengen sind ganze Zahlen; nur der Wertrest kann rundungsgeprägt liegen.
        /// </summary>
        public const decimal WertToleranz = 0.005m;

        /// <param name="originalPositionen">
        /// Der Nettodokumentbestand des zu korrigierenden Belegs (Originalpositionen).
        /// </param>
        /// <param name="vorgaenger">
        /// Die Vorgänger- und Statuskorrekturen des Belegs.
        /// </param>
        /// <param name="aktuelleZeilen">Die Korrekturzeilen des aktuellen Korrekturbelegs.</param>
        /// <param name="aktuelleRichtung">
        /// Die Richtung des aktuellen Belegs. Sie bestimmt das Vorzeichen der Korrekturzeilen
        /// (Mindernd = negativ, Mehrend = positiv). Bei jeder anderen Richtung bleiben die
        /// Korrekturzeilen unberücksichtigt.
        /// </param>
        /// <param name="bruttoModus">Bestimmt, welcher Wert (brutto oder netto) für die Pauschalpositionen zählt.</param>
        /// <returns>Die Gegenüberstellung je Originalposition.</returns>
        public static MengenVergleichsErgebnis Erzeuge(
            IReadOnlyList<DokumentPositionSnapshot> originalPositionen,
            IReadOnlyList<KorrekturVorgaenger> vorgaenger,
            IReadOnlyList<KorrekturAktuelleZeile> aktuelleZeilen,
            KorrekturRichtung aktuelleRichtung,
            bool bruttoModus = false)
        {
            var meldungen = new List<KorrekturMeldung>();
            var blockiert = false;

            // 1) Originalpositionen: je Kennung die Menge aus dem Nettobestand.
            var originalById = new Dictionary<string, DokumentPositionSnapshot>(StringComparer.Ordinal);
            var originalIds = new List<string>();
            // A null list counts as empty. The result is then an empty comparison with no messages
            // and no blocking.
            foreach (var p in originalPositionen ?? Array.Empty<DokumentPositionSnapshot>())
            {
                if (p == null) continue;
                if (string.IsNullOrWhiteSpace(p.PositionId))
                {
                    meldungen.Add(KorrekturMeldung.Aus(
                        $"{P}OriginalOhneKennung",
                        "Originalposition {0} ohne Kennung — sie kann nicht verglichen werden.",
                        p.Bezeichnung ?? ""));
                    continue;
                }
                // On a duplicate reference the first line wins. The later line appears neither in
                // the comparison nor in the sums.
                if (originalById.ContainsKey(p.PositionId))
                {
                    meldungen.Add(KorrekturMeldung.Aus(
                        $"{P}KennungDoppelt",
                        "Positionskennung {0} ist im Original doppelt vergeben — nur die erste Zeile wird verglichen.",
                        p.PositionId));
                    continue;
                }
                originalById[p.PositionId] = p;
                // The list keeps the original order, so the comparison rows come out in the same
                // order as the positions, independent of the dictionary.
                originalIds.Add(p.PositionId);
            }

            // All per-ID dictionaries are built only from accepted IDs. Later lookups by these IDs
            // therefore cannot fail.
            var originalComponentByPositionId =
                originalIds.ToDictionary(id => id, id => PositionsWertRechner.Aus(originalById[id]), StringComparer.Ordinal);
            var vorgaengerByPositionId =
                originalIds.ToDictionary(id => id, _ => 0m, StringComparer.Ordinal);
            var vorgaengerWertByPositionId =
                originalIds.ToDictionary(id => id, _ => default(PositionsWert), StringComparer.Ordinal);

            // 2) Vorgängerkorrekturen: Blockierende Korrekturen (storniert, unbekannter oder ausgebliebener
            // Status) machen die Lage unbelastbar.
            foreach (var vorgaengerKorrektur in vorgaenger ?? Array.Empty<KorrekturVorgaenger>())
            {
                if (vorgaengerKorrektur == null) continue;
                var mengenKlasse = MengenwirksamkeitRegel.Klassifiziere(vorgaengerKorrektur.KorrekturstatusCode);
                var wertKlasse = WertwirksamkeitRegel.Klassifiziere(vorgaengerKorrektur.KorrekturstatusCode);
                // A status that blocks either quantity or value excludes the whole correction from
                // both sums. Even a status that affects quantity is then not counted.
                if (mengenKlasse == MengenwirksamkeitsKlasse.Blockierend || wertKlasse == MengenwirksamkeitsKlasse.Blockierend)
                {
                    // The blocking flag is set once and never reset. A single blocking predecessor
                    // marks the whole result.
                    blockiert = true;
                    meldungen.Add(KorrekturMeldung.Aus(
                        $"{P}VorgaengerBlockiert",
                        "Vorgängerkorrektur {0} hat einen blockierenden Status (storniert, unbekannt oder ohne Statuswert) — die Mengenlage der Kette ist nicht belastbar.",
                        vorgaengerKorrektur.Anzeige ?? ""));
                    continue;
                }

                foreach (var zeile in vorgaengerKorrektur.Zeilen ?? Array.Empty<KorrekturVorgaengerZeile>())
                {
                    // Lines without a reference or with a reference to an unknown or discarded
                    // original position are skipped silently here, unlike in the current document.
                    if (zeile?.BezugsPositionId == null || !vorgaengerByPositionId.ContainsKey(zeile.BezugsPositionId))
                        continue;
                    var korrektur = KorrekturPositionsProjektor.Projiziere(zeile.Menge, vorgaengerKorrektur.Wirkung);
                    // Menge: nur bei mengenwirksamem Status.
                    if (mengenKlasse == MengenwirksamkeitsKlasse.Wirksam)
                        vorgaengerByPositionId[zeile.BezugsPositionId] += korrektur.MengenDelta;
                    // Wert: nur bei wertwirksamem Status.
                    if (wertKlasse == MengenwirksamkeitsKlasse.Wirksam)
                        vorgaengerWertByPositionId[zeile.BezugsPositionId] += WertDerZeile(
                            zeile.WertNetto,
                            zeile.WertBrutto,
                            korrektur.MengenDelta,
                            originalById[zeile.BezugsPositionId],
                            originalComponentByPositionId[zeile.BezugsPositionId],
                            null);
                }
            }

            // 3) Korrekturzeilen des aktuellen Belegs, sofern sie sich gegen eine Position richten.
            var korrekturMengeById =
                originalIds.ToDictionary(id => id, _ => 0m, StringComparer.Ordinal);
            var korrekturWertByPositionId =
                originalIds.ToDictionary(id => id, _ => default(PositionsWert), StringComparer.Ordinal);

            // For any other direction no current line is read, so no unknown references or
            // multiple references are reported either.
            if (aktuelleRichtung is KorrekturRichtung.Mindernd or KorrekturRichtung.Erhoehend)
            {
                // Eine mindernde Korrektur reduziert die Menge (negatives Vorzeichen), eine mehrende ergänzt sie.
                decimal wirkungsFaktor = (aktuelleRichtung == KorrekturRichtung.Mindernd) ? -1m : 1m;
                // Eine mengenbezogene Korrekturzeile ohne Bezug auf eine Originalposition wird nicht
                // stillschweigend übernommen, sondern gemeldet.
                var korrekturProPosition = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var zeile in aktuelleZeilen ?? Array.Empty<KorrekturAktuelleZeile>())
                {
                    if (zeile == null) continue;
                    if (string.IsNullOrWhiteSpace(zeile.BezugsPositionId))
                    {
                        // Lines without a reference are only reported for quantity effect. All
                        // other effects without a reference are dropped without a message.
                        if (zeile.Wirkung == Positionswirkung.Mengenbezogen)
                            meldungen.Add(KorrekturMeldung.Aus(
                                $"{P}MengenzeileOhneBezug",
                                "Eine mengenbezogene Korrekturzeile ohne Positionsbezug kann keiner Originalposition zugeordnet werden."));
                        continue;
                    }
                    if (!korrekturMengeById.ContainsKey(zeile.BezugsPositionId))
                    {
                        meldungen.Add(KorrekturMeldung.Aus(
                            $"{P}UnbekannteOriginalposition",
                            "Korrekturzeile verweist auf die unbekannte Originalposition {0}.",
                            zeile.BezugsPositionId));
                        continue;
                    }
                    // Multiple references are still added up. The count is used only for the
                    // message after the loop.
                    korrekturProPosition[zeile.BezugsPositionId] =
                        korrekturProPosition.TryGetValue(zeile.BezugsPositionId, out int n) ? n + 1 : 1;
                    // Only the magnitude of the quantity counts. The sign comes solely from the
                    // direction of the current document, so an entered sign has no effect.
                    var korrektur = KorrekturPositionsProjektor.Projiziere(wirkungsFaktor * Math.Abs(zeile.Menge), zeile.Wirkung);
                    korrekturMengeById[zeile.BezugsPositionId] += korrektur.MengenDelta;
                    korrekturWertByPositionId[zeile.BezugsPositionId] += WertDerZeile(
                        zeile.WertNetto,
                        zeile.WertBrutto,
                        korrektur.MengenDelta,
                        originalById[zeile.BezugsPositionId],
                        originalComponentByPositionId[zeile.BezugsPositionId],
                        wirkungsFaktor);
                }
                // Eine Originalposition, die von diesem Beleg mehrfach referenziert wird, wird gemeldet.
                foreach (var kvp in korrekturProPosition.Where(kv => kv.Value > 1))
                {
                    meldungen.Add(KorrekturMeldung.Aus(
                        $"{P}MehrfachReferenziert",
                        "Die Originalposition {0} wird von diesem Beleg mehrfach referenziert.",
                        kvp.Key));
                }
            }

            // 4) Gegenüberstellung erzeugen.
            var zeilen = new List<MengenVergleichsZeile>(originalIds.Count);
            foreach (var id in originalIds)
            {
                var original = originalById[id];
                decimal original_menge = original.Anzahl;
                var originalWert = originalComponentByPositionId[id];
                // A flat-rate line counts as a value line only if its original value in the chosen
                // mode is above the tolerance. A flat-rate line with value zero goes through the
                // quantity mechanics.
                bool einpreisechanz = LeistungNichtErbrachtRegeln.ErmittlePositionsart(original) == LeistungspositionArt.Pauschale
                    && originalWert.Wahl(bruttoModus) > WertToleranz;
                var vorgaengerWert = vorgaengerWertByPositionId[id];
                var korrekturWert = korrekturWertByPositionId[id];
                decimal vorgaengerAnteil, korrekturAnteil, rest;
                if (einpreisechanz)
                {
                    // Pauschalpositionen: die Menge zählt nur, solange der verbleibende Wert über der Toleranz liegt.
                    decimal von = (originalWert + vorgaengerWert).Wahl(bruttoModus);
                    decimal von_korr = (originalWert + vorgaengerWert + korrekturWert).Wahl(bruttoModus);
                    // For flat-rate lines the quantity is all or nothing. It stays at the original
                    // quantity as long as the remaining value is positive, otherwise it drops to
                    // zero. Example: 1 × 500, corrections of -500, gives a remaining value of 0
                    // and a remaining quantity of 0.
                    decimal ist_vor = von > WertToleranz ? original_menge : 0m;
                    decimal ist_nach = von_korr > WertToleranz ? original_menge : 0m;
                    // The shares are derived from the remaining quantities so that original +
                    // predecessor share + correction share equals the remainder exactly, as it
                    // does for quantity lines.
                    vorgaengerAnteil = ist_vor - original_menge;
                    korrekturAnteil = ist_nach - ist_vor;
                    rest = ist_nach;
                    // Values between -0.005 and 0 count as rounding and are not reported.
                    if (von_korr < -WertToleranz)
                        meldungen.Add(KorrekturMeldung.Aus(
                            $"{P}RestwertNegativ",
                            "Position {0}: der verbleibende Wert würde negativ ({1:N2} €).",
                            original.Bezeichnung ?? "", von_korr));
                }
                else
                {
                    // Mengenpositionen: Die reine Mengenmechanik läuft über die Menge.
                    vorgaengerAnteil = vorgaengerByPositionId[id];
                    korrekturAnteil = korrekturMengeById[id];
                    decimal ueberRest = original_menge + vorgaengerAnteil + korrekturAnteil;
                    rest = ueberRest;
                    // There is no tolerance here, because quantities are compared exactly. A
                    // negative remainder is reported but still returned unchanged in the row.
                    if (ueberRest < 0m)
                        meldungen.Add(KorrekturMeldung.Aus(
                            $"{P}MengeNegativ",
                            "Position {0}: die verbleibende Menge würde negativ ({1:0.##}).",
                            original.Bezeichnung ?? "", ueberRest));
                }

                zeilen.Add(new MengenVergleichsZeile(
                    id,
                    original.Bezeichnung ?? "",
                    original_menge,
                    vorgaengerAnteil,
                    korrekturAnteil,
                    rest,
                    einpreisechanz,
                    originalWert,
                    vorgaengerWert,
                    korrekturWert));
            }

            return new MengenVergleichsErgebnis(
                zeilen,
                meldungen.Select(m => m.Text).ToList(),
                blockiert,
                meldungen);
        }

        // Wert einer Korrekturzeile: Ist Netto oder Brutto geliefert, wird der Wert übernommen (ein fehlendes
        // Feld wird durch das andere ersetzt); ist ein Vorzeichen vorgegeben, wird der Betrag danach gerichtet.
        // Fehlen beide, wird der Wert anteilig über die Menge aus dem Originalwert hergeleitet.
        private static PositionsWert WertDerZeile(
            decimal? wertNetto,
            decimal? wertBrutto,
            decimal mengenDelta,
            DokumentPositionSnapshot original,
            PositionsWert w0,
            decimal? vorzeichen)
        {
            if (wertNetto.HasValue || wertBrutto.HasValue)
            {
                // If only one of the two fields is supplied, it stands in for the other. Net and
                // gross then become equal, with no tax calculation.
                decimal netto = wertNetto ?? wertBrutto!.Value;
                decimal brutto = wertBrutto ?? wertNetto!.Value;
                if (!vorzeichen.HasValue)
                    return new PositionsWert(netto, brutto);
                // Only the magnitude of the supplied amount is used, so a line entered with the
                // wrong sign still points in the direction of the current document.
                return new PositionsWert(vorzeichen.Value * Math.Abs(netto), vorzeichen.Value * Math.Abs(brutto));
            }

            // With no quantity on the original there is nothing to divide by, so a line without an
            // explicit value contributes zero instead of throwing on the division.
            if (original.Anzahl == 0m)
                return default(PositionsWert);
            // The value is derived proportionally from the original. Example: original 4 pieces at
            // 100 net / 119 gross, quantity delta -1 gives -25 net / -29.75 gross. The sign of the
            // delta carries over to the value.
            return new PositionsWert(mengenDelta * w0.Netto / original.Anzahl, mengenDelta * w0.Brutto / original.Anzahl);
        }
    }
}
