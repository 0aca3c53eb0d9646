using System;

namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>
/// Ergebnis des PDF-Einlesens zu einer Rechnung.
/// </summary>
public sealed class ForderungsExtrakt
{
    /// <summary>Obergrenze des Textfelds.</summary>
    public const int HoechstZeichenText = 60000;

    /// <summary>Eindeutige Kennung.</summary>
    public long Id { get; set; }

    /// <summary>Mandant.</summary>
    public int FirmaId { get; set; }

    /// <summary>Prüfsumme der PDF-Datei.</summary>
    public string Sha256 { get; set; } = "";

    /// <summary>Version der Extraktionslogik.</summary>
    public int ExtraktorVersion { get; set; }

    /// <summary>Seitenzahl des Dokuments.</summary>
    public int Seiten { get; set; }

    /// <summary>Zahl der gelesenen Seiten.</summary>
    public int GeleseneSeiten { get; set; }

    /// <summary>True, wenn das Dokument eine Textschicht hatte.</summary>
    public bool Textschicht { get; set; }

    /// <summary>True, wenn OCR genutzt wurde.</summary>
    public bool Ocr { get; set; }

    /// <summary>Felder als JSON.</summary>
    public string? FelderJson { get; set; }

    /// <summary>Gelesener Text des Dokuments.</summary>
    public string? Text { get; set; }

    /// <summary>Erstellungszeitpunkt.</summary>
    public DateTime ErzeugtAm { get; set; }
}
