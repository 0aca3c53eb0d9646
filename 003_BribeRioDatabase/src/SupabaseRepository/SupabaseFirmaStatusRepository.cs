/*
 * Maps two Postgrest tables to row classes that the Supabase client reads and writes through their
 * column attributes. One table holds a company's VAT status sections and the other its fiscal-year
 * sections, each tied to a company by firma_id and bounded by a start date and an optional end
 * date.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Ein Abschnitt des Umsatzsteuer-Status einer Firma mit Gültigkeitszeitraum.
/// </summary>
[Table("firma_umsatzsteuerstatus")]
public sealed class FirmaUmsatzsteuerStatusZeile : BaseModel
{
    /// <summary>
    /// The false argument keeps the id out of inserts, so the database supplies it.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("art")]
    public int Art { get; set; }

    [Column("gueltig_von")]
    public DateTime GueltigVon { get; set; }

    [Column("gueltig_bis")]
    public DateTime? GueltigBis { get; set; }

    [Column("quelle")]
    public string? Quelle { get; set; }
}

/// <summary>
/// Ein Abschnitt des Wirtschaftsjahres einer Firma mit Gültigkeitszeitraum.
/// </summary>
[Table("firma_wirtschaftsjahr")]
public sealed class FirmaWirtschaftsjahrZeile : BaseModel
{
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("beginn_monat")]
    public int BeginnMonat { get; set; }

    [Column("gueltig_von")]
    public DateTime GueltigVon { get; set; }

    [Column("gueltig_bis")]
    public DateTime? GueltigBis { get; set; }

    [Column("quelle")]
    public string? Quelle { get; set; }
}
