/*
 * Maps a user's calendar settings row of table Kalender_Benutzer_Einstellungen, with its firma,
 * user, creation and change times.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Kalender
{
    [Table("Kalender_Benutzer_Einstellungen")]
    public class KalenderBenutzerEinstellung : BaseModel
    {
        /// <summary>
        /// Passing false leaves Id out of inserts.
        /// </summary>
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("ErstelltAm")]
        public DateTime ErstelltAm { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("GeaendertAm")]
        public DateTime GeaendertAm { get; set; }

        [Column("User_Id")]
        public Guid User_Id { get; set; }
    }
}
