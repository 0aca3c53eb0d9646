using BribeRio.SharedModels;
using BribeRio.SharedModels.Tax;

namespace BribeRio.Database;

/// <summary>
/// Ergebnis der datenbankseitigen Luecken-Suche.
/// <see cref="Vollstaendigkeit"/> zeigt, ob die Suche vollstaendig abgelaufen ist.
/// </summary>
public sealed class OssLueckenErgebnis
{
    /// <summary>Ergebnis fuer eine nicht gepruefte Suche mit dem angegebenen Grund.</summary>
    public static OssLueckenErgebnis NichtGeprueft(string grund) =>
        new OssLueckenErgebnis
        {
            Vollstaendigkeit = OssVollstaendigkeit.NichtGeprueft(grund)
        };

    /// <summary>
    /// Vollstaendigkeit der Suche; ohne Angabe gilt sie als nicht gelaufen.
    /// </summary>
    public OssVollstaendigkeit Vollstaendigkeit { get; init; } =
        OssVollstaendigkeit.NichtGeprueft("Lueckensuche nicht gelaufen.");

    /// <summary>Die gefundenen Belege nach Id; standardmaessig leer.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<int, Dokument> BelegeNachId { get; init; } =
        new System.Collections.Generic.Dictionary<int, Dokument>();
}
