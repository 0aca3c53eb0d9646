/*
 * Maps rows of eingang_operationen, the stored record of a workflow mutation that
 * EingangIdempotenzLogik compares a repeated request against.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Eingang;

[Table("eingang_operationen")]
public class EingangOperation : BaseModel
{
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; } = 0;

    [Column("request_id")]
    public Guid RequestId { get; set; }

    /// <summary>
    /// Defaults to Unbekannt, which PruefeGespeicherteOperation rejects, so it must be set before
    /// the record is used.
    /// </summary>
    [Column("operation_typ")]
    public EingangOperationTyp OperationTyp { get; set; } = EingangOperationTyp.Unbekannt;

    [Column("ziel_objekt_typ")]
    public EingangHistorieObjektTyp ZielObjektTyp { get; set; }

    [Column("ziel_objekt_id")]
    public int ZielObjektId { get; set; }

    [Column("payload_hash")]
    public string PayloadHash { get; set; } = "";

    [Column("erstellt_von_mitarbeiter_id")]
    public int? ErstelltVonMitarbeiterId { get; set; }

    [Column("erstellt_am_utc")]
    public DateTime ErstelltAmUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// JsonIgnore keeps this computed property out of Newtonsoft serialization, so it is not sent
    /// as a column.
    /// </summary>
    [JsonIgnore]
    public bool HatGueltigeRequestId => RequestId != Guid.Empty;
}
