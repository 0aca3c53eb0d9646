using System;
using System.Collections.Generic;
using System.IO;

namespace BribeRio.SharedModels.Services.ERechnung
{
    /// <summary>
    /// Pfad-Autorität des XRechnung-Prüfmoduls: bevorzugt <c>C:\BribeRio_Data\ERechnung</c>,
    /// sonst CommonApplicationData bzw. LocalApplicationData (Muster aus <c>SchemaInstaller.EnsureRootExists</c>).
    /// Nicht von den Aufrufern berechnen.
    /// </summary>
    public static class XRechnungValidatorPaths
    {
        /// <summary>Bevorzugter Zielort.</summary>
        public const string StandardRootDir = @"C:\BribeRio_Data\ERechnung";

        /// <summary>Manifest-URL (mit SAS-Token).</summary>
        public const string ManifestUrl = "https://validator-downloads.example/xrechnung-validator/manifest.json?se=2099-12-31T23%3A59%3A59Z&sp=r&spr=https&sv=2026-02-06&sr=c&sig=<SAS_SIGNATURE>";

        /// <summary>Aufgelöstes Wurzelverzeichnis (einmal pro Prozess ausgewertet).</summary>
        public static string RootDir => _rootDir.Value;

        /// <summary>
        /// All paths derive from RootDir, so the first access fixes and creates the root for the
        /// process.
        /// </summary>
        public static string InstalledMarker => Path.Combine(RootDir, "installed.json");
        public static string VersionDir(string version) => Path.Combine(RootDir, version);
        public static string JavaExe(string version) => Path.Combine(VersionDir(version), "jre", "bin", "java.exe");
        public static string Jar(string version) => Path.Combine(VersionDir(version), "validator-1.6.2-standalone.jar");
        public static string ConfigDir(string version) => Path.Combine(VersionDir(version), "config");
        public static string ScenariosXml(string version) => Path.Combine(ConfigDir(version), "scenarios.xml");

        /// <summary>
        /// Testbarer Kern (Spiegel von <c>SchemaInstaller.EnsureRootExists</c>): erstes bevorzugtes
        /// Root, für das <c>Directory.CreateDirectory</c> erfolgreich ist; alle schlagen fehl →
        /// Temp-Unterordner.
        /// </summary>
        public static string ErmittleRoot(IEnumerable<string> kandidaten)
        {
            // A null or blank candidate is skipped. CreateDirectory also succeeds when the folder
            // already exists.
            if (kandidaten != null)
            {
                foreach (var kandidat in kandidaten)
                {
                    if (string.IsNullOrWhiteSpace(kandidat))
                    {
                        continue;
                    }

                    try
                    {
                        Directory.CreateDirectory(kandidat);
                        return kandidat;
                    }
                    catch
                    {
                        // Nächster Kandidat; bewusst still (Spiegel von SchemaInstaller).
                    }
                }
            }

            // If this also fails, the exception reaches the first RootDir reader, and Lazy caches
            // it for later reads.
            var fallback = Path.Combine(Path.GetTempPath(), "BribeRio_Data", "ERechnung");
            Directory.CreateDirectory(fallback);
            return fallback;
        }

        /// <summary>Kandidaten in Reihenfolge: Standard-Wurzel → CommonApplicationData → LocalApplicationData.</summary>
        private static IEnumerable<string> StandardKandidaten()
        {
            // Order is preference, and the first creatable candidate wins.
            yield return StandardRootDir;
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BribeRio_Data", "ERechnung");
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BribeRio", "ERechnung");
        }

        /// <summary>
        /// Evaluated once per process, so later permission changes are not re-checked.
        /// </summary>
        private static readonly Lazy<string> _rootDir = new(() => ErmittleRoot(StandardKandidaten()));
    }
}
