/*
 * Maps one row of the dfv_formularstand table for the Supabase Postgrest client; the whole form
 * state is stored as a JSON string in one column, with company, year, user and a save version
 * beside it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

[Table("dfv_formularstand")]
public sealed class DfvFormularDatensatz : BaseModel
{
    /// <summary>
    /// The false argument keeps the id out of inserts, so the database assigns it.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("jahr")]
    public int Jahr { get; set; }

    [Column("user_id")]
    public Guid UserId { get; set; }

    /// <summary>
    /// Both timestamps default to the UTC time when the object is created.
    /// </summary>
    [Column("erstellt_am")]
    public DateTime ErstelltAm { get; set; } = DateTime.UtcNow;

    [Column("geaendert_am")]
    public DateTime GeaendertAm { get; set; } = DateTime.UtcNow;

    [Column("version")]
    public int SpeicherVersion { get; set; }

    [Column("formular_stand_json")]
    public string FormularStandJson { get; set; } = "";
}
