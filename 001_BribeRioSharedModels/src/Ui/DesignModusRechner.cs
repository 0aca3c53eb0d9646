namespace BribeRio.SharedModels.Ui;

/// <summary>
/// Die reine, WPF-freie Mathematik zum Hell/Dunkel-Modus.
/// </summary>
public static class DesignModusRechner
{
    /// <summary>
    /// Ob gerade dunkel gerechnet wird: <see cref="DesignModus.Dunkel"/> ist immer
    /// dunkel, <see cref="DesignModus.Automatisch"/> folgt dem übergebenen
    /// System-Wert, alles andere ist hell.
    /// </summary>
    public static bool IstDunkel(DesignModus modus, bool systemIstDunkel) => modus switch
    {
        DesignModus.Dunkel => true,
        DesignModus.Automatisch => systemIstDunkel,
        _ => false,
    };

    /// <summary>
    /// Wandelt einen Modus-Text (Klartext oder Zahlenwert, egal welche
    /// Groß-/Kleinschreibung) in einen <see cref="DesignModus"/>; unbekannter Text
    /// oder ein nicht definierter Zahlenwert ergibt immer <see cref="DesignModus.Hell"/>
    /// (fehlendes/kaputtes Einstellungsfeld = Standard).
    /// </summary>
    public static DesignModus AusText(string? text)
        => Enum.TryParse(text, true, out DesignModus modus) && Enum.IsDefined(typeof(DesignModus), modus)
           ? modus
           : DesignModus.Hell;
}
