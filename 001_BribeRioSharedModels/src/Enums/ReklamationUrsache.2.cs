using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Ursache einer Reklamation
/// </summary>
public enum ReklamationUrsache
{
    /// <summary>Eigener Fehler</summary>
    [Description("Eigener Fehler")]
    EigenerFehler = 0,

    /// <summary>Lieferantenfehler</summary>
    [Description("Lieferantenfehler")]
    Lieferantenfehler = 1,

    /// <summary>Herstellerfehler</summary>
    [Description("Herstellerfehler")]
    Herstellerfehler = 2,

    /// <summary>Transportschaden</summary>
    [Description("Transportschaden")]
    Transportschaden = 3,

    /// <summary>Vom Kunden verursacht</summary>
    [Description("Vom Kunden verursacht")]
    Kundenverursachung = 4,

    /// <summary>Bedienfehler</summary>
    [Description("Bedienfehler")]
    Bedienfehler = 5,

    /// <summary>Ungeklärt</summary>
    [Description("Ungeklärt")]
    Ungeklaert = 6
}
