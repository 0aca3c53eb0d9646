/*
 * Plans, for each document in a batch, which positions without an identifier get a computed one,
 * or why the document is left alone. Plane reads the input once, then builds a set of keys that
 * occur more than once among the qualifying documents. Only after that does it judge each
 * document. BeurteileEinen applies its checks in a fixed order and returns at the first one that
 * hits. Past all checks, it computes a seed and identifier for every open index and blocks the
 * whole document at the first clash. Every result passes through Mit, which sets the finding, the
 * German reason and the UI code; the output is one plan per input, in input order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Services
{
    public static class E2aBackfillPlaner
    {
        /// <summary>
        /// Null input throws ArgumentNullException here. A null entry inside the sequence is
        /// skipped by the collision pass but then throws ArgumentException in BeurteileEinen, which
        /// aborts the whole call.
        /// </summary>
        public static IReadOnlyList<E2aBelegPlan> Plane(IEnumerable<E2aBelegEingabe> belege)
        {
            if (belege == null) throw new ArgumentNullException(nameof(belege));

            // Materialised so the collision pass and the judging pass see the same list and the
            // sequence is enumerated only once.
            var stapel = belege.ToList();
            // The collision set depends on every document in the batch, so it must be complete
            // before any single document is judged.
            var kollidierendeSeeds = SammleSeedKollisionen(stapel);

            return stapel
                .Select(b => BeurteileEinen(b, kollidierendeSeeds))
                .ToList();
        }

        /// <summary>
        /// Counts keys only for non-null, finalised documents with at least one position and
        /// complete base data. Unreadable or already fully stamped documents are not skipped here,
        /// so they still count toward another document's collision.
        /// </summary>
        private static HashSet<string> SammleSeedKollisionen(List<E2aBelegEingabe> belege)
        {
            var anzahlJeKey = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (var b in belege)
            {
                if (b == null)                                continue;
                if (b.IstEntwurf)                             continue;
                if (b.Positionen == null || b.Positionen.Count == 0) continue;
                if (!GrunddatenVollstaendig(b))               continue;

                var key = Belegschluessel(b);
                // For a new key, TryGetValue leaves n at 0. Three documents with one key end at a
                // count of 3, and all three are then blocked with GesperrtSeedKollision.
                anzahlJeKey.TryGetValue(key, out var n);
                anzahlJeKey[key] = n + 1;
            }

            return new HashSet<string>(
                anzahlJeKey.Where(kv => kv.Value > 1).Select(kv => kv.Key),
                StringComparer.Ordinal);
        }

        /// <summary>
        /// Joins the anchor in Guid "D" form, type code, number and date as invariant yyyyMMdd,
        /// separated by "|". Belegdatum.Value throws without a date, so callers reach this only
        /// after HasValue was checked.
        /// </summary>
        private static string Belegschluessel(E2aBelegEingabe b) =>
            b.SeedAnker.ToString("D") + "|" + b.DokumenttypCode + "|" +
            b.Belegnummer + "|" +
            b.Belegdatum.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        /// <summary>
        /// The same four conditions that BeurteileEinen checks one by one in step 4; all must hold.
        /// </summary>
        private static bool GrunddatenVollstaendig(E2aBelegEingabe b)
        {
            return PositionsSeed.SeedAnkerBrauchbar(b.SeedAnker)
                && PositionsSeed.DokumenttypBrauchbar(b.DokumenttypCode)
                && PositionsSeed.BelegnummerBrauchbar(b.Belegnummer)
                && b.Belegdatum.HasValue;
        }

        /// <summary>
        /// Returns at the first matching finding, so the order of the checks decides which reason a
        /// document gets when several apply.
        /// </summary>
        private static E2aBelegPlan BeurteileEinen(
            E2aBelegEingabe b,
            HashSet<string> kollidierendeSeeds)
        {
            if (b == null) throw new ArgumentException(
                "Der Stapel enthält einen leeren Eintrag.", nameof(b));

            // DokumentId is set before any check so that every finding, including early exits,
            // carries it.
            var plan = new E2aBelegPlan { DokumentId = b.DokumentId };

            // 1. Entwürfe bleiben unangetastet.
            if (b.IstEntwurf)
                return Mit(plan, E2aBefund.UebersprungenEntwurf,
                    "Entwurf — der Nachtrag fasst nur finalisierte Belege an.");

            // 2. Lesbarkeit VOR „keine Positionen“. Ein unlesbarer Schnappschuss darf
            //    nicht als leere Liste behandelt werden.
            if (b.PositionenUnlesbar)
                return Mit(plan, E2aBefund.GesperrtPositionenUnlesbar,
                    "Der Positions-Schnappschuss dieses Belegs ließ sich nicht lesen. " +
                    "Er wird gesperrt und nicht als fehlende Positionen abgetan — sonst " +
                    "stünde ein echtes Datenproblem im Bericht als nichts zu tun.");

            // A null list and an empty list both count as no positions; this is checked only after
            // readability.
            if (b.Positionen == null || b.Positionen.Count == 0)
                return Mit(plan, E2aBefund.OhnePositionen, "Der Beleg hat keine Positionen.");

            // Taken over the whole list before identifiers are examined, so every plan from here
            // on carries it, whether it stamps or is blocked.
            plan.ListenFingerprintVorher = PositionsFingerprint.BildeFuerListe(b.Positionen);

            // 3. Arbeitsliste — NIE anhand der globalen Tabelle, sondern beleglokal.
            var arbeitslisteIndizes = new List<int>();
            // Only identifiers already present in this document; identifiers in other documents
            // are not considered.
            var bereitsVergeben = new HashSet<string>(StringComparer.Ordinal);

            for (int i = 0; i < b.Positionen.Count; i++)
            {
                // A null position counts as lacking an identifier, and so does a whitespace-only
                // one. For positions [A, null, " ", B], the work list is {1, 2} and the assigned
                // set is {A, B}.
                string  id  = b.Positionen[i] == null ? null : b.Positionen[i].PositionId;
                bool istLeer = string.IsNullOrWhiteSpace(id);
                if (istLeer)      arbeitslisteIndizes.Add(i);
                else              bereitsVergeben.Add(id);
            }

            // With no open index, the document is skipped as complete; existing identifiers are
            // never replaced.
            if (arbeitslisteIndizes.Count == 0)
                return Mit(plan, E2aBefund.UebersprungenBereitsVollstaendig,
                    "Alle " + b.Positionen.Count + " Positionen tragen bereits eine Kennung. " +
                    "Vorhandene Kennungen werden nie überschrieben.");

            // 4. Grunddaten, ab hier weiterhin belegbezogen.
            if (!PositionsSeed.SeedAnkerBrauchbar(b.SeedAnker))
                return Mit(plan, E2aBefund.GesperrtOhneSeedAnker,
                    "Der Firma fehlt der stabile Seed-Anker (Firmen.PositionsIdentitaetSeed). " +
                    "Er wird beim ersten Nachtrag genau einmal erzeugt und danach nie wieder geändert.");

            // The base-data checks run anchor, type, number, date; a document missing several
            // reports only the first one in this order.
            if (!PositionsSeed.DokumenttypBrauchbar(b.DokumenttypCode))
                return Mit(plan, E2aBefund.GesperrtOhneDokumenttyp,
                    "Dem Beleg fehlt der Dokumenttyp. Ohne ihn ist der Seed nicht unterscheidbar.");

            // The message shows "leer" for a blank number, otherwise the rejected number itself.
            if (!PositionsSeed.BelegnummerBrauchbar(b.Belegnummer))
                return Mit(plan, E2aBefund.GesperrtOhneBelegnummer,
                    "Der Beleg hat keine brauchbare Belegnummer (" +
                    (string.IsNullOrWhiteSpace(b.Belegnummer) ? "leer" : b.Belegnummer) +
                    ") und ist damit von anderen nummernlosen Belegen desselben Tages nicht unterscheidbar.");

            if (!b.Belegdatum.HasValue)
                return Mit(plan, E2aBefund.GesperrtOhneBelegdatum,
                    "Dem Beleg fehlt das Belegdatum.");

            // Runs after the date check because Belegschluessel needs Belegdatum.Value.
            if (kollidierendeSeeds.Contains(Belegschluessel(b)))
                return Mit(plan, E2aBefund.GesperrtSeedKollision,
                    "Mindestens ein weiterer Beleg hat denselben Schlüssel aus Seed-Anker, " +
                    "Dokumenttyp, Belegnummer und Datum. Der gesamte Beleg wird gesperrt.");

            // 5. Seed, Kennung und Kollision für jede offene Position VORAB und RAM-intern.
            var vergaben = new List<E2aKennungsvergabe>(arbeitslisteIndizes.Count);
            // Identifiers computed so far for this document in this call; HashSet.Add returns
            // false on a repeat.
            var dritteSchreibphaseBelegKennungen = new HashSet<string>(StringComparer.Ordinal);

            foreach (int index in arbeitslisteIndizes)
            {
                // The seed includes the list index, so an identifier depends on the position's
                // place in the snapshot list as well as on firm and document data.
                string seed    = PositionsSeed.Bilde(b.SeedAnker, b.FirmaId,
                                                     b.DokumenttypCode, b.Belegnummer,
                                                     b.Belegdatum.Value, index);
                string kennung = PositionsSeed.AlsKennung(PositionsSeed.AusSeed(seed));

                // Blocks when the computed identifier matches an existing one or one computed
                // earlier in this loop. Assignments gathered so far are dropped, because
                // plan.Vergaben is never set on this path.
                if (bereitsVergeben.Contains(kennung) || !dritteSchreibphaseBelegKennungen.Add(kennung))
                    return Mit(plan, E2aBefund.GesperrtKennungBereitsVergeben,
                        "Die für Position " + index + " berechnete Kennung ist im selben Beleg " +
                        "bereits vergeben. Das deutet auf einen Fehler in der Seed-Bildung hin " +
                        "und wird nicht stillschweigend umgangen.");

                // Each assignment keeps the index, seed, identifier and a fingerprint of that
                // single position.
                vergaben.Add(new E2aKennungsvergabe
                {
                    Index       = index,
                    Seed        = seed,
                    Kennung     = kennung,
                    Fingerprint = PositionsFingerprint.Bilde(b.Positionen[index])
                });
            }

            // Vergaben is only filled on the Stempeln path; all other findings leave it as
            // E2aBelegPlan initialises it.
            plan.Vergaben = vergaben;
            return Mit(plan, E2aBefund.Stempeln,
                vergaben.Count + " von " + b.Positionen.Count +
                " Positionen bekommen eine Kennung.");
        }

        /// <summary>
        /// Mutates and returns the same plan instance, so callers can return its result directly.
        /// </summary>
        private static E2aBelegPlan Mit(E2aBelegPlan plan, E2aBefund befund, string begruendung)
        {
            plan.Befund     = befund;
            plan.Begruendung = begruendung;
            plan.BegruendungUi = StrukturierteBegruendung(befund);
            return plan;
        }

        /// <summary>
        /// One UI code per finding; any finding not listed falls to StartUnknown.
        /// </summary>
        private static E2aUiMeldung StrukturierteBegruendung(E2aBefund befund)
        {
            switch (befund)
            {
                case E2aBefund.Stempeln:                          return new E2aUiMeldung(E2aUiMeldungCode.PlanWillWrite);
                case E2aBefund.OhnePositionen:                    return new E2aUiMeldung(E2aUiMeldungCode.PlanNoPositions);
                case E2aBefund.UebersprungenEntwurf:              return new E2aUiMeldung(E2aUiMeldungCode.PlanDraft);
                case E2aBefund.UebersprungenBereitsVollstaendig:  return new E2aUiMeldung(E2aUiMeldungCode.PlanAlreadyComplete);
                case E2aBefund.GesperrtOhneSeedAnker:             return new E2aUiMeldung(E2aUiMeldungCode.PlanNoSeed);
                case E2aBefund.GesperrtOhneBelegnummer:           return new E2aUiMeldung(E2aUiMeldungCode.PlanNoDocumentNumber);
                case E2aBefund.GesperrtOhneBelegdatum:            return new E2aUiMeldung(E2aUiMeldungCode.PlanNoDocumentDate);
                case E2aBefund.GesperrtSeedKollision:             return new E2aUiMeldung(E2aUiMeldungCode.PlanSeedCollision);
                case E2aBefund.GesperrtKennungBereitsVergeben:    return new E2aUiMeldung(E2aUiMeldungCode.PlanIdentifierCollision);
                case E2aBefund.GesperrtOhneDokumenttyp:           return new E2aUiMeldung(E2aUiMeldungCode.PlanNoDocumentType);
                case E2aBefund.GesperrtPositionenUnlesbar:        return new E2aUiMeldung(E2aUiMeldungCode.PlanPositionsUnreadable);
                default:                                 return new E2aUiMeldung(E2aUiMeldungCode.StartUnknown);
            }
        }
    }
}
