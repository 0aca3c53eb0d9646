using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Zeilentyp in Rechnungen (Einfügebare Zeilen)
/// </summary>
public enum Zeilentyp
{
    /// <summary>
    /// Normale Artikelzeile (Zeilentyp 0)
    /// </summary>
    [Description("Normal")]
    Normal = 0,

    /// <summary>
    /// Einfügebare Zeile / Leerzeile (Zeilentyp 1)
    /// </summary>
    [Description("Leerzeile")]
    Leerzeile = 1,

    /// <summary>
    /// Versand-Zeile (Zeilentyp 2)
    /// </summary>
    [Description("Versand")]
    Versand = 2
}
