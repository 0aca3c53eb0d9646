using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Berechnet Paketvorschläge für eine Lieferung: Gewichtsreferenz aus den
/// Positionen, Maße aus dem Produkt.
/// 
/// Reine Berechnung ohne Datenbankzugriff – testbar.
/// </summary>
public static class PaketAufteilung
{
    public const int MaxPaketeJeStueck = 20;

    /// <summary>
    /// Kein Paket wiegt weniger als den Artikelinhalt – Toleranz wegen
    /// Rundung in der Dezimalmenge (1,02 usw.).
    /// </summary>
    static readonly decimal Toleranz = 0.95m;

    /// <summary>
    /// Only warns when both weights are known and positive, e.g. 10 kg of articles flags any parcel
    /// total below 9.5 kg.
    /// </summary>
    public static bool PaketeLeichterAlsArtikel(decimal? artikelKg, decimal paketeKg)
        => artikelKg is > 0 && paketeKg > 0 && paketeKg < artikelKg.Value * Toleranz;

    /// <summary>Versandrelevante Positionen mit Menge.</summary>
    public static List<ShipmentPosition> Relevante(IEnumerable<ShipmentPosition> positionen)
        => positionen?.Where(p => p != null && p.IstVersandRelevant && p.MengeGesamt > 0).ToList()
           ?? new List<ShipmentPosition>();

    /// <summary>
    /// Die Gewichtsreferenz der Lieferung: Summe der Artikelgewichte.
    /// null, wenn keine Position ein Gewicht hat.
    /// </summary>
    public static decimal? ArtikelGewicht(IEnumerable<ShipmentPosition> positionen)
    {
        var relevanteMitGewicht = Relevante(positionen)
            .Where(p => p.GesamtgewichtKg is > 0).ToList();
        // Returns null rather than 0 so callers can tell "no weight known" from a real zero.
        if (relevanteMitGewicht.Count == 0) return null;
        return relevanteMitGewicht.Sum(p => p.GesamtgewichtKg!.Value);
    }

    /// <summary>Wie viele Artikelstücke stecken im Versand.</summary>
    public static int Stueckzahl(IEnumerable<ShipmentPosition> positionen)
        => Relevante(positionen).Sum(p => p.MengeGesamt);

    /// <summary>1-Paket-Vorschlag: ganze Lieferung, ein Paket.</summary>
    public static PaketVorschlag? EinPaket(IEnumerable<ShipmentPosition> positionen)
    {
        var gewicht = ArtikelGewicht(positionen);
        // Covers both null and non-positive totals; no proposal is made without a usable weight.
        if (gewicht is not > 0) return null;
        var relevante = Relevante(positionen);
        // Genau ein Stück: die Produktmaße werden übernommen.
        if (relevante.Count == 1 && relevante[0].MengeGesamt == 1)
        {
            var p = relevante[0];
            return new PaketVorschlag(gewicht!.Value, p.LaengeCm, p.BreiteCm, p.HoeheCm);
        }
        return new PaketVorschlag(gewicht!.Value, null, null, null);
    }

    /// <summary>
    /// "Je Stück": jede Einheit ein eigenes Paket. Nur sinnvoll, wenn jede
    /// Einheit ein Eigengewicht hat und die Gesamtzahl im Rahmen bleibt – sonst null.
    /// </summary>
    public static IReadOnlyList<PaketVorschlag>? JeStueck(IEnumerable<ShipmentPosition> positionen)
    {
        var relevante = Relevante(positionen);
        if (relevante.Count == 0) return null;
        // Alle verpackten Einheiten brauchen ein Eigengewicht – sonst keine
        // einheitliche Aufteilung möglich.
        if (relevante.Any(p => p.EinzelgewichtKg is not > 0)) return null;
        var anzahl = relevante.Sum(p => p.MengeGesamt);
        // Fewer than two units gives nothing to split, and more than MaxPaketeJeStueck parcels is
        // refused.
        if (anzahl < 2 || anzahl > MaxPaketeJeStueck) return null;

        var liste = new List<PaketVorschlag>(anzahl);
        // Units are emitted in position order, each position repeated MengeGesamt times, e.g.
        // quantities 2 and 1 give three proposals.
        foreach (var p in relevante)
            for (int i = 0; i < p.MengeGesamt; i++)
                liste.Add(new PaketVorschlag(p.EinzelgewichtKg!.Value, p.LaengeCm, p.BreiteCm, p.HoeheCm));
        return liste;
    }

    /// <summary>
    /// Wie schwer das Restgewicht gerade ist: Artikelreferenz abzüglich der
    /// schon eingetragenen Paketgewichte. null, wenn es keinen Rest gibt oder
    /// keine Referenz.
    /// </summary>
    public static decimal? Restgewicht(IEnumerable<ShipmentPosition> positionen, IEnumerable<Paket>? pakete)
    {
        var artikel = ArtikelGewicht(positionen);
        if (artikel is not > 0) return null;
        var rest = artikel.Value - PaketGewicht(pakete);
        // An overweight or exactly matching parcel total gives null, not a negative or zero rest.
        return rest > 0 ? rest : null;
    }

    /// <summary>Summe der eingetragenen Paketgewichte.</summary>
    public static decimal PaketGewicht(IEnumerable<Paket>? pakete)
        => pakete == null ? 0m : pakete.Where(p => p != null && p.GewichtKg > 0).Sum(p => p.GewichtKg!.Value);
}
