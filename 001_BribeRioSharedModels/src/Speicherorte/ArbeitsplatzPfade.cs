using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Speicherorte;

/// <summary>
/// Arbeitsplatzeigene Speicherortpfade einer Firma. Leere Einträge werden
/// verworfen, die übrigen Pfade getrimmt.
/// </summary>
public sealed class ArbeitsplatzPfadeStand
{
    public ArbeitsplatzPfadeStand(int firmaId,
        IReadOnlyDictionary<SpeicherortArt, string> pfade)
    {
        FirmaId = firmaId;
        // Keys are copied into a new dictionary, so later changes to the caller's dictionary do
        // not affect this state. A null argument gives an empty state.
        Pfade = (pfade ?? new Dictionary<SpeicherortArt, string>())
            .Where(p => !string.IsNullOrWhiteSpace(p.Value))
            .ToDictionary(p => p.Key, p => p.Value.Trim());
    }

    public int FirmaId { get; }

    /// <summary>Arbeitsplatzpfade der Firma FirmaId.</summary>
    public IReadOnlyDictionary<SpeicherortArt, string> Pfade { get; }

    /// <summary>Eigener Pfad der Firma FirmaId zur Art, sonst null.</summary>
    public string? Pfad(SpeicherortArt art)
        => Pfade.TryGetValue(art, out var pfad) ? pfad : null;
}

/// <summary>
/// Hält den aktuellen Stand der Arbeitsplatzpfade für die geteilte Logik.
/// Solange kein Stand gesetzt ist, liefert EigenerPfad null.
/// </summary>
public static class ArbeitsplatzPfade
{
    /// <summary>
    /// Replaced as a whole object and never changed in place, so readers see either the old state
    /// or the new one.
    /// </summary>
    private static volatile ArbeitsplatzPfadeStand? _aktuell;

    /// <summary>Aktueller Stand; null, solange keiner gesetzt ist.</summary>
    public static ArbeitsplatzPfadeStand? Aktuell
    {
        get => _aktuell;
        set => _aktuell = value;
    }

    /// <summary>
    /// Eigener Pfad des Arbeitsplatzes zur Art, falls der Stand zu firmaId gehört, andernfalls null.
    /// </summary>
    public static string? EigenerPfad(int firmaId, SpeicherortArt art)
    {
        // The field is read once so the null check, the company check and the lookup all use the
        // same state even if it is replaced meanwhile.
        var stand = _aktuell;
        // A company id of 0 or below never matches, so it never gets a workstation path.
        return stand is null || firmaId <= 0 || stand.FirmaId != firmaId
            ? null
            : stand.Pfad(art);
    }
}
