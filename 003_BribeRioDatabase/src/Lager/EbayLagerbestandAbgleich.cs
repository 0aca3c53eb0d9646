using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Lager;
using BribeRio.SharedModels.Lager.Inventur;

namespace BribeRio.Database.Lager;

/// <summary>Ergebnis eines Abgleichs — bei Anlage/Zuordnung kommt die Lagerort-ID zum Anzeigen einfach aus Zeile.LagerOrtId.</summary>
public sealed record EbayLagerAbgleichErgebnis(EbayLagerAbgleichArt Art, Lagerbestand? Zeile, string? LagerplatzCode, bool LagerortAngelegt, string? Hinweis);

/// <summary>
/// Gleicht den Bestand eines Artikels mit der eBay-Verkaufsmenge ab und legt einen Lagerplatz,
/// der per eBay-Custom-Label referenziert ist, bei Bedarf automatisch an.
/// </summary>
/// <remarks>
/// <para><b>Reine Logik, kein UI.</b> Alle Schreibzugriffe laufen über <see cref="IEbayLagerRepository"/>.</para>
/// <para><b>Verträge:</b> Lagerplatz-Code → <see cref="LagerOrt.Name"/>, Sperr-Prüfung via
/// <c>InventurSperre.Pruefe(ortId, LagerVorgang.Umbuchen, ...)</c> vor jeder Bestandsänderung.
/// Beim Anlegen eines Ortes erhalten <c>TechnischeId</c> und <c>QRCode</c> denselben Wert aus
/// <see cref="LagerOrt.GenerateTechnischeId"/>. <c>Lagerbestand.Id</c> wird nie von Hand gesetzt.</para>
/// <para>Alle Bewegungen tragen die Referenz <see cref="BewegungsReferenz"/>.</para>
/// </remarks>
public sealed class EbayLagerbestandAbgleich
{
    /// <summary><c>lagerbewegung.Referenz</c> aller Buchungen dieses Abgleichs.</summary>
    public const string BewegungsReferenz = "eBay-Import";

    public const string BeschreibungNeuerPlatz = "Automatisch angelegt aus eBay Custom Label";

    private readonly IEbayLagerRepository _repo;
    private readonly int _firmaId;
    private readonly Guid _benutzerId;
    private readonly Func<DateTime> _uhr;
    private Dictionary<string, List<LagerOrt>>? _plaetze;

    public EbayLagerbestandAbgleich(IEbayLagerRepository repo, int firmaId, Guid benutzerId, Func<DateTime>? uhr = null)
    {
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        _firmaId = firmaId;
        _benutzerId = benutzerId;
        _uhr = uhr ?? (() => DateTime.UtcNow);
    }

    /// <param name="ebayMenge">Menge aus eBay; negative Werte zählen als 0.</param>
    /// <param name="customLabel">Eingegebener Lagerplatz-Code (<c>CustomLabel</c> bzw. <c>SKU</c>); leer/null = kein Ziel.</param>
    public async Task<EbayLagerAbgleichErgebnis> UebernehmeAsync(int produktId, int ebayMenge, string? customLabel)
    {
        // Negative eBay quantities count as 0.
        int soll = Math.Max(0, ebayMenge);
        // One timestamp is used for all rows and movements of this run.
        DateTime jetzt = _uhr();
        CustomLabelLagerplatz? ziel = CustomLabelLagerplatz.Erkenne(customLabel);

        // A null result counts as no rows, and null entries are dropped.
        var zeilen = (await _repo.GetLagerbestaendeAsync(_firmaId, produktId) ?? new())
            .Where(z => z != null).ToList();

        var bewegungen = new List<Lagerbewegung>();
        // Compared by reference so that each row object is written once, however Lagerbestand
        // defines equality.
        var geaendert = new HashSet<Lagerbestand>(ReferenceEqualityComparer.Instance);
        Lagerbestand? neueZeile = null;
        bool angelegt = false;
        int? zielOrtId = null;
        string? hinweis = null;
        EbayLagerAbgleichArt art = EbayLagerAbgleichArt.Unveraendert;

        if (!zeilen.Any(z => z.LagerOrtId > 0))
        {
            // Noch kein Lagerplatz: der Artikel liegt als Zeile ohne Ort (lagerortid = 0)
            var platz = ziel != null ? await PlatzAsync(ziel, anlegen: true) : default;
            // The place is null when there is no label, when the new place got no Id, or when every
            // place with that code is unbookable. GesperrtOderInaktiv is then set, which implies a
            // label.
            if (platz.Ort == null)
            {
                var ort0 = await OhnePlatzWieBisherAsync(produktId, zeilen, soll, jetzt);
                return platz.GesperrtOderInaktiv
                    ? new EbayLagerAbgleichErgebnis(EbayLagerAbgleichArt.PlatzGesperrt, ort0, ziel!.Code, false,
                        $"Lagerplatz {ziel.Code} ist gesperrt oder inaktiv – der Artikel bleibt ohne Lagerplatz.")
                    : new EbayLagerAbgleichErgebnis(EbayLagerAbgleichArt.OhneLagerplatz, ort0, ziel?.Code, false, null);
            }

            var ort = platz.Ort;
            // A stocktake on the target blocks the assignment, even for a place just created.
            var sperreZiel = await SperreAsync(ort.Id);
            if (sperreZiel.IstGesperrt)
            {
                var ortS = await OhnePlatzWieBisherAsync(produktId, zeilen, soll, jetzt);
                return new EbayLagerAbgleichErgebnis(EbayLagerAbgleichArt.InventurGesperrt, ortS, ziel!.Code, false,
                    $"Lagerplatz {ziel.Code}: laufende Inventur {sperreZiel.InventurNummer} – der Artikel bleibt ohne Lagerplatz.");
            }
            angelegt = platz.Angelegt;
            zielOrtId = ort.Id;
            art = EbayLagerAbgleichArt.PlatzZugeordnet;

            // Vorhandenen Bestand der Zeile ohne Ort als Umlagerung auf den neuen Platz buchen.
            var zeile0 = zeilen.FirstOrDefault(z => z.LagerOrtId == 0) ?? zeilen.FirstOrDefault();
            if (zeile0 != null)
            {
                int alt0 = zeile0.BestandMenge;
                if (alt0 > 0)
                {
                    string notiz = $"Lagerplatz {ziel!.Code} aus eBay Custom Label";
                    // A move is booked as two movements. Example: 5 units give -5 (5→0) out of the
                    // old row and +5 (0→5) into the place.
                    bewegungen.Add(Bewegung(produktId, LagerbewegungTyp.Umbuchung, zeile0.LagerOrtId, null, -alt0, alt0, 0, notiz, jetzt));
                    bewegungen.Add(Bewegung(produktId, LagerbewegungTyp.Umbuchung, null, ort.Id, alt0, 0, alt0, notiz, jetzt));
                }
                // The existing row keeps its Id and is moved rather than copied. It is therefore
                // updated, not inserted.
                zeile0.LagerOrtId = ort.Id;
                geaendert.Add(zeile0);
            }
            else
            {
                // The new row has no Id and starts empty. It is added to the list so the total and
                // main-row choice include it.
                neueZeile = new Lagerbestand
                {
                    FirmaId = _firmaId, ProduktId = produktId, LagerOrtId = ort.Id,
                    User_Id = _benutzerId
                };
                zeilen.Add(neueZeile);
            }
        }
        else if (ziel != null)
        {
            // Schon Lagerplatz-Zeilen vorhanden: nur den Ort suchen, nichts anlegen.
            var platzVorher = await PlatzAsync(ziel, anlegen: false);
            // Nothing is created here. If the code is unknown or unbookable, the main row falls
            // back to the highest stock.
            zielOrtId = platzVorher.Ort?.Id;
        }

        // First() below needs at least one row with a location. Either one existed, or the branch
        // above moved or added one.
        var platzZeilen = zeilen.Where(z => z.LagerOrtId > 0).ToList();

        // Ziel-Zeile: die des gewünschten Platzes, sonst die mit dem höchsten Bestand.
        var hauptzeile = platzZeilen.FirstOrDefault(z => z.LagerOrtId == zielOrtId)
                         ?? platzZeilen.OrderByDescending(z => z.BestandMenge).ThenBy(z => z.LagerOrtId).First();

        // Vor dem Schreiben: alle Plätze des Artikels auf eine laufende Inventur prüfen.
        if (neueZeile == null && geaendert.Count == 0)
        {
            // This check is skipped after an assignment. The only located row is then the target,
            // and its lock was already checked above.
            foreach (int ortId in platzZeilen.Select(z => z.LagerOrtId).Distinct())
            {
                var s = await SperreAsync(ortId);
                if (s.IstGesperrt)
                {
                    return new EbayLagerAbgleichErgebnis(EbayLagerAbgleichArt.InventurGesperrt,
                        hauptzeile, ziel?.Code, false,
                        $"Laufende Inventur {s.InventurNummer} – der Bestand wurde nicht mit eBay abgeglichen.");
                }
            }
        }

        string notiz2 = $"Abgleich mit der eBay-Menge {soll}";
        // The difference is taken against all rows, including those without a location. Example:
        // eBay 7, rows 3 and 2 give +2.
        int diff = soll - zeilen.Sum(z => z.BestandMenge);

        void Buche(Lagerbestand zeile, int delta)
        {
            int vorher = zeile.BestandMenge;
            zeile.BestandMenge = vorher + delta;
            // The new row is inserted later through AddOrUpdateAsync, so it must not also be
            // updated.
            if (zeile != neueZeile)
            {
                geaendert.Add(zeile);
            }
            bewegungen.Add(Bewegung(produktId, LagerbewegungTyp.Korrektur,
                delta < 0 ? zeile.LagerOrtId : null, delta > 0 ? zeile.LagerOrtId : null,
                delta, vorher, zeile.BestandMenge, notiz2, jetzt));
        }

        if (diff > 0)
        {
            // Zuwachs: an die Hauptzeile
            Buche(hauptzeile, diff);
        }
        else if (diff < 0)
        {
            // Minderung: zuerst Zeilen ohne Platz, dann die Hauptzeile, dann die übrigen Plätze nach Bestand.
            // Reservierter Bestand wird nicht abgebucht.
            int restMinus = -diff;
            var kandidaten = platzZeilen.Where(z => z != hauptzeile)
                .OrderByDescending(z => z.BestandMenge);
            // Order of reduction: rows without a location (id 0 or below), then the main row, then
            // the other places by stock, highest first.
            var reihenfolge = zeilen.Where(z => z.LagerOrtId <= 0).Append(hauptzeile).Concat(kandidaten).ToList();
            foreach (var zeile in reihenfolge)
            {
                if (restMinus == 0)
                {
                    break;
                }
                // Reserved units stay, and negative reservations count as 0. Example: stock 5,
                // reserved 2 gives 3 removable.
                int abbuchbar = Math.Max(0, zeile.BestandMenge - Math.Max(0, zeile.ReserviertMenge));
                int nehmen = Math.Min(restMinus, abbuchbar);
                if (nehmen > 0)
                {
                    Buche(zeile, -nehmen);
                    restMinus -= nehmen;
                }
            }
            // The remainder is only reserved stock. The rows' total then stays above the eBay
            // quantity.
            if (restMinus > 0)
            {
                hinweis = $"{restMinus} Stück sind reserviert und wurden nicht abgebucht (eBay-Menge {soll}).";
            }
        }

        // An assignment keeps PlatzZugeordnet even when quantities were also corrected.
        if (art == EbayLagerAbgleichArt.Unveraendert && bewegungen.Count > 0)
        {
            art = EbayLagerAbgleichArt.Abgeglichen;
        }

        // Leere Zeilen ohne Lagerplatz entfernen
        var leer = zeilen.Where(z => z.LagerOrtId <= 0 && z.Id > 0
                                     && z.BestandMenge == 0 && z.ReserviertMenge == 0).ToList();

        // ── Schreiben ──
        foreach (var zeile in geaendert)
        {
            zeile.Letztes_Update = jetzt;
            await _repo.UpdateLagerbestandAsync(zeile);
        }
        if (neueZeile != null)
        {
            neueZeile.Letztes_Update = jetzt;
            // Liefert das Repository null, bleibt die eigene neue Zeile die Rück-Zeile.
            var gespeichert = await _repo.AddOrUpdateAsync(neueZeile);
            // The stored instance replaces the main row only if the main row is the new row.
            if (gespeichert != null && ReferenceEquals(hauptzeile, neueZeile))
            {
                hauptzeile = gespeichert;
            }
        }
        foreach (var b in bewegungen)
        {
            await _repo.AddBewegungAsync(b);
        }
        foreach (var z in leer)
        {
            await _repo.DeleteLagerbestandByIdAsync(z.Id);
        }

        return new EbayLagerAbgleichErgebnis(art, hauptzeile, ziel?.Code, angelegt, hinweis);
    }

    // ── Zeile ohne Lagerplatz ──────────────────────────────────────────────

    private async Task<Lagerbestand> OhnePlatzWieBisherAsync(int produktId, List<Lagerbestand> zeilen, int soll, DateTime jetzt)
    {
        // The row without a location is set straight to the target quantity. No movement is booked
        // and reservations are not considered.
        var zeile = zeilen.FirstOrDefault(z => z.LagerOrtId == 0);
        if (zeile != null)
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
            FirmaId = _firmaId, ProduktId = produktId, LagerOrtId = 0,
            BestandMenge = soll,
            User_Id = _benutzerId, Letztes_Update = jetzt
        });
    }

    // ── Lagerortsuche: Name bzw. Kurzcode == Code ──────────────────────────

    private async Task<(LagerOrt? Ort, bool Angelegt, bool GesperrtOderInaktiv)> PlatzAsync(CustomLabelLagerplatz ziel, bool anlegen)
    {
        // Alle Lagerorte des Mandanten einmalig nach Code indizieren.
        if (_plaetze == null)
        {
            // Codes match exactly (Ordinal). The index is built once per instance, so places added
            // elsewhere later are not seen.
            _plaetze = new Dictionary<string, List<LagerOrt>>(StringComparer.Ordinal);
            var alle = await _repo.GetLagerorteAsync(_firmaId) ?? Enumerable.Empty<LagerOrt>();
            foreach (var o in alle)
            {
                if (o != null && o.Id > 0)
                {
                    Merke(o);
                }
            }
        }

        if (_plaetze.TryGetValue(ziel.Code, out var kandidaten))
        {
            // The lowest bookable Id wins. If the code exists but none is bookable, nothing is
            // created even with anlegen.
            var buchbar = kandidaten.OrderBy(o => o.Id).FirstOrDefault(IstBuchbar);
            return buchbar != null
                ? (buchbar, false, false)
                : (null, false, true);
        }

        if (!anlegen)
        {
            return (null, false, false);
        }

        string technischeId = LagerOrt.GenerateTechnischeId();
        var neu = new LagerOrt
        {
            FirmaId = _firmaId,
            UserId = _benutzerId,
            Name = ziel.Code,
            Beschreibung = BeschreibungNeuerPlatz,
            IstStandardLager = false,
            Aktiv = true,
            LagerplatzStatusEnum = LagerplatzStatus.Aktiv,
            Regal = ziel.Regal.ToString(CultureInfo.InvariantCulture),
            Platz = ziel.Ebene.ToString(CultureInfo.InvariantCulture),
            TechnischeId = technischeId,
            QRCode = technischeId,
        };
        // If the repository returns null, the object passed in is used; without an Id no place results.
        var angelegt = await _repo.InsertLagerort(neu) ?? neu;
        if (angelegt.Id <= 0)
        {
            return (null, false, false);
        }
        Merke(angelegt);
        return (angelegt, true, false);
    }

    // ── Inventursperre ─────────────────────────────────────────────────────

    private async Task<InventurSperrErgebnis> SperreAsync(int lagerortId)
    {
        // Open stocktakes are fetched on every call, once per checked place.
        var offene = await _repo.GetOffeneInventurenAsync() ?? new List<LagerplatzInventur>();
        return InventurSperre.Pruefe(lagerortId, LagerVorgang.Umbuchen, offene);
    }

    private void Merke(LagerOrt ort)
    {
        // A place is indexed under both its name and its short code. Distinct lists it once when
        // both give the same code.
        foreach (var code in new[] { CustomLabelLagerplatz.CodeAus(ort.Name), CustomLabelLagerplatz.CodeAus(ort.Kurzcode) }
                     .Where(c => c != null).Distinct())
        {
            if (!_plaetze!.TryGetValue(code!, out var liste))
            {
                _plaetze[code!] = liste = new List<LagerOrt>();
            }
            liste.Add(ort);
        }
    }

    /// <summary>
    /// Aktiv rejects a place only when explicitly false.
    /// </summary>
    private static bool IstBuchbar(LagerOrt ort)
        => ort.Aktiv != false
           && ort.LagerplatzStatusEnum != LagerplatzStatus.Gesperrt
           && ort.LagerplatzStatusEnum != LagerplatzStatus.Inaktiv
           && ort.LagerplatzStatusEnum != LagerplatzStatus.Reserviert;

    private Lagerbewegung Bewegung(int produktId, LagerbewegungTyp typ, int? von, int? nach,
        int delta, int vorher, int nachher, string notiz, DateTime jetzt)
        => new()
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
            BestandNachher = nachher
        };
}
