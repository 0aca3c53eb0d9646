using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Ergebnis, mit dem eine Reparatur abgeschlossen wurde (Spalte abschluss_ergebnis). Die 0 bleibt
/// frei, so liest sich eine Reparatur ohne Ergebnis nie als Ausschuss.
/// </summary>
public enum ReparaturAbschlussergebnis
{
    [Description("Ausschuss")]
    Ausschuss = 1,
}
