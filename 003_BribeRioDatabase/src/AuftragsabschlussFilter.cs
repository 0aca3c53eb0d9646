namespace BribeRio.SharedModels.Auftragsabschluss;

/// <summary>
/// Filter und Seite der Auftragsabschluss-Liste; null filtert nicht.
/// </summary>
public sealed class AuftragsabschlussFilter
{
    public AuftragsabschlussStatus? Status { get; set; }
    public AuftragsabschlussAbrechnungsstatus? Abrechnungsstatus { get; set; }
    public AuftragsabschlussVersandstatus? Versandstatus { get; set; }
    public DateTime? VonUtc { get; set; }
    public DateTime? BisUtc { get; set; }
    public string? Suchtext { get; set; }
    public int Offset { get; set; }
    public int Limit { get; set; } = 100;

    /// <summary>Wirft, wenn die Seite keinen Sinn ergibt (negativer Versatz, Grenze nicht positiv).</summary>
    public void Validieren()
    {
        if (Offset < 0) throw new ArgumentOutOfRangeException(nameof(Offset));
        if (Limit <= 0) throw new ArgumentOutOfRangeException(nameof(Limit));
    }
}
