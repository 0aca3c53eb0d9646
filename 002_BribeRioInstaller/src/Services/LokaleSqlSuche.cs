using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace BribeRio.Installer.Services;

/// <summary>
/// Eine SQL-Server-Instanz des Rechners und ihre Datenordner laut Registry:
/// <c>DefaultData</c> aus <c>…\MSSQLServer</c> und
/// <c>SQLDataRoot</c> aus <c>…\Setup</c> plus <c>DATA</c>.
/// </summary>
public sealed record LokaleSqlInstanz(string Name, IReadOnlyList<string> DatenOrdner);

/// <summary>
/// Das Ergebnis der Suche: welche Instanzen es gibt, für welche davon man es
/// empfiehlt, und ob dort schon eine BribeRio-Datenbank steht.
/// </summary>
public sealed record LokalerSqlBefund(IReadOnlyList<string> Instanzen, string? Bevorzugt, bool BribeRioDatenbank)
{
    /// <summary>Kein SQL-Server gefunden.</summary>
    public static readonly LokalerSqlBefund Keiner = new(System.Array.Empty<string>(), null, false);

    /// <summary>
    /// This depends only on Bevorzugt, which Bewerten sets whenever at least one named instance
    /// remains.
    /// </summary>
    public bool Gefunden => Bevorzugt != null;

    /// <summary>
    /// Der Wert, der in die <c>SqlConnection</c> gehört: der von Microsoft mitgelieferte
    /// Standard bekommt keinen Instanznamen, alles andere schon.
    /// </summary>
    public string? DataSource => Bevorzugt switch
    {
        null => null,
        var n when n.Equals("MSSQLSERVER", System.StringComparison.OrdinalIgnoreCase) => ".",
        var n => @".\" + n
    };
}

/// <summary>
/// Sucht die lokale SQL-Server-Instanz. Von der Registry, nicht von
/// <c>services.msc</c>: der Dienst läuft womöglich nicht, die Datenbank aber steht dann doch dort.
/// </summary>
public static class LokaleSqlSuche
{
    /// <summary>
    /// The file check is passed in, so the choice can be evaluated without touching the disk.
    /// Instances with blank names are dropped, and an empty or null list yields Keiner.
    /// </summary>
    public static LokalerSqlBefund Bewerten(IEnumerable<LokaleSqlInstanz>? instanzen, string? datenbankName, System.Func<string, bool> dateiDa)
    {
        var liste = instanzen?.Where(i => !string.IsNullOrWhiteSpace(i.Name)).ToList() ?? new List<LokaleSqlInstanz>();
        if (liste.Count == 0) return LokalerSqlBefund.Keiner;

        // SQLEXPRESS01 wins, compared case-insensitively. Otherwise the first instance in registry
        // order is used.
        var bevorzugt = liste.FirstOrDefault(i => i.Name.Equals("SQLEXPRESS01", System.StringComparison.OrdinalIgnoreCase)) ?? liste[0];
        // A blank name falls back to BribeRio; other names are trimmed, so " Daten " looks for
        // Daten.mdf.
        var db = string.IsNullOrWhiteSpace(datenbankName) ? "BribeRio" : datenbankName.Trim();
        // Only the preferred instance's folders are checked. An .mdf under another instance leaves
        // BribeRioDatenbank false.
        var online = bevorzugt.DatenOrdner.Any(ordner =>
                     {
                         try
                         {
                             return dateiDa(Path.Combine(ordner, db + ".mdf"));
                         }
                         catch
                         {
                             // A check that throws, for example on an invalid path, counts as not
                             // found for this folder, and the remaining folders are still tried.
                             return false;
                         }
                     });

        return new LokalerSqlBefund(
            liste.Select(i => i.Name).ToList(),
            bevorzugt.Name,
            online);
    }

    public static LokalerSqlBefund Suchen(string? datenbankName)
    {
        // Any failure, such as denied registry access, is logged and reported as no SQL Server
        // instead of stopping setup.
        try
        {
            return Bewerten(InstanzenLesen(), datenbankName, File.Exists);
        }
        catch (System.Exception ex)
        {
            InstallerLogService.Warn("Lokale SQL-Suche nicht moeglich: " + ex.Message);
            return LokalerSqlBefund.Keiner;
        }
    }

    /// <summary>
    /// Je Wert unter <c>Instance Names\SQL</c> eine Instanz, mit den Datenordnern
    /// aus <c>MSSQLServer</c> und <c>Setup</c> ihrer Instanzkennung.
    /// </summary>
    private static IEnumerable<LokaleSqlInstanz> InstanzenLesen()
    {
        // The 64-bit view lets a 32-bit process still read the SQL Server keys of the 64-bit
        // registry.
        using var reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var std = reg.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", false);
        if (std == null) return System.Array.Empty<LokaleSqlInstanz>();

        var ergebnis = new List<LokaleSqlInstanz>();
        foreach (var wert in std.GetValueNames())
        {
            var ordner = new List<string>();
            // The value name is the instance name, and its data is the instance ID used as the key
            // path. An instance without a readable ID is still listed, with no folders.
            if (std.GetValue(wert) is string kennung
                && !string.IsNullOrWhiteSpace(kennung))
                using (var instanz = reg.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + kennung, false))
                using (var dienst = instanz?.OpenSubKey("MSSQLServer", false))
                using (var setup = instanz?.OpenSubKey("Setup", false))
                {
                    if (dienst?.GetValue("DefaultData") is string df && !string.IsNullOrWhiteSpace(df))
                        ordner.Add(df);
                    if (setup?.GetValue("SQLDataRoot") is string wurzel && !string.IsNullOrWhiteSpace(wurzel))
                        ordner.Add(Path.Combine(wurzel, "DATA"));
                }

            ergebnis.Add(new LokaleSqlInstanz(wert, ordner));
        }
        return ergebnis;
    }
}
