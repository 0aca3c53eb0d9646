using System;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// This class has no table or column attributes, so Postgrest does not map it directly.
    /// </summary>
    public class MahnungModel
    {
        public int Id { get; set; }

        public int BelegId { get; set; }

        public DateTime Faelligkeitsdatum { get; set; }

        public int FirmaId { get; set; }

        public decimal Gesamtbetrag { get; set; }

        /// <summary>
        /// KundenId may be null, while KundenName defaults to an empty string.
        /// </summary>
        public int? KundenId { get; set; }

        public string KundenName { get; set; } = string.Empty;

        public int? MahnbelegId { get; set; }

        public DateTime MahnDatum { get; set; }

        public decimal MahnGebuehr { get; set; }

        public int MahnStufe { get; set; }

        public string? Notiz { get; set; }

        /// <summary>
        /// OffenerBetrag, Gesamtbetrag and MahnGebuehr are set independently. This class derives
        /// none of them from the others.
        /// </summary>
        public decimal OffenerBetrag { get; set; }

        public DateTime Rechnungsdatum { get; set; }

        public string? RechnungsNr { get; set; }

        public MahnStatus Status { get; set; }

        public Guid UserId { get; set; }

        public DateTime? VersandDatum { get; set; }

        public string VersandKanal { get; set; } = string.Empty;

        public DateTime? Zahlungsfrist { get; set; }
    }
}
