/*
 * Holds the header metadata of one archive entry as an immutable record with value equality, so
 * two instances with equal property values compare as equal.
 */
namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>
/// Kopf-Metadaten eines Archiv-Eintrags.
/// Datei-Inhalt wird bewusst nicht transportiert.
/// </summary>
public sealed partial record DatevStapelInfo
{
    public int Id { get; init; }
    public DateTime ErstelltAmUtc { get; init; }
    /// <summary>
    /// Non-nullable strings default to an empty string, so an object initializer that leaves them
    /// out still gives non-null values.
    /// </summary>
    public string ErstelltVonName { get; init; } = "";
    public DateTime Von { get; init; }
    public DateTime Bis { get; init; }
    public string Sachkontenrahmen { get; init; } = "";
    public string BeraterNr { get; init; } = "";
    public string MandantNr { get; init; } = "";
    public int BelegeAnzahl { get; init; }
    public int ZeilenAnzahl { get; init; }
    public decimal UmsatzSumme { get; init; }
    public string Dateiname { get; init; } = "";
    public string DateiSha256 { get; init; } = "";
    /// <summary>
    /// As an int, the byte count cannot exceed int.MaxValue.
    /// </summary>
    public int DateiBytes { get; init; }
    public bool Festschreibung { get; init; }
    public string DateiEncoding { get; init; } = "";
    public DateTime? ZurueckgenommenAmUtc { get; init; }
    public string? ZurueckgenommenVonName { get; init; }
    public string? RuecknahmeGrund { get; init; }
}
