using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("EbayFeedbackEntries")]
    public class EbayFeedbackEntry : BaseModel
    {
        [Column("FeedbackDetail")]
        public string FeedbackDetail { get; set; } = string.Empty;

        [Column("FeedbackId")]
        public int FeedbackId { get; set; }

        [Column("FirmaID")]
        public int FirmaID { get; set; }

        [Column("User_Id")]
        public Guid User_Id { get; set; }
    }
}
