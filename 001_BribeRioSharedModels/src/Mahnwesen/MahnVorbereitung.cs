/*
 * A mutable row for one invoice and stage whose Aktiv, Einmalig, Status, Grund and SpaeterBis
 * fields drive MahnVorbereitungLage and MahnVorbereitungAenderung.
 */
namespace BribeRio.SharedModels.Mahnwesen;

public sealed class MahnVorbereitung
{
    public int Id { get; set; }

    public int FirmaId { get; set; }

    public int RechnungId { get; set; }

    public int Stufe { get; set; }

    /// <summary>
    /// New rows start active; an inactive highest-stage row marks the whole series as deselected.
    /// </summary>
    public bool Aktiv { get; set; } = true;

    public bool Einmalig { get; set; }

    public MahnVorbereitungStatus Status { get; set; }

    public string? Grund { get; set; }

    public DateTime? VorbereitetAm { get; set; }

    public DateTime? SpaeterBis { get; set; }

    public int? MahnungDokumentId { get; set; }

    public DateTime? VersendetAm { get; set; }

    public DateTime? AbgeschlossenAm { get; set; }

    public string? BearbeitetVon { get; set; }

    public Guid? UserId { get; set; }

    public int Version { get; set; } = 1;

    public DateTime AngelegtAm { get; set; }

    public DateTime GeaendertAm { get; set; }

    /// <summary>
    /// Shallow copy, but every property is a value type or an immutable string, so the copy can be
    /// changed on its own.
    /// </summary>
    public MahnVorbereitung Kopie() => (MahnVorbereitung)MemberwiseClone();
}
