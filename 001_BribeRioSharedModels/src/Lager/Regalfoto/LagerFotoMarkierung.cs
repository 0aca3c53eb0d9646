/*
 * Maps one row of lager_foto_markierungen: a marked rectangle on a shelf photo, stored in relative
 * coordinates, with links to the photo, the storage location and an image version, plus optional
 * level and compartment numbers.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;


namespace BribeRio.SharedModels.Lager.Regalfoto;

/// <summary>
/// Eine Regalmarkierung: ein Bildrechteck am Foto in relativen Koordinaten, das auf einen
/// Lagerort verweist (Tabelle <c>lager_foto_markierungen</c>).
/// </summary>
[Table("lager_foto_markierungen")]
public sealed class LagerFotoMarkierung : BaseModel
{
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("lager_foto_id")]
    public int LagerFotoId { get; set; }

    [Column("lagerort_id")]
    public int LagerortId { get; set; }

    [Column("bildversion")]
    public int Bildversion { get; set; }

    /// <summary>
    /// These coordinates are relative values rather than pixels; nothing here checks their range.
    /// </summary>
    [Column("x_rel")]
    public double XRel { get; set; }

    [Column("y_rel")]
    public double YRel { get; set; }

    [Column("breite_rel")]
    public double BreiteRel { get; set; }

    [Column("hoehe_rel")]
    public double HoeheRel { get; set; }

    [Column("ebene")]
    public int? Ebene { get; set; }

    [Column("fach")]
    public int? Fach { get; set; }

    [Column("sortierung")]
    public int Sortierung { get; set; }
}
