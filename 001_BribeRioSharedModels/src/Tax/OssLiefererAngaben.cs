namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Angaben zum Lieferer fuer die OSS-Meldung: Art des Warenlieferers, Land der
/// Niederlassung, USt-IdNr. und Steuernummer, dazu ein Pruef-Code mit Begruendung.
/// </summary>
public sealed class OssLiefererAngaben
{
    /// <summary>
    /// Art des Warenlieferers als Zahl; null, wenn sie nicht bestimmt ist.
    /// </summary>
    public int? ArtWarenlieferer { get; init; }

    /// <summary>
    /// Land der Niederlassung als ISO-2-Code oder BOP-Wert.
    /// </summary>
    public string NiederlassungLandBop { get; init; }

    /// <summary>USt-IdNr. der Niederlassung</summary>
    public string UstIdNr { get; init; }

    /// <summary>Steuernummer des Lieferers</summary>
    public string Steuernummer { get; init; }

    /// <summary>Pruef-Code</summary>
    public string Code { get; init; }

    /// <summary>Menschenlesbare Begruendung</summary>
    public string Grund { get; init; }

    /// <summary>true, wenn die Art des Warenlieferers bestimmt ist.</summary>
    public bool IstBestimmt => ArtWarenlieferer.HasValue;
}
