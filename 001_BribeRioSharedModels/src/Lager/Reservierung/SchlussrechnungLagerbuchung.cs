using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Lager.Reservierung;

/// <summary>
/// Lagerbuchungs-Plan der Schlussrechnung. Der Soll-Bedarf je Artikel ist die Menge der
/// Rechnungspositionen; davon geht ab, was die Vorbelege laut ihren Lagerbewegungen bereits
/// geliefert haben. Der Rest wird in Reservierungs-Reihenfolge auf die Reservierungen verteilt,
/// was übrig bleibt, wird ohne Reservierungsbezug gebucht.
/// </summary>
public static class SchlussrechnungLagerbuchung
{
    /// <summary>Buchungstyp des Lagerjournals.</summary>
    public const string BelegTyp = "Schlussrechnung";

    /// <summary>Referenz der Abgangsbuchung.</summary>
    public static string AbgangsReferenz(int nr) => $"Schlussrechnung {nr}";

    /// <summary>Referenz der Zugangsbuchung des Stornos.</summary>
    public static string StornoReferenz(int nr) => $"Storno zu Schlussrechnung {nr}";

    /// <summary>Referenz der Zugangsbuchung der Löschung.</summary>
    public static string LoeschReferenz(int nr) => $"Löschung zu Schlussrechnung {nr}";

    /// <summary>Alle drei Referenzen dieser Rechnung.</summary>
    public static IReadOnlyList<string> Referenzen(int nr) =>
    [
        AbgangsReferenz(nr), StornoReferenz(nr), LoeschReferenz(nr)
    ];

    /// <summary>
    /// Die zu erfassenden Positionen einer Schlussrechnung: Artikel mit Produktbezug und einer
    /// Anzahl > 0, ohne Dienstleistungen und Vaterartikel; der Schlüssel ist die Quellposition,
    /// ersatzweise die Dokumentposition.
    /// </summary>
    public static IReadOnlyList<Position> Positionen(IEnumerable<Produkt> positionen)
    {
        // Null input yields an empty list; positions whose stock quantity comes out as 0 are
        // dropped after conversion.
        return (positionen ?? Enumerable.Empty<Produkt>())
            .Where(p => p is not null && p.SelectedAnzahl > 0 && p.ProduktID > 0 && !p.IstDienstleistung && !p.IstVaterArtikel)
            .Select(p => new Position(
                Schluessel(p.QuellPositionId) ?? Schluessel(p.DokumentPositionId),
                p.ProduktID!.Value,
                LagerMengenRegel.ZuLagerMenge(p.SelectedAnzahl)))
            .Where(p => p.LagerMenge > 0)
            .ToList();
    }

    /// <summary>
    /// Die Vorlieferung je Artikel: was die Vorbelege laut Lagerjournal (Bewegungen unter ihren
    /// Referenzen) bereits geliefert haben. Weist ein wirksamer Vorbeleg einen Artikel aus, zu dem
    /// keine Bewegung vorliegt, gilt der Artikel als unklar — sofern er bestandsgeführt ist.
    /// </summary>
    public static Vorlieferung Vorgeliefert(
        IEnumerable<Vorbeleg> belege,
        IEnumerable<Lagerbewegung> journal,
        Func<int, bool>? bestandsgefuehrt = null)
    {
        List<Lagerbewegung> bewegungen = (journal ?? Enumerable.Empty<Lagerbewegung>())
            .Where(b => b is not null && b.ProduktId > 0 && (b.BewegungTyp == 5 || b.BewegungTyp == 7))
            .ToList();

        Dictionary<int, int> geliefert = new();
        Dictionary<int, List<int>> unklar = new();
        foreach (Vorbeleg beleg in belege ?? Enumerable.Empty<Vorbeleg>())
        {
            // Documents without numbers are skipped; their display number would be 0.
            if (beleg is null || beleg.Nummern.Count == 0)
            {
                continue;
            }

            HashSet<string> referenzen = new(beleg.JournalReferenzen, StringComparer.Ordinal);
            Dictionary<int, int> dieserBeleg = bewegungen
                .Where(b => referenzen.Contains((b.Referenz ?? "").Trim()))
                .GroupBy(b => b.ProduktId)
                .ToDictionary(g => g.Key, g => -g.Sum(b => b.MengeDelta));
            foreach (KeyValuePair<int, int> eintrag in dieserBeleg)
            {
                (int produktId, int menge) = eintrag;
                // Each document's net is floored at 0 before adding, so a document with net
                // returns never lowers what other documents delivered.
                geliefert[produktId] = (geliefert.TryGetValue(produktId, out int bisher) ? bisher : 0)
                                       + Math.Max(0, menge);
            }

            // Unklar: der wirksame Vorbeleg weist den Artikel aus, im Journal steht aber keine
            // Bewegung dazu; nichts wird stillschweigend hinzugerechnet.
            if (beleg.Wirksam)
            {
                foreach ((int produktId, int menge) in beleg.Positionsmengen ?? new Dictionary<int, int>())
                {
                    // Only a product with no matching movement at all is unclear; movements that
                    // net to zero still count as present.
                    if (menge > 0 && !dieserBeleg.ContainsKey(produktId)
                        && (bestandsgefuehrt is null || bestandsgefuehrt(produktId)))
                    {
                        if (!unklar.TryGetValue(produktId, out List<int>? vorbelege))
                        {
                            unklar[produktId] = vorbelege = [];
                        }

                        // Each document is listed at most once per product.
                        if (!vorbelege.Contains(beleg.Anzeige))
                        {
                            vorbelege.Add(beleg.Anzeige);
                        }
                    }
                }
            }
        }

        return new Vorlieferung(geliefert, unklar.ToDictionary(u => u.Key, u => (IReadOnlyList<int>)u.Value));
    }

    /// <summary>
    /// Zieht je Artikel ab, was schon geliefert ist (<paramref name="vor"/>), und verteilt den Rest
    /// in Reservierungs-Reihenfolge — erst die Reservierungen der Rechnungspositionen, dann nach
    /// Index und Schlüssel. Ist die Vorlieferung eines Artikels unklar, bleibt es bei den eigenen
    /// bisherigen Buchungen (<paramref name="eigeneBisher"/>). Die eigenen bisherigen Buchungen
    /// decken zuerst die bereits gelieferte Menge der Reservierungen ab.
    /// </summary>
    public static Plan Plane(
        IEnumerable<Position> positionen,
        Vorlieferung vor,
        IEnumerable<ReservierungsPositionsStand> reservierungen,
        IReadOnlyDictionary<int, int> eigeneBisher)
    {
        // A null prior delivery is treated as none.
        vor ??= Vorlieferung.Leer;
        List<Position> zeilen = (positionen ?? Enumerable.Empty<Position>())
            .Where(p => p is not null && p.ProduktId > 0 && p.LagerMenge > 0)
            .ToList();

        Dictionary<int, int> bestellmenge = zeilen
            .GroupBy(p => p.ProduktId)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.LagerMenge));
        // Negative own bookings count as 0.
        Dictionary<int, int> eigene = (eigeneBisher ?? new Dictionary<int, int>())
            .ToDictionary(e => e.Key, e => Math.Max(0, e.Value));
        HashSet<string> bevorzugt = new(
            zeilen.Where(p => p.Schluessel is not null).Select(p => p.Schluessel)!,
            StringComparer.Ordinal);
        Dictionary<int, List<ReservierungsPositionsStand>> reserviert = (reservierungen ?? [])
            .Where(r => r is not null && r.ProduktId > 0 && !string.IsNullOrWhiteSpace(r.Schluessel))
            .GroupBy(r => r.ProduktId)
            .ToDictionary(
                g => g.Key,
                g => g.GroupBy(r => r.Schluessel.Trim(), StringComparer.Ordinal)
                    .Select(x => x.First())
                    .OrderBy(r => bevorzugt.Contains(r.Schluessel.Trim()) ? 0 : 1)
                    .ThenBy(r => r.Index)
                    .ThenBy(r => r.Schluessel, StringComparer.Ordinal)
                    .ToList());

        List<VerkaufsBuchungsZeile> output = [];
        Dictionary<int, IReadOnlyList<int>> unklar = [];
        // Products are processed in ascending id, so the line order is stable.
        foreach (int produktId in bestellmenge.Keys.OrderBy(k => k))
        {
            int eigenBisher = eigene.TryGetValue(produktId, out int bereitsGebucht) ? bereitsGebucht : 0;
            int noch;
            if (vor.Unklar.TryGetValue(produktId, out IReadOnlyList<int>? strittigeVorbelege))
            {
                unklar[produktId] = strittigeVorbelege;
                // With unclear prior delivery, the quantity stays at this invoice's own earlier
                // bookings instead of being derived from the order quantity.
                noch = eigenBisher;
            }
            else
            {
                int geliefert = vor.Geliefert.TryGetValue(produktId, out int g) ? g : 0;
                // The remainder never goes below 0 or above the order quantity. Example: ordered
                // 10, delivered 4 gives 6; delivered 12 gives 0.
                noch = Math.Clamp(bestellmenge[produktId] - geliefert, 0, bestellmenge[produktId]);
            }

            int verbleibendEigene = eigenBisher;
            foreach (ReservierungsPositionsStand reservierung in reserviert.TryGetValue(produktId, out List<ReservierungsPositionsStand>? treffer) ? treffer : [])
            {
                // Once the quantity is used up, later reservations get nothing.
                if (noch <= 0)
                {
                    break;
                }
                // Delivered rounds down and ordered rounds up, so fractions never inflate the
                // quantity already with the order. Example: Geliefert 3.7 gives 3, Bestellt 5.5
                // gives 6.
                int liegtAmAuftrag = (int)Math.Floor(Math.Max(0m, reservierung.Geliefert));
                // Own earlier bookings first cover what the reservations already show as
                // delivered, so they are not counted twice. Example: 2 own bookings against 3
                // delivered leave 1, so up to 6 - 1 = 5 is booked here.
                int abgezogen = Math.Min(verbleibendEigene, liegtAmAuftrag);
                verbleibendEigene -= abgezogen;
                // Je Reservierung höchstens die bestellte Menge abzüglich dessen, was bereits
                // geliefert und nicht durch eigene Buchungen gedeckt ist.
                int mengeBruchteil = Math.Min(
                    Math.Max(0, (int)Math.Ceiling(Math.Max(0m, reservierung.Bestellt)) - (liegtAmAuftrag - abgezogen)),
                    noch);
                if (mengeBruchteil > 0)
                {
                    // The key cannot be null here because blank keys were filtered out above.
                    output.Add(new VerkaufsBuchungsZeile(produktId, mengeBruchteil, reservierung.Schluessel!.Trim()));
                    noch -= mengeBruchteil;
                }
            }

            if (noch > 0)
            {
                // Whatever no reservation absorbs is booked without a reservation reference.
                output.Add(new VerkaufsBuchungsZeile(produktId, noch, null));
            }
        }

        return new Plan(output, unklar);
    }

    public sealed record Position(string? Schluessel, int ProduktId, int LagerMenge);

    /// <summary>
    /// Ein bereits erfasster Vorbeleg: die Nummern seiner Kette, ob er eine Schlussrechnung ist,
    /// ob er wirksam ist, und seine Positionsmengen je Artikel.
    /// </summary>
    public sealed record Vorbeleg(
        IReadOnlyList<int> Nummern,
        bool Schlussrechnung,
        bool Wirksam,
        IReadOnlyDictionary<int, int> Positionsmengen)
    {
        /// <summary>Die angezeigte Rechnung: die letzte Nummer der Kette.</summary>
        public int Anzeige => Nummern.Count > 0 ? Nummern[^1] : 0;

        /// <summary>Die Bewegungsreferenzen des Vorbelegs — bei einer Schlussrechnung deren
        /// Referenzen, sonst die der Kette.</summary>
        public IReadOnlyList<string> JournalReferenzen =>
            Schlussrechnung ? Referenzen(Anzeige) : VerkaufsLagerbuchung.KettenReferenzen(Nummern);
    }

    /// <summary>
    /// Die Vorlieferung der Vorbelege: <b>geliefert</b> je Artikel laut Lagerjournal,
    /// <b>unklar</b> je Artikel die Vorbelege, die ihn ohne Bewegung ausweisen.
    /// </summary>
    public sealed record Vorlieferung(
        IReadOnlyDictionary<int, int> Geliefert,
        IReadOnlyDictionary<int, IReadOnlyList<int>> Unklar)
    {
        /// <summary>Leer — keine Vorlieferung.</summary>
        public static Vorlieferung Leer { get; } = new(
            new Dictionary<int, int>(),
            new Dictionary<int, IReadOnlyList<int>>());
    }

    /// <summary>
    /// Der Plan einer Schlussrechnung: die zu buchenden <b>Zeilen</b> und die Artikel mit
    /// <b>unklarer</b> Vorlieferung.
    /// </summary>
    public sealed record Plan(
        IReadOnlyList<VerkaufsBuchungsZeile> Zeilen,
        IReadOnlyDictionary<int, IReadOnlyList<int>> Unklar);

    /// <summary>
    /// Die Buchungsvorgabe der Schlussrechnung; Zeilen werden nur beim Abbuchen mitgegeben.
    /// </summary>
    public static BelegLagerbuchungsVorgabe Vorgabe(
        int nr,
        VerkaufsBuchungsModus modus,
        IReadOnlyList<VerkaufsBuchungsZeile> zeilen)
    {
        // The number feeds every reference, so it must be positive.
        if (nr <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(nr),
                "Warenausgang: die Schlussrechnung hat keine Nummer.");
        }

        return new BelegLagerbuchungsVorgabe(
            BelegTyp,
            nr.ToString(CultureInfo.InvariantCulture),
            modus,
            AbgangsReferenz(nr),
            modus == VerkaufsBuchungsModus.Loeschen ? LoeschReferenz(nr) : StornoReferenz(nr),
            Referenzen(nr),
            modus == VerkaufsBuchungsModus.Buchen ? zeilen ?? Array.Empty<VerkaufsBuchungsZeile>() : Array.Empty<VerkaufsBuchungsZeile>());
    }

    /// <summary>
    /// Whitespace-only keys count as absent, so the document position serves as fallback.
    /// </summary>
    private static string? Schluessel(string? wert) =>
        string.IsNullOrWhiteSpace(wert) ? null : wert!.Trim();
}
