namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>
/// Bereits aufgelöste Aktionsgrundlage für das Mahnformular: Aktion mit optionaler Stufe, Datum und Grund.
/// </summary>
public sealed record MahnAktionsLage(string Aktion, int? Stufe = null, DateTime? Ab = null, string? Grund = null);
