using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Anteile der Pakete am Versandauftrag: wie viele es gibt, was sie wiegen und wie
/// groß sie sind.
///
/// <para>
/// Im normalen Modus geht alles auf ein Paket mit dem Artikelgewicht. Im Modus
/// "je Stück" bekommt jedes Stück ein eigenes Paket, bei zwei bis zwanzig Stück.
/// </para>
/// </summary>
public static class PaketAufteilung
{
    /// Paketanzahl im Modus "je Stück": 1:1, von zwei bis zwanzig Paketen.
    public const int MaxPaketeJeStueck = 20;

    // Pakete unter 95 % des Artikelgewichts gelten als zu leicht.
    private const decimal Toleranz = 0.95m;

    /// <summary>
    /// Die versandrelevanten Artikelpositionen. Positionen ohne MengeGesamt zählen
    /// nicht.
    /// </summary>
    public static List<ShipmentPosition> Relevante(IEnumerable<ShipmentPosition>? positionen)
        => positionen?.Where(p => p is { IstVersandRelevant: true, MengeGesamt: > 0 }).ToList()
           ?? [];

    /// <summary>
    /// Summe der Gesamtgewichte, oder NULL wenn keine Position ein Gewicht hat.
    /// </summary>
    public static decimal? ArtikelGewicht(IEnumerable<ShipmentPosition>? positionen)
    {
        // Positions with no weight or zero weight are left out of the sum rather than counted as
        // 0. The result is null only when no position has a weight, so a mix of weighed and
        // unweighed positions yields only the weighed part.
        var mitGewicht = Relevante(positionen).Where(p => p.GesamtgewichtKg > 0).ToList();
        return mitGewicht.Count > 0 ? mitGewicht.Sum(p => p.GesamtgewichtKg!.Value) : null;
    }

    /// <summary>Anzahl Stücke über alle versandrelevanten Positionen.</summary>
    public static int Stueckzahl(IEnumerable<ShipmentPosition>? positionen)
        => Relevante(positionen).Sum(p => p.MengeGesamt);

    /// <summary>
    /// Der eine Vorschlag im normalen Modus: ein Paket, sobald ein Artikelgewicht
    /// bekannt ist — und gleich mit den Maßen der Position, wenn sie genau ein
    /// Stück enthält.
    /// </summary>
    public static PaketVorschlag? EinPaket(IEnumerable<ShipmentPosition>? positionen)
    {
        var gewicht = ArtikelGewicht(positionen);
        // The check `is not > 0` also catches null, so no parcel is proposed without a known
        // positive weight.
        if (gewicht is not > 0) return null;

        var relevant = Relevante(positionen);
        // Dimensions are taken only for a single piece. With more pieces they would describe one
        // item, not the parcel.
        if (relevant.Count == 1 && relevant[0].MengeGesamt == 1)
        {
            var p = relevant[0];
            return new PaketVorschlag(gewicht.Value, p.LaengeCm, p.BreiteCm, p.HoeheCm);
        }
        return new PaketVorschlag(gewicht.Value, null, null, null);
    }

    /// <summary>
    /// Ein Paket je Stück, von zwei bis zwanzig Paketen, jeweils mit Einzelgewicht
    /// und Maßen der Position. NULL wenn eine Position kein Einzelgewicht hat oder
    /// die Stückzahl außerhalb dieser Grenzen liegt.
    /// </summary>
    public static IReadOnlyList<PaketVorschlag>? JeStueck(IEnumerable<ShipmentPosition>? positionen)
    {
        var relevant = Relevante(positionen);
        // One position without a unit weight rejects the whole split instead of producing parcels
        // that weigh zero.
        if (relevant.Count == 0
            || relevant.Any(p => p.EinzelgewichtKg is not > 0)) return null;

        var stueck = relevant.Sum(p => p.MengeGesamt);
        // One piece is the normal mode, and above MaxPaketeJeStueck the result is null. Example: 3
        // pieces of 2 kg plus 1 of 5 kg give four parcels of 2, 2, 2 and 5 kg, in position order.
        if (stueck < 2 || stueck > MaxPaketeJeStueck) return null;

        var paketvorschlaege = new List<PaketVorschlag>(stueck);
        foreach (var pos in relevant)
            for (var i = 0; i < pos.MengeGesamt; i++)
                paketvorschlaege.Add(new PaketVorschlag(
                    pos.EinzelgewichtKg!.Value, pos.LaengeCm, pos.BreiteCm, pos.HoeheCm));
        return paketvorschlaege;
    }

    /// <summary>
    /// Das Artikelgewicht, das noch keinem Paket zugeschlagen ist, oder NULL wenn
    /// nichts übrig ist.
    /// </summary>
    public static decimal? Restgewicht(
        IEnumerable<ShipmentPosition>? positionen, IEnumerable<Paket>? pakete)
    {
        var gewicht = ArtikelGewicht(positionen);
        if (gewicht is not > 0) return null;
        // Example: 12 kg of articles and parcels of 5 and 4 kg leave 3 kg. If the parcels weigh 12
        // kg or more, the result is null, not zero or negative.
        var rest = gewicht.Value - PaketGewicht(pakete);
        return rest > 0 ? rest : null;
    }

    /// Summe der Paketgewichte; ein Paket ohne Gewicht wiegt 0.
    public static decimal PaketGewicht(IEnumerable<Paket>? pakete)
        => pakete?.Where(p => p?.GewichtKg is > 0).Sum(p => p!.GewichtKg!.Value) ?? 0m;

    /// Ob die Pakete zusammen weniger als 95 % des Artikelgewichts wiegen.
    public static bool PaketeLeichterAlsArtikel(decimal? artikelKg, decimal paketeKg)
        => artikelKg is > 0 && paketeKg > 0 && paketeKg < artikelKg.Value * Toleranz;
}
