using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Speicherorte;

/// <summary>
/// Bericht über die letzte Änderung der Speicherorte einer Firma:
/// wann, an welchem Arbeitsplatz, von wem, und die Werte vorher und nachher je Art.
/// </summary>
public sealed class SpeicherorteAenderung
{
    public DateTime ZeitpunktUtc { get; set; }
    public string? Arbeitsplatz { get; set; }
    public string? Benutzer { get; set; }
    /// <summary>
    /// Keys are SpeicherortArt names from ToString(), not the JsonSchluessel names.
    /// </summary>
    public Dictionary<string, string> Vorher { get; set; } = new Dictionary<string, string>();
    public Dictionary<string, string> Nachher { get; set; } = new Dictionary<string, string>();
}
