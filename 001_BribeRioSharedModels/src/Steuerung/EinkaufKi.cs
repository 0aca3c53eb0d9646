/*
 * Holds size limits and the ordered names of the purchasing steps and time-range filters.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

public static class EinkaufKi
{
    public const int HoechstGroesse = 200;

    /// <summary>
    /// The default of 50 lies below the maximum of 200.
    /// </summary>
    public const int StandardGroesse = 50;

    public const int HoechstArtikel = 100;

    public const int HoechstOffeneBestellungen = 50;

    public static IReadOnlyList<string> Schritte { get; } =
        new[] { "ZuBestellen", "Bestellt", "WareDa", "RechnungZahlung", "Erledigt", "Storniert" };

    public static IReadOnlyList<string> Zeitraeume { get; } =
        new[] { "Alle", "Heute", "Tage7", "Tage30", "Tage90", "DiesesJahr", "Vorjahr" };
}
