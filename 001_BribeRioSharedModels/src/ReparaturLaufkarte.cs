/*
 * Maps one run card record in MV_ReparaturLaufkarten. It stores the card number as text next to
 * its year and running number, tied to a repair and a firm.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_ReparaturLaufkarten")]
    public class ReparaturLaufkarte : BaseModel
    {
        /// <summary>
        /// Not sent on insert.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("erstellt_am")]
        public DateTime? ErstelltAm { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("jahr")]
        public int Jahr { get; set; }

        [Column("laufkarten_nr")]
        public string LaufkartenNr { get; set; } = string.Empty;

        [Column("lfd_nr")]
        public int LfdNr { get; set; }

        [Column("reparatur_id")]
        public int ReparaturId { get; set; }
    }
}
