/*
 * Maps one row of the ProduktBilder table for the Supabase Postgrest client: an image file name
 * tied to an article, a firm and a sort position.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;

namespace BribeRio.SharedModels
{
    [Table("ProduktBilder")]
    public class ProduktBild : BaseModel
    {
        /// <summary>
        /// The false argument keeps Id out of inserted rows.
        /// </summary>
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("ArtikelId")]
        public int ArtikelId { get; set; }

        [Column("BildName")]
        public string? BildName { get; set; }

        [Column("created_at")]
        public DateTime CreatedAt { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("QuellBildName")]
        public string? QuellBildName { get; set; }

        [Column("SortNr")]
        public int SortNr { get; set; }

        [Column("User_Id")]
        public Guid? User_Id { get; set; }
    }
}
