using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Reine Business-Regeln für die Vater/Kind-Struktur von Produkten:
    /// Validierung bei der Zuordnung (Eigenschaft, Restriktionen, Zyklenprüfung), abgeleitete
    /// Strukturinfos (Anzahl Kindartikel, Vater-Artikelnummer) und der summierte Kind-Bestand.
    /// Bewusst GUI-/DB-frei.
    /// </summary>
    public static class ProduktVaterArtikelValidator
    {
        /// <summary>
        /// Validiert eine geplante Vater/Kind-Zuordnung VOR dem Speichern. Gibt die Fehlermeldung
        /// zurück — <c>null</c> heißt gültig. Alles rein in-memory über die übergebenen
        /// <paramref name="alleProdukte"/>:
        ///   1. Ein Produkt darf nicht sein eigener Vater sein.
        ///   2. Der gewählte Vaterartikel muss in der Liste vorhanden sein.
        ///   3. Mandantenfähigkeit: Vater und Kind müssen zur selben Firma gehören (FirmaID),
        ///      sofern beide gesetzt sind.
        ///   4. Der gewählte Vaterartikel darf selbst nicht bereits Kindartikel sein (kein 3-stufiger Baum).
        ///   5. Das Produkt darf keine eigenen Kindartikel haben.
        ///   6. Durch den gewählten Vater darf kein Zyklus entstehen.
        /// Die Prüfungen 5 und 6 laufen nur für bereits gespeicherte Produkte (ProduktID gesetzt).
        /// </summary>
        public static string ValidiereZuordnung(Produkt produkt, int? neuerVaterId,
            IEnumerable<Produkt> alleProdukte)
        {
            if (produkt == null) throw new ArgumentNullException(nameof(produkt));

            // Kein Vaterartikel gewählt = reiner Vaterartikel → nichts zu prüfen.
            if (!neuerVaterId.HasValue || neuerVaterId.Value <= 0) return null;

            // Checked before the list is built, so a self-reference is reported even when the
            // product is missing from the list.
            if (produkt.ProduktID.HasValue && produkt.ProduktID.Value == neuerVaterId.Value)
            {
                return "Ein Produkt darf nicht sein eigener Vaterartikel sein.";
            }

            // A null list is treated as empty, which makes every parent lookup fail with "not
            // found".
            var liste = (alleProdukte ?? Enumerable.Empty<Produkt>()).ToList();
            // Unlike the checks further down, nothing here requires a positive ProduktID; a
            // product whose ID is null never matches.
            var vater = liste.FirstOrDefault(p => p.ProduktID == neuerVaterId.Value);
            if (vater == null)
            {
                return "Der gewählte Vaterartikel wurde nicht gefunden.";
            }

            // Mandantenfähigkeit — nur prüfen, wenn beide FirmaIDs gesetzt sind.
            if (produkt.FirmaID > 0 && vater.FirmaID > 0 && produkt.FirmaID != vater.FirmaID)
            {
                return "Vaterartikel und Kindartikel müssen zur gleichen Firma gehören.";
            }

            // Der Vater darf nicht selbst Kindartikel sein.
            if ((vater.VaterProduktId ?? 0) > 0)
            {
                return "Der gewählte Artikel ist selbst ein Kindartikel. Bitte direkt dessen Vaterartikel wählen.";
            }

            // The child and cycle checks need a stored ID; an unsaved product (ProduktID null or
            // not positive) cannot yet be referenced as anyone's parent.
            if (produkt.ProduktID.HasValue && produkt.ProduktID.Value > 0)
            {
                // Nur wenn das Produkt schon gespeichert ist (ProduktID gesetzt).
                bool hatKinder = liste.Any(p =>
                    p.VaterProduktId.GetValueOrDefault() == produkt.ProduktID.Value);
                if (hatKinder)
                {
                    return "Dieses Produkt hat bereits eigene Kindartikel und kann daher nicht selbst Kindartikel werden.";
                }

                // Zyklus: durch den gewählten Vater darf kein Zyklus entstehen. Gegen Endlosschleifen
                // im Datenbestand wird jede ID der Kette höchstens einmal besucht.
                var bisherGesehen = new HashSet<int> { neuerVaterId.Value };
                var aktuell = vater;
                // The walk ends at a root (no parent) or when a parent ID is not in the list, so a
                // chain leaving the given products is treated as cycle-free.
                while (aktuell != null && (aktuell.VaterProduktId ?? 0) > 0)
                {
                    // Following the chain upward from the chosen parent: reaching this product's
                    // own ID means assigning the parent would close a loop, e.g. 7 → 12 → 5 with
                    // product 5 choosing parent 7.
                    int naechsteId = aktuell.VaterProduktId.Value;
                    if (naechsteId == produkt.ProduktID.Value)
                    {
                        return "Zyklische Zuordnung: Der gewählte Vaterartikel ist bereits (direkt oder indirekt) ein Kindartikel dieses Produkts.";
                    }
                    // The chain already loops without this product; the walk stops and the
                    // assignment is accepted rather than reported as a cycle.
                    if (!bisherGesehen.Add(naechsteId)) break; // bereits vorhandener Datenfehler — nicht unsere Regel-Verletzung
                    aktuell = liste.FirstOrDefault(p => p.ProduktID == naechsteId);
                }
            }

            return null;
        }

        /// <summary>
        /// Alle direkten Kindartikel eines Vaters (VaterProduktId == Vater.ProduktID). Beim Anlegen
        /// (<paramref name="vater"/> ohne ProduktID) immer leer.
        /// </summary>
        public static List<Produkt> KindArtikelVon(Produkt vater, IEnumerable<Produkt> alleProdukte)
        {
            // An unsaved or missing parent returns a new empty list, so callers can add to or
            // count the result without a null check.
            if (vater == null || vater.ProduktID.GetValueOrDefault() <= 0)
                return new List<Produkt>();
            return (alleProdukte ?? Enumerable.Empty<Produkt>())
                .Where(p => p.VaterProduktId.GetValueOrDefault() == vater.ProduktID)
                .ToList();
        }

        /// <summary>
        /// Read-only, aus den Kindartikel-Beständen abgeleitet: Summe der aktuellen
        /// <c>BestandMenge</c> aller direkten Kindartikel. Nicht gespeichert, sondern bei jedem
        /// Aufruf neu berechnet.
        /// </summary>
        public static int SummierterKindBestand(Produkt vater, IEnumerable<Produkt> alleProdukte)
        {
            // Children without a Lagerbestand count as zero, and a parent with no children sums to
            // 0.
            return KindArtikelVon(vater, alleProdukte)
                .Sum(k => k.Lagerbestand?.BestandMenge ?? 0);
        }

        /// <summary>
        /// Aktualisiert die abgeleiteten Strukturinformationen (In-Memory, reine
        /// LINQ-Arithmetik über die übergebene Produktliste) für alle Produkte — typischerweise
        /// direkt nach einem Laden:
        ///   - Anzahl Kindartikel je Produkt (<see cref="Produkt.KindArtikelAnzahl"/>).
        ///   - Artikelnummer des Vaters je Kindartikel (<see cref="Produkt.VaterArtikelNrText"/>).
        /// Beide Werte werden nur bei echter Änderung neu gesetzt.
        /// </summary>
        public static void AktualisiereStrukturInfos(IEnumerable<Produkt> alleProdukte)
        {
            var liste = (alleProdukte ?? Enumerable.Empty<Produkt>()).ToList();

            // ProduktID → Produkt (für die Artikelnummer des Vaters in der Kindartikel-Anzeige).
            var artikelNrJeProduktId = new Dictionary<int, Produkt>();
            foreach (var p in liste)
            {
                // Products without a positive ID are left out of the lookup; if two products share
                // an ID, the later one in the list wins.
                if (p.ProduktID.GetValueOrDefault() > 0)
                    artikelNrJeProduktId[p.ProduktID.Value] = p;
            }

            // VaterProduktId → Anzahl direkter Kinder.
            var anzahlJeVater = new Dictionary<int, int>();
            foreach (var p in liste)
            {
                // Only positive parent IDs are counted, so zero or null means the product has no
                // parent.
                if ((p.VaterProduktId ?? 0) > 0)
                {
                    anzahlJeVater.TryGetValue(p.VaterProduktId.Value, out int bisher);
                    anzahlJeVater[p.VaterProduktId.Value] = bisher + 1;
                }
            }

            // je Produkt eigenen (abgeleiteten) Wert ermitteln UND nur bei echter Änderung schreiben —
            // vermeidet unnötige Benachrichtigungen auf dem ganzen Bestand.
            foreach (var p in liste)
            {
                int neueAnzahl = 0;
                // A product without a positive ID keeps a count of 0, because no child can
                // reference it.
                if (p.ProduktID.GetValueOrDefault() > 0)
                    anzahlJeVater.TryGetValue(p.ProduktID.Value, out neueAnzahl);

                if (p.KindArtikelAnzahl != neueAnzahl)
                    p.KindArtikelAnzahl = neueAnzahl;

                // The text stays empty when the parent is not in the list or has no ArtikelNr, so
                // it never becomes null.
                string neueVaterNr = "";
                if ((p.VaterProduktId ?? 0) > 0 &&
                    artikelNrJeProduktId.TryGetValue(p.VaterProduktId.Value, out Produkt vater))
                {
                    neueVaterNr = vater.ArtikelNr ?? "";
                }

                // Uses an ordinal comparison, so a change in letter case alone also counts as a
                // change and is written back.
                if (!string.Equals(p.VaterArtikelNrText, neueVaterNr, StringComparison.Ordinal))
                    p.VaterArtikelNrText = neueVaterNr;
            }
        }
    }
}
