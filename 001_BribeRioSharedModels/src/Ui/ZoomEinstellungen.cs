namespace BribeRio.SharedModels.Ui;

/// <summary>
/// Das globale Zoom- und pro-Maske-Override-Modell. Bewusst ohne jede WPF-Abhängigkeit
/// (vgl. <see cref="DesignEinstellungen"/>).
/// </summary>
public sealed class ZoomEinstellungen
{
    /// <summary>
    /// Not clamped here; out-of-range values are clamped only when ZoomRechner reads them.
    /// </summary>
    public int GlobalProzent { get; set; } = 100;

    /// <summary>
    /// Masken-Key -> Zoom-Prozent.
    /// </summary>
    public Dictionary<string, int> ProMaske { get; set; } = new();
}
