namespace BribeRio.Database.Services;

/// <summary>
/// Fachliche Ergebnisart der PIN-Passwortsetzung.
/// </summary>
public enum PasswortPerPinErgebnisArt
{
    /// <summary>
    /// Erfolg is member zero and therefore the default value of this enum.
    /// </summary>
    Erfolg,
    Weiter,
    EingabeFehlt,
    KennungOderPinUnbekannt,
    PasswortUngueltig,
    KeineLokaleDatenbank,
    Fehler,
}
