/*
 * Maps one row of the lager_fotos table through the Supabase Postgrest attributes. The row carries
 * a photo's metadata, image size, content hash and audit fields. A computed display label is kept
 * out of JSON.
 */
using System;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;


namespace BribeRio.SharedModels.Lager.Regalfoto;

/// <summary>
/// Ein Überblicksfoto eines Lagerorts (Tabelle <c>lager_fotos</c>).
/// </summary>
[Table("lager_fotos")]
public sealed class LagerFoto : BaseModel
{
    /// <summary>
    /// The false flag keeps the key out of inserts, so the database assigns it.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    /// <summary>Optionaler Anker zu einem Lagerort.</summary>
    [Column("lager_id")]
    public int? LagerId { get; set; }

    /// <summary>
    /// Defaults to an empty string rather than null; Anzeige treats a blank title as absent and
    /// shows the shelf instead.
    /// </summary>
    [Column("titel")]
    public string Titel { get; set; } = "";

    [Column("gebaeude")]
    public string? Gebaeude { get; set; }

    [Column("regal")]
    public string? Regal { get; set; }

    [Column("beschreibung")]
    public string? Beschreibung { get; set; }

    /// <summary>
    /// New instances start at 1 for both the image version and the change counter; this class never
    /// increments either of them.
    /// </summary>
    [Column("bildversion")]
    public int Bildversion { get; set; } = 1;

    [Column("aenderungsstand")]
    public int Aenderungsstand { get; set; } = 1;

    [Column("bild_breite")]
    public int BildBreite { get; set; }

    [Column("bild_hoehe")]
    public int BildHoehe { get; set; }

    [Column("groesse_bytes")]
    public int GroesseBytes { get; set; }

    /// <summary>SHA-256 des Bildinhalts.</summary>
    [Column("inhalt_sha256")]
    public string InhaltSha256 { get; set; } = "";

    [Column("anlage_vorgang")]
    public Guid AnlageVorgang { get; set; }

    [Column("letzter_vorgang")]
    public Guid LetzterVorgang { get; set; }

    /// <summary>Anlagezeitpunkt.</summary>
    [Column("erstellt_am")]
    public DateTime ErstelltAm { get; set; }

    /// <summary>Akteur der Anlage.</summary>
    [Column("erstellt_von")]
    public Guid? ErstelltVon { get; set; }

    /// <summary>Zeitpunkt der letzten Änderung.</summary>
    [Column("geaendert_am")]
    public DateTime? GeaendertAm { get; set; }

    [Column("geaendert_von")]
    public Guid? GeaendertVon { get; set; }

    /// <summary>Anzeigebezeichnung: der Fototitel, sonst das Regal.</summary>
    [JsonIgnore]
    public string Anzeige => string.IsNullOrWhiteSpace(Titel) ? Regal ?? "" : Titel;
}
