/*
 * Maps one row of the Supabase Postgrest table "anlagegueter" to an object, with each property
 * bound by its Column attribute to a snake_case column. Kopie returns a field-by-field copy of the
 * record.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

[Table("anlagegueter")]
public class Anlagegut : BaseModel
{
    /// <summary>
    /// The false argument keeps the key out of insert payloads, so the database supplies the id for
    /// new rows.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    /// <summary>
    /// Beschreibung and Kategorie have no initializer and stay null until assigned.
    /// </summary>
    [Column("beschreibung")]
    public string Beschreibung { get; set; }

    [Column("anschaffungsdatum")]
    public System.DateTime Anschaffungsdatum { get; set; }

    [Column("inbetriebnahme_datum")]
    public System.DateTime? InbetriebnahmeDatum { get; set; }

    [Column("anschaffungskosten_netto")]
    public decimal AnschaffungskostenNetto { get; set; }

    [Column("nicht_abziehbare_ust")]
    public decimal NichtAbziehbareUst { get; set; }

    [Column("bemessungsgrundlage")]
    public decimal Bemessungsgrundlage { get; set; }

    [Column("kategorie")]
    public string Kategorie { get; set; }

    [Column("nutzungsdauer_monate")]
    public int NutzungsdauerMonate { get; set; }

    [Column("afa_beginn")]
    public System.DateTime AfaBeginn { get; set; }

    [Column("methode")]
    public AfaMethode Methode { get; set; } = AfaMethode.Linear;

    [Column("bezeichnung")]
    public string Bezeichnung { get; set; } = string.Empty;

    [Column("betrieblicher_anteil")]
    public decimal BetrieblicherAnteil { get; set; } = 100m;

    /// <summary>
    /// AbgangDatum and AbgangErloes are nullable and stay null until a value is set.
    /// </summary>
    [Column("abgang_datum")]
    public DateTime? AbgangDatum { get; set; }

    [Column("abgang_erloes")]
    public decimal? AbgangErloes { get; set; }

    [Column("quell_beleg_id")]
    public int? QuellBelegId { get; set; }

    [Column("regel_version")]
    public string? RegelVersion { get; set; }

    [Column("erstellt_am")]
    public DateTime ErstelltAm { get; set; }

    [Column("erstellt_von")]
    public Guid? ErstelltVon { get; set; }

    /// <summary>
    /// MemberwiseClone is shallow, but the properties declared here are value types, nullables or
    /// immutable strings, so changing them on the copy leaves the original untouched.
    /// </summary>
    public Anlagegut Kopie() => (Anlagegut)MemberwiseClone();
}
