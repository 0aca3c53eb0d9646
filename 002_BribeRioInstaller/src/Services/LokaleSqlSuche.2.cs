using Microsoft.Win32;

namespace BribeRio.Installer.Services;

/// <summary>Sucht nach einer lokalen SQL-Instanz in der Registry und nach vorhandenen Programmdatenbanken.</summary>
public static class LokaleSqlSuche
{
    /// <summary>Entscheidet nach gefundenen Instanzen und Dateipfaden.</summary>
    public static LokalerSqlBefund Bewerten(
        IEnumerable<LokaleSqlInstanz> instanzen, string datenbankName, Func<string, bool> dateiDa)
    {
        var liste = instanzen?.Where(i => !string.IsNullOrWhiteSpace(i.Name)).ToList() ?? [];
        if (liste.Count == 0)
            return LokalerSqlBefund.Keiner;

        // The instance named SQLEXPRESS01 wins regardless of case; otherwise the first instance
        // read from the registry is chosen.
        var gewaehlt = liste.FirstOrDefault(i => i.Name.Equals("SQLEXPRESS01", StringComparison.OrdinalIgnoreCase))
                       ?? liste[0];
        // An empty or whitespace database name falls back to BribeRio; otherwise surrounding
        // spaces are trimmed before building the file name.
        var db = string.IsNullOrWhiteSpace(datenbankName) ? "BribeRio" : datenbankName.Trim();
        // Only the chosen instance's data folders are checked; a database under another instance
        // counts as absent.
        var vorhanden = gewaehlt.DatenOrdner.Any(ordner =>
        {
            // A path that cannot be combined or probed counts as missing rather than aborting the
            // search.
            try
            {
                return dateiDa(Path.Combine(ordner, db + ".mdf"));
            }
            catch
            {
                return false;
            }
        });
        return new LokalerSqlBefund(liste.Select(i => i.Name).ToList(), gewaehlt.Name, vorhanden);
    }

    /// <summary>Liest Instanzen, Datenordner und Programmdatenbanken aus der lokalen Registry und Festplatte.</summary>
    public static LokalerSqlBefund Suchen(string datenbankName)
    {
        try
        {
            // Registry or disk failures are logged as a warning and reported as no instance found,
            // so setup continues.
            return Bewerten(InstanzenLesen(), datenbankName, File.Exists);
        }
        catch (Exception ex)
        {
            InstallerLogService.Warn("Lokale SQL-Suche nicht moeglich: " + ex.Message);
            return LokalerSqlBefund.Keiner;
        }
    }

    private static IEnumerable<LokaleSqlInstanz> InstanzenLesen()
    {
        const string registrierung = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";
        // The 64-bit view is opened explicitly so a 32-bit process still sees the native SQL
        // Server keys.
        using var basis = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var namen = basis.OpenSubKey(registrierung);
        if (namen is null) return [];

        var instanzen = new List<LokaleSqlInstanz>();
        foreach (var alias in namen.GetValueNames())
        {
            var ordner = new List<string>();
            // Each value maps an alias to an internal instance key; an instance without a readable
            // key is kept with no data folders.
            if (namen.GetValue(alias) is string interner && !string.IsNullOrWhiteSpace(interner))
            {
                using var einrichtung = basis.OpenSubKey($@"SOFTWARE\Microsoft\Microsoft SQL Server\{interner}");
                using var instanz = einrichtung?.OpenSubKey("MSSQLServer");
                using var setup = einrichtung?.OpenSubKey("Setup");
                if (instanz?.GetValue("DefaultData") is string daten && !string.IsNullOrWhiteSpace(daten))
                    ordner.Add(daten);
                if (setup?.GetValue("SQLDataRoot") is string wurzel && !string.IsNullOrWhiteSpace(wurzel))
                    ordner.Add(Path.Combine(wurzel, "DATA"));
            }
            instanzen.Add(new LokaleSqlInstanz(alias, ordner));
        }
        return instanzen;
    }
}
