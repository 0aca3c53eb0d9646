using System.Collections.Generic;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Was die Einkauf-Übersicht vom Ordner sieht: die gelesenen Rechnungsdateien und
/// die von Hand vorgenommenen Zuordnungen.
/// </summary>
public sealed class EinkaufUebersichtZustand
{
    public List<EinkaufGeleseneRechnung> Rechnungen { get; set; } = new();

    /// <summary>
    /// Manual assignments keyed and valued by string, kept apart from what was read.
    /// </summary>
    public Dictionary<string, string> Handzuordnung { get; set; } = new();

    public string? UebersichtPfad { get; set; }

    /// <summary>
    /// Optional note about the folder state as a whole.
    /// </summary>
    public string? Pruefhinweis { get; set; }
}
