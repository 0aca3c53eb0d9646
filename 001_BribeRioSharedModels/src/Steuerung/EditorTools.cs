/*
 * Request and response records for editor actions: undo, variants, checking, focus, opening a
 * document and output. They carry only data through init-only properties, and their defaults keep
 * strings and lists non-null when a sender leaves them out.
 */
namespace BribeRio.SharedModels.Steuerung;

public sealed record EditorRueckgaengigAntwort
{
    public EditorKiSchritt Schritt { get; init; } = new();
    public EditorZustand Zustand { get; init; } = new();
}

public sealed record EditorVarianteAuftrag
{
    /// <summary>
    /// Nullable here, while the variant response always carries a Stand string that is empty by
    /// default.
    /// </summary>
    public string? Stand { get; init; }
    public IReadOnlyList<EditorOperation> Operationen { get; init; } = Array.Empty<EditorOperation>();
}

public sealed record EditorVarianteAntwort
{
    public string Stand { get; init; } = "";
    public EditorSummen SummenJetzt { get; init; } = new();
    public EditorSummen SummenVariante { get; init; } = new();
    public IReadOnlyList<EditorAenderung> Aenderungen { get; init; } = Array.Empty<EditorAenderung>();
    public string Wirkung { get; init; } = "";
}

public sealed record EditorPruefenAuftrag
{
    /// <summary>
    /// Defaults to true, so the flag stays on unless a sender sets it false.
    /// </summary>
    public bool ERechnung { get; init; } = true;
}

public sealed record EditorPruefenAntwort
{
    public string Stand { get; init; } = "";
    public IReadOnlyList<EditorBefund> Befunde { get; init; } = Array.Empty<EditorBefund>();
    public bool Abschliessbar { get; init; }
}

public sealed record EditorBefund
{
    /// <summary>
    /// Defaults to "hinweis" rather than an empty string.
    /// </summary>
    public string Schwere { get; init; } = "hinweis";
    public string Code { get; init; } = "";
    public string Text { get; init; } = "";
    /// <summary>
    /// Feld and Position are optional, so a finding need not point at a field or position.
    /// </summary>
    public string? Feld { get; init; }
    public int? Position { get; init; }
}

public sealed record EditorFokusAuftrag
{
    public string? Feld { get; init; }
    public int? Position { get; init; }
    public string? Schluessel { get; init; }
}

public sealed record EditorOeffnenAuftrag
{
    public string? Belegart { get; init; }
    public int? KundeId { get; init; }
    public int? QuelleBelegId { get; init; }
}

public sealed record EditorAusgabeAuftrag
{
    /// <summary>
    /// Both flags default to true and stay on unless set false.
    /// </summary>
    public bool Pdf { get; init; } = true;
    public bool ERechnung { get; init; } = true;
}
