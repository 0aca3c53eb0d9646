using System;
using System.IO;
using System.Linq;

namespace BribeRio.Installer.Services;

/// <summary>
/// Der Arbeitsordner des Installers unter Program Files – gemeinsame Ablage für übernommene
/// Update-Pakete und Sicherungen.
///
/// Vor jedem Zug entsteht ein eigener GUID-Ordner (siehe <see cref="Neu"/>), damit ein Lauf nie
/// an einen älteren unvollständigen Kopierzustand anknüpft.
/// </summary>
public static class ArbeitsOrdner
{
    /// <summary>Ordnername unter dem Installer-Ordner.</summary>
    public const string Name = "Arbeit";

    /// <summary>
    /// Der Arbeitsordner unter dem angegebenen Program-Files-Ordner
    /// (<c>…\BribeRio Installer\Arbeit</c>).
    /// </summary>
    public static string Wurzel(string programFiles)
        => Path.Combine(programFiles, "BribeRio Installer", Name);

    /// <summary>
    /// Der Arbeitsordner auf diesem Rechner, aufgelöst über <see cref="Environment.SpecialFolder.ProgramFiles"/>.
    /// </summary>
    public static string Wurzel()
        => Wurzel(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));

    /// <summary>
    /// Legt einen eigenen, unvorhersehbaren GUID-Unterordner unter der Arbeitsordner-Wurzel an,
    /// damit sich parallele Läufe nicht in die Quere kommen.
    /// </summary>
    public static string Neu(string? wurzel = null)
    {
        // Format "N" gives 32 hex digits without hyphens. VerwaisteAufraeumen only touches folders
        // whose names parse in exactly this format.
        var pfad = Path.Combine(wurzel ?? Wurzel(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pfad);
        return pfad;
    }

    /// <summary>Ein benannter Unterordner (z. B. „Backup"), angelegt bei Bedarf.</summary>
    public static string Unterordner(string name, string? wurzel = null)
    {
        // If the folder already exists, CreateDirectory leaves it and its content unchanged.
        var pfad = Path.Combine(wurzel ?? Wurzel(), name);
        Directory.CreateDirectory(pfad);
        return pfad;
    }

    /// <summary>
    /// Räumt verwaiste Arbeitsordner unter der Wurzel auf.
    /// </summary>
    /// <param name="mindestAlter">Nur Ordner, deren letzte Änderung mindestens so lange zurückliegt.</param>
    /// <param name="wurzel">Nur für Tests – im Betrieb immer die Vorgabe.</param>
    /// <param name="jetzt">Nur für Tests – im Betrieb immer die aktuelle Zeit.</param>
    /// <returns>Anzahl entfernter Ordner (0, wenn die Wurzel fehlt oder nichts entfernt werden konnte).</returns>
    public static int VerwaisteAufraeumen(
        TimeSpan mindestAlter,
        string? wurzel = null,
        DateTime? jetzt = null)
    {
        var entfernt = 0;
        try
        {
            var wurzelPfad = wurzel ?? Wurzel();
            // A missing root is not created. The result is simply 0.
            if (!Directory.Exists(wurzelPfad))
                return 0;

            // Example: with jetzt 12:00 UTC and mindestAlter 24 h, only folders last written 24 h
            // or more before that time qualify.
            var grenze = (jetzt ?? DateTime.UtcNow) - mindestAlter;

            foreach (var ordner in Directory.EnumerateDirectories(wurzelPfad))
            {
                try
                {
                    // Nur die GUID-Ordner aus Neu anfassen; Ordner mit einer behaltenen Sicherung bleiben liegen.
                    if (!Guid.TryParseExact(Path.GetFileName(ordner), "N", out _))
                        continue;

                    if (Directory.GetLastWriteTimeUtc(ordner) > grenze)
                        continue;

                    // A Sicherung_* subfolder marks a backup kept after a failed rollback. Such a
                    // folder is never removed, whatever its age.
                    if (Directory.EnumerateDirectories(ordner, "Sicherung_*").Any())
                        continue;

                    // Deletes the whole content recursively. A locked file ends up in the catch
                    // below and the loop moves on to the next folder.
                    Directory.Delete(ordner, recursive: true);
                    entfernt++;
                }
                catch (Exception e)
                {
                    // Ein einzelner verwaister Ordner (Dateien gesperrt …) darf den
                    // ganzen Aufräumlauf nicht scheitern lassen.
                    InstallerLogService.Warn("Verwaister Arbeitsordner nicht entfernt (" + ordner + "): " + e.Message);
                }
            }

            if (entfernt > 0)
                InstallerLogService.Info($"{entfernt} verwaiste(r) Arbeitsordner aufgeräumt.");
        }
        catch (Exception e)
        {
            InstallerLogService.Warn("Arbeitsordner nicht aufgeräumt: " + e.Message);
        }

        return entfernt;
    }

    /// <summary>Einen Arbeitsordner samt Inhalt entfernen (z. B. nach einer geglückten Einspielung).</summary>
    public static void Entfernen(string? pfad)
    {
        if (string.IsNullOrWhiteSpace(pfad))
            return;

        try
        {
            // A folder that is already gone is fine. Delete errors are logged and never thrown, so
            // callers in finally blocks are not disturbed.
            if (Directory.Exists(pfad))
                Directory.Delete(pfad, recursive: true);
        }
        catch (Exception e)
        {
            InstallerLogService.Warn("Arbeitsordner nicht entfernt (" + pfad + "): " + e.Message);
        }
    }

    /// <summary>
    /// Ist <paramref name="pfad"/> der Ordner selbst oder einer seiner Unterordner?
    /// Nicht mit StartsWith allein: „…\Arbeit2" läge sonst fälschlich unter „…\Arbeit".
    /// </summary>
    public static bool IstUnter(string? pfad, string ordner)
    {
        if (string.IsNullOrWhiteSpace(pfad) || string.IsNullOrWhiteSpace(ordner))
            return false;

        try
        {
            var normalisiert = Normal(pfad);
            var basis        = Normal(ordner);

            // Example: "C:\A\Arbeit\x" is under "C:\A\Arbeit", "C:\A\Arbeit2" is not. Normal
            // removes trailing separators, so the appended separator never doubles.
            return string.Equals(normalisiert, basis, StringComparison.OrdinalIgnoreCase)
                || normalisiert.StartsWith(basis + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Ein Absolutpfad ohne Endungs-Trennzeichen – für Vergleiche.</summary>
    public static string Normal(string pfad) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(pfad.Trim()));
}
