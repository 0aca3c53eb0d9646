using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Lager
{
    /// <summary>
    /// Planung der Stornofolge für eine stornierte Rechnung.
    /// Der Abgang der Rechnung trägt die Referenz "Rechnung {Nr}". Beim Rückgängigmachen wird je Ort
    /// gegengebucht (Referenz "Storno zu Rechnung {Nr}"). Bereits gebuchte Storno-Eingänge verkürzen die
    /// Rückbuchung (= Abgang abzüglich Storno-Eingang je Ort).
    ///
    /// Die Referenzen werden ohne Groß-/Kleinschreibung und nach Trimmen verglichen.
    /// </summary>
    public static class StornoLagerRueckbuchung
    {
        /// <summary>
        /// Not used by the planning methods shown here; Plane and PlaneKette process whatever
        /// movements they are given.
        /// </summary>
        public const int Suchtiefe = 200;

        /// <summary>Referenz des Abgangs der Rechnung (Bewegungs-Typ 5).</summary>
        public static string AbgangsReferenz(int rechnungNr) => $"Rechnung {rechnungNr}";

        /// <summary>Referenz der Stornofolge selbst (Eingang, Bewegungs-Typ 7).</summary>
        public static string RueckbuchungsReferenz(int rechnungNr) => $"Storno zu Rechnung {rechnungNr}";

        public static IReadOnlyList<StornoRueckbuchungsZeile> Plane(
            int produktId,
            IEnumerable<Lagerbewegung> bewegungenDesProdukts,
            int rechnungNr)
        {
            var zeilen = new List<StornoRueckbuchungsZeile>();
            // Invalid input yields an empty plan rather than an exception, so callers can treat
            // "nothing to book back" and bad input alike.
            if (produktId <= 0 || rechnungNr <= 0 || bewegungenDesProdukts == null) return zeilen;

            string abgang = AbgangsReferenz(rechnungNr);
            string storno = RueckbuchungsReferenz(rechnungNr);
            var abgangJeOrt = new Dictionary<int, int>();
            var stornoJeOrt = new Dictionary<int, int>();
            foreach (var bew in bewegungenDesProdukts)
            {
                if (bew == null || bew.ProduktId != produktId) continue;
                // Only outgoing type 5 movements with negative delta count; the sign is flipped so
                // abgangJeOrt holds positive quantities, e.g. delta -3 adds 3.
                if (bew.BewegungTyp == 5 && bew.MengeDelta < 0 && GleicheReferenz(bew.Referenz, abgang))
                {
                    // A movement without a source location is grouped under key 0, which then
                    // appears as location 0 in the plan.
                    int ort = bew.LagerOrtVonId ?? 0;
                    abgangJeOrt[ort] = (abgangJeOrt.TryGetValue(ort, out int a) ? a : 0) - bew.MengeDelta;
                }
                else if (bew.BewegungTyp == 7 && bew.MengeDelta > 0 && GleicheReferenz(bew.Referenz, storno))
                {
                    // Storno receipts are matched by target location, so they offset the outgoing
                    // quantity booked from that same location.
                    int ort = bew.LagerOrtNachId ?? 0;
                    stornoJeOrt[ort] = (stornoJeOrt.TryGetValue(ort, out int a) ? a : 0) + bew.MengeDelta;
                }
            }

            // Ordering by location id keeps the plan deterministic regardless of the input order.
            foreach (var kv in abgangJeOrt.OrderBy(p => p.Key))
            {
                // Net per location, e.g. 10 out and 4 already reversed gives 6; if the storno
                // meets or exceeds the outgoing quantity, no line is produced.
                int menge = kv.Value - (stornoJeOrt.TryGetValue(kv.Key, out int s) ? s : 0);
                if (menge > 0) zeilen.Add(new StornoRueckbuchungsZeile(produktId, kv.Key, menge));
            }
            return zeilen;
        }

        /// <summary>
        /// Stornokette: Rückbuchung über alle Bewegungen (Typ 5 und 7), deren Referenz zur Kette
        /// gehört. Anders als <see cref="Plane"/> (exakt <see cref="AbgangsReferenz"/>) werden alle
        /// Ketten-Referenzen berücksichtigt und je Ort verrechnet. Die Rückbuchung ist auf die Netto-Gesamtmenge
        /// begrenzt und wird beginnend mit der höchsten Orts-Id auf die Orte mit positiver Menge verteilt.
        /// </summary>
        public static IReadOnlyList<StornoRueckbuchungsZeile> PlaneKette(
            int produktId,
            IEnumerable<Lagerbewegung> bewegungen,
            IEnumerable<string> kettenReferenzen)
        {
            var zeilen = new List<StornoRueckbuchungsZeile>();
            if (produktId <= 0 || bewegungen == null || kettenReferenzen == null) return zeilen;

            var kette = new HashSet<string>(
                kettenReferenzen.Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()),
                StringComparer.OrdinalIgnoreCase);
            if (kette.Count == 0) return zeilen;

            var abgangJeOrt = new Dictionary<int, int>();
            foreach (var bew in bewegungen)
            {
                if (bew == null || bew.ProduktId != produktId) continue;
                // Types 5 and 7 both count here; negating the delta nets them, so a receipt of +4
                // against an outgoing -10 at one location leaves 6.
                if ((bew.BewegungTyp != 5 && bew.BewegungTyp != 7) || !kette.Contains((bew.Referenz ?? string.Empty).Trim())) continue;
                // The source location wins over the target, so a type 7 receipt that also carries
                // a source is netted against that source.
                int ort = bew.LagerOrtVonId ?? bew.LagerOrtNachId ?? 0;
                abgangJeOrt[ort] = (abgangJeOrt.TryGetValue(ort, out int a) ? a : 0) - bew.MengeDelta;
            }

            // The total can be lower than the sum of positive locations when some locations are
            // negative, e.g. {1:5, 2:-2} caps the plan at 3.
            int noch = abgangJeOrt.Values.Sum();
            // Highest location ids are filled first, so with {1:5, 2:-2} only location 2's
            // negative is skipped and location 1 gets 3.
            foreach (var kv in abgangJeOrt.Where(p => p.Value > 0).OrderByDescending(p => p.Key))
            {
                if (noch <= 0) break;
                int menge = Math.Min(noch, kv.Value);
                zeilen.Add(new StornoRueckbuchungsZeile(produktId, kv.Key, menge));
                noch -= menge;
            }
            // Re-sorted ascending for output, independent of the descending fill order.
            return zeilen.OrderBy(z => z.LagerOrtId).ToList();
        }

        /// <summary>
        /// Only the first argument is trimmed; the second is always a generated reference without
        /// surrounding spaces.
        /// </summary>
        private static bool GleicheReferenz(string a, string b) =>
            string.Equals((a ?? string.Empty).Trim(), b, StringComparison.OrdinalIgnoreCase);
    }
}
