/*
 * Maps rows of the eingang_historie table through Supabase Postgrest attributes. Each row records,
 * per firm, an event on a typed object with old and new value, source and note, plus optional
 * links to an operation, a request and the creating employee.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Eingang;

[Table("eingang_historie")]
public class EingangHistorie : BaseModel
{
    /// <summary>
    /// With the second PrimaryKey argument false, Postgrest leaves the id out of inserts, so the
    /// database assigns it.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; } = 0;

    [Column("objekt_typ")]
    public EingangHistorieObjektTyp ObjektTyp { get; set; }

    [Column("objekt_id")]
    public int ObjektId { get; set; }

    [Column("ereignis")]
    public EingangHistorieEreignis Ereignis { get; set; }

    [Column("alter_wert")]
    public string AlterWert { get; set; } = "";

    [Column("neuer_wert")]
    public string NeuerWert { get; set; } = "";

    [Column("quelle")]
    public string Quelle { get; set; } = "";

    [Column("notiz")]
    public string Notiz { get; set; } = "";

    [Column("eingang_operation_id")]
    public int? EingangOperationId { get; set; }

    [Column("request_id")]
    public Guid? RequestId { get; set; }

    [Column("erstellt_von_mitarbeiter_id")]
    public int? ErstelltVonMitarbeiterId { get; set; }

    /// <summary>
    /// The default is taken when the object is constructed, not when the row is inserted.
    /// </summary>
    [Column("erstellt_am_utc")]
    public DateTime ErstelltAmUtc { get; set; } = DateTime.UtcNow;
}
