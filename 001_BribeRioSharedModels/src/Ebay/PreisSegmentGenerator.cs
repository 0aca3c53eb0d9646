// ============================================================================
// DateiInformation  : PreisSegmentGenerator.cs
//
// Beschreibung      :
// Reine Generierungs-Funktion für die Preissegmente der
// Preisstatistik-Tabelle. Ausgelegt für Equal-Range-Bucketing:
// alle Segmente haben die selbe Breite (`schritt`).
// ============================================================================
#nullable enable

using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Ebay;

/// <summary>
/// Generiert equidistante Preissegmente (Equal-Range-Bucketing)
/// für die Preisstatistik-Tabelle.
/// </summary>
public static class PreisSegmentGenerator
{
    /// <summary>
    /// Generiert die Preissegmente für die Statistik-Tabelle.
    /// </summary>
    /// <param name="von">Untergrenze der Preisspanne (Euro)</param>
    /// <param name="bis">Obergrenze der Preisspanne (Euro)</param>
    /// <param name="schritt">Schrittweite in Euro (alle Tranchen gleich breit)</param>
    /// <returns>
    /// Liste der Paare (Von, Bis), in aufsteigender Reihenfolge.
    /// Die letzte Tranche wird bei <paramref name="bis"/> abgeschnitten,
    /// falls <c>von + n*schritt</c> sie nicht exakt ergibt.
    /// </returns>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Wenn <paramref name="schritt"/> &lt;= 0 ist.
    /// </exception>
    /// <remarks>
    /// <code>
    /// var segments = PreisSegmentGenerator.Erzeuge(0, 200, 40.0m);
    /// // → (0, 40), (40, 80), (80, 120), (120, 160), (160, 200)
    /// </code>
    /// </remarks>
    public static IReadOnlyList<(decimal Von, decimal Bis)> Erzeuge(
        decimal von,
        decimal bis,
        decimal schritt)
    {
        // A step of zero or less would never advance start, so the loop would not end.
        if (schritt <= 0m)
            throw new ArgumentOutOfRangeException(nameof(schritt),
                "Schritt muss > 0 sein.");

        var result = new List<(decimal, decimal)>();
        // If von is greater than or equal to bis, the list is empty. Example: 0, 100, step 30
        // gives (0,30), (30,60), (60,90), (90,100).
        for (decimal start = von; start < bis; start += schritt)
        {
            decimal end = start + schritt;
            // Only the last segment can be shorter than the step.
            if (end > bis) end = bis;
            result.Add((start, end));
        }
        return result;
    }
}
