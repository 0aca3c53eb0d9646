using System;
using System.Linq;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Zeitpunkte eines <see cref="TrackingResult"/> fuer den Kunden.
/// </summary>
public static class TrackingZeitpunkte
{
    /// <summary>
    /// Effektiver Zustellzeitpunkt. Fallback-Kette: <see cref="TrackingResult.ZugestelltAm"/>
    /// → Zeitstempel des Events mit Code <c>delivered</c> → <see cref="TrackingResult.LetzteAktualisierung"/>
    /// → voraussichtliche Zustellung. Nur gefuellt, wenn die Sendung zugestellt ist.
    /// </summary>
    public static DateTime? Zugestellt(TrackingResult? ergebnis)
    {
        // Undelivered parcels yield null even when ZugestelltAm is set.
        if (ergebnis is null || !ergebnis.IstZugestellt)
            return null;

        // Max over nullable DateTime returns null on an empty sequence instead of throwing, so no
        // matching event just falls through the chain. StatusCode is trimmed and compared
        // case-insensitively; null codes never match.
        var ereignisZeit = (ergebnis.Events ?? new System.Collections.Generic.List<TrackingEvent>())
            .Where(e => e is not null
                        && e.Zeitstempel.HasValue
                        && string.Equals(e.StatusCode?.Trim(),
                            "delivered",
                            StringComparison.OrdinalIgnoreCase))
            .Select(e => e.Zeitstempel)
            .Max();

        // ZugestelltAm wins even over a later delivered event.
        return ergebnis.ZugestelltAm ?? ereignisZeit ?? ergebnis.LetzteAktualisierung
               ?? ergebnis.VoraussichtlicheZustellung;
    }

    /// <summary>
    /// Zustellfenster der Sendung. Nur geliefert, wenn es ein echtes Fenster ist
    /// (beide Grenzen, gleicher Tag, Ende &gt;= Anfang).
    /// </summary>
    public static (DateTime Von, DateTime Bis)? Zustellfenster(TrackingResult? ergebnis)
    {
        // Windows crossing midnight are rejected: 22:00 to 01:00 next day gives null, while 10:00
        // to 12:00 stays valid. Equal bounds count as a window.
        if (ergebnis?.ZustellfensterVon is not { } von
            || ergebnis?.ZustellfensterBis is not { } bis
            || von.Date != bis.Date
            || bis < von)
            return null;
        return (von, bis);
    }
}

/// <summary>
/// Anzahl der Pakete je Verpackungsvorlage.
/// </summary>
/// <param name="VorlageId">Id der Verpackungsvorlage</param>
/// <param name="AnzahlPakete">Anzahl Pakete</param>
/// <param name="ZuletztAm">Zeitpunkt der letzten Nutzung</param>
public sealed record VerpackungsNutzung(int VorlageId, int AnzahlPakete, DateTime? ZuletztAm);

/// <summary>Ueberschreitung einer Verpackungsgrenze.</summary>
/// <param name="Grenze">ueberschrittene Verpackungsgrenze</param>
/// <param name="Ist">Ist-Wert</param>
/// <param name="Hoechstens">Hoechstwert</param>
public sealed record GrenzUeberschreitung(VerpackungsGrenze Grenze, decimal Ist, decimal Hoechstens);
