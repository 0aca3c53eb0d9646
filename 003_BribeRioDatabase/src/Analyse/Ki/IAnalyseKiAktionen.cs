using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Aktionen fuer KI-Tools, die ihr Ergebnis direkt in eine bereits geoeffnete Maske uebergeben.
/// </summary>
public interface IAnalyseKiAktionen
{
    /// <summary>
    /// Legt einen Beleg-Entwurf im bereits geoeffneten Beleg-Fenster ab.
    /// Rueckgabe: Meldungstext.
    /// </summary>
    Task<string> BelegEntwurfOeffnenAsync(AnalyseKiBelegEntwurf entwurf, CancellationToken ct);
}
