/*
 * Holds the resolved invoice customer for the editor as an immutable record with init-only
 * properties, compared by value across all of them.
 */
namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Editor-Sicht des aufgelösten Rechnungskunden.
/// </summary>
public sealed record EditorKunde
{
    /// <summary>
    /// Unlike the nullable fields, KundeId and both flags fall back to 0 and false when not set.
    /// </summary>
    public int KundeId { get; init; }
    public string? KundenNr { get; init; }
    public string? Name { get; init; }
    public string? Strasse { get; init; }
    public string? Plz { get; init; }
    public string? Ort { get; init; }
    public string? Land { get; init; }
    public string? UstIdNr { get; init; }
    public string? Email { get; init; }
    public string? Ansprechpartner { get; init; }
    public string? Sprache { get; init; }
    public int? ZahlungszielTage { get; init; }
    public decimal? KundenRabattProzent { get; init; }
    public string? LeitwegId { get; init; }
    public bool Gesperrt { get; init; }
    public bool NochNichtAngelegt { get; init; }
}
