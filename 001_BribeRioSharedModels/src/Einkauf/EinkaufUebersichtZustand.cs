namespace BribeRio.SharedModels.Einkauf;

/// <summary>Zustand der Einkaufsuebersicht.</summary>
public sealed class EinkaufUebersichtZustand
{
    /// <summary>Quelle der gelesenen Zeilen.</summary>
    public string? UebersichtPfad { get; set; }

    /// <summary>Meldung an die Bedienung.</summary>
    public string? Pruefhinweis { get; set; }

    /// <summary>Gelesene Rechnungen mit ihren Zeilen.</summary>
    public List<EinkaufGeleseneRechnung> Rechnungen { get; set; } = new();

    /// <summary>Manuelle Zuordnung vom Quell-Zeilen-Schluessel auf die Bestellnummer.</summary>
    public Dictionary<string, string> Handzuordnung { get; set; } = new();
}
