namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Spezifikation fuer einen Benutzer-Wirkungsort: Modul, Tabelle sowie Benutzer- und
/// Firmenspalte.
/// </summary>
public sealed class BenutzerImpactSpec
{
    public string Modul { get; }
    public string Tabelle { get; }
    public string UserSpalte { get; }
    public string FirmaSpalte { get; }

    /// <summary>
    /// When not given, the company column defaults to "firma_id", the same tenant column that the
    /// compiler filters on.
    /// </summary>
    public BenutzerImpactSpec(string modul, string tabelle, string userSpalte, string firmaSpalte = "firma_id")
    {
        Modul = modul;
        Tabelle = tabelle;
        UserSpalte = userSpalte;
        FirmaSpalte = firmaSpalte;
    }
}
