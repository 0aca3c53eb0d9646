using System;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Ein aufgelöster Umsatzsteuerstatus mit seiner Herkunft: aus den Stammdaten oder nicht.
/// </summary>
public readonly struct SteuerstatusAufloesung
{
    /// <summary>
    /// default(SteuerstatusAufloesung) has AusStammdaten false and Art set to the enum's zero
    /// value.
    /// </summary>
    public SteuerstatusAufloesung(UmsatzsteuerStatusArt art, bool ausStammdaten)
    {
        Art = art;
        AusStammdaten = ausStammdaten;
    }

    public UmsatzsteuerStatusArt Art { get; }

    public bool AusStammdaten { get; }
}

/// <summary>Ein Eintrag der Zeitraumliste.</summary>
public sealed class UmsatzsteuerStatusZeitraum
{
    public int Id { get; init; }

    public int FirmaId { get; init; }

    public UmsatzsteuerStatusArt Art { get; init; }

    public DateTime GueltigVon { get; init; }

    public DateTime? GueltigBis { get; init; }

    /// <summary>
    /// An empty string when no source is given.
    /// </summary>
    public string Quelle { get; init; } = string.Empty;
}
