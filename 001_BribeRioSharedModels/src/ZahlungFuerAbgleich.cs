/*
 * A positional record carrying the identifying data, date, amount and external reference key of
 * one payment.
 */
using System;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Für einen Vertrag relevante Zahlung — Kandidat für den Soll-Ist-Abgleich.
    /// </summary>
    public sealed record ZahlungFuerAbgleich(
        int Id,
        int EingangbuchId,
        DateTime Zahlungsdatum,
        decimal Betrag,
        string ExternalReferenceKey)
    {
        /// <summary>
        /// These declarations take the place of the positional properties; each starts from its
        /// constructor parameter and can change only during initialisation or via a
        /// with-expression.
        /// </summary>
        public int Id { get; init; } = Id;
        public int EingangbuchId { get; init; } = EingangbuchId;
        public DateTime Zahlungsdatum { get; init; } = Zahlungsdatum;
        public decimal Betrag { get; init; } = Betrag;
        public string ExternalReferenceKey { get; init; } = ExternalReferenceKey;
    }
}
