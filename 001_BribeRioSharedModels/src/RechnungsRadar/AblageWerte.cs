/*
 * Holds the values gathered for filing one invoice: dates, supplier, invoice number, amount,
 * currency and mail metadata. All properties are init-only, and Adressat, Quelle and Portal start
 * from fixed defaults rather than null.
 */
namespace BribeRio.SharedModels.RechnungsRadar;

public sealed class AblageWerte
{
    public DateTime? RechnungsDatum { get; init; }
    public DateTime MailDatum { get; init; }
    public string? Lieferant { get; init; }
    public string? RechnungsNr { get; init; }
    public decimal? Betrag { get; init; }
    public string? Waehrung { get; init; }
    public string? Absender { get; init; }
    public string? Betreff { get; init; }
    public string? Postfach { get; init; }
    public string OriginalDateiname { get; init; } = string.Empty;
    public string Adressat { get; init; } = "unklar";
    public string Quelle { get; init; } = "anhang";
    public string Portal { get; init; } = string.Empty;
}
