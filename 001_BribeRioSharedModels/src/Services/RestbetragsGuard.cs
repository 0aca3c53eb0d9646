using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Prüft, dass eine Korrektur den Rest nicht unterschreitet: Original plus bereits Gebuchtes (negativ)
/// plus der neue Betrag darf nicht unter null fallen, für den ganzen Beleg und je Position.
/// </summary>
public static class RestbetragsGuard
{
    private const decimal Toleranz = 0.0005m;

    private static readonly IReadOnlyList<RestGuardVerstoss> Keine = Array.Empty<RestGuardVerstoss>();

    public static IReadOnlyList<RestGuardVerstoss> PruefeDokument(decimal original, decimal bereits, decimal aktuell)
        => original + bereits + aktuell < -Toleranz ? new[] { RestGuardVerstoss.DokumentRestUnterschritten } : Keine;

    public static IReadOnlyList<RestGuardVerstoss> PruefePosition(decimal original, decimal bereits, decimal aktuell)
        => original + bereits + aktuell < -Toleranz ? new[] { RestGuardVerstoss.PositionsRestUnterschritten } : Keine;
}
