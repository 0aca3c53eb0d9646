using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Art eines Reparatur-Zeitereignisses (Audit). Laufkarten-Ereignisse nutzen die Typen
/// <see cref="LaufkarteErstellt"/> bis <see cref="ArtikelEingetroffen"/> — die bestehenden
/// Start/Pause/Ende-Typen sind unveraendert.
/// </summary>
public enum ReparaturZeitEreignisTyp
{
    /// <summary>
    /// Values are implicit: Gestartet = 0, Pausiert = 1, Fortgesetzt = 2 and Beendet = 3. New event
    /// types must go at the end, or stored audit entries change meaning.
    /// </summary>
    [Description("Gestartet")]
    Gestartet,
    [Description("Pausiert")]
    Pausiert,
    [Description("Fortgesetzt")]
    Fortgesetzt,
    [Description("Beendet")]
    Beendet,
    /// <summary>
    /// LaufkarteErstellt (4) through ArtikelEingetroffen (11) form one contiguous block. A range
    /// check between these two members only works while nothing is inserted inside the block.
    /// </summary>
    [Description("Laufkarte erstellt")]
    LaufkarteErstellt,
    [Description("Laufkarte gedruckt")]
    LaufkarteGedruckt,
    [Description("Laufkarte geöffnet (Vorschau)")]
    LaufkarteGeoeffnet,
    [Description("Laufkarte deaktiviert")]
    LaufkarteDeaktiviert,
    [Description("Laufkarte reaktiviert")]
    LaufkarteReaktiviert,
    [Description("Ausschuss gebucht")]
    AusschussGebucht,
    [Description("Folgelaufkarte erstellt")]
    FolgelaufkarteErstellt,
    [Description("Artikel eingetroffen")]
    ArtikelEingetroffen
}
