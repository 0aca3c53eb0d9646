using System;

namespace BribeRio.SharedModels.Auftragsabschluss
{
    /// <summary>
    /// Plain class without table attributes, unlike the Postgrest models.
    /// </summary>
    public class AuftragsabschlussArbeitszeitSnapshot
    {
        public int Id { get; set; }

        public bool Abrechenbar { get; set; }

        public decimal Arbeitskosten { get; set; }

        /// <summary>
        /// Minutes and hours are separate fields and this class keeps no link between them; 90
        /// minutes matches 1.5 hours.
        /// </summary>
        public int DauerMinuten { get; set; }

        public decimal DauerStunden { get; set; }

        public DateTime? EndeUtc { get; set; }

        public decimal KostensatzStunde { get; set; }

        public int? MitarbeiterId { get; set; }

        public string MitarbeiterName { get; set; } = string.Empty;

        public int QuellArbeitszeitId { get; set; }

        public string Quelltyp { get; set; } = string.Empty;

        public DateTime? StartUtc { get; set; }

        public string Taetigkeit { get; set; } = string.Empty;

        public decimal VerrechnungssatzStunde { get; set; }
    }
}
