using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Prüft das Ergebnis eines Mengenvergleichs, bevor eine Mengenkorrektur
/// erzeugt wird. Reine Funktion ohne Seiteneffekte.
/// </summary>
public static class MengenkorrekturGuard
{
    /// <summary>Toleranz für Mengenvergleiche; Beträge werden mit dem Zehnfachen verglichen.</summary>
    private const decimal Toleranz = 0.0005m;

    /// <summary>Leeres Ergebnis, wenn kein Verstoß vorliegt.</summary>
    private static readonly IReadOnlyList<MengenGuardVerstoss> Keine = Array.Empty<MengenGuardVerstoss>();

    /// <summary>
    /// Liefert alle Verstöße des Vergleichsergebnisses. Geprüft wird nur bei
    /// <see cref="Positionswirkung.Neu"/>; sonst oder ohne Zeilen ist die Liste leer.
    /// </summary>
    public static IReadOnlyList<MengenGuardVerstoss> Pruefe(MengenVergleichsErgebnis? ergebnis, Positionswirkung wirkung, bool freieZeilenMitBetrag = false, bool bruttoModus = false)
    {
        // Only new positions are checked. Any other effect returns an empty list, even when an
        // earlier correction is blocked.
        if (wirkung != Positionswirkung.Neu)
        {
            return Keine;
        }

        // A missing result or an empty line list yields no violation, so KeineMengenaenderung is
        // not reported in that case.
        if (ergebnis?.Zeilen == null || ergebnis.Zeilen.Count == 0)
        {
            return Keine;
        }

        var verstoesse = new List<MengenGuardVerstoss>();
        // Null lines are dropped. If every line is null, the All check below passes vacuously and
        // KeineMengenaenderung is reported.
        var zeilen = ergebnis.Zeilen.Where(z => z != null).ToList();

        // Violations are added in a fixed order: blocked, remaining quantity, remaining value, no
        // change.
        if (ergebnis.VorgaengerBlockiert)
        {
            verstoesse.Add(MengenGuardVerstoss.VorgaengerBlockiert);
        }

        // A line with no current quantity is ignored here, even if its remaining quantity is
        // already negative.
        if (zeilen.Any(z => !z.IstPauschale && Math.Abs(z.Aktuell) > Toleranz && z.Verbleibend < -Toleranz))
        {
            verstoesse.Add(MengenGuardVerstoss.RestmengeUeberschritten);
        }

        // A line counts as referenced if its net or gross amount is set, whatever the mode. The
        // value check itself uses only the amounts for the chosen mode.
        if (zeilen.Any(z => z.IstPauschale && WirdReferenziert(z, bruttoModus) && RestbetragsGuard.PruefePosition(z.OriginalWert.Wahl(bruttoModus), z.BereitsWert.Wahl(bruttoModus), z.AktuellWert.Wahl(bruttoModus)).Count > 0))
        {
            verstoesse.Add(MengenGuardVerstoss.RestwertUeberschritten);
        }

        // Amounts use ten times the quantity tolerance (0.005). A flat-rate line with an amount
        // counts as a change even at zero quantity.
        if (!freieZeilenMitBetrag && zeilen.All(z => Math.Abs(z.Aktuell) <= Toleranz && (!z.IstPauschale || !(Math.Abs(z.AktuellWert.Wahl(bruttoModus)) > Toleranz * 10m))))
        {
            verstoesse.Add(MengenGuardVerstoss.KeineMengenaenderung);
        }

        return verstoesse;
    }

    /// <summary>
    /// Eine Zeile gilt als referenziert, wenn sie eine Mengenänderung oder
    /// einen aktuellen Betrag (gewählt, netto oder brutto) trägt.
    /// </summary>
    private static bool WirdReferenziert(MengenVergleichsZeile z, bool bruttoModus)
        => Math.Abs(z.Aktuell) > Toleranz
            || Math.Abs(z.AktuellWert.Wahl(bruttoModus)) > Toleranz * 10m
            || Math.Abs(z.AktuellWert.Netto) > Toleranz * 10m
            || Math.Abs(z.AktuellWert.Brutto) > Toleranz * 10m;

    /// <summary>Schlüssel der Meldung zu einem Verstoß.</summary>
    public static string Schluessel(MengenGuardVerstoss verstoss)
        => "Correction.Mengenriegel." + verstoss;

    /// <summary>
    /// Unknown values fall back to the enum name, just as the key in Schluessel does.
    /// </summary>
    public static string Beschreibe(MengenGuardVerstoss verstoss)
        => verstoss switch
        {
            MengenGuardVerstoss.KeineMengenaenderung => "Keine Position ändert die Menge. Eine Korrektur ohne Mengendifferenz ergibt keinen Beleg.",
            MengenGuardVerstoss.RestmengeUeberschritten => "Es soll mehr korrigiert werden, als von der ursprünglichen Menge noch übrig ist. Frühere Korrekturen zu dieser Rechnung sind bereits berücksichtigt.",
            MengenGuardVerstoss.VorgaengerBlockiert => "Zu dieser Rechnung existiert eine Korrektur mit fehlendem, storniertem oder unbekanntem Status. Solange die nicht geklärt ist, lässt sich die verbleibende Menge nicht verlässlich bestimmen.",
            MengenGuardVerstoss.RestwertUeberschritten => "Eine Pauschale soll um mehr gemindert werden, als von ihrem Wert noch übrig ist. Frühere Korrekturen zu dieser Rechnung sind bereits berücksichtigt.",
            _ => verstoss.ToString()
        };
}

/// <summary>
/// Zeile der Originalrechnung, die einer Mengenkorrektur zugrunde liegt.
/// </summary>
public sealed record MengenkorrekturOriginalZeile(string PositionId, string Bezeichnung, decimal Menge, decimal EinzelpreisNetto, decimal EinzelpreisBrutto, decimal RabattProzent, decimal UmsatzsteuerProzent, string ArtikelNr = "", string Einheit = "");

/// <summary>
/// Eingabe des Nutzers zu einer Position. <see cref="RichtigeMenge"/>
/// ist null, wenn die Zeile frei bleibt.
/// </summary>
public sealed record MengenkorrekturEingabeZeile(string PositionId, decimal? RichtigeMenge);
