using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Bezeichnet den Zahlungsstatus einer Rechnung.
/// Wird persistent in <c>kun_ist_abgeschlossen_int</c> gespeichert.
/// </summary>
public enum RechnungStatus
{
    /// <summary>
    /// Same persisted column name as LieferStatus per the summaries; the numbers mean different
    /// things there.
    /// </summary>
    [Description("Offen")]
    Offen = 0,

    [Description("Teilweise bezahlt")]
    TeilweiseBezahlt = 1,

    [Description("Abgeschlossen")]
    Abgeschlossen = 2,

    [Description("Storniert")]
    Storniert = 3,

    /// <summary>
    /// Entwurf is 4, above Abgeschlossen, so the numbers do not rank payment progress.
    /// </summary>
    [Description("Entwurf")]
    Entwurf = 4,

    /// <summary>Legacy-Wert, bleibt bis zur VM-Bereinigung innerhalb des Auftragsmoduls bestehen.</summary>
    [Description("Nicht bezahlt")]
    NichtBezahlt = 5,

    /// <summary>Legacy-Wert, bleibt bis zur VM-Bereinigung innerhalb des Auftragsmoduls bestehen.</summary>
    [Description("Überfällig")]
    Ueberfaellig = 6,

    /// <summary>Legacy-Wert, bleibt bis zur VM-Bereinigung innerhalb des Auftragsmoduls bestehen.</summary>
    [Description("Abgemahnt")]
    Abgemahnt = 7
}
