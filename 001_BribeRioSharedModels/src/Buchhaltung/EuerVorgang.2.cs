/*
 * Describes one booking line that comes from a voucher, a document or a payment: its source and
 * id, number, text, kind, net, tax and gross amounts, an optional payment date and an optional
 * hint.
 */
namespace BribeRio.SharedModels.Buchhaltung;

public sealed class EuerVorgang
{
    public EuerVorgangQuelle Quelle { get; set; }
    public int QuelleId { get; set; }
    public int Nummer { get; set; }
    public string Text { get; set; } = string.Empty;
    public EuerVorgangArt Art { get; set; }
    public decimal Netto { get; set; }
    public decimal Ust { get; set; }
    public decimal Brutto { get; set; }
    public DateTime? Zahlungsdatum { get; set; }
    public EuerHinweisGrund? Hinweis { get; set; }
}
