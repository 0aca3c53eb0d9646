/*
 * Holds one entry's data with no logic; Quelle with QuelleId refers back to its source, and
 * Zahlungsdatum and Hinweis stay null when unset.
 */
#nullable enable
namespace BribeRio.SharedModels.Buchhaltung;

public sealed class EuerVorgang
{
    public EuerVorgangQuelle Quelle { get; set; }
    public int QuelleId { get; set; }
    public int Nummer { get; set; }
    public EuerVorgangArt Art { get; set; }
    public decimal Netto { get; set; }
    public decimal Ust { get; set; }
    /// <summary>
    /// Set independently; nothing here derives it from Netto plus Ust.
    /// </summary>
    public decimal Brutto { get; set; }
    public string Text { get; set; } = string.Empty;
    public DateTime? Zahlungsdatum { get; set; }
    public EuerHinweisGrund? Hinweis { get; set; }
}
