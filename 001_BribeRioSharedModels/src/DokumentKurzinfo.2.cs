/*
 * Carries a document's id, number, customer id, date and type, fixed after construction through
 * init-only setters.
 */
using System;

namespace BribeRio.SharedModels
{
    public sealed class DokumentKurzinfo
    {
        public int Id { get; init; }
        public int Nr { get; init; }
        public int KundeId { get; init; }
        public DateTime Datum { get; init; }
        public string DokumentTyp { get; init; } = "";
    }
}
