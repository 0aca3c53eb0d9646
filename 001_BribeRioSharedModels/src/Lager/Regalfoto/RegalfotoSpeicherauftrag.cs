using System;
using System.Collections.Generic;
using BribeRio.SharedModels.Lager.Reservierung;


namespace BribeRio.SharedModels.Lager.Regalfoto;

/// <summary>
/// Speicherauftrag eines Regalfotos mit Bild, neu anzulegenden Lagerorten und Markierungen.
/// </summary>
public sealed class RegalfotoSpeicherauftrag
{
    public Guid VorgangId { get; set; }

    /// <summary>Bei Änderung das Foto, sonst leer.</summary>
    public int? FotoId { get; set; }

    /// <summary>
    /// Change state the client last read; compared with Aenderungsstand of the stored photo.
    /// </summary>
    public int ErwarteterAenderungsstand { get; set; }

    public int? LagerId { get; set; }

    public string Titel { get; set; } = "";

    public string? Gebaeude { get; set; }

    public string? Regal { get; set; }

    public string? Beschreibung { get; set; }

    /// <summary>
    /// Raw image bytes; null when the request carries no image.
    /// </summary>
    public byte[]? Bild { get; set; }

    public byte[]? Vorschau { get; set; }

    public int BildBreite { get; set; }

    public int BildHoehe { get; set; }

    /// <summary>
    /// Optional hash of the image, matching LagerFoto.InhaltSha256.
    /// </summary>
    public string? InhaltSha256 { get; set; }

    /// <summary>Im selben Auftrag neu anzulegende Lagerorte.</summary>
    public List<RegalfotoNeuerLagerort> NeueLagerorte { get; set; } = new();

    /// <summary>
    /// Markings point either to an existing location or to a key in NeueLagerorte.
    /// </summary>
    public List<RegalfotoMarkierungEingabe> Markierungen { get; set; } = new();
}

/// <summary>
/// Ein im selben Speicherauftrag neu anzulegender Lagerort.
/// </summary>
public sealed class RegalfotoNeuerLagerort
{
    /// <summary>
    /// Client-chosen key that markings use through NeuerLagerortSchluessel before the location has
    /// a database ID.
    /// </summary>
    public string Schluessel { get; set; } = "";

    public LagerOrt Ort { get; set; } = new();

    public LagerplatzHistorie Historie { get; set; } = new();
}
