/*
 * Defines a list request, in which every filter is optional and paging has defaults. It also
 * defines the matching response with rows, a total, a price-visibility flag and counts keyed by
 * step name.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

public sealed record EinkaufListeAuftrag
{
    public string? Schritt { get; init; }

    public bool? Ueberfaellig { get; init; }

    public int? LieferantId { get; init; }

    public string? Lieferant { get; init; }

    public string? Zeitraum { get; init; }

    public string? Suche { get; init; }

    /// <summary>
    /// Defaults to 1 when the caller sets no page.
    /// </summary>
    public int Seite { get; init; } = 1;

    /// <summary>
    /// Defaults to EinkaufKi.StandardGroesse (50).
    /// </summary>
    public int Groesse { get; init; } = EinkaufKi.StandardGroesse;
}

public sealed record EinkaufListeAntwort
{
    /// <summary>
    /// Because the member is required, every object initializer must set it, which replaces the
    /// empty-array default.
    /// </summary>
    public required IReadOnlyList<EinkaufListeEintrag> Zeilen { get; init; } = System.Array.Empty<EinkaufListeEintrag>();

    public required int Gesamt { get; init; }

    public required bool PreiseSichtbar { get; init; }

    public required IReadOnlyDictionary<string, int> JeSchritt { get; init; } = new Dictionary<string, int>();
}
