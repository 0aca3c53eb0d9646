namespace BribeRio.SharedModels.Einkauf;

/// <summary>Eine gelesene Rechnung mit ihren Zeilen.</summary>
public sealed class EinkaufGeleseneRechnung
{
    /// <summary>Quell-Excel der gelesenen Rechnung.</summary>
    public string Pfad { get; set; } = string.Empty;

    /// <summary>Aenderungszeitpunkt des Quell-Exemplars in UTC-Ticks.</summary>
    public long AenderungUtcTicks { get; set; }

    /// <summary>Noch kein kompletter Rechnungssatz gelesen.</summary>
    public bool NichtGelesen { get; set; }

    /// <summary>Die gelesenen Rechnungszeilen.</summary>
    public List<EinkaufRechnungsZeile> Zeilen { get; set; } = new();

    /// <summary>Ein Pruefhinweis solange der Satz nicht vollstaendig gelesen ist.</summary>
    public string? Pruefhinweis { get; set; }
}
