/*
 * Links one contract (VertragId) to one receipt (BelegId) of a firm for the period from PeriodeVon
 * to PeriodeBis, stored as a row in eingangbuch_vertrag_belege.
 */
using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("eingangbuch_vertrag_belege")]
    public class VertragBelegZuordnung : BaseModel
    {
        [PrimaryKey("id")]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("vertrag_id")]
        public int VertragId { get; set; }

        [Column("beleg_id")]
        public int BelegId { get; set; }

        [Column("periode_von")]
        public DateTime PeriodeVon { get; set; }

        [Column("periode_bis")]
        public DateTime PeriodeBis { get; set; }

        /// <summary>
        /// ErstelltAm is never written by this model, and ErstelltVon is sent on insert only.
        /// </summary>
        [Column("erstellt_am", ignoreOnInsert: true, ignoreOnUpdate: true)]
        public DateTime ErstelltAm { get; set; }

        [Column("erstellt_von", ignoreOnUpdate: true)]
        public Guid? ErstelltVon { get; set; }
    }
}
