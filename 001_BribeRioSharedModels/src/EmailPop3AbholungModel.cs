using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;

namespace BribeRio.SharedModels
{
    /// <summary>POP3-Abholung-Merker: welche Server-Nachrichten (per UIDL) schon geholt wurden.</summary>
    [Supabase.Postgrest.Attributes.Table("Email_Pop3_Abholung")]
    public class EmailPop3AbholungModel : BaseModel
    {
        /// <summary>
        /// false leaves Id out of inserts, so the database assigns the key; a new instance holds 0
        /// until the row is read back.
        /// </summary>
        [PrimaryKey("id", false)]
        public long Id { get; set; }

        [Column("firma_id")] public int FirmaId { get; set; }
        [Column("konto_id")] public int KontoId { get; set; }

        /// <summary>POP3-UIDL der abgeholten Server-Nachricht.</summary>
        [Column("uidl")] public string Uidl { get; set; } = "";

        /// <summary>Optionaler Verweis auf cmd_email_received.uid der abgeholten Nachricht.</summary>
        [Column("uid")] public long Uid { get; set; }

        [Column("abgeholt_am")] public DateTime AbgeholtAm { get; set; }

        /// <summary>1/0 Abgeholte Nachricht wurde im Client bereits angelegt.</summary>
        [Column("angelegt")] public bool Angelegt { get; set; }

        /// <summary>
        /// Nullable, unlike AbgeholtAm, so this can stay unset while the other fields are filled.
        /// </summary>
        [Column("vom_server_geloescht_am")] public DateTime? VomServerGeloeschtAm { get; set; }
    }
}
