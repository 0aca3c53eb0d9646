using System;
using System.Globalization;

namespace BribeRio.SharedModels.Calculation;

/// <summary>
/// Einheitliche Preisgenauigkeit über alle Ansichten: Geldwerte mit
/// <see cref="Stellen"/> Nachkommastellen runden und mit derselben Rundung formatieren.
/// Anzeigeformat für Preise: `#,##0.00##` (mindestens 2, höchstens 4 Nachkommastellen).
/// </summary>
public static class Preisgenauigkeit
{
    /// <summary>Anzahl der Nachkommastellen für Geldwerte.</summary>
    public const int Stellen = 4;

    /// <summary>Anzeigeformat: mindestens zwei, höchstens vier Dezimalstellen.</summary>
    public const string AnzeigeFormat = "#,##0.00##";

    /// <summary>Eingabeformat: mindestens zwei, höchstens vier Dezimalstellen, ohne Tausendertrennzeichen.</summary>
    public const string EingabeFormat = "0.00##";

    /// <summary>
    /// AwayFromZero rounds 1.23455 to 1.2346, where the default banker's rounding would give 1.2346
    /// only for odd digits.
    /// </summary>
    public static decimal RundePreis(decimal wert)
        => Math.Round(wert, Stellen, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Rounds first so the displayed digits match the stored value; a null culture falls back to
    /// invariant formatting.
    /// </summary>
    public static string Formatiere(decimal wert, IFormatProvider? kultur)
        => RundePreis(wert).ToString(AnzeigeFormat, kultur ?? CultureInfo.InvariantCulture);
}
