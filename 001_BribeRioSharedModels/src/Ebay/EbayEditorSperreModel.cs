/*
 * Maps one row of ebay_editor_sperren for the Supabase Postgrest client: a lock on one listing,
 * held by a session, with user, workstation and the times it was set and runs until.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Ebay;

/// <summary>Tabellenzeile <c>public.ebay_editor_sperren</c>.</summary>
[Table("ebay_editor_sperren")]
public sealed class EbayEditorSperreModel : BaseModel
{
    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("angebot_id")]
    public Guid AngebotId { get; set; }

    [Column("sitzung")]
    public Guid Sitzung { get; set; }

    [Column("benutzer")]
    public string Benutzer { get; set; }

    /// <summary>
    /// Defaults to empty text, while Benutzer stays null unless set.
    /// </summary>
    [Column("arbeitsplatz")]
    public string Arbeitsplatz { get; set; } = "";

    [Column("gesetzt_utc")]
    public DateTime GesetztUtc { get; set; }

    [Column("bis_utc")]
    public DateTime BisUtc { get; set; }
}
