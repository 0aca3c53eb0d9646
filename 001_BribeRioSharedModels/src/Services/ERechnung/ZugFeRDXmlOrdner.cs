/*
 * Finds exported ZUGFeRD XML files and prepares a writable folder for them; the two parts share no
 * state. FindeNeuesteXml returns the newest matching XML in a folder, or "" on blank input, a
 * missing folder or any error. Bereitstellen tries the configured path, then each fallback
 * candidate, then the temp directory, and returns the first folder it could create or confirm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BribeRio.SharedModels.Services.ERechnung
{
    /// <summary>
    /// Stellt sicher, dass der ZUGFeRD-XML-Ordner existiert, bevor geschrieben wird — und ermittelt
    /// die zusammengehörenden XML-Dateien eines Exports für den Bundle-Export
    /// (Standard-Ordner `C:\BribeRio_Data\ZUGFeRD XML`).
    /// </summary>
    public static class ZugFeRDXmlOrdner
    {
        public const string StandardOrdner = @"C:\BribeRio_Data\ZUGFeRD XML";

        /// <summary>Die zur PDF gehörende, neueste ZUGFeRD-XML; leer, wenn keine zuordenbare vorhanden.</summary>
        public static string FindeNeuesteXml(string ordner, string dokumentTyp, string nr)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ordner) || string.IsNullOrWhiteSpace(dokumentTyp) || string.IsNullOrWhiteSpace(nr)) return "";
                if (!Directory.Exists(ordner)) return "";
                // Example: dokumentTyp "RE" and nr "1001" search RE_1001_*.xml. The latest write
                // time wins, and on equal times the name sorting last wins. The EndsWith filter
                // keeps only names that really end in .xml.
                return Directory.GetFiles(ordner, dokumentTyp + "_" + nr + "_*.xml")
                    .Where(f => f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                    .ThenByDescending(f => f, StringComparer.OrdinalIgnoreCase) // Zeitstempelname als Tiebreak
                    .FirstOrDefault() ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Standardkandidaten, in Suchreihenfolge.
        /// </summary>
        private static IEnumerable<string> StandardKandidaten()
        {
            yield return StandardOrdner;
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BribeRio_Data", "ZUGFeRD XML");
        }

        public static string Bereitstellen(string konfigurierterPfad)
        {
            // The defaults are the fixed C: folder first, then the same subfolder under the common
            // application data folder.
            return Bereitstellen(konfigurierterPfad, StandardKandidaten());
        }

        public static string Bereitstellen(string konfigurierterPfad, IEnumerable<string> fallbackKandidaten)
        {
            if (TryCreate(konfigurierterPfad, out string angelegt)) return angelegt;
            foreach (string kandidat in fallbackKandidaten)
                if (TryCreate(kandidat, out string returnAngelegt)) return returnAngelegt;

            // Letzter Ausweg: Temp — der Schreibvorgang darf nie still nirgendwohin verschwinden.
            string temp = Path.Combine(Path.GetTempPath(), "BribeRio_Data", "ZUGFeRD XML");
            // This call sits outside any try, so a failure here reaches the caller, unlike the
            // earlier attempts.
            Directory.CreateDirectory(temp);
            return temp;
        }

        private static bool TryCreate(string pfad, out string angelegt)
        {
            angelegt = "";
            if (string.IsNullOrWhiteSpace(pfad)) return false;
            try
            {
                // This also succeeds when the folder already exists. Any exception makes the
                // method return false, and the caller moves on to the next candidate.
                Directory.CreateDirectory(pfad);
                angelegt = pfad;
                return true;
            }
            catch { return false; }
        }
    }
}
