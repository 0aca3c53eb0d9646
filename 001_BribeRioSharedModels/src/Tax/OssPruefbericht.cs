namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Prüfbericht einer OSS-Meldung vor dem Export: sammelt alle Befunde
/// und zählt Fehler und Warnungen.
/// </summary>
public sealed class OssPruefErgebnis
{
    /// <summary>
    /// Defaults to empty, so a report without findings has zero errors and allows export.
    /// </summary>
    public IReadOnlyList<OssPruefBefund> Befunde { get; init; } = Array.Empty<OssPruefBefund>();

    /// <summary>
    /// Recounted from Befunde on every access; nothing is cached.
    /// </summary>
    public int Fehler => Befunde.Count(b => b.Schwere == OssPruefSchwere.Fehler);
    public int Warnungen => Befunde.Count(b => b.Schwere == OssPruefSchwere.Warnung);

    /// <summary>Export ist nur ohne Fehler zulässig.</summary>
    public bool ExportErlaubt => Fehler == 0;
}

public sealed class OssPruefBefund
{
    public OssPruefSchwere Schwere { get; init; }

    /// <summary>Stabiler Code aus <see cref="OssReturnValidationCodes"/>.</summary>
    public string Code { get; init; } = string.Empty;

    public string Meldung { get; init; } = string.Empty;

    /// <summary>Optionaler fachlicher Bezug (z. B. Verbrauchsmitgliedstaat) für die Gruppierung in der UI.</summary>
    public string? Verbrauchsland { get; init; }
}
