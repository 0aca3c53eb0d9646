namespace BribeRio.SharedModels.Kalender;

/// <summary>Art des verknüpften Belegs für kontextbezogene Kalender-Termine.</summary>
public enum KalenderQuelleZielTyp
{
    /// <summary>
    /// Keine is 0, so an unset value means no linked Beleg.
    /// </summary>
    Keine,
    Dokument,
    Versand,
}
