using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Lieferstand des Auftrags: wie viel der zugesagten Leistung geliefert ist.
/// Ergaenzung zu <see cref="AuftragStatus"/>.
/// Die Werte 0-2 (Keine, Teilweise, Vollstaendig) sind fest vergeben —
/// nie umsortieren, entfernen oder umbenennen; nur Anhaengen.
/// </summary>
public enum AuftragLieferfortschritt
{
    /// <summary>
    /// Zero means nothing has been delivered yet.
    /// </summary>
    [Description("Keine")]
    Keine = 0,

    [Description("Teilweise geliefert")]
    Teilweise = 1,

    [Description("Vollständig geliefert")]
    Vollstaendig = 2,
}
