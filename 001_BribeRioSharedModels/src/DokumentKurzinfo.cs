using BribeRio.SharedModels;


namespace BribeRio.SharedModels;

/// <summary>
/// Liefert die Daten der Dokument-Übersicht, die auf Grundlage eines Dokuments angezeigt wird und zur Auswahl dient
/// </summary>
public sealed class DokumentKurzinfo
{
    /// <summary>
    /// Immutable after initialisation. The text fields default to an empty string, so they are
    /// never null unless a caller sets null.
    /// </summary>
    public int Id { get; init; }
    public int Nr { get; init; }
    public DateTime Datum { get; init; }
    public int KundeId { get; init; }
    public string DokumentTyp { get; init; } = "";
    public string DokumentStatus { get; init; } = "";
}
