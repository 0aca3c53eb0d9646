/*
 * Keines (0) is what an unset value holds, and its label is a plain dash; values 1 to 4 name the
 * actual outcomes.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>Ergebnis beim Abschluss eines Serviceauftrags.</summary>
public enum ServiceAuftragAbschlussErgebnis
{
    [Description("—")]
    Keines = 0,

    [Description("Erfolgreich repariert")]
    ErfolgreichRepariert = 1,

    [Description("Ohne Erfolg")]
    OhneErfolg = 2,

    [Description("Pausiert")]
    Pausiert = 3,

    [Description("Ausschuss")]
    Ausschuss = 4,
}
