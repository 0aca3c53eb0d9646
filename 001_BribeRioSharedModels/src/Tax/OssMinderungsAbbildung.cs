using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Ergebnis der Abbildung einer Minderung (Gutschrift, Korrektur) als OSS-Belegbloecke.
    /// </summary>
    public sealed class OssMinderungsAbbildung
    {
        /// <summary>Die Minderung wirkt sich auf die Meldung nicht aus.</summary>
        public bool OhneWirkung { get; init; }

        /// <summary>Stichtag der Minderung.</summary>
        public DateTime Stichtag { get; init; }

        public int? BezugDokumentId { get; init; }

        public int? BezugNr { get; init; }

        /// <summary>Erzeugte OSS-Belegbloecke.</summary>
        public IReadOnlyList<OssBelegDaten> Bloecke { get; init; } = Array.Empty<OssBelegDaten>();

        /// <summary>
        /// Both lists default to empty arrays, so a result built without them can be iterated
        /// directly.
        /// </summary>
        public IReadOnlyList<OssPruefBefund> Befunde { get; init; } = Array.Empty<OssPruefBefund>();
    }
}
