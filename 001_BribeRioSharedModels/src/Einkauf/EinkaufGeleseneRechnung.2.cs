using System.Collections.Generic;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Eine gelesene Lieferanten-Rechnungsdatei mit ihren Rechnungszeilen.
/// </summary>
public sealed class EinkaufGeleseneRechnung
{
    public string Pfad { get; set; } = string.Empty;

    public List<EinkaufRechnungsZeile> Zeilen { get; set; } = new();

    /// <summary>Aenderungszeitpunkt der Datei zur Lesezeit (UTC-Ticks).</summary>
    public long AenderungUtcTicks { get; set; }

    /// <summary>
    /// Set when the file could not be read; then Zeilen stays empty and Pruefhinweis may say why.
    /// </summary>
    public bool NichtGelesen { get; set; }

    public string? Pruefhinweis { get; set; }
}
