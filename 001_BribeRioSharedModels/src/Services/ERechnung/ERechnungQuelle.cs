using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services.ERechnung;

/// <summary>
/// Woher E-Rechnungs-Erzeuger ihre Beleginhalte holen.
/// </summary>
public static class ERechnungQuelle
{
    /// <summary>
    /// True, wenn die Belegart ihre Positionen aus dem gespeicherten Beleg
    /// beziehen muss statt aus dem laufenden Arbeitszustand
    /// (Abschlags- und Schlussrechnung).
    /// </summary>
    public static bool AusGespeichertemBeleg(DokumentArt art)
        => art == DokumentArt.Abschlagsrechnung || art == DokumentArt.Schlussrechnung;
}
