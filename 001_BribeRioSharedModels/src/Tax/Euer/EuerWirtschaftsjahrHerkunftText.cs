/*
 * Converts the origin of the fiscal year start between EuerWirtschaftsjahrHerkunft and its stored
 * text. Anything other than FirmaWirtschaftsjahr becomes FestVerdrahtet in both directions.
 */
using System;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>Die gespeicherte Schreibweise der Herkunft des Wirtschaftsjahrbeginns.</summary>
public static class EuerWirtschaftsjahrHerkunftText
{
    public const string FestVerdrahtet = "fest_verdrahtet";

    public const string FirmaWirtschaftsjahr = "firma_wirtschaftsjahr";

    public static string Aus(EuerWirtschaftsjahrHerkunft herkunft) =>
        herkunft == EuerWirtschaftsjahrHerkunft.FirmaWirtschaftsjahr ? FirmaWirtschaftsjahr : FestVerdrahtet;

    /// <summary>
    /// The comparison trims and ignores case. Null, empty or unknown text falls back to
    /// FestVerdrahtet.
    /// </summary>
    public static EuerWirtschaftsjahrHerkunft Zu(string text) =>
        string.Equals(text?.Trim(), FirmaWirtschaftsjahr, StringComparison.OrdinalIgnoreCase)
            ? EuerWirtschaftsjahrHerkunft.FirmaWirtschaftsjahr
            : EuerWirtschaftsjahrHerkunft.FestVerdrahtet;
}
