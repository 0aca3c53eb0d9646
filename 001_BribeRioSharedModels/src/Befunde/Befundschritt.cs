namespace BribeRio.SharedModels.Befunde;

/// <summary>
/// Ein Schritt einer laufenden Prüfung, wie ihn die Anzeige „Prüfung läuft“ zeigt.
/// </summary>
/// <remarks>
/// Bewusst so klein wie <see cref="Befund"/>. Geschrieben wird ein Schritt als Zeile mit
/// dem Präfix <see cref="Praefix"/>.
/// </remarks>
public sealed record Befundschritt(
    string Lauf,
    string Art,
    string? Bereich,
    string Text,
    int? Anzahl = null,
    string? Status = null)
{
    /// <summary>Die laufende Prüfung begann; <see cref="Anzahl"/> ist der Gesamtumfang.</summary>
    public const string Start = "start";

    /// <summary>Ein Bereich wird geprüft; <see cref="Bereich"/> trägt die Gruppe.</summary>
    public const string Pruefe = "pruefe";

    /// <summary>Ein Bereich ist fertig; <see cref="Anzahl"/> die Befunde in ihm.</summary>
    public const string Bereichsende = "bereich";

    /// <summary>Der Lauf ist beendet; die Liste liegt gespeichert.</summary>
    public const string Fertig = "fertig";

    /// <summary>Das Präfix, an dem Prüfschritte im Ausgabestrom zu erkennen sind.</summary>
    public const string Praefix = "befund-schritt ";
}
