using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Tax
{
    [Table("oss_steuersaetze")]
    public class OssSteuersatzZeile : BaseModel
    {
        [PrimaryKey("id", false)]
        public long Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("gueltig_ab")]
        public DateTime GueltigAb { get; set; }

        [Column("land")]
        public string Land { get; set; } = string.Empty;

        [Column("vat_kategorie")]
        public string VatKategorie { get; set; } = string.Empty;

        [Column("vat_satzart")]
        public string VatSatzart { get; set; } = string.Empty;
    }
}
