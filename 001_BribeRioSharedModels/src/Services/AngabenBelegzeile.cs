namespace BribeRio.SharedModels.Services;

/// <summary>Eine Belegzeile zu einer berichtigten Angabe.</summary>
public sealed record AngabenBelegzeile(string Bezeichnung, string? Beschreibung);
