/*
 * Maps one row of the zahlungsarten table to a Supabase Postgrest model; the name check reads Name
 * and Ausgeblendet from these rows.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Zahlungsarten;

/// Eine Zeile aus zahlungsarten
[Table("zahlungsarten")]
public class ZahlungsartZeile : BaseModel
{
    /// <summary>
    /// The true flag makes Postgrest send this Id on insert.
    /// </summary>
    [PrimaryKey("id", true)]
    public Guid Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("name")]
    public string Name { get; set; } = "";

    [Column("eigen")]
    public bool Eigen { get; set; }

    [Column("ausgeblendet")]
    public bool Ausgeblendet { get; set; }

    [Column("version")]
    public int Version { get; set; } = 1;

    /// <summary>
    /// Never sent on insert or update; only values read back from the table fill it.
    /// </summary>
    [Column("erstelldatum", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public DateTime? Erstelldatum { get; set; }

    [Column("aenderungsdatum", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public DateTime? Aenderungsdatum { get; set; }
}
