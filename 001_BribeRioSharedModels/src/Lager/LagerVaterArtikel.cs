using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Lager
{
    /// <summary>
    /// Ergebnis der Bestandsübersicht eines Vaterartikels über seine Kindartikel.
    /// </summary>
    public sealed class KindBestandSummen
    {
        /// <summary>Anzahl der Kindartikel (unabhängig davon, ob Bestand vorhanden ist).</summary>
        public int KindAnzahl { get; set; }

        /// <summary>Summe des physischen Bestands aller Kindartikel.</summary>
        public int Bestand { get; set; }

        /// <summary>Summe der reservierten Menge aller Kindartikel.</summary>
        public int Reserviert { get; set; }

        /// <summary>Summe verfügbar (Bestand − Reserviert) aller Kindartikel.</summary>
        public int Verfuegbar { get; set; }
    }

    /// <summary>
    /// Reine Business-Logik rund um den Vater-/Kindartikel: ein Produkt, dessen
    /// ProduktID von einem anderen Produkt als VaterProduktId referenziert wird,
    /// gilt als Vater und darf keine eigenen Lagerbuchungen tragen (Bestand/Reservierung)
    /// — alle Buchungen erfolgen immer auf dem konkreten Kindartikel.
    /// </summary>
    public static class LagerVaterArtikelGuard
    {
        /// <summary>Einheitliche Meldung, wenn eine Lagerbuchung auf einen Vaterartikel zielt.</summary>
        public static string BuchungGesperrtMeldung(string? anzeigeName = null)
            => (string.IsNullOrWhiteSpace(anzeigeName) ? "Dieser Artikel" : $"„{anzeigeName}“")
               + " ist ein Vaterartikel mit Kindartikeln. Vaterartikel führen keinen eigenen Bestand — "
               + "Lagerbuchungen (Wareneingang, Ein-/Auslagern, Umbuchen, Inventur, Korrektur) erfolgen immer auf dem konkreten Kindartikel.";

        /// <summary>
        /// True, wenn <paramref name="produktId"/> von mind. einem anderen Produkt als
        /// VaterProduktId referenziert wird, also selbst Vaterartikel ist.
        /// </summary>
        public static bool HatKindArtikel(int produktId, IEnumerable<Produkt>? alleProdukte)
        {
            // Ids of zero or below are never treated as parents, and a null list also means no
            // parent.
            if (produktId <= 0 || alleProdukte == null) return false;
            return alleProdukte.Any(p => p != null && p.VaterProduktId == produktId);
        }

        /// <summary>
        /// Meldung, wenn eine Produktreferenz auf einen Vaterartikel zeigt
        /// (null = unkritisch).
        /// </summary>
        public static string? PruefeLagerBuchung(Produkt? produkt, IEnumerable<Produkt>? alleProdukte)
        {
            if (produkt == null || alleProdukte == null) return null;
            // A missing ProduktID becomes 0, and the check above then treats the product as having
            // no children.
            if (!HatKindArtikel(produkt.ProduktID ?? 0, alleProdukte)) return null;
            // The name falls back to ArtikelNr. If that is also blank, the message says "Dieser
            // Artikel" instead.
            return BuchungGesperrtMeldung(produkt.Bezeichnung ?? produkt.ArtikelNr);
        }

        /// <summary>
        /// Meldung für eine einfache Produkt-Referenz (null = unkritisch).
        /// </summary>
        public static string? PruefeLagerBuchung(int produktId, string? anzeigeName, IEnumerable<Produkt>? alleProdukte)
        {
            // A null list or an id of zero or below is already handled by HatKindArtikel, so this
            // returns null for them.
            if (!HatKindArtikel(produktId, alleProdukte)) return null;
            return BuchungGesperrtMeldung(anzeigeName);
        }

        /// <summary>
        /// Summiert Bestand/Reservierung/Verfügbar/Kindanzahl aller Kindartikel — gezählt
        /// wird, wer direkt unter diesem Eintrag hängt (VaterProduktId == Vater.ProduktID),
        /// unabhängig davon, ob für dieses Kind tatsächlich Bestand geführt wird.
        /// </summary>
        public static KindBestandSummen SummiereKindBestaende(Produkt? vater, IEnumerable<Produkt>? alleProdukte)
        {
            var summen = new KindBestandSummen();
            var vaterId = vater?.ProduktID ?? 0;
            // Without a valid parent id or a product list, all sums stay zero.
            if (vaterId <= 0 || alleProdukte == null) return summen;
            foreach (var p in alleProdukte)
            {
                // Only direct children are counted. Grandchildren do not add to these sums.
                if (p == null || p.VaterProduktId != vaterId) continue;
                summen.KindAnzahl++;
                // A child without a Lagerbestand still counts in KindAnzahl but adds 0 to every
                // sum.
                summen.Bestand += p.Lagerbestand?.BestandMenge ?? 0;
                summen.Reserviert += p.Lagerbestand?.ReserviertMenge ?? 0;
                // This adds up each child's own Verfuegbar value. It is not calculated from the
                // summed Bestand and Reserviert.
                summen.Verfuegbar += p.Lagerbestand?.Verfuegbar ?? 0;
            }
            return summen;
        }
    }
}
