/*
 * Maps one row of the serviceanfragen table to a Supabase Postgrest model; each property is bound
 * to its column by attribute.
 */
using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Eingang;

[Table("serviceanfragen")]
public class Serviceanfrage : BaseModel
{
    [PrimaryKey("id")]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("kunde_id")]
    public int? KundeId { get; set; }

    [Column("ansprechpartner_id")]
    public int? AnsprechpartnerId { get; set; }

    [Column("maschine_id")]
    public int? MaschineId { get; set; }

    [Column("reparatur_id")]
    public int? ReparaturId { get; set; }

    [Column("quelle_dokument_id")]
    public int? QuelleDokumentId { get; set; }

    /// <summary>
    /// Unlike the int document id, the position id is held as a string.
    /// </summary>
    [Column("quelle_dokument_position_id")]
    public string? QuelleDokumentPositionId { get; set; }

    [Column("betreff")]
    public string Betreff { get; set; } = "";

    [Column("beschreibung")]
    public string Beschreibung { get; set; } = "";

    [Column("naechster_schritt")]
    public string NaechsterSchritt { get; set; } = "";

    [Column("status")]
    public ServiceanfrageStatus Status { get; set; }

    /// <summary>
    /// A new request starts at Normal priority unless it is set.
    /// </summary>
    [Column("prioritaet")]
    public Enums.ReparaturPrioritaet Prioritaet { get; set; } = Enums.ReparaturPrioritaet.Normal;

    [Column("verantwortlicher_mitarbeiter_id")]
    public int? VerantwortlicherMitarbeiterId { get; set; }

    [Column("verantwortliche_abteilung_id")]
    public int? VerantwortlicheAbteilungId { get; set; }

    [Column("faellig_am_utc")]
    public DateTime? FaelligAmUtc { get; set; }

    [Column("fester_termin_am_utc")]
    public DateTime? FesterTerminAmUtc { get; set; }

    /// <summary>
    /// The coded reason is paired with the free-text column below it. The abschlussgrund columns
    /// follow the same pattern.
    /// </summary>
    [Column("wartegrund_code")]
    public ServiceanfrageWartegrund WartegrundCode { get; set; }

    [Column("wartegrund")]
    public string Wartegrund { get; set; } = "";

    [Column("wiedervorlage_am_utc")]
    public DateTime? WiedervorlageAmUtc { get; set; }

    [Column("abschlussgrund_code")]
    public ServiceanfrageAbschlussgrund AbschlussgrundCode { get; set; }

    [Column("abschlussgrund")]
    public string Abschlussgrund { get; set; } = "";

    [Column("automatisches_schliessen_gesperrt")]
    public bool AutomatischesSchliessenGesperrt { get; set; }

    /// <summary>
    /// Both timestamps default to the UTC time at which the object is constructed, so rows read
    /// from the table overwrite them with the stored values.
    /// </summary>
    [Column("erstellt_am_utc")]
    public DateTime ErstelltAmUtc { get; set; } = DateTime.UtcNow;

    [Column("geaendert_am_utc")]
    public DateTime GeaendertAmUtc { get; set; } = DateTime.UtcNow;

    [Column("row_version")]
    public long RowVersion { get; set; }
}
