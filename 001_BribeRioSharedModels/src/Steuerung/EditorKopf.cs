/*
 * Holds the editor's invoice header as an immutable record whose properties are set only at
 * initialization; each is nullable, so an unset field stays null rather than taking a default.
 */
namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Editor-Sicht des Rechnungskopfs.
/// </summary>
public sealed record EditorKopf
{
    /// <summary>
    /// Dates are plain strings here, so this type enforces no format or parsing.
    /// </summary>
    public string? Belegdatum { get; init; }
    public string? LeistungVon { get; init; }
    public string? LeistungBis { get; init; }
    public string? Lieferdatum { get; init; }
    public int? ZahlungszielTage { get; init; }
    public string? FaelligAm { get; init; }
    public decimal? SkontoProzent { get; init; }
    public int? SkontoTage { get; init; }
    public decimal? GesamtrabattProzent { get; init; }
    public decimal? Versandkosten { get; init; }
    public string? Bestellnummer { get; init; }
    public string? Projekt { get; init; }
    public string? Bemerkung { get; init; }
    public string? Kopftext { get; init; }
    public string? Schlusstext { get; init; }
    public string? Sprache { get; init; }
    public string? PreisModus { get; init; }
    public string? Steuerfall { get; init; }
    public string? GueltigBis { get; init; }
}
