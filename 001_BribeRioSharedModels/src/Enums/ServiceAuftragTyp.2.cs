using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Typ eines Service-Auftrags (AP16 AP16-5): Die frühere Sammeltabelle
/// <c>Laufkarte</c> (Reparatur, Montage, Demontage, Wartung/Service, Sonstiges)
/// wird zum Auftrag desselben Endgeräts (<see cref="ServiceAuftrag.EndgeraetNr"/>
/// steuert, von wo Kopf- und Positionsdaten gelesen werden).
/// <para>Werte 0–4 liegen bewusst zu den früheren
/// <c>ReparaturLaufkarte.LaufkartenTyp</c>-Werten passend, damit eine Umbenennung
/// kein Datenmigrationsschritt hat (stille Umdatierungen sind ausgeschlossen).</para>
/// <para>Reservierte Werte für die Nachfolgeschritte (AP16-12 Pausen- und
/// Fahrtzeit-Panel, AP16-11 Termin-Auftrag): dafür sind die IDs 5 und
/// 6 reserviert.</para>
/// </summary>
public enum ServiceAuftragTyp
{
    /// <summary>
    /// Values 0 to 4 must keep these numbers because stored data relies on them. Do not renumber or
    /// reorder.
    /// </summary>
    [Description("Reparatur")]
    Reparatur = 0,

    [Description("Montage")]
    Montage = 1,

    [Description("Demontage")]
    Demontage = 2,

    [Description("Wartung / Service")]
    WartungService = 3,

    /// <summary>
    /// Sonstiges = 4 is the last value taken over from the older type list. Pause = 5 and Fahrtzeit
    /// = 6 come after it.
    /// </summary>
    [Description("Sonstiges")]
    Sonstiges = 4,

    /// <summary>Reserviert für den Pausen-Auftragssplit (AP16 AP16-12).</summary>
    [Description("Pause")]
    Pause = 5,

    /// <summary>Reserviert für die manuell buchbare Fahrtzeit (AP16 AP16-12).</summary>
    [Description("Fahrtzeit")]
    Fahrtzeit = 6
}
