/*
 * Defines the data passed between the caller and a model client: tool definitions, tool calls, a
 * reply with token counts, per-area permission flags and timing records for executed tool steps.
 */
namespace BribeRio.Database.Analyse.Ki;

public sealed class AnalyseKiClientAntwort
{
    public IReadOnlyList<AnalyseKiToolAufruf> ToolAufrufe { get; init; } = [];

    public string? Text { get; init; }

    /// <summary>
    /// ToolAufrufe defaults to an empty list, so a reply without calls reports false here instead
    /// of failing on null.
    /// </summary>
    public bool IstToolAufruf => ToolAufrufe.Count > 0;

    public int InputTokens { get; init; }

    public int OutputTokens { get; init; }
}

public sealed class AnalyseKiToolDefinition
{
    public string Name { get; init; } = "";

    public string Beschreibung { get; init; } = "";

    /// <summary>
    /// Defaults to "{}", an empty JSON object.
    /// </summary>
    public string ParameterSchemaJson { get; init; } = "{}";
}

public sealed class AnalyseKiToolAufruf
{
    public string Id { get; init; } = "";

    public string Name { get; init; } = "";

    public string ArgumenteJson { get; init; } = "{}";
}

public sealed class AnalyseKiBerechtigungen
{
    public bool Kunden { get; init; }

    public bool Dokumente { get; init; }

    public bool Buchhaltung { get; init; }

    public bool Lager { get; init; }

    public bool Versand { get; init; }

    public bool Einkauf { get; init; }

    public bool Kalender { get; init; }

    public bool Produkte { get; init; }

    public bool SqlAnalyse { get; init; }

    /// <summary>
    /// A plain new() leaves every flag false; this factory sets all nine to true, SqlAnalyse
    /// included.
    /// </summary>
    public static AnalyseKiBerechtigungen Alle() => new()
    {
        Kunden = true,
        Dokumente = true,
        Buchhaltung = true,
        Lager = true,
        Versand = true,
        Einkauf = true,
        Kalender = true,
        Produkte = true,
        SqlAnalyse = true
    };
}

/// <summary>
/// Records a tool step's name, its duration in milliseconds and whether it succeeded.
/// </summary>
public sealed record AnalyseKiToolSchritt(
    string Name,
    long DauerMs,
    bool Erfolgreich);
