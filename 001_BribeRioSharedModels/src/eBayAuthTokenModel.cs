/*
 * Maps an EbayAuthTokens row with the expiry times of the access and refresh tokens, a timestamp,
 * firm and user; no token strings are mapped here.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("EbayAuthTokens")]
    public class eBayAuthTokenModel : BaseModel
    {
        /// <summary>
        /// The key column is "Id" with a capital I, unlike the lowercase id of the other models
        /// here.
        /// </summary>
        [PrimaryKey("Id", false)]
        public int ID { get; set; }

        [Column("AccessTokenExpirationTime")]
        public DateTime AccessTokenExpirationTime { get; set; }

        [Column("firma_id")]
        public int FirmaID { get; set; }

        [Column("RefreshTokenExpirationTime")]
        public DateTime RefreshTokenExpirationTime { get; set; }

        [Column("Timestamp")]
        public DateTime Timestamp { get; set; }

        [Column("User_Id")]
        public Guid User_Id { get; set; }
    }
}
