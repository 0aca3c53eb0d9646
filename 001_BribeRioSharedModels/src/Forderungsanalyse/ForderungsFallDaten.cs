/*
 * Immutable record of one invoice's analysis content: the classification, receipt and
 * communication parts, plus lists of sources, findings, data gaps and priority parts;
 * with-expressions produce altered copies.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Forderungsanalyse
{
    /// <summary>
    /// Inhalt der Analyse einer Rechnung.
    /// </summary>
    public sealed record ForderungsFallDaten
    {
        public ForderungsEinteilungsteil Einteilung { get; init; }
        public ForderungsBelegteil Beleg { get; init; }
        public ForderungsKommunikationsteil Kommunikation { get; init; }
        /// <summary>
        /// The lists default to empty arrays, so readers can iterate them without null checks
        /// unless an initializer sets null explicitly.
        /// </summary>
        public IReadOnlyList<ForderungsQuelle> Quellen { get; init; } = Array.Empty<ForderungsQuelle>();
        public IReadOnlyList<ForderungsBefund> Befunde { get; init; } = Array.Empty<ForderungsBefund>();
        public IReadOnlyList<string> Datenluecken { get; init; } = Array.Empty<string>();
        public IReadOnlyList<ForderungsPrioritaetsteil> PrioritaetTeile { get; init; } = Array.Empty<ForderungsPrioritaetsteil>();
        public string NaechsterSchritt { get; init; }
    }
}
