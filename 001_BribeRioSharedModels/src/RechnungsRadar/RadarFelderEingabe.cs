using System.Globalization;

namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>
/// Die Zahlen-/Datum-Eingabe für Betrag/Datum aus dem Radar-Dialog — ohne Oberfläche, damit die
/// Tests die deutsche Schreibweise prüfen können.
/// </summary>
public static class RadarFelderEingabe
{
    /// <summary>
    /// Leerraum, Währungszeichen und Apostroph fallen weg. Genau drei Ziffern nach dem letzten
    /// Trennzeichen (Komma oder Punkt) sind eine Tausendergruppe, sonst sind sie Dezimalstellen;
    /// alle übrigen Trennzeichen gelten als Tausendertrenner.
    /// </summary>
    public static bool LiesBetrag(string? text, out decimal? betrag)
    {
        betrag = null;
        // E.g. "1'234,50 €" becomes "1234,50" before the separators are looked at.
        var bereinigt = new string((text ?? "")
            .Where(z => !char.IsWhiteSpace(z) && z is not ('€' or '$' or '£' or '\''))
            .ToArray());
        // Nothing left means no amount, which is true with null, unlike unparseable text, which is
        // false.
        if (bereinigt.Length == 0)
        {
            return true;   // leer: keine Angabe, kein Fehler
        }

        // "1.234,56" gives 1234.56 because two digits follow the last separator. "1.234" and
        // "1,234" both give 1234. "12,5" gives 12.5. In "1234," no digits follow, so the comma is
        // dropped, giving 1234.
        var letztesTrenn = bereinigt.LastIndexOfAny([',', '.']);
        var dezimalTeil = letztesTrenn >= 0 && bereinigt.Length - letztesTrenn - 1 != 3
            ? bereinigt[(letztesTrenn + 1)..]
            : "";
        var ganzTeil = letztesTrenn >= 0 && dezimalTeil.Length > 0
            ? bereinigt[..letztesTrenn]
            : bereinigt;

        // All remaining separators are removed and a single '.' is inserted, so the invariant
        // parse below never depends on the user's culture.
        var zahl = string.Concat(
            ganzTeil.Replace(".", "").Replace(",", ""),
            dezimalTeil.Length == 0 ? "" : $".{dezimalTeil}");
        // Only a leading sign and one decimal point are accepted. Letters, a second sign or an
        // exponent give false, and betrag stays null.
        if (!decimal.TryParse(
                zahl,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var wert))
        {
            return false;
        }

        betrag = wert;
        return true;
    }

    /// <summary>Die geänderten und bestätigten Felder. Das Datum kommt ohne Zeitanteil, die
    /// Währung so, wie Summe und Filter sie vergleichen.</summary>
    public static RechnungsFelder Baue(
        string? lieferant, string? nummer, DateTime? datum, decimal? betrag, string? waehrung)
    {
        return new RechnungsFelder
        {
            Lieferant = Leer(lieferant),
            RechnungsNr = Leer(nummer),
            RechnungsDatum = datum?.Date,
            Betrag = betrag,
            Waehrung = RadarSummen.Waehrung(waehrung) is { Length: > 0 } w ? w : null,
        };
    }

    private static string? Leer(string? wert)
        => string.IsNullOrWhiteSpace(wert) ? null : wert.Trim();
}
