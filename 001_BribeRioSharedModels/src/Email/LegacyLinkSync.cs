/*
 * Turns the object type of a new e-mail link into a LegacyLinkResult saying whether a customer or
 * document row is touched and which id it gets.
 */
namespace BribeRio.SharedModels.Email;

/// <summary>
/// Berechnet den touch-Effekt einer E-Mail-Verknuepfung auf der Legacy-Karte
/// (kunden / dokumente .email_*).
/// </summary>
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

public static class LegacyLinkSync
{
    /// <summary>
    /// Matching is exact and case-sensitive: "kunde" or null falls to the default, which gives
    /// Touch false and no ids.
    /// </summary>
    public static LegacyLinkResult OnAdd(string objektTyp, int objektId) => objektTyp switch
    {
        "Kunde" => new LegacyLinkResult(true, kundeId: objektId, dokumentId: null),
        "Dokument" => new LegacyLinkResult(true, kundeId: null, dokumentId: objektId),
        _ => new LegacyLinkResult(false, null, null),
    };
}
