/*
 * Init-only records carrying an editor's output result (stand, PDF and XML paths, findings, hint)
 * and a save request with its answer.
 */
namespace BribeRio.SharedModels.Steuerung;

public sealed record EditorAusgabeAntwort
{
    public string Stand { get; init; } = "";

    public string PdfPfad { get; init; } = "";

    public string XmlPfad { get; init; } = "";

    public IReadOnlyList<EditorBefund> Befunde { get; init; } = Array.Empty<EditorBefund>();

    public string Hinweis { get; init; } = "";
}

public sealed record EditorSpeichernAuftrag
{
    /// <summary>
    /// Unlike the other strings here, this has no empty default, so it stays null unless set.
    /// </summary>
    public string Anlass { get; init; }
}

public sealed record EditorSpeichernAntwort
{
    public bool Angefragt { get; init; }

    public string Stand { get; init; } = "";

    public IReadOnlyList<EditorBefund> Befunde { get; init; } = Array.Empty<EditorBefund>();
}
