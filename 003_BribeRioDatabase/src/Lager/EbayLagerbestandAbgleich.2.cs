using System.Globalization;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Lager;
using BribeRio.SharedModels.Lager.Inventur;

namespace BribeRio.Database.Lager;
    /// <summary>
    /// Bildet den eBay-Tagesbestand im echten Lagerbestand ab. Der Abgleich
    /// verändert die Zeilen des Artikels, weist bei Bedarf über das Custom Label einen
    /// Lagerplatz zu und protokolliert jede Änderung als Lagerbewegung.
    /// </summary>
    public sealed class EbayLagerbestandAbgleich
    {
        /// <summary>
        /// Die Referenz, an der ein Eintrag als automatisch erkennbar ist.
        /// </summary>
        public const string BewegungsReferenz = "eBay-Import";

        /// <summary>
        /// Die Notiz eines Platzes, den der Dienst anlegt – an ihr erkennt eine Auswertung
        /// später den automatisch angelegten vom per Hand angelegten Platz.
        /// </summary>
        public const string BeschreibungNeuerPlatz = "Automatisch angelegt aus eBay Custom Label";

        private readonly ILagerRepository _repo;
        private readonly int _firmaId;
        private readonly Guid _benutzerId;
        private readonly Func<DateTime> _uhr;

        /// <summary>
        /// Die Lagerplätze nach Code, einmal je Lauf geladen.
        /// </summary>
        private Dictionary<string, List<LagerOrt>> _plaetze;

        private List<LagerplatzInventur> _offeneInventuren;

        public EbayLagerbestandAbgleich(ILagerRepository repo, int firmaId, Guid benutzerId, Func<DateTime> uhr = null)
        {
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
            _firmaId = firmaId;
            _benutzerId = benutzerId;
            _uhr = uhr ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Der neue eBay-Tagesbestand liegt vor und wird mit dem Lagerbestand
        /// abgeglichen: die Abweichung wird als Bewegung gebucht.
        /// </summary>
        /// <param name="produktId">Der Artikel, dem der Abgleich insgesamt gilt.</param>
        /// <param name="ebayMenge">Die Menge aus eBay – negative Werte gelten als 0.</param>
        /// <param name="customLabel">Das eingelesene CustomLabel – an ihm hängt, ob der
        /// Artikel einem Lagerplatz zugewiesen wird.</param>
        public async Task<EbayLagerAbgleichErgebnis> UebernehmeAsync(int produktId, int ebayMenge, string customLabel)
        {
            int soll = Math.Max(0, ebayMenge);
            DateTime jetzt = _uhr();
            CustomLabelLagerplatz ziel = CustomLabelLagerplatz.Erkenne(customLabel);

            // Die Zeilen des Artikels. LagerOrtId 0 ist die lagerplatzlose Zeile.
            List<Lagerbestand> zeilen = (await _repo.GetLagerbestaendeAsync(_firmaId, produktId))?
                .Where(z => z != null).ToList() ?? new List<Lagerbestand>();

            var bewegungen = new List<Lagerbewegung>();
            var geaendert = new HashSet<Lagerbestand>(ReferenceEqualityComparer.Instance);
            Lagerbestand neueZeile = null;
            bool angelegt = false;
            int? zielOrtId = null;
            string hinweis = null;
            EbayLagerAbgleichArt art = EbayLagerAbgleichArt.Unveraendert;

            if (!zeilen.Any(z => z.LagerOrtId > 0))
            {
                // Der Artikel liegt noch ohne Lagerplatz: ein erkennbares Custom Label
                // weist ihn jetzt zu. Ohne Zuordnung alles wie bisher.
                (LagerOrt ort, bool neuAngelegt, bool gesperrt) = ziel == null
                    ? (null, false, false)
                    : await PlatzAsync(ziel, anlegen: true);

                if (ort == null)
                {
                    // Ohne Platz wird genau wie bisher gebucht: die Zeile bekommt
                    // den vollen eBay-Bestand, auch wenn ein als Ziel erkanntes Label im
                    // Bestand keinen aktiven Platz findet.
                    Lagerbestand zeile = await OhnePlatzWieBisherAsync(produktId, zeilen, soll, jetzt);
                    // ziel cannot be null when gesperrt is true, because PlatzAsync reports a lock
                    // only for a recognised label.
                    return gesperrt
                        ? new EbayLagerAbgleichErgebnis(EbayLagerAbgleichArt.PlatzGesperrt, zeile, ziel.Code, false,
                            $"Lagerplatz {ziel.Code} ist gesperrt oder inaktiv – der Artikel bleibt ohne Lagerplatz.")
                        : new EbayLagerAbgleichErgebnis(EbayLagerAbgleichArt.OhneLagerplatz, zeile, ziel?.Code, false, null);
                }

                // A place locked by a running inventory is not assigned, even if it was just
                // created in this call. The article then falls back to booking without a place.
                InventurSperrErgebnis sperreZiel = await SperreAsync(ort.Id);
                if (sperreZiel.IstGesperrt)
                {
                    Lagerbestand zeile = await OhnePlatzWieBisherAsync(produktId, zeilen, soll, jetzt);
                    return new EbayLagerAbgleichErgebnis(EbayLagerAbgleichArt.InventurGesperrt, zeile, ziel.Code, false,
                        $"Lagerplatz {ziel.Code}: laufende Inventur {sperreZiel.InventurNummer} – der Artikel bleibt ohne Lagerplatz.");
                }

                angelegt = neuAngelegt;
                zielOrtId = ort.Id;
                art = EbayLagerAbgleichArt.PlatzZugeordnet;

                // Herkunftszeile: die lagerplatzlose Zeile, sonst die erste vorhandene Zeile.
                Lagerbestand herkunftszeile = zeilen.FirstOrDefault(z => z.LagerOrtId == 0)
                                          ?? zeilen.FirstOrDefault();

                if (herkunftszeile != null)
                {
                    int bestand = herkunftszeile.BestandMenge;
                    if (bestand > 0)
                    {
                        // Der bisherige Bestand ist ein Platzwechsel, keine
                        // Veränderung der Menge: die Herkunftszeile ohne ihn, der neue
                        // Platz mit ihm, die Summe bleibt gleich.
                        string notiz = $"Lagerplatz {ziel.Code} aus eBay Custom Label";
                        // The place change is booked as a pair of movements, an outgoing one from
                        // the original row and an incoming one to the new place, so the total
                        // stays the same. The mutation below reuses the same row object instead of
                        // creating a second one.
                        bewegungen.Add(Bewegung(produktId, LagerbewegungTyp.EbayZuordnung, herkunftszeile.LagerOrtId, null,
                            -bestand, bestand, 0, notiz, jetzt));
                        bewegungen.Add(Bewegung(produktId, LagerbewegungTyp.EbayZuordnung, null, ort.Id,
                            bestand, 0, bestand, notiz, jetzt));
                    }
                    // The row also moves when its stock is zero or negative; in that case no
                    // movement is written.
                    herkunftszeile.LagerOrtId = ort.Id;
                    geaendert.Add(herkunftszeile);
                }
                else
                {
                    // There is no row yet. The new row starts at zero and gets the full quantity
                    // through the delta booking below.
                    neueZeile = new Lagerbestand
                    {
                        FirmaId = _firmaId,
                        ProduktId = produktId,
                        LagerOrtId = ort.Id,
                        User_Id = _benutzerId
                    };
                    zeilen.Add(neueZeile);
                }
            }
            else if (ziel != null)
            {
                // Der Artikel liegt schon an einem Platz – das bleibt. Das Label bestimmt
                // nur, welche vorhandene Zeile die Hauptzeile ist.
                (LagerOrt vorhanden, _, _) = await PlatzAsync(ziel, anlegen: false);
                zielOrtId = vorhanden?.Id;
            }

            List<Lagerbestand> platzZeilen = zeilen.Where(z => z.LagerOrtId > 0).ToList();
            // If the label names no known place, or the article sits elsewhere, the fullest place
            // row is taken, ties going to the lower place id. First() throws on an empty list, but
            // every path reaching here leaves at least one row with a place.
            Lagerbestand hauptzeile = platzZeilen.FirstOrDefault(z => z.LagerOrtId == zielOrtId)
                                      ?? platzZeilen.OrderByDescending(z => z.BestandMenge).ThenBy(z => z.LagerOrtId).First();

            // Tagesbestand abgleichen: die Summe der Zeilen des Artikels folgt dem eBay-
            // Bestand – hinzugebucht an der Hauptzeile, abgebucht zuerst von lagerplatzlosen
            // Zeilen und der Hauptzeile, dann von den größten übrigen Zeilen, ohne eine Zeile
            // unter ihren reservierten Anteil zu fahren.
            if (neueZeile is null && geaendert.Count == 0)
            {
                foreach (int lagerortId in platzZeilen.Select(z => z.LagerOrtId).Distinct())
                {
                    InventurSperrErgebnis sperre = await SperreAsync(lagerortId);
                    if (sperre.IstGesperrt)
                        return new EbayLagerAbgleichErgebnis(EbayLagerAbgleichArt.InventurGesperrt, hauptzeile, ziel?.Code, false,
                            $"Laufende Inventur {sperre.InventurNummer} – der Bestand wurde nicht mit eBay abgeglichen.");
                }
            }

            string abgleichNotiz = $"Abgleich mit der eBay-Menge {soll}";
            // The delta is taken across all rows, including rows without a place. For example,
            // eBay 12 with rows of 5 and 3 gives +4, booked on the main row.
            int delta = soll - zeilen.Sum(z => z.BestandMenge);

            void Buche(Lagerbestand zeile, int aenderung)
            {
                int vorher = zeile.BestandMenge;
                zeile.BestandMenge = vorher + aenderung;
                // A newly created row is stored later with AddOrUpdateAsync, not
                // UpdateLagerbestandAsync, so it must not land in the changed set.
                if (!ReferenceEquals(zeile, neueZeile))
                    geaendert.Add(zeile);
                // A deduction names the row's place as source and an addition names it as target,
                // so each movement carries only one side.
                bewegungen.Add(Bewegung(produktId, LagerbewegungTyp.EbayAbgleich,
                    aenderung < 0 ? zeile.LagerOrtId : null,
                    aenderung > 0 ? zeile.LagerOrtId : null,
                    aenderung, vorher, zeile.BestandMenge, abgleichNotiz, jetzt));
            }

            if (delta > 0)
            {
                Buche(hauptzeile, delta);
            }
            else if (delta < 0)
            {
                int abzubuchen = -delta;
                // Deduction order is fixed: rows without a place first, then the main row, then
                // the other place rows from largest to smallest. The list is materialised before
                // booking so that sorting by BestandMenge is not re-evaluated while amounts
                // change.
                foreach (Lagerbestand zeile in zeilen
                             .Where(z => z.LagerOrtId <= 0).Append(hauptzeile)
                             .Concat(platzZeilen.Where(z => !ReferenceEquals(z, hauptzeile)).OrderByDescending(z => z.BestandMenge))
                             .ToList())
                {
                    if (abzubuchen == 0)
                        break;
                    // Only the unreserved part can be deducted, and a negative reservation counts
                    // as zero. For example, 10 in stock with 4 reserved gives 6 free; with 15 to
                    // deduct, 6 come off here and 9 move on to the next row.
                    int frei = Math.Max(0, zeile.BestandMenge - Math.Max(0, zeile.ReserviertMenge));
                    int aenderung = Math.Min(abzubuchen, frei);
                    if (aenderung == 0)
                        continue;
                    Buche(zeile, -aenderung);
                    abzubuchen -= aenderung;
                }
                // Whatever is left here is held by reservations, so the total stays above the eBay
                // quantity and the difference is only reported in the hint.
                if (abzubuchen > 0)
                    hinweis = $"{abzubuchen} Stück sind reserviert und wurden nicht abgebucht (eBay-Menge {soll}).";
            }

            // An assignment keeps its type even when a quantity difference is also booked
            // afterwards.
            if (art == EbayLagerAbgleichArt.Unveraendert && bewegungen.Count > 0)
                art = EbayLagerAbgleichArt.Abgeglichen;

            // Leere, gespeicherte lagerplatzlose Zeilen ohne Reservierung werden gelöscht
            // statt aktualisiert.
            var leer = zeilen.Where(z => z.LagerOrtId <= 0 && z.Id > 0 && z.BestandMenge == 0 && !(z.ReserviertMenge > 0)).ToList();

            foreach (Lagerbestand zeile in geaendert)
            {
                if (leer.Any(l => ReferenceEquals(l, zeile)))
                    continue;
                zeile.Letztes_Update = jetzt;
                await _repo.UpdateLagerbestandAsync(zeile);
            }
            // The new row is saved before any movements are written. If the repository returns a
            // stored copy, the result carries that copy instead of the local object.
            if (neueZeile is not null)
            {
                neueZeile.Letztes_Update = jetzt;
                Lagerbestand gespeichert = await _repo.AddOrUpdateAsync(neueZeile);
                if (gespeichert is not null && ReferenceEquals(hauptzeile, neueZeile))
                    hauptzeile = gespeichert;
            }
            foreach (Lagerbestand zeile in leer)
                await _repo.DeleteLagerbestandByIdAsync(zeile.Id);
            // Movements are written last, after all stock rows have been saved.
            foreach (Lagerbewegung bewegung in bewegungen)
                await _repo.AddBewegungAsync(bewegung);

            return new EbayLagerAbgleichErgebnis(art, hauptzeile, ziel?.Code, angelegt, hinweis);
        }

        /// <summary>
        /// Ohne Lagerplatz bleibt es beim bisherigen Verhalten: die lagerplatzlose Zeile
        /// trägt den vollen eBay-Bestand – vorhandene Zeilen werden nicht verschoben.
        /// </summary>
        private async Task<Lagerbestand> OhnePlatzWieBisherAsync(int produktId, List<Lagerbestand> zeilen, int soll, DateTime jetzt)
        {
            // Only the exact 0 value counts here. Rows with a negative LagerOrtId are neither
            // found nor changed.
            Lagerbestand zeile = zeilen.FirstOrDefault(z => z.LagerOrtId == 0);
            if (zeile is not null)
            {
                if (zeile.BestandMenge != soll)
                {
                    zeile.BestandMenge = soll;
                    zeile.Letztes_Update = jetzt;
                    await _repo.UpdateLagerbestandAsync(zeile);
                }
                return zeile;
            }
            return await _repo.AddOrUpdateAsync(new Lagerbestand
            {
                FirmaId = _firmaId,
                ProduktId = produktId,
                LagerOrtId = 0,
                BestandMenge = soll,
                User_Id = _benutzerId,
                Letztes_Update = jetzt
            });
        }

        /// <summary>
        /// Der Lagerplatz, den das CustomLabel benennt: vorhanden oder – nur wenn anlegen
        /// gesetzt ist – angelegt. Der dritte Wert sagt: der Platz wurde erkannt, ist aber
        /// gesperrt oder inaktiv.
        /// </summary>
        private async Task<(LagerOrt Ort, bool Angelegt, bool Gesperrt)> PlatzAsync(CustomLabelLagerplatz ziel, bool anlegen)
        {
            // The place cache is filled once per instance, so places created elsewhere during a
            // long-lived instance stay unseen. Places created here are added to the cache through
            // Merke.
            if (_plaetze is null)
            {
                _plaetze = new Dictionary<string, List<LagerOrt>>(StringComparer.Ordinal);
                foreach (LagerOrt ort in await _repo.GetLagerorteAsync(_firmaId) ?? Enumerable.Empty<LagerOrt>())
                    if (ort is not null && ort.Id > 0)
                        Merke(ort);
            }

            if (_plaetze.TryGetValue(ziel.Code, out List<LagerOrt> vorhanden))
            {
                // Among places with the same code, the lowest bookable Id wins. If the code exists
                // but none of its places can be booked, the result is locked, and no new place is
                // created even when anlegen is set.
                LagerOrt ort = vorhanden.OrderBy(o => o.Id).FirstOrDefault(IstBuchbar);
                return ort is not null ? (ort, false, false) : (null, false, true); // gesperrt/inaktiv
            }
            if (!anlegen)
                return (null, false, false);

            string technischeId = LagerOrt.GenerateTechnischeId();
            var neu = new LagerOrt
            {
                FirmaId = _firmaId,
                UserId = _benutzerId,
                Name = ziel.Code,
                Beschreibung = BeschreibungNeuerPlatz,
                IstStandardLager = false,
                Aktiv = true,
                LagerplatzStatusEnum = LagerplatzStatus.Normal,
                Regal = ziel.Regal.ToString(CultureInfo.InvariantCulture),
                Platz = ziel.Ebene.ToString(CultureInfo.InvariantCulture),
                TechnischeId = technischeId,
                QRCode = technischeId,
            };
            // Liefert das Repository nichts zurück, gilt der lokal angelegte Platz.
            LagerOrt ergebnis = await _repo.InsertLagerort(neu);
            LagerOrt neuerOrt = ergebnis ?? neu;
            Merke(neuerOrt);
            return (neuerOrt, true, false);
        }

        private void Merke(LagerOrt ort)
        {
            // A place is indexed under the code of its name and of its short code. Distinct stops
            // it from being listed twice when both give the same code.
            foreach (string code in new[] { CustomLabelLagerplatz.CodeAus(ort.Name), CustomLabelLagerplatz.CodeAus(ort.Kurzcode) }.Distinct())
            {
                if (code is null)
                    continue;
                if (!_plaetze.TryGetValue(code, out List<LagerOrt> liste))
                    _plaetze[code] = liste = new List<LagerOrt>();
                liste.Add(ort);
            }
        }

        private async Task<InventurSperrErgebnis> SperreAsync(int lagerortId)
        {
            // Offene Inventuren einmal je Lauf laden.
            if (_offeneInventuren is null)
                _offeneInventuren = await _repo.GetOffeneInventurenAsync() ?? new List<LagerplatzInventur>();
            // The open inventories list is loaded once per instance, so an inventory started later
            // is not noticed by this object.
            return InventurSperre.Pruefe(lagerortId, LagerVorgang.EbayAbgleich, _offeneInventuren);
        }

        /// <summary>
        /// Aktiv null counts as active; only an explicit false blocks the place.
        /// </summary>
        private static bool IstBuchbar(LagerOrt ort) =>
            ort.Aktiv != false && ort.LagerplatzStatusEnum is not (LagerplatzStatus.Gesperrt or LagerplatzStatus.Inaktiv or LagerplatzStatus.Aufgeloest);

        private Lagerbewegung Bewegung(int produktId, LagerbewegungTyp typ, int? von, int? nach,
            int delta, int vorher, int nachher, string notiz, DateTime jetzt) => new()
        {
            FirmaId = _firmaId,
            ProduktId = produktId,
            LagerOrtVonId = von,
            LagerOrtNachId = nach,
            MengeDelta = delta,
            BewegungTyp = (int)typ,
            Datum = jetzt,
            Referenz = BewegungsReferenz,
            Notiz = notiz,
            UserId = _benutzerId,
            BestandVorher = vorher,
            BestandNachher = nachher,
        };
    }
