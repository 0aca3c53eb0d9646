/*
 * Lists the eight storage location kinds and maps each one to its settings key, default path,
 * optional flag and usual subfolder names. The lookups are plain switches with no shared state,
 * and SpeicherorteFirma.BehalteGespeicherte walks Alle to copy every firm-wide value from one
 * configuration to another.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Speicherorte;

/// <summary>
/// Sämtliche Speicherorte, die eingestellt werden können.
/// </summary>
public enum SpeicherortArt
{
    /// <summary>
    /// A new member needs an arm in every switch over the kind. Without one, JsonSchluessel,
    /// Firmenwert, Wirksam and SetzeFirmenwert throw ArgumentOutOfRangeException, while Werkswert
    /// and UeblicheNamen quietly return empty.
    /// </summary>
    Dokumente,
    Beleganhaenge,
    Produktbilder,
    Logos,
    ZugferdXml,
    Packlisten,
    Versandlabels,
    AiChat,
}

public static class SpeicherortArten
{
    /// <summary>
    /// Enum.GetValues returns the values sorted by their underlying value, here 0 to 7, so loops
    /// over Alle cover all eight kinds in declaration order.
    /// </summary>
    public static IReadOnlyList<SpeicherortArt> Alle { get; } =
        (SpeicherortArt[])System.Enum.GetValues(typeof(SpeicherortArt));

    /// <summary>Schlüsselname der Art in den gespeicherten Einstellungen.</summary>
    public static string JsonSchluessel(SpeicherortArt art) => art switch
    {
        SpeicherortArt.Dokumente => "DokumentePfad",
        SpeicherortArt.Beleganhaenge => "BelegAnhaengePfad",
        SpeicherortArt.Produktbilder => "ProduktbilderPfad",
        SpeicherortArt.Logos => "AppLogosPfad",
        SpeicherortArt.ZugferdXml => "ZugFeRDXmlPfad",
        SpeicherortArt.Packlisten => "PacklisteDokumentePfad",
        SpeicherortArt.Versandlabels => "VersandLabelPfad",
        SpeicherortArt.AiChat => "AiChatPfad",
        _ => throw new System.ArgumentOutOfRangeException(nameof(art), art, null),
    };

    /// <summary>Standardwert der Art; leer, wenn es keinen gibt.</summary>
    public static string Werkswert(SpeicherortArt art) => art switch
    {
        SpeicherortArt.Dokumente => "C:\\BribeRio_Data\\PDF",
        SpeicherortArt.Produktbilder => "C:\\BribeRio_Data\\Produktbilder",
        SpeicherortArt.Logos => "C:\\BribeRio_Data\\AppLogos",
        SpeicherortArt.ZugferdXml => "C:\\BribeRio_Data\\ZUGFeRD XML",
        SpeicherortArt.Packlisten => "C:\\BribeRio_Data\\Packlisten",
        SpeicherortArt.AiChat => "C:\\BribeRio_Data\\AiChat",
        SpeicherortArt.Beleganhaenge => string.Empty,
        _ => string.Empty,
    };

    /// <summary>
    /// Exactly three kinds are optional. Beleganhaenge and Versandlabels also have an empty
    /// Werkswert, while AiChat still has a default path.
    /// </summary>
    public static bool IstOptional(SpeicherortArt art) => art is
        SpeicherortArt.Beleganhaenge or SpeicherortArt.Versandlabels or SpeicherortArt.AiChat;

    /// <summary>
    /// Übliche Unterordnernamen der Art.
    /// </summary>
    public static IReadOnlyList<string> UeblicheNamen(SpeicherortArt art) => art switch
    {
        SpeicherortArt.Dokumente => new[] { "PDF", "Rechnungen PDF", "Dokumente" },
        SpeicherortArt.Beleganhaenge => new[] { "Anhaenge", "Anhänge", "Beleganhaenge" },
        SpeicherortArt.Produktbilder => new[] { "Produktbilder", "Produkte Bilder", "Bilder" },
        SpeicherortArt.Logos => new[] { "AppLogos", "Logos" },
        SpeicherortArt.ZugferdXml => new[] { "ZUGFeRD XML", "XML" },
        SpeicherortArt.Packlisten => new[] { "Packlisten" },
        SpeicherortArt.Versandlabels => new[] { "Versandlabel", "Versandlabels", "Labels" },
        SpeicherortArt.AiChat => new[] { "AiChat" },
        _ => System.Array.Empty<string>(),
    };
}
