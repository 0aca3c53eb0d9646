namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Auftrag, einen Lauf jetzt zu starten.
/// </summary>
public sealed record BankAutopilotLaufAuftrag
{
    /// <summary>Die Firma der Bankkonten.</summary>
    public int FirmaId { get; init; }

    /// <summary>Der Beauftragte des Laufs.</summary>
    public Guid BenutzerId { get; init; }
}

/// <summary>
/// Ergebnis eines von Hand angestoßenen Laufs. <see cref="Gestartet"/> =
/// <c>false</c> kommt mit einem Grund.
/// </summary>
public sealed record BankAutopilotLaufStart
{
    /// <summary>
    /// When false, the summary above expects Grund to be set; LaufId, Grund and FruehestensUm are
    /// all nullable.
    /// </summary>
    public bool Gestartet { get; init; }

    public string? LaufId { get; init; }

    public string? Grund { get; init; }

    /// <summary>
    /// Nullable DateTime with no fixed Kind in this record.
    /// </summary>
    public DateTime? FruehestensUm { get; init; }
}
