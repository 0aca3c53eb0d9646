using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Wahl zwischen Regelbesteuerung und Kleinunternehmerregelung, datiert an den
/// Vorgang.
///
/// Rechtsgrundlage: § 19 UStG (Kleinunternehmer).
/// </summary>
public static class UmsatzsteuerStatus
{
    /// <summary>
    /// Der Status, der am Stichtag gilt: unter den Zeiträumen, die den Stichtag
    /// umfassen, gewinnt der mit dem spätesten Beginn, bei Gleichstand die höhere Id.
    /// Ohne Stichtag oder ohne passenden Zeitraum ist der Status unbekannt.
    /// </summary>
    public static UmsatzsteuerStatusArt ZumStichtag(
        IEnumerable<UmsatzsteuerStatusZeitraum> zeitraeume,
        DateTime? stichtag)
    {
        // Without a reference date the status is reported as unknown, even if periods are stored.
        if (!stichtag.HasValue)
        {
            return UmsatzsteuerStatusArt.Unbekannt;
        }

        // Only the calendar day counts, so a period whose GueltigBis is that day still covers a
        // reference time late in the evening.
        var tag = stichtag.Value.Date;

        // A null collection counts as empty and null entries are skipped. Overlapping periods are
        // allowed: the latest start wins, then the higher Id, so the result does not depend on
        // input order.
        var gewaehlt = (zeitraeume ?? [])
            .Where(z => z is not null)
            .Where(z => z.GueltigVon.Date <= tag)
            .Where(z => !z.GueltigBis.HasValue || z.GueltigBis.Value.Date >= tag)
            .OrderByDescending(z => z.GueltigVon)
            .ThenByDescending(z => z.Id)
            .FirstOrDefault();

        return gewaehlt?.Art ?? UmsatzsteuerStatusArt.Unbekannt;
    }

    /// <summary>
    /// Wie <see cref="ZumStichtag"/>; ist für einen gesetzten Stichtag kein Zeitraum
    /// hinterlegt, wird der Stammdaten-Freitext gelesen. Ein daraus gewonnener Status
    /// ist als Rückfall gekennzeichnet.
    /// </summary>
    public static SteuerstatusAufloesung ZumStichtagMitRueckfall(
        IEnumerable<UmsatzsteuerStatusZeitraum> zeitraeume,
        DateTime? stichtag,
        string? stammdatenFreitext)
    {
        var strukturiert = ZumStichtag(zeitraeume, stichtag);
        if (strukturiert != UmsatzsteuerStatusArt.Unbekannt)
        {
            return new SteuerstatusAufloesung(strukturiert, Rueckfall: false);
        }
        // Without a reference date the free text is not read, so a fallback status always belongs
        // to a dated request.
        if (!stichtag.HasValue)
        {
            return new SteuerstatusAufloesung(UmsatzsteuerStatusArt.Unbekannt, Rueckfall: false);
        }

        var frei = AusFreitext(stammdatenFreitext);
        return frei == UmsatzsteuerStatusArt.Unbekannt
            ? new SteuerstatusAufloesung(UmsatzsteuerStatusArt.Unbekannt, Rueckfall: false)
            : new SteuerstatusAufloesung(frei, Rueckfall: true);
    }

    /// <summary>
    /// Liest den Status aus einem Freitext anhand der bekannten Formulierungen.
    /// "Kleinunternehmer" hat Vorrang vor den Formulierungen der Regelbesteuerung.
    /// </summary>
    public static UmsatzsteuerStatusArt AusFreitext(string? freitext)
    {
        if (string.IsNullOrWhiteSpace(freitext))
        {
            return UmsatzsteuerStatusArt.Unbekannt;
        }

        // This is a case-insensitive substring match, so the word counts wherever it appears in
        // the text. It is checked first, so a text that also names Regelbesteuerung resolves to
        // Kleinunternehmer.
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
