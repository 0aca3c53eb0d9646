using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Vorstrukturierte Kundenforderung einer Reklamation.
/// Abhängig von <see cref="ReklamationRichtung"/>: für "An uns" bevorzugt
/// Nachbesserung/Reparatur/Ersatzlieferung/Rückgabe/Preisreduzierung/
/// Rückzahlung/Erneute Leistungserbringung; für "An Lieferant" Nachbesserung,
/// Reparatur, Ersatzlieferung, Rückgabe, Preisnachlass, Rückforderung/Verrechnung.
/// </summary>
public enum Kundenforderung
{
    /// <summary>
    /// Nachbesserung is 0, so an unset demand reads as Nachbesserung rather than as empty.
    /// </summary>
    [Description("Nachbesserung")]
    Nachbesserung = 0,

    [Description("Reparatur")]
    Reparatur = 1,

    [Description("Ersatzlieferung")]
    Ersatzlieferung = 2,

    [Description("Vollständige Rückgabe")]
    VollstaendigeRueckgabe = 3,

    [Description("Teilweise Rückgabe")]
    TeilweiseRueckgabe = 4,

    [Description("Preisreduzierung")]
    Preisreduzierung = 5,

    [Description("Vollständige Rückzahlung")]
    VollstaendigeRueckzahlung = 6,

    [Description("Teilweise Rückzahlung")]
    TeilweiseRueckzahlung = 7,

    [Description("Erneute Leistungserbringung")]
    ErneuteLeistungserbringung = 8,

    /// <summary>
    /// Vertragsaufhebung and SonstigeLoesung are not in the summary's lists for either direction.
    /// </summary>
    [Description("Vertragsaufhebung")]
    Vertragsaufhebung = 9,

    [Description("Sonstige Lösung")]
    SonstigeLoesung = 10,
}
