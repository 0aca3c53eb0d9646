/*
 * Holds stateless helpers for stock handling. One validates a manual stock correction and builds
 * its note. One builds a per-location lookup of stock records keyed by product id. One suggests a
 * storage location for a purchase purpose. They share no state and need no call order. A null
 * input collection gives an empty lookup or the global fallback location.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Lager
{
    /// <summary>Ergebnis einer Lagerkorrektur-Prüfung.</summary>
    public sealed record LagerKorrekturErgebnis(
        bool IstGueltig,
        string? Fehler,
        int Differenz,
        string Notiz,
        bool WirdVerfuegbarNegativ);

    /// <summary>Reine Geschäftslogik für Lagerkorrekturen (testbar ohne UI).</summary>
    public static class LagerKorrekturValidator
    {
        public static string TypLabel(LagerKorrekturTyp typ) => typ switch
        {
            LagerKorrekturTyp.Inventurdifferenz => "Inventurdifferenz",
            LagerKorrekturTyp.SchwundVerlust => "Schwund / Verlust",
            LagerKorrekturTyp.Beschaedigung => "Beschädigung",
            _ => "Sonstige Korrektur"
        };

        /// <summary>
        /// Differenz, the note and the negative-availability flag are computed before any check, so
        /// a rejected result still carries them. The checks run in this order: negative stock,
        /// missing reason, no change, and the first failure wins. Example: old 10, new 7, reserved
        /// 8 gives Differenz -3, valid, with WirdVerfuegbarNegativ true.
        /// </summary>
        public static LagerKorrekturErgebnis Pruefe(int alterBestand, int neuerBestand, int reserviert, string grund, LagerKorrekturTyp typ)
        {
            var differenz = neuerBestand - alterBestand;
            // Marks that the new stock no longer covers the reserved quantity; this alone does not
            // make the result invalid.
            var wirdNegativ = neuerBestand < reserviert;
            // A null reason is treated as empty so the note can still be built.
            var notiz = $"[{TypLabel(typ)}] {(grund ?? string.Empty).Trim()}";
            if (neuerBestand < 0)
                return new LagerKorrekturErgebnis(false, "Bestand darf nicht negativ sein.", differenz, notiz, wirdNegativ);
            if (string.IsNullOrWhiteSpace(grund))
                return new LagerKorrekturErgebnis(false, "Bitte einen Grund für die Korrektur angeben.", differenz, notiz, wirdNegativ);
            if (differenz == 0)
                return new LagerKorrekturErgebnis(false, "Kein Unterschied – eine Korrektur ist nicht nötig.", differenz, notiz, wirdNegativ);
            return new LagerKorrekturErgebnis(true, null, differenz, notiz, wirdNegativ);
        }
    }

    /// <summary>Lookup: Bestands-Datensatz je Produkt für einen gewählten Lagerort.</summary>
    public static class LagerortBestandLookup
    {
        public static Dictionary<int, Lagerbestand> Build(IEnumerable<Lagerbestand>? alleBestaende, int lagerortId)
        {
            var dict = new Dictionary<int, Lagerbestand>();
            if (alleBestaende == null) return dict;
            foreach (var b in alleBestaende)
            {
                if (b == null || b.LagerOrtId != lagerortId) continue;
                // Only the first record per product at this location is kept; later duplicates are
                // ignored.
                if (!dict.ContainsKey(b.ProduktId)) dict[b.ProduktId] = b;
            }
            return dict;
        }
    }

    /// <summary>Lagerort-Vorschlag je Verwendungszweck.</summary>
    public static class LagerortVorschlag
    {
        /// <summary>
        /// Nicht inaktiver Lagerort mit diesem Zweck-Standard; sonst Fallback auf den globalen
        /// Standard-Lagerort.
        /// </summary>
        public static int Ermittle(EinkaufVerwendungszweck zweck, IEnumerable<LagerOrt>? lagerorte, int globalerLagerortId)
        {
            // The Unbestimmt purpose always falls back to the global location.
            if (zweck == EinkaufVerwendungszweck.Unbestimmt || lagerorte == null)
                return globalerLagerortId;
            // Among locations whose Aktiv is not false and whose standard purpose matches, the one
            // with the lowest Id wins; if none match, the global id is returned.
            return lagerorte
                .Where(o => o != null && o.StandardFuerVerwendungszweck == (int)zweck && o.Aktiv != false)
                .OrderBy(o => o.Id)
                .FirstOrDefault()?.Id ?? globalerLagerortId;
        }
    }
}
