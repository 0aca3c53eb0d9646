/*
 * Carries the outcome of saving a shelf photo; IstErfolg counts both a newly created photo and a
 * detected duplicate as success.
 */
using System.Collections.Generic;


namespace BribeRio.SharedModels.Lager.Regalfoto;

/// <summary>
/// Ergebnis des Speicherns eines Regalfotos.
/// </summary>
public sealed class RegalfotoSpeicherErgebnis
{
    public RegalfotoSpeicherStatus Status { get; set; }

    public int FotoId { get; set; }

    public int Aenderungsstand { get; set; }

    public int Bildversion { get; set; }

    public string? Grund { get; set; }

    /// <summary>
    /// Lists start empty, so callers can enumerate them without null checks.
    /// </summary>
    public List<LagerOrt> AngelegteLagerorte { get; set; } = new();

    public List<string> DublettenNamen { get; set; } = new();

    public bool IstErfolg => Status is RegalfotoSpeicherStatus.Angelegt
        or RegalfotoSpeicherStatus.Dublette;
}
