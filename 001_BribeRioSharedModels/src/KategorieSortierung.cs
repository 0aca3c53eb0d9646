using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels;

/// <summary>
/// Reine Regeln für die Rangfolge der Kategorien.
///
/// Eine verschobene oder neu eingefügte Kategorie bekommt eine neue
/// Rangfolge-Nummer; dazu werden die Nummern ihrer Geschwister im selben
/// Ziel-Ordner mit Zwischenräumen von 10 neu vergeben, damit späteres Einfügen
/// dazwischen ohne Umbenennen der Nachbarn möglich bleibt.
/// </summary>
public static class KategorieSortierung
{
    /// <summary>Zwischenraum zwischen zwei Rangfolge-Nummern.</summary>
    public const int Schrittweite = 10;

    /// <summary>
    /// Anteil der Kopfhöhe oben und unten, der Einfügen vor/nach auslöst;
    /// das Übrige legt die Kategorie darunter.
    /// </summary>
    public const double Randanteil = 0.25;

    /// <summary>Wo beim Loslassen eingefügt wird; aus der Zeigerhöhe im Knotenkopf berechnet.</summary>
    public enum Ablagezone { Davor, Hinein, Danach }

    /// <summary>Wo eine gezogene Kategorie eingesetzt wird.</summary>
    public enum Einfuegen { Davor, Danach }

    /// <summary>
    /// Zone des Ablegens im Knotenkopf: oben 25 % = vor den Schwesterknoten,
    /// unten 25 % = nach ihm, dazwischen wird die Kategorie unter ihn gelegt.
    /// </summary>
    public static Ablagezone ZoneBestimmen(double zeigerY, double kopfHoehe)
    {
        // Without usable geometry the drop nests under the node instead of reordering.
        if (double.IsNaN(zeigerY) || double.IsNaN(kopfHoehe) || kopfHoehe <= 0)
            return Ablagezone.Hinein;
        // With a header 40 high, below 10 is Davor and above 30 is Danach. Exactly 10 or exactly
        // 30 still counts as Hinein.
        if (zeigerY < kopfHoehe * Randanteil) return Ablagezone.Davor;
        if (zeigerY > kopfHoehe * (1 - Randanteil)) return Ablagezone.Danach;
        return Ablagezone.Hinein;
    }

    /// <summary>
    /// Reihenfolge der Geschwister (ohne doppelte IDs) mit eingesetzter Kategorie.
    /// Bei ungültiger gezogener ID oder Selbstablage bleibt die Reihenfolge unverändert;
    /// fehlt das Ziel, wird die Kategorie am Ende angehängt.
    /// </summary>
    public static IReadOnlyList<int> NeuOrdnen(
        IReadOnlyList<int> geschwister, int gezogeneId, int zielId, Einfuegen wohin)
    {
        // Distinct keeps each ID at its first position. Null gives an empty list.
        var liste = geschwister?.Distinct().ToList() ?? new List<int>();
        if (gezogeneId <= 0 || gezogeneId == zielId) return liste;
        // The ID is removed before the target is looked up, so the insert index already reflects
        // the shortened list when moving downward.
        liste.Remove(gezogeneId);
        int zeile = liste.IndexOf(zielId);
        // A target outside this sibling list puts the dragged ID last.
        if (zeile < 0) liste.Add(gezogeneId);
        else liste.Insert(wohin == Einfuegen.Davor ? zeile : zeile + 1, gezogeneId);
        return liste;
    }

    /// <summary>
    /// Nächste freie Rangfolge-Nummer für eine verschobene Kategorie.
    /// Kein Nachbar: Schrittweite. Am Ende: letzter Wert + Schrittweite.
    /// Dazwischen (am Anfang ab 0): bestehenden Abstand halbieren; ohne freie Zahl
    /// oder bei Werten kleiner 1 null, womit der Aufrufer die gesamte Ebene neu nummeriert.
    /// </summary>
    public static int? ZwischenNummer(int? davor, int? danach)
    {
        // A non-positive neighbour cannot be halved, so null forces renumbering.
        if (davor is <= 0 || danach is <= 0) return null;
        if (davor == null && danach == null) return Schrittweite;
        if (danach == null) return davor!.Value + Schrittweite;
        // A missing predecessor counts as 0: a next value of 10 gives 5, and a next value of 1
        // gives null.
        return Zwischenraum(davor.GetValueOrDefault(), danach.Value);
    }

    private static int? Zwischenraum(int unten, int oben)
    {
        if (oben <= unten) return null;
        // 10 and 20 give 15. 10 and 11 give 10, which the next line rejects.
        long mitte = (long)unten + (oben - unten) / 2;   // Mittelwert ganzzahlig, ohne Überlauf
        return mitte <= unten || mitte >= oben ? null : (int)mitte;
    }

    /// <summary>
    /// Neue lückenlose Zwischenräume (10, 20, 30, …) für eine vollständig
    /// sortierte Geschwisterliste; doppelte IDs erhalten nur einen Eintrag.
    /// </summary>
    public static IReadOnlyDictionary<int, int> VergebeNummern(IReadOnlyList<int> idsInReihenfolge)
    {
        var nummern = new Dictionary<int, int>();
        if (idsInReihenfolge == null) return nummern;
        int wert = Schrittweite;
        foreach (int id in idsInReihenfolge)
        {
            // A repeated ID keeps its first rank and uses up no number: [7, 3, 7, 9] becomes 7=10,
            // 3=20, 9=30.
            if (nummern.ContainsKey(id)) continue;
            nummern[id] = wert;
            wert += Schrittweite;
        }
        return nummern;
    }
}
