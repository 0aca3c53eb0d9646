/*
 * Maps a row of lagerplatz_historie: one logged action by a user with a timestamp. The entry can
 * also hold a product, a location, an old and a new quantity, a comment and extra info.
 */
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("lagerplatz_historie")]
    public class LagerplatzHistorie : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        /// <summary>
        /// The action column maps straight to the LagerplatzHistorieAktion enum, whereas
        /// LagerplatzInventur keeps its enums in int columns and casts them.
        /// </summary>
        [Column("aktion")]
        public LagerplatzHistorieAktion Aktion { get; set; }

        /// <summary>
        /// Old and new quantity are both nullable, so an entry need not record a quantity change.
        /// </summary>
        [Column("alte_menge")]
        public int? AlteMenge { get; set; }

        [Column("benutzer_id")]
        public Guid BenutzerId { get; set; }

        /// <summary>
        /// The name is stored next to the id, so an entry shows a name without looking the user up.
        /// </summary>
        [Column("benutzer_name")]
        public string? BenutzerName { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("kommentar")]
        public string? Kommentar { get; set; }

        [Column("lagerort_id")]
        public int? LagerortId { get; set; }

        [Column("neue_menge")]
        public int? NeueMenge { get; set; }

        [Column("produkt_id")]
        public int? ProduktId { get; set; }

        [Column("zeitstempel")]
        public DateTime Zeitstempel { get; set; }

        [Column("zusatzinfo")]
        public string? Zusatzinfo { get; set; }
    }
}
