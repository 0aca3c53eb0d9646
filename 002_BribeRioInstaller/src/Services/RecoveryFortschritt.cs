namespace BribeRio.Installer.Services;

/// <summary>
/// Eine Rückmeldung des Laufs an die Oberfläche.
/// </summary>
/// <param name="Phase">In welcher Phase der Lauf gerade ist.</param>
/// <param name="Prozent">Abgeschlossener Anteil in Prozent.</param>
public sealed record RecoveryFortschritt(RecoveryPhase Phase, double Prozent);
