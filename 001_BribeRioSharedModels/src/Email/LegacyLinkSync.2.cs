namespace BribeRio.SharedModels.Email;

/// <summary>Ergebnis einer Zuordnung: ob ein Kunde oder ein Dokument
/// berührt wird, und welcher.</summary>
public readonly struct LegacyLinkResult
{
    public bool Touch { get; }
    public int? KundeId { get; }
    public int? DokumentId { get; }

    public LegacyLinkResult(bool touch, int? kundeId, int? dokumentId)
    {
        Touch = touch;
        KundeId = kundeId;
        DokumentId = dokumentId;
    }
}

/// <summary>Bestimmt, was eine Zuordnung einer Mail zu einem Objekt berührt.</summary>
public static class LegacyLinkSync
{
    /// <summary>
    /// Type names are compared case-sensitively; any other type touches nothing and carries no ids.
    /// </summary>
    public static LegacyLinkResult OnAdd(string objektTyp, int objektId) => objektTyp switch
    {
        "Kunde" => new LegacyLinkResult(true, objektId, null),
        "Dokument" => new LegacyLinkResult(true, null, objektId),
        _ => new LegacyLinkResult(false, null, null),
    };
}
