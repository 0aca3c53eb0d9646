using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Die eine Regel, die entscheidet, was eine Korrekturposition am Bestand bewirkt.
///
/// <para>
/// Sie ist bewusst getrennt und ohne UI, damit sie sich zuverlässig testen
/// lässt und jede Stelle, die erstellt, setzt und berechnet, dieselbe Antwort
/// bekommt.
/// </para>
/// </summary>
public static class KorrekturWirkungsRegel
{
    /// <summary>
    /// Only these five reasons act on value. Any other reason, including one newly added to the
    /// enum, stays quantity-based unless listed here.
    /// </summary>
    private static bool IstWertgrund(Korrekturgrund grund) => grund
        is Korrekturgrund.FalscherPreis
        or Korrekturgrund.RabattSkontoNachtraeglich
        or Korrekturgrund.VersandkostenVergessen
        or Korrekturgrund.Kulanz
        or Korrekturgrund.ReklamationPreisminderung;

    /// <summary>
    /// Wirkung einer ausgewählten Verwendung.
    ///
    /// <para>
    /// Entscheidend ist die Korrekturart: eine Stornoposition wirkt immer mengenbezogen,
    /// der Grund ändert daran nichts. Bei einer normalen Korrektur hängt die Wirkung vom
    /// Grund ab — nur ein Wertgrund wirkt wertbezogen, alle anderen Gründe bleiben
    /// mengenbezogen.
    /// </para>
    /// </summary>
    public static Positionswirkung Bestimme(Korrekturart art, Korrekturgrund grund)
    {
        // Both cancellation kinds act on quantity even with a value reason such as FalscherPreis.
        if (art is Korrekturart.VollstaendigStornieren or Korrekturart.StornierenUndNeuErstellen)
        {
            return Positionswirkung.Mengenbezogen;
        }

        return IstWertgrund(grund) ? Positionswirkung.Wertbezogen : Positionswirkung.Mengenbezogen;
    }

    /// <summary>
    /// Wirkung aus der gespeicherten Kopfzeile — für die Berechnung, die am
    /// Dokument arbeitet.
    /// </summary>
    public static Positionswirkung BestimmeAusTyp(Korrekturtyp? typ, Korrekturgrund? grund)
    {
        // Only Vollstaendig overrides the reason. A null type falls through to the reason check.
        if (typ == Korrekturtyp.Vollstaendig) return Positionswirkung.Mengenbezogen;

        // Ohne Begründung bleibt es mengenbezogen.
        if (grund == null) return Positionswirkung.Mengenbezogen;

        return IstWertgrund(grund.Value) ? Positionswirkung.Wertbezogen : Positionswirkung.Mengenbezogen;
    }
}
