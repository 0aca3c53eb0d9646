namespace BribeRio.Installer.Services;

/// <summary>Das Ergebnis eines Guard-Schritts: Erfolg, ein Code und wahlweise Einzelheiten.</summary>
public sealed record GuardAusgang(bool Ok, string Code, string? Details = null);
