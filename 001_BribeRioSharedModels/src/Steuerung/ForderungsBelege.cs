/*
 * Request and reply records for two exchanges, a Belege fetch and a Zeigen call, with both
 * requests carrying FirmaId and BenutzerId. They hold no logic: every property is init-only, so
 * copies change only through with-expressions, and equality compares values.
 */
using System;
using System.Collections.Generic;
using BribeRio.SharedModels.Forderungsanalyse;

namespace BribeRio.SharedModels.Steuerung
{
    public sealed record ForderungsBelegAnfrage
    {
        public int RechnungId { get; init; }
        public string? EingabenHash { get; init; }
    }

    public sealed record ForderungsBelegeAuftrag
    {
        /// <summary>
        /// Declared cap on Rechnungen entries; nothing in these records checks it.
        /// </summary>
        public const int HoechstRechnungen = 20;

        public int FirmaId { get; init; }
        public Guid BenutzerId { get; init; }
        public long? SitzungId { get; init; }
        /// <summary>
        /// An initializer that omits Rechnungen still yields an empty, non-null list.
        /// </summary>
        public IReadOnlyList<ForderungsBelegAnfrage> Rechnungen { get; init; }
            = Array.Empty<ForderungsBelegAnfrage>();
        public bool OcrErlaubt { get; init; }
    }

    public sealed record ForderungsBelegbefund
    {
        public int RechnungId { get; init; }
        /// <summary>
        /// Starts as a fresh ForderungsBelegteil, so Teil is never null unless set so.
        /// </summary>
        public ForderungsBelegteil Teil { get; init; } = new();
        public bool AusCache { get; init; }
        public int ExtraktorVersion { get; init; }
    }

    public sealed record ForderungsBelegeAntwort
    {
        public bool Verfuegbar { get; init; }
        public string? Grund { get; init; }
        /// <summary>
        /// Same empty default as Rechnungen, so callers can enumerate Belege when none were set.
        /// </summary>
        public IReadOnlyList<ForderungsBelegbefund> Belege { get; init; }
            = Array.Empty<ForderungsBelegbefund>();
    }

    public sealed record ForderungsZeigenAuftrag
    {
        public int FirmaId { get; init; }
        public Guid BenutzerId { get; init; }
        /// <summary>
        /// Unlike ForderungsBelegeAuftrag, SitzungId is non-nullable here, while RechnungId may be
        /// null.
        /// </summary>
        public long SitzungId { get; init; }
        public int? RechnungId { get; init; }
    }

    public sealed record ForderungsZeigenAntwort
    {
        public bool Geoeffnet { get; init; }
        public string? Grund { get; init; }
    }
}
