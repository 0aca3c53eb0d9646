/*
 * Links a received email to another object of the firma in table email_objekt_link.
 * EmailReceivedId points at the email, ObjektTyp and ObjektId name the target, and LinkType gives
 * the kind of link.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("email_objekt_link")]
    public class EmailObjektLink : BaseModel
    {
        /// <summary>
        /// Nullable, so a new link can be built without an id; false keeps the id out of inserts.
        /// </summary>
        [PrimaryKey("id", false)]
        public int? Id { get; set; }

        [Column("created_at")]
        public DateTime CreatedAt { get; set; }

        [Column("created_by_user_id")]
        public Guid? CreatedByUserId { get; set; }

        [Column("email_received_id")]
        public int EmailReceivedId { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("link_type")]
        public string LinkType { get; set; } = string.Empty;

        [Column("meta_json")]
        public string MetaJson { get; set; } = string.Empty;

        [Column("objekt_id")]
        public int ObjektId { get; set; }

        [Column("objekt_typ")]
        public string ObjektTyp { get; set; } = string.Empty;
    }
}
