using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Forderungsanalyse
{
    /// <summary>
    /// Die Auswahl, auf der eine Forderungsanalyse steht.
    /// </summary>
    public sealed record ForderungsAuswahl
    {
        /// <summary>
        /// Record equality compares the lists by reference, not by content.
        /// </summary>
        public int? KundeId { get; init; }
        public IReadOnlyList<int> RechnungIds { get; init; }
        public DateTime? BelegeSeit { get; init; }
        public IReadOnlyList<decimal> Betragsviertel { get; init; }
    }
}
