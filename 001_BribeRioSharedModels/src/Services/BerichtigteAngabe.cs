using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

/// <summary>Eine berichtigte Angabe: welches Feld, der bisherige und der richtige Wert, und der Text für den Kunden.</summary>
public sealed class BerichtigteAngabe
{
    public BerichtigungsFeld? Feld { get; set; }
    public string? AlterWert { get; set; }
    public string? NeuerWert { get; set; }
    public string? Kundentext { get; set; }
}
