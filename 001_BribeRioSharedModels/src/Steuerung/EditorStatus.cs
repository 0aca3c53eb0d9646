namespace BribeRio.SharedModels.Steuerung;

/// <summary>Statusflags des Editors.</summary>
public sealed record EditorStatus
{
    /// <summary>Es gibt lokale, noch nicht gespeicherte Änderungen.</summary>
    public bool Ungespeichert { get; init; }
    /// <summary>Die Vorschau entspricht nicht mehr dem aktuellen Stand.</summary>
    public bool VorschauVeraltet { get; init; }
    /// <summary>Es wird gerade gespeichert.</summary>
    public bool SpeichertGerade { get; init; }
    /// <summary>Ein Speichern wurde angefragt.</summary>
    public bool SpeichernAngefragt { get; init; }
    /// <summary>Der Editor wird gerade bearbeitet.</summary>
    public bool InBearbeitung { get; init; }
}
