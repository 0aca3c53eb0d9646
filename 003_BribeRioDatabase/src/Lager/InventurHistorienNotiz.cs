using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Lager.Inventur;

namespace BribeRio.Database.Lager;

/// <summary>
/// Texte und Einordnung der Lagerplatz-Historie zu einer Inventurzählung. Bei verborgenem Soll
/// (Blindzählung) nennen die Texte weder Soll noch Abweichung.
/// </summary>
public static class InventurHistorienNotiz
{
    /// <summary>
    /// Ordnet eine gespeicherte Zähleingabe ein: erste Zählung, Nachzählung (angeforderte Nachzählung,
    /// andere Menge, anderer Zähler oder geänderte Seriennummern), nur geänderte Begründung oder
    /// unverändert.
    /// </summary>
    public static InventurZaehlEreignis Einordnen(bool warSchonGezaehlt, bool nachzaehlungWarOffen,
        int? alteMenge, int neueMenge, bool andererZaehler, bool seriennummernGeaendert,
        InventurAbweichungsGrund? alterGrund, InventurAbweichungsGrund? neuerGrund,
        string? alterKommentar, string? neuerKommentar)
    {
        if (!warSchonGezaehlt)
            return InventurZaehlEreignis.Gezaehlt;
        if (nachzaehlungWarOffen || alteMenge != neueMenge || andererZaehler || seriennummernGeaendert)
            return InventurZaehlEreignis.Nachgezaehlt;
        if (alterGrund != neuerGrund
            || !string.Equals((alterKommentar ?? "").Trim(), (neuerKommentar ?? "").Trim(), StringComparison.Ordinal))
            return InventurZaehlEreignis.BegruendungErfasst;
        return InventurZaehlEreignis.Unveraendert;
    }

    /// <summary>Eintrag einer Zählung, z. B. "Inventur INV-2025-0007: gezählt 8 (Soll 10, Abweichung -2)
    /// – Fehlt – Zähler: M. Muster".</summary>
    public static string Bauen(string anzeige, int sollMenge, int istMenge, int? abweichung,
        InventurAbweichungsGrund? grund, string? gezaehltVonName, bool bestandVerborgen)
    {
        var text = $"Inventur {anzeige}: gezählt {istMenge}";
        if (!bestandVerborgen)
            text += $" (Soll {sollMenge}, Abweichung {abweichung ?? istMenge - sollMenge:+0;-0;0})";
        if (grund is InventurAbweichungsGrund g)
            text += " – " + InventurTexte.GrundLabel(g);
        if (!string.IsNullOrWhiteSpace(gezaehltVonName))
            text += " – Zähler: " + gezaehltVonName.Trim();
        return text;
    }

    /// <summary>Eintrag einer geänderten Begründung zu einer bereits gezählten Position.</summary>
    public static string BegruendungBauen(string anzeige, int sollMenge, int istMenge,
        InventurAbweichungsGrund? grund, bool kommentarGeaendert, bool bestandVerborgen)
    {
        var text = $"Inventur {anzeige}: Begründung erfasst"
                   + (bestandVerborgen ? $" (Ist {istMenge})" : $" (Soll {sollMenge}, Ist {istMenge})")
                   + " – " + (grund is InventurAbweichungsGrund g ? InventurTexte.GrundLabel(g) : "ohne Grund");
        return kommentarGeaendert ? text + ", Kommentar geändert" : text;
    }

    /// <summary>Die alte Menge des Historieneintrags ist das Soll; bei verborgenem Soll keine.</summary>
    public static int? AlteMenge(int sollMenge, bool bestandVerborgen)
        => bestandVerborgen ? null : sollMenge;
}
