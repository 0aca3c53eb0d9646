using System;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Eine Zeile im Aktivitäts-Verlauf – kann ein einzelner
    /// Datensatz sein oder eine Sammelzeile, die mehrere Einträge
    /// zusammenfasst.
    /// </summary>
    public sealed class AktivitaetsEintrag
    {
        /// <summary>Der Kern-Bereich, Desktop-/Mobil-übergreifend
        /// einheitlich geschrieben – siehe
        /// <see cref="AktivitaetsBereich"/>.</summary>
        public string Bereich { get; init; } = "";

        /// <summary>Die Kern-Aktion dieser Zeile wie angezeigt.</summary>
        public AktivitaetsArt Art { get; init; }

        public DateTime Zeit { get; set; }

        /// <summary>Ob dieser Eintrag vom angemeldeten Bediener selbst
        /// stammt.</summary>
        public bool IstEigene { get; init; }

        /// <summary>Die Datensatz-Id; leer bei einer Sammelzeile.</summary>
        public string Id { get; init; } = "";

        /// <summary>Anzahl der zu dieser Zeile zusammengefassten Einträge (>1
        /// bei einer Sammelzeile).</summary>
        public int Anzahl { get; set; } = 1;

        /// <summary>
        /// A summary row is recognised only by an empty Id, not by Anzahl. An empty Id with Anzahl
        /// 1 still counts as a summary row, and Anzahl 5 with an Id does not.
        /// </summary>
        public bool IstSammelzeile => Id.Length == 0;
    }
}
