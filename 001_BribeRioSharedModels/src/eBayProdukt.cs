/*
 * Maps EbayImportProdukte rows with firm, user and import date; this class declares no primary
 * key.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("EbayImportProdukte")]
    public class eBayProdukt : BaseModel
    {
        [Column("firma_id")]
        public int FirmaID { get; set; }

        [Column("User_Id")]
        public Guid User_Id { get; set; }

        [Column("ImportDatum")]
        public DateTime ImportDatum { get; set; }
    }
}
