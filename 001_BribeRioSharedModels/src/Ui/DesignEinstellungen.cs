namespace BribeRio.SharedModels.Ui;

/// <summary>
/// Das Hell/Dunkel-Einstellungsmodell. Bewusst ohne jede WPF-Abhängigkeit.
/// </summary>
public sealed class DesignEinstellungen
{
    /// <summary>
    /// Unset, this holds the DesignModus member whose value is 0.
    /// </summary>
    public DesignModus Modus { get; set; }
}
