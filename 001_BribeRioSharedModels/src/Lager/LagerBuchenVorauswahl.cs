using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager;

/// <summary>
/// Regeln für das Buchen aus dem Artikeldetail: Welcher Lagerplatz ist vorausgewählt, und welche der
/// verbuchten Plätze gehören noch zu diesem Artikel (eine Hülle steht mit ihren Komponenten zugleich im
/// eigenen Zeilenvergleich).
/// </summary>
public static class LagerBuchenVorauswahl
{
    /// <summary>
    /// Die Vorbelegung des Buch-Dialogs für eine Detailzeile: ihr Artikel und ihr Lagerplatz.
    /// <c>null</c> bei einem Bestand ohne Artikelbezug. Der Lagerplatz kann leer bleiben.
    /// </summary>
    public static Vorauswahl? FuerBestand(Lagerbestand? bestand)
    {
        var produkt = bestand?.Produkt;
        if (produkt?.ProduktID is not { } produktId)
        {
            return null;
        }

        var anzeige = AnzeigeName(produkt.ArtikelNr, produkt.Bezeichnung);
        return new Vorauswahl
        {
            ProduktId = produktId,
            AnzeigeName = string.IsNullOrWhiteSpace(anzeige) ? null : anzeige,
            Lagerort = bestand!.Lagerort,
        };
    }

    /// <summary>Die vom Buch-Dialog von Anfang an gewählte Anzeige und der vorausgewählte Lagerplatz.</summary>
    public sealed class Vorauswahl
    {
        public int ProduktId { get; init; }

        /// <summary><c>null</c> heißt: die Anzeige bleibt ungewählt – es gibt nichts Passendes.</summary>
        public string? AnzeigeName { get; init; }

        /// <summary><c>null</c> heißt: zuerst einen Lagerplatz wählen.</summary>
        public LagerOrt? Lagerort { get; init; }
    }

    /// <summary>
    /// Gibt an, ob es keine buchbaren Plätze gibt.
    /// </summary>
    public static bool KeinePlaetze(IReadOnlyCollection<LagerOrt>? buchbare)
    {
        return buchbare is null or { Count: 0 };
    }

    /// <summary>
    /// Ein verbuchter Lagerplatz gehört noch zu diesem Artikel: Artikelbestand (per Produkt) oder
    /// Komponente (per <c>VaterProduktId</c>).
    /// </summary>
    public static bool GehoertZurVorauswahl(Produkt? produkt, int produktId)
    {
        return produkt is not null
            && (produkt.ProduktID == produktId || (produkt.VaterProduktId ?? 0) == produktId);
    }

    /// <summary>
    /// Der Lagerplatz beim Einbuchen: der vorbelegte, sonst das Standardlager, sonst der einzige
    /// buchbare Platz; sind mehrere buchbar und liegt der Artikel auf genau einem Platz, wird dieser
    /// vorgeschlagen. Sonst <c>null</c> – der Dialog fragt.
    /// </summary>
    public static LagerOrt? ZielBeimEinbuchen(
        IReadOnlyList<LagerOrt> lagerorte,
        LagerOrt? vorbelegung)
    {
        return ZielBeimEinbuchen(lagerorte, vorbelegung, null);
    }

    public static LagerOrt? ZielBeimEinbuchen(
        IReadOnlyList<LagerOrt> lagerorte,
        LagerOrt? vorbelegung,
        IReadOnlyList<OrtMitBestand>? liegtIn)
    {
        if (vorbelegung is not null)
        {
            // A preselection that is not among the bookable places is still returned as is; only a
            // matching Id swaps in the list's own instance.
            return lagerorte.FirstOrDefault(l => l.Id == vorbelegung.Id) ?? vorbelegung;
        }

        var lagerplatz = lagerorte.FirstOrDefault(l => l.IstStandardLager);
        if (lagerplatz is null && lagerorte.Count == 1)
        {
            lagerplatz = lagerorte[0];
        }

        // Mehrere buchbare Plätze: liegt der Artikel auf genau einem Platz, wird dieser vorausgewählt;
        // alles andere fragt.
        lagerplatz ??= liegtIn is { Count: 1 } mitBestand ? mitBestand[0].Ort : null;

        return lagerplatz;
    }

    /// <summary>
    /// Die Plätze, auf denen die Artikel liegen, mit der Summe ihrer positiven Mengen – absteigend nach
    /// Menge, bei Gleichstand in der Reihenfolge der Lagerorte. Gesperrte und archivierte Plätze sowie
    /// Plätze, die nicht unter den Lagerorten sind, kommen nicht vor.
    /// </summary>
    public static IReadOnlyList<OrtMitBestand> OrteMitBestand(
        IEnumerable<Lagerbestand>? bestaende,
        IEnumerable<int> produktIds,
        IReadOnlyList<LagerOrt> lagerorte)
    {
        var ids = produktIds.ToHashSet();
        // No product Ids means no match is possible, so the stock is not scanned.
        if (bestaende is null || ids.Count == 0)
        {
            return [];
        }

        var rang = new Dictionary<int, int>();
        for (var i = 0; i < lagerorte.Count; i++)
        {
            // TryAdd keeps the first position of a duplicate Id, so rank always points to the
            // first matching entry of lagerorte.
            rang.TryAdd(lagerorte[i].Id, i);
        }

        return bestaende
            .Where(b => b is not null && ids.Contains(b.ProduktId) && rang.ContainsKey(b.LagerOrtId))
            .GroupBy(b => b.LagerOrtId)
            .Select(g => (Ort: lagerorte[rang[g.Key]], Menge: g.Sum(b => Math.Max(0, b.BestandMenge))))
            .Where(o => o.Ort.LagerplatzStatusEnum is not LagerplatzStatus.Gesperrt
                and not LagerplatzStatus.Archiviert)
            .OrderByDescending(o => o.Menge)
            .ThenBy(o => rang[o.Ort.Id])
            .Select(o => new OrtMitBestand(o.Ort, o.Menge))
            .ToList();
    }

    public sealed record OrtMitBestand(LagerOrt Ort, int Menge);

    /// <summary>
    /// Artikelnummer und Produktname zu einer buchbaren Anzeige – genau wie der Produktwähler sie zeigt
    /// („Nr • Bezeichnung", leere Teile entfallen): so stimmt die Buch-Vorauswahl der Detailzeile mit
    /// dem Terminal überein. Sind beide Teile leer, ist das Ergebnis leer.
    /// </summary>
    public static string? AnzeigeName(string? artikelNr, string? bezeichnung)
    {
        // Example: ("  A1 ", null) gives "A1", and ("A1", "Schraube") gives "A1 • Schraube".
        return string.Join(
            " • ",
            new[] { artikelNr, bezeichnung }
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t!.Trim()));
    }

    /// <summary>
    /// Trennzeichen und Rand eines kombinierten Produktanzeigenamens wegnehmen („Einlage • CHC6-3M900 •
    /// 3650", „CHC6-3M900 - 6 Stk • HG280 ES-LWB"): so bleiben die Ziffernfolgen für die Treffersuche
    /// zwischen den Nummern sichtbar, statt mit den Trennzeichen hineingeschrieben zu werden.
    /// </summary>
    public static string BereinigeAnzeigeName(string? name)
    {
        return (name ?? "")
            .Trim()
            .Trim('•', '·', '-', '–', '—', '|', ' ')
            .Trim();
    }
}
