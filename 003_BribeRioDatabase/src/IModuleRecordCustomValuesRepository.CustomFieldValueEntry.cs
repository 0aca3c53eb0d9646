using System.Collections.Generic;
using System.Threading.Tasks;

namespace BribeRio.Database;

/// <summary>
/// Ein vorhandener Wert einer benutzerdefinierten Spalte: ein tatsaechlich
/// gesetzter Wert in der EAV-Tabelle MODUL_RECORD_CUSTOM_VALUES mit seiner
/// Haeufigkeit — Grundlage der Endansicht-Dropdown-Vorschlaege.
/// </summary>
public class CustomFieldValueEntry
{
    /// <summary>
    /// The value exactly as stored in the value table; this is what appears in the dropdown
    /// suggestion.
    /// </summary>
    public string Wert { get; set; }
    /// <summary>
    /// Number of times this value occurs in the column, used to rank the suggestions; stored as a
    /// long.
    /// </summary>
    public long Haeufigkeit { get; set; }
}
