namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Auftrag zum Vorbereiten der Mahnungen.
/// </summary>
public sealed record MahnVorbereitenAuftrag
{
    public int FirmaId { get; init; }

    public System.Guid BenutzerId { get; init; }

    /// <summary>Die Rechnungen, für die Mahnungen vorbereitet werden sollen.</summary>
    public IReadOnlyList<int> RechnungIds { get; init; } = [];

    public bool Ausdruecklich { get; init; }

    public bool Dauerhaft { get; init; }
}

/// <summary>Eine Ergebniszeile beim Vorbereiten der Mahnungen je Rechnung.</summary>
public sealed record MahnVorbereitenZeile
{
    public int RechnungId { get; init; }
    /// <summary>
    /// May be null, so callers cannot assume every row carries a stage.
    /// </summary>
    public int? Stufe { get; init; }
    /// <summary>
    /// Ergebnis and Grund fall back to empty strings when unset.
    /// </summary>
    public string Ergebnis { get; init; } = "";
    public string Grund { get; init; } = "";

    public bool Einmalig { get; init; }
}
