namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Pipeline-Phase eines Eingangsbelegs im Umschlag-Prinzip. Jede Phase fuehrt genau
/// eine Stufe weiter oder markiert einen Fehler; Fehlschlaege werden nie uebersprungen.
/// </summary>
public enum BelegPhase
{
    /// <summary>
    /// Fehler is terminal and sits last; it is not a further stage in the pipeline.
    /// </summary>
    Neu = 0,
    Analysierend = 1,
    Analysiert = 2,
    Entwurf = 3,
    Geprueft = 4,
    InCloud = 5,
    Fehler = 6,
}
