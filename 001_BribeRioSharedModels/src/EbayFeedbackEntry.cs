/*
 * Maps one row of the EbayFeedbackEntries table through Supabase Postgrest: an eBay feedback
 * detail with its feedback id, the owning firma and the user.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using eBaySvc;

namespace BribeRio.SharedModels
{
    [Table("EbayFeedbackEntries")]
    public class EbayFeedbackEntry : BaseModel
    {
        [Column("FeedbackDetail")]
        public eBaySvc.FeedbackDetailType FeedbackDetail { get; set; }

        [Column("FeedbackId")]
        public string FeedbackId { get; set; } = string.Empty;

        [Column("firma_id")]
        public int FirmaID { get; set; }

        [Column("User_Id")]
        public Guid User_Id { get; set; }

        /// <summary>
        /// Passing false leaves Id out of inserted rows, so the database supplies it.
        /// </summary>
        [PrimaryKey("Id", false)]
        public int Id { get; set; }
    }
}
