/*
 * A Supabase Postgrest row in the StripeBuyers table that links a user id to a nullable session
 * id.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("StripeBuyers")]
    public class StripeBuyer : BaseModel
    {
        [Column("user_id")]
        public Guid UserId { get; set; }

        [Column("session_id")]
        public string? SessionId { get; set; }
    }
}
