/*
 * Decides which invoice positions belong on a packing list, turns positions into
 * PacklistePositionSnapshot rows and back, and derives quantity, piece count, net weight and
 * dimension text. The two GehoertAusBelegDazu overloads run the same chain of rejections, one on a
 * live Produkt and one on a stored DokumentPositionSnapshot, so a rule changed in one should be
 * mirrored in the other. Abbild and Positionen are near inverses. Abbild drops scan dimensions
 * when hand-entered box dimensions exist. Positionen restores the dimension text only when
 * MasseAusArtikel would not rebuild it from the scan values.
 */
using System.Globalization;
using BribeRio.SharedModels.Positionen;

namespace BribeRio.SharedModels.Dokumente
{
    /// <summary>Fachregeln der Packliste: welche Belegposition, welche Zeile, Positions-Snapshot.</summary>
    public static class PacklisteRegeln
    {
        /// <summary>
        /// Fixed German culture makes the decimal separator a comma whatever the thread culture is,
        /// so a quantity of 2.5 prints as "2,5" in AnzahlText and MasseAusArtikel.
        /// </summary>
        private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

        /// <summary>Gehoert eine Belegposition in die Packliste? Sie ist nur der bedruckende
        /// Ausschnitt der Rechnung: Leerzeilen, Versand und Arbeit/Spesen/EPOS-Restposten stehen
        /// auf der Rechnung, nicht im Paket.</summary>
        public static bool GehoertAusBelegDazu(Produkt position)
        {
            // Checks run in order and the first failing one rejects the position. An explicit
            // deliverable flag is consulted only after all hard exclusions.
            if (position == null || position.IstLeerzeile || position.IstVersand)
            {
                return false;
            }

            if (position.SelectedAnzahl <= 0)
            {
                return false;
            }

            // A position with neither a name nor an article number has nothing to print, so it is
            // left out.
            if (string.IsNullOrWhiteSpace(position.Bezeichnung) && string.IsNullOrWhiteSpace(position.ArtikelNr))
            {
                return false;
            }

            if (IstKeineWare(position.Bezeichnung))
            {
                return false;
            }

            // Ohne Artikel und mit negativem Preis ist es keine Warenposition.
            if ((position.ProduktID ?? 0) <= 0 && position.VerkaufspreisNetto < 0)
            {
                // A null ProduktID counts as 0 here. ProduktID null with a net price of −5 is
                // therefore rejected, while the same price on a real article passes on.
                return false;
            }

            // An explicit PositionIstLieferbar overrides the remaining checks. True keeps even a
            // service position, and false drops even a plain article.
            if (position.PositionIstLieferbar is { } i) return i;
            if (position.IstDienstleistung || position.IstLvSnapshot) return false;
            // Without an explicit flag, an art of Arbeit, Spesen or Versand is excluded, ignoring
            // case. A null or any other art counts as goods.
            return !IstArbeitSpesenOderVersand(position.PositionArtString);
        }

        /// <summary>
        /// Mirrors the Produkt overload on stored rows. Zeilentyp text replaces the blank-line and
        /// shipping flags, and ArtikelTyp "Dienstleistung" replaces IstDienstleistung. There is no
        /// counterpart to the IstLvSnapshot check.
        /// </summary>
        public static bool GehoertAusBelegDazu(DokumentPositionSnapshot zeile)
        {
            if (zeile == null)
            {
                return false;
            }

            if (string.Equals(zeile.Zeilentyp, "Leerzeile", StringComparison.OrdinalIgnoreCase)
                || string.Equals(zeile.Zeilentyp, "Versand", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (zeile.Anzahl <= 0)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(zeile.Bezeichnung) && string.IsNullOrWhiteSpace(zeile.ArtikelNr))
            {
                return false;
            }

            if (IstKeineWare(zeile.Bezeichnung))
            {
                return false;
            }

            if (zeile.ProduktID <= 0 && zeile.EinzelpreisNetto < 0)
            {
                return false;
            }

            if (zeile.IstLieferbar is { } i) return i;
            if (string.Equals(zeile.ArtikelTyp?.Trim(), "Dienstleistung", StringComparison.OrdinalIgnoreCase)) return false;
            return !IstArbeitSpesenOderVersand(zeile.PositionArt);
        }

        private static bool IstKeineWare(string bezeichnung)
        {
            // The name is trimmed before both comparisons. The withheld-VAT text must match
            // exactly, including case.
            return VersandPositionBuilder.IstVersandBezeichnung(bezeichnung?.Trim())
                   || string.Equals(bezeichnung?.Trim(), "Von eBay einbehaltene USt", StringComparison.Ordinal);
        }

        private static bool IstArbeitSpesenOderVersand(string art)
        {
            // A null art matches none of the three, so the caller treats it as goods.
            return string.Equals(art, "Arbeit", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(art, "Spesen", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(art, "Versand", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Packungen einer Packliste aus den Belegpositionen — reines Abbild, ohne Artikeldaten nachzuschlagen.</summary>
        /// <param name="beschreibungDrucken">Ob der Artikeltext mitgedruckt werden soll; ohne Vorgabe wird er nicht gedruckt.</param>
        public static List<PacklistePositionSnapshot> Abbild(IEnumerable<Produkt> positionen, Func<Produkt, bool> beschreibungDrucken = null)
        {
            // Null input yields an empty list rather than an exception.
            var liste = new List<PacklistePositionSnapshot>();
            if (positionen == null)
            {
                return liste;
            }

            // Pos counts only the rows that are kept, so skipped blank lines leave no gaps: 1, 2,
            // 3.
            var pos = 1;
            foreach (var produkt in positionen)
            {
                // Only null and blank lines are skipped. GehoertAusBelegDazu is not applied here,
                // so any shipping or service positions passed in still appear in the output.
                if (produkt == null || produkt.IstLeerzeile)
                {
                    continue;
                }

                // Null or non-positive weight becomes 0. Stueck rounds the quantity away from zero
                // with a floor of 1, so 2.5 gives 3 and 0 gives 1. The description is printed only
                // when a delegate is given and returns true. Hand-entered box dimensions blank out
                // the three scan measures.
                liste.Add(new PacklistePositionSnapshot
                {
                    Pos = pos++,
                    ProduktID = produkt.ProduktID,
                    ArtikelNr = produkt.ArtikelNr ?? "",
                    Bezeichnung = produkt.Bezeichnung ?? "",
                    Typ = (produkt.PacklisteTyp ?? "").Trim(),
                    Seriennummer = (produkt.Seriennummer ?? "").Trim(),
                    Masse = (produkt.PacklisteMasse ?? "").Trim(),
                    NettoGewichtKg = produkt.GewichtKg is > 0 ? produkt.GewichtKg.Value : 0,
                    Zolltarifnummer = (produkt.Zolltarifnummer ?? "").Trim(),
                    Ursprungsland = (produkt.Country ?? "").Trim(),
                    Menge = produkt.SelectedAnzahl,
                    Stueck = Stueck(produkt.SelectedAnzahl),
                    Einheit = string.IsNullOrWhiteSpace(produkt.Einheit) ? null : produkt.Einheit.Trim(),
                    Zustand = string.IsNullOrWhiteSpace(produkt.Zustand) ? null : produkt.Zustand.Trim(),
                    Beschreibung = !string.IsNullOrWhiteSpace(produkt.Beschreibung) && beschreibungDrucken != null
                                   && beschreibungDrucken(produkt)
                                       ? produkt.Beschreibung.Trim()
                                       : null,
                    // Von Hand erfasste Kartonmaße ersetzen die Artikel-Scanmaße.
                    MasseVonHand = produkt.PacklisteMasseVonHand != null,
                    LaengeCm = produkt.PacklisteMasseVonHand != null ? null : produkt.LaengeCm,
                    BreiteCm = produkt.PacklisteMasseVonHand != null ? null : produkt.BreiteCm,
                    HoeheCm = produkt.PacklisteMasseVonHand != null ? null : produkt.HoeheCm
                });
            }

            return liste;
        }

        /// <summary>Zurueck zu Belegpositionen — fuer synthetische Werte (Test, Demodaten).</summary>
        public static List<Produkt> Positionen(IEnumerable<PacklistePositionSnapshot> zeilen)
        {
            var liste = new List<Produkt>();
            if (zeilen == null)
            {
                return liste;
            }

            foreach (var zeile in zeilen)
            {
                if (zeile == null)
                {
                    continue;
                }

                // Anzahl takes Menge, then Stueck, then 0. A result of 0 or less is raised to 1 so
                // every rebuilt position has a countable quantity.
                var anzahl = Anzahl(zeile);
                var position = new Produkt
                {
                    ProduktID = zeile.ProduktID,
                    ArtikelNr = zeile.ArtikelNr ?? "",
                    Bezeichnung = zeile.Bezeichnung ?? "",
                    Einheit = string.IsNullOrWhiteSpace(zeile.Einheit) ? "Stck." : zeile.Einheit,
                    SelectedAnzahl = anzahl <= 0 ? 1 : anzahl,
                    Country = zeile.Ursprungsland ?? "",
                    Zolltarifnummer = zeile.Zolltarifnummer ?? "",
                    GewichtKg = zeile.NettoGewichtKg > 0 ? zeile.NettoGewichtKg : null,
                    LaengeCm = zeile.LaengeCm,
                    BreiteCm = zeile.BreiteCm,
                    HoeheCm = zeile.HoeheCm,
                    PacklisteTyp = zeile.Typ ?? "",
                    Seriennummer = string.IsNullOrWhiteSpace(zeile.Seriennummer) ? null : zeile.Seriennummer,
                    Zustand = zeile.Zustand ?? "",
                    Beschreibung = zeile.Beschreibung ?? "",
                    BeschreibungImBeleg = true,
                    IsSelected = true,
                    Lagerbestand = new Lagerbestand()
                };
                // The text is trimmed so that it compares cleanly with the generated
                // MasseAusArtikel string.
                var masse = (zeile.Masse ?? "").Trim();
                // Nicht von Hand erfasste Maße, die den Artikel-Scanmaßen entsprechen, werden nicht übernommen.
                if (zeile.MasseVonHand != false
                    || MasseAusArtikel(zeile.LaengeCm, zeile.BreiteCm, zeile.HoeheCm) != masse)
                {
                    // The text is copied when MasseVonHand is true or null, or when it differs
                    // from the scan-derived text. For example, with MasseVonHand false, dimensions
                    // 40/30/20 and Masse "40 × 30 × 20 cm", nothing is copied and the dimensions
                    // come from LaengeCm, BreiteCm and HoeheCm alone.
                    position.PacklisteMasse = masse;
                }

                liste.Add(position);
            }

            return liste;
        }

        /// <summary>Stueckzahl eines vollen Artikels aus der Menge (mind. 1).</summary>
        public static int Stueck(decimal menge)
            => (int)Math.Round(Math.Clamp(menge, 1M, int.MaxValue), MidpointRounding.AwayFromZero);

        /// <summary>Menge einer Packzeile — neutrale Snapshots fallen bei fehlender Mengenangabe
        /// auf das gedruckte Stueck zurueck.</summary>
        public static decimal Anzahl(PacklistePositionSnapshot zeile)
            => zeile?.Menge ?? zeile?.Stueck ?? 0M;

        /// <summary>Menge fuer den Ausdruck: neutraler Zahlenwert mit Komma (2 · 2,5).</summary>
        public static string AnzahlText(PacklistePositionSnapshot zeile)
            => Anzahl(zeile).ToString("0.###", De);

        /// <summary>Packungs-Netto insgesamt — Menge mal Nettomasse je Masseneinheit.</summary>
        public static double NettoGewicht(IEnumerable<PacklistePositionSnapshot> zeilen)
            => zeilen?.Where(z => z != null).Sum(z => z.NettoGewichtKg * (double)Anzahl(z)) ?? 0;

        /// <summary>LxBxH-Text (cm) aus den Artikel-Scanmaßen — wie der Artikelblock.</summary>
        public static string MasseAusArtikel(double? laenge, double? breite, double? hoehe)
        {
            // One optional decimal place with a comma, so 40.0 prints as "40" and 12.5 as "12,5".
            string Zahl(double v) => v.ToString("0.#", De);
            // All three measures must be positive, otherwise the result is empty. A missing height
            // gives "", so any non-empty stored Masse text then counts as different in Positionen
            // and is kept.
            return laenge is > 0 && breite is > 0 && hoehe is > 0
                ? $"{Zahl(laenge.Value)} × {Zahl(breite.Value)} × {Zahl(hoehe.Value)} cm"
                : "";
        }
    }
}
