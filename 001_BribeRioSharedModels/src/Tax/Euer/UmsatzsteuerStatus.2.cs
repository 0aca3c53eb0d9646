using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Der ermittelte Umsatzsteuerstatus und woher er stammt.
/// </summary>
public readonly struct SteuerstatusAufloesung
{
    public SteuerstatusAufloesung(UmsatzsteuerStatusArt art, bool ausStammdaten)
    {
        Art = art;
        AusStammdaten = ausStammdaten;
    }

    public UmsatzsteuerStatusArt Art { get; }

    /// <summary>
    /// Wahr, wenn kein Zeitraum griff und der Status aus dem Freitext der Stammdaten stammt.
    /// </summary>
    public bool AusStammdaten { get; }
}

/// <summary>
/// Ein Zeitraum, in dem für eine Firma ein bestimmter Umsatzsteuerstatus galt.
/// </summary>
public sealed class UmsatzsteuerStatusZeitraum
{
    public int Id { get; init; }
    public int FirmaId { get; init; }
    public UmsatzsteuerStatusArt Art { get; init; }

    /// <summary>Erster Tag, an dem der Status gilt.</summary>
    public DateTime GueltigVon { get; init; }

    public DateTime? GueltigBis { get; init; }
    public string Quelle { get; init; } = string.Empty;
}

public static class UmsatzsteuerStatus
{
    /// <summary>
    /// Welcher Status an einem Tag galt. Ohne Stichtag oder ohne passenden Zeitraum ist er Unbekannt.
    /// </summary>
    public static UmsatzsteuerStatusArt ZumStichtag(IEnumerable<UmsatzsteuerStatusZeitraum>? zeitraeume, DateTime? stichtag)
    {
        if (stichtag is null)
        {
            return UmsatzsteuerStatusArt.Unbekannt;
        }

        // Only the date counts; the time of day of the key date is dropped.
        DateTime tag = stichtag.Value.Date;

        // Beginnt ein Zeitraum am Tag des Stichtags, gilt er schon. Passen mehrere, zählt der
        // später beginnende, bei gleichem Beginn der später eingetragene.
        return (zeitraeume ?? Enumerable.Empty<UmsatzsteuerStatusZeitraum>())
            .Where(z => z is not null)
            .Where(z => z.GueltigVon.Date <= tag)
            .Where(z => z.GueltigBis is null || z.GueltigBis.Value.Date >= tag)
            .OrderByDescending(z => z.GueltigVon)
            .ThenByDescending(z => z.Id)
            .FirstOrDefault()?.Art ?? UmsatzsteuerStatusArt.Unbekannt;
    }

    /// <summary>
    /// Wie <see cref="ZumStichtag"/> - liefert der Zeitraum aber Unbekannt, fällt es bei bekanntem
    /// Stichtag auf den Freitext aus den Stammdaten zurück. Liefern beide etwas, gewinnt der Zeitraum.
    /// </summary>
    public static SteuerstatusAufloesung ZumStichtagMitRueckfall(
        IEnumerable<UmsatzsteuerStatusZeitraum>? zeitraeume,
        DateTime? stichtag,
        string? stammdatenFreitext)
    {
        // The free text is consulted only if no period yields a known status.
        UmsatzsteuerStatusArt aus_dem_zeitraum = ZumStichtag(zeitraeume, stichtag);
        if (aus_dem_zeitraum != UmsatzsteuerStatusArt.Unbekannt)
        {
            return new SteuerstatusAufloesung(aus_dem_zeitraum, false);
        }
        // Without a key date the free text is ignored entirely.
        if (stichtag is null)
        {
            return new SteuerstatusAufloesung(UmsatzsteuerStatusArt.Unbekannt, false);
        }

        UmsatzsteuerStatusArt aus_dem_freitext = AusFreitext(stammdatenFreitext);
        return aus_dem_freitext == UmsatzsteuerStatusArt.Unbekannt
            ? new SteuerstatusAufloesung(UmsatzsteuerStatusArt.Unbekannt, false)
            : new SteuerstatusAufloesung(aus_dem_freitext, true);
    }

    /// <summary>Liest den Status aus einem Freitext; "Kleinunternehmer" hat Vorrang vor den Besteuerungsarten.</summary>
    public static UmsatzsteuerStatusArt AusFreitext(string? freitext)
    {
        if (string.IsNullOrWhiteSpace(freitext))
        {
            return UmsatzsteuerStatusArt.Unbekannt;
        }
        // Case does not matter; a text naming both small business and standard taxation counts as
        // small business.
        if (freitext.IndexOf("Kleinunternehmer", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return UmsatzsteuerStatusArt.Kleinunternehmer;
        }
        if (freitext.IndexOf("Regelbesteuerung", StringComparison.OrdinalIgnoreCase) >= 0
            || freitext.IndexOf("Soll-Besteuerung", StringComparison.OrdinalIgnoreCase) >= 0
            || freitext.IndexOf("Ist-Besteuerung", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return UmsatzsteuerStatusArt.Regelbesteuerung;
        }
        return UmsatzsteuerStatusArt.Unbekannt;
    }
}
