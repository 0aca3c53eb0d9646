/*
 * Immutable request for an eBay order, carrying an id, a kind, its entries and optional fields
 * that stay null when not set.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung
{
    /// <summary>
    /// Anfrage fuer einen eBay-Auftrag mit seinen Eintraegen.
    /// </summary>
    public sealed record EbayAuftragAnfrage
    {
        public string AnfrageId { get; init; } = "";

        public string Art { get; init; } = "";

        /// <summary>
        /// Starts as an empty list rather than null, so readers can loop over the entries without a
        /// null check.
        /// </summary>
        public IReadOnlyList<EbayAuftragsEintrag> Eintraege { get; init; } = [];

        public string? Grund { get; init; }

        public string? KampagneId { get; init; }

        public decimal? Anzeigenrate { get; init; }
        public decimal? RabattProzent { get; init; }
        public int? InteressentenMenge { get; init; }

        public string? Nachricht { get; init; }

        public string? Anlass { get; init; }
    }
}
