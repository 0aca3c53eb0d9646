namespace BribeRio.Installer.Services;

/// <summary>Der Fortschritt eines Guard-Vorgangs: die Phase und der Anteil in Prozent.</summary>
public sealed record GuardFortschritt(GuardPhase Phase, double Prozent);
