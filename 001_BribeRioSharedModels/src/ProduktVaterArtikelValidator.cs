using System;
using System.Collections.Generic;
using System.Linq;
namespace BribeRio.SharedModels
{
    /// <summary>
    /// Validierung der Vater-/Kindartikel-Beziehung. Reine, testbare Logik ohne DB-Zugriff -
    /// die Liste der bereits geladenen Produkte muss uebergeben werden.
    /// </summary>
    public static class ProduktVaterArtikelValidator
    {
        /// <summary>
        /// Prueft, ob eine geplante Vaterzuordnung zulaessig ist.
        /// Gibt null bei Erfolg zurueck, sonst eine Fehlermeldung.
        /// Regeln:
        /// - Das Produkt selbst wird nie zu seinem eigenen Vater
        /// - Der Vater muss derselben Firma angehoeren
        /// - Der Vater muss ein Hauptartikel sein (darf selbst nicht Kindartikel sein)
        /// - Ein Produkt, das bereits Kinder hat, darf nicht selbst Kindartikel werden
        /// - Keine zyklischen Zuordnungen (indirekt ueber die Kette)
        /// </summary>
        public static string? ValidiereZuordnung(Produkt produkt, int? neuerVaterId, IEnumerable<Produkt> alleProdukte)
        {
            // A null product throws, while a null product list is treated as empty below.
            if (produkt == null)
                throw new ArgumentNullException(nameof(produkt));

            // Keine Zuordnung gewuenscht -> immer gueltig
            if (!neuerVaterId.HasValue || neuerVaterId.Value <= 0)
                return null;

            // This runs before the list is read, so self-assignment is rejected even if the
            // product is missing from the list.
            if (produkt.ProduktID.HasValue && produkt.ProduktID.Value == neuerVaterId.Value)
                return "Ein Produkt darf nicht sein eigener Vaterartikel sein.";

            var produkte = alleProdukte?.ToList() ?? new List<Produkt>();

            // The parent is looked up only in the passed list, so a parent not loaded there is
            // reported as not found.
            var vater = produkte.FirstOrDefault(p => p.ProduktID == neuerVaterId.Value);
            if (vater == null)
                return "Der gewählte Vaterartikel wurde nicht gefunden.";

            // A FirmaID of 0 or less on either side skips the company check.
            if (produkt.FirmaID > 0 && vater.FirmaID > 0 && produkt.FirmaID != vater.FirmaID)
                return "Vaterartikel und Kindartikel müssen zur gleichen Firma gehören.";

            // Der gewaehlte "Vater" muss selbst ein Hauptartikel sein
            if ((vater.VaterProduktId ?? 0) > 0)
                return "Der gewählte Artikel ist selbst ein Kindartikel. Bitte direkt dessen Vaterartikel wählen.";

            // Das Produkt selbst darf keine eigenen Kindartikel haben, um selbst Kind zu werden
            if (produkt.ProduktID.HasValue &&
                produkt.ProduktID.Value > 0 &&
                produkte.Any(p => (p.VaterProduktId ?? 0) == produkt.ProduktID.Value))
            {
                // Only products with a positive ID reach this rule, so an unsaved product never
                // fails it.
                return "Dieses Produkt hat bereits eigene Kindartikel und kann daher nicht selbst Kindartikel werden.";
            }

            // Zyklusprüfung: gewaehlten Vater-Aufwaertskette verfolgen
            if (produkt.ProduktID.HasValue && produkt.ProduktID.Value > 0)
            {
                var besuchteIds = new HashSet<int> { neuerVaterId.Value };
                var aktuellerKnoten = vater;
                while (aktuellerKnoten != null && (aktuellerKnoten.VaterProduktId ?? 0) > 0)
                {
                    int naechsteId = aktuellerKnoten.VaterProduktId!.Value;
                    if (naechsteId == produkt.ProduktID.Value)
                        return "Zyklische Zuordnung: Der gewählte Vaterartikel ist bereits (direkt oder indirekt) ein Kindartikel dieses Produkts.";
                    if (!besuchteIds.Add(naechsteId))
                        break; // bestehender Zyklus in den Daten - nicht unendlich laufen
                    aktuellerKnoten = produkte.FirstOrDefault(p => p.ProduktID == naechsteId);
                }
            }

            return null;
        }

        /// <summary>
        /// Liefert alle direkten Kindartikel eines Vaterprodukts aus der geladenen Liste.
        /// </summary>
        public static List<Produkt> KindArtikelVon(Produkt vater, IEnumerable<Produkt> alleProdukte)
        {
            // Without this guard, a parent with a null ID would match every product whose
            // VaterProduktId is null, which means all main articles.
            if (vater == null || vater.ProduktID.GetValueOrDefault() <= 0)
                return new List<Produkt>();

            return alleProdukte?.Where(p => p.VaterProduktId == vater.ProduktID).ToList() ?? new List<Produkt>();
        }

        /// <summary>
        /// Summe des lokalen Bestands aller direkten Kindartikel (gelesener Bestand, keine Bestandsbildung).
        /// </summary>
        public static int SummierterKindBestand(Produkt vater, IEnumerable<Produkt> alleProdukte)
        {
            // Children without a Lagerbestand count as 0, so stock of 5, none and 3 gives 8. An
            // int overflow in Sum throws OverflowException.
            return KindArtikelVon(vater, alleProdukte).Sum(k => k.Lagerbestand?.BestandMenge ?? 0);
        }

        /// <summary>
        /// Fuellt KindArtikelAnzahl und VaterArtikelNrText anhand der uebergebenen Liste,
        /// ohne Zusatzabfragen.
        /// </summary>
        public static void AktualisiereStrukturInfos(IEnumerable<Produkt> alleProdukte)
        {
            var produkte = alleProdukte?.ToList() ?? new List<Produkt>();
            // Products without a positive ID are not indexed. If IDs are duplicated, the last
            // product wins.
            var nachId = new Dictionary<int, Produkt>();
            foreach (var p in produkte)
            {
                if (p.ProduktID.GetValueOrDefault() > 0)
                    nachId[p.ProduktID!.Value] = p;
            }

            // Children are counted per parent ID, even for parents that are not in the list.
            var kindAnzahlNachVater = new Dictionary<int, int>();
            foreach (var p in produkte)
            {
                if ((p.VaterProduktId ?? 0) > 0)
                {
                    kindAnzahlNachVater.TryGetValue(p.VaterProduktId!.Value, out var bisher);
                    kindAnzahlNachVater[p.VaterProduktId!.Value] = bisher + 1;
                }
            }

            foreach (var p in produkte)
            {
                int anzahl = 0;
                if (p.ProduktID.GetValueOrDefault() > 0)
                    kindAnzahlNachVater.TryGetValue(p.ProduktID!.Value, out anzahl);

                // The value is written only when it differs, so unchanged products get no setter
                // call.
                if (p.KindArtikelAnzahl != anzahl)
                    p.KindArtikelAnzahl = anzahl;

                // Stays empty when there is no parent, the parent is not in the list, or its
                // ArtikelNr is null.
                string vaterNr = "";
                if ((p.VaterProduktId ?? 0) > 0 && nachId.TryGetValue(p.VaterProduktId!.Value, out var vater))
                    vaterNr = vater.ArtikelNr ?? "";

                if (!string.Equals(p.VaterArtikelNrText, vaterNr, StringComparison.Ordinal))
                    p.VaterArtikelNrText = vaterNr;
            }
        }
    }
}
