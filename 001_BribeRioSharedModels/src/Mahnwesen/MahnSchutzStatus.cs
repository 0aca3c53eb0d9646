using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>
/// Ergebnis der Vorprüfung, bevor im Mahnwesen ein Beleg entsteht.
/// </summary>
/// <param name="Geprueft">Ob die Vorprüfung tatsächlich durchgeführt wurde.</param>
/// <param name="RegisterEindeutig">Ob je Forderung nur ein Mahnregister besteht.</param>
/// <param name="VersandReservierung">Ob der Versand reserviert werden kann.</param>
/// <param name="Vorbereitungen">Ob die Vorbereitungen geprüft werden konnten.</param>
/// <param name="Fehlend">Namen aller Prüfungen, die in dieser Lage nicht durchgeführt werden konnten.</param>
/// <param name="GeprueftUmUtc">Zeitpunkt der Prüfung, UTC.</param>
/// <param name="Grund">Grund, wenn der Schutz nicht geprüft wurde.</param>
public sealed record MahnSchutzStatus(
    bool Geprueft,
    bool RegisterEindeutig,
    bool VersandReservierung,
    bool Vorbereitungen,
    IReadOnlyList<string> Fehlend,
    DateTime GeprueftUmUtc,
    string? Grund = null)
{
    /// <summary>Der Schutz besteht vollständig: wiederholtes Aufrufen führt zu keinem Doppelversand.</summary>
    public bool DoppelversandGeschuetzt => Geprueft && RegisterEindeutig && VersandReservierung;

    /// <summary>Geprüft, aber der Schutz vor Doppelversand ist nicht vollständig.</summary>
    public bool SchutzFehlt => Geprueft && !DoppelversandGeschuetzt;

    /// <summary>
    /// Every check is false and the list of missing checks is empty. The time defaults to the
    /// current UTC time.
    /// </summary>
    public static MahnSchutzStatus NichtGeprueft(string? grund = null, DateTime? umUtc = null)
        => new(
            false,
            false,
            false,
            false,
            Array.Empty<string>(),
            umUtc ?? DateTime.UtcNow,
            grund);

    /// <summary>
    /// Blank and duplicate names (compared ordinally) are dropped from the missing checks. Geprueft
    /// is always true and Grund is always null here.
    /// </summary>
    public static MahnSchutzStatus Aus(
        bool registerEindeutig,
        bool versandReservierung,
        bool vorbereitungen,
        IEnumerable<string> fehlend,
        DateTime? umUtc = null)
        => new(
            true,
            registerEindeutig,
            versandReservierung,
            vorbereitungen,
            (fehlend ?? Enumerable.Empty<string>())
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Distinct(StringComparer.Ordinal)
                .ToArray(),
            umUtc ?? DateTime.UtcNow,
            null);

    /// <summary>
    /// Kopie für den Rückfallbetrieb: das Register gilt nicht als eindeutig, „schema_cache“ kommt zu den fehlenden Prüfungen.
    /// </summary>
    public MahnSchutzStatus MitRueckfall()
        => new(
            Geprueft,
            false,
            VersandReservierung && Geprueft,
            Vorbereitungen && Geprueft,
            Fehlend.Concat(new[] { "schema_cache" }).Distinct(StringComparer.Ordinal).ToArray(),
            GeprueftUmUtc,
            Grund);
}
