using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Exporter für das Bundes-BOP-XML-Schema der OSS-/Import-OSS-Erklärung.
    /// </summary>
    public interface IOssBopExporter
    {
        /// <summary>
        /// Interne Version unseres Abbildmodells.
        /// </summary>
        string SchemaVersion { get; }

        /// <summary>
        /// Erster gültiger Stichtag des hinterlegten Schemas, inklusive diesem Datum.
        /// </summary>
        DateTime ValidFrom { get; }

        /// <summary>
        /// Letzter gültiger Stichtag des hinterlegten Schemas, inklusive diesem Datum.
        ///
        /// <para><c>null</c> kennzeichnet ein nach oben offenes Zeitfenster.</para>
        /// </summary>
        DateTime? ValidUntil { get; }

        SpecialVatScheme Scheme { get; }

        /// <summary>
        /// Umfasst die Hinterlegung den angegebenen Stichtag?
        /// </summary>
        bool IstGueltigAm(DateTime stichtag);

        /// <summary>
        /// The return header and its lines are passed separately; the lines are read-only here and
        /// belong to the caller.
        /// </summary>
        OssBopExportErgebnis Exportiere(
            OssReturn meldung,
            IReadOnlyList<OssReturnLine> zeilen,
            OssBopExportKontext kontext
        );
    }
}
