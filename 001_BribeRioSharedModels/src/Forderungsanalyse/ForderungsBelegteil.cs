namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>
/// Ergebnis des Belegteils der Forderungsanalyse: Rechnungs-PDF-Lesung plus
/// Felder samt Fundstellen.
/// </summary>
public sealed record ForderungsBelegteil
{
    /// <summary>
    /// Aufbau-Ergebnis von <c>Forderung.stand</c> — kein C#-Enum, sondern Klartext.
    /// </summary>
    public string Stand { get; init; } = "nicht_geprueft";

    /// <summary>Aufbau-Grund im Klartext.</summary>
    public string? Grund { get; init; }

    /// <summary>SHA256 des gelesenen PDF-Bytestroms.</summary>
    public string? Sha256 { get; init; }

    /// <summary>Fassung der PDF-Datei.</summary>
    public string? Fassung { get; init; }

    /// <summary>Anzahl der Seiten im PDF.</summary>
    public int Seiten { get; init; }

    /// <summary>Anzahl tatsaechlich gelesener Seiten.</summary>
    public int GeleseneSeiten { get; init; }

    /// <summary>Echte Textschicht vorhanden.</summary>
    public bool Textschicht { get; init; }

    /// <summary>Text per OCR gewonnen.</summary>
    public bool Ocr { get; init; }

    /// <summary><see langword="true"/>, wenn das Kürzungsbudget griff.</summary>
    public bool Gekuerzt { get; init; }

    /// <summary>Die gefundenen PDF-Felder.</summary>
    public ForderungsPdfFelder? Felder { get; init; }

    /// <summary>
    /// Hash der Eingaben, fuer die dieses Ergebnis gilt.
    /// </summary>
    public string? FuerEingabenHash { get; init; }

    /// <summary>Zeitpunkt des letzten Prueflaufs.</summary>
    public System.DateTime? GeprueftAm { get; init; }
}
