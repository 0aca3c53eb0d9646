using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>Ergebnis eines OSS&#47;IOSS-BOP-Exports.</summary>
    public sealed class OssBopExportErgebnis
    {
        /// <summary>Fachlich pruefbares CSV mit Ueberschriften.</summary>
        public string Csv { get; init; } = string.Empty;

        /// <summary>Verwendete Schemaversion des Exports.</summary>
        public string SchemaVersion { get; init; } = string.Empty;

        /// <summary>Hash ueber die exportierte Datei.</summary>
        public string DateiHash { get; init; } = string.Empty;

        /// <summary>
        /// Datenzeilen counts data rows, which may differ from the CSV line count because of the
        /// header line.
        /// </summary>
        public bool Erfolgreich { get; init; }
        public int Datenzeilen { get; init; }

        /// <summary>Rohe Bytes in der Zielkodierung.</summary>
        public byte[] CsvBytes { get; init; } = Array.Empty<byte>();

        /// <summary>Kodierung, mit der die Bytes gebildet wurden.</summary>
        public string Kodierung { get; init; } = string.Empty;

        /// <summary>Gibt an, ob das Dateilayout amtlich geprueft ist.</summary>
        public bool LayoutAmtlichGeprueft { get; init; }

        /// <summary>
        /// Set when LayoutAmtlichGeprueft is false, to explain the state of the layout.
        /// </summary>
        public string? LayoutHinweis { get; init; }

        public IReadOnlyList<OssPruefBefund> Befunde { get; init; } = Array.Empty<OssPruefBefund>();
    }

    /// <summary>Mandantenbezogene Angaben fuer den BOP-Export.</summary>
    public sealed class OssBopExportKontext
    {
        /// <summary>Laenderkennzeichen des Mitgliedstaats der Identifizierung.</summary>
        public string MitgliedstaatDerIdentifizierung { get; init; } = "DE";

        /// <summary>Zugeordnete OSS-USt-ID je Abgangsmitgliedstaat.</summary>
        public IReadOnlyDictionary<string, string>? RegistrierungJeAbgangsland { get; init; }

        /// <summary>Wer den Export ausloest.</summary>
        public string? ErzeugtVon { get; init; }

        /// <summary>
        /// OSS identification number of the client for the export header.
        /// </summary>
        public string? UstIdNr { get; init; }
    }

    public static class OssBopExporterRegistry
    {
        /// <summary>
        /// Exporters are checked in list order; the first one matching the scheme and date wins, so
        /// order matters when validity periods overlap.
        /// </summary>
        private static readonly List<IOssBopExporter> Exporter = new()
        {
            new OssBopCsvV20Exporter()
        };

        /// <summary>Exporter fuer eine Sonderregelung und einen Stichtag.</summary>
        public static IOssBopExporter? Fuer(SpecialVatScheme scheme, DateTime stichtag)
        {
            // Returns null when no exporter is valid on the given date; the caller has to handle
            // that case.
            foreach (var e in Exporter)
                if (e.Scheme == scheme && e.IstGueltigAm(stichtag))
                    return e;
            return null;
        }

        /// <summary>Exporter zu einer exakten Schemaversion.</summary>
        public static IOssBopExporter? MitVersion(string schemaVersion)
        {
            foreach (var e in Exporter)
                if (string.Equals(e.SchemaVersion, schemaVersion, StringComparison.OrdinalIgnoreCase))
                    return e;
            return null;
        }

        /// <summary>
        /// Exposes the list itself and not a copy; a cast back to List would allow changes.
        /// </summary>
        public static IReadOnlyList<IOssBopExporter> Alle => Exporter;
    }
}
