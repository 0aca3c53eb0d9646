using System;
using System.Linq;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Versanddienstleister-Eintrag für die Auswahlliste,
/// im selben Stil wie <see cref="VerpackungsOption"/>.
/// </summary>
public sealed record VersanddienstleisterEintrag(string Code, string Anzeige);

/// <summary>
/// Wählbare Dienstleister: Carrierschlüssel plus Anzeigename.
/// </summary>
public static class VersanddienstleisterKatalog
{
    /// <summary>
    /// Der leere Schlüssel für keine feste Auswahl.
    /// </summary>
    public const string Automatisch = "";

    /// <summary>
    /// Bildet Schreibweisen wie „DHL_EXPRESS", „fedex", „Amazon Logistics" oder
    /// „Her mes" auf den kanonischen Carrierschlüssel (<see cref="Alle"/>).
    /// Leeres ergibt <see cref="Automatisch"/>; Unbekanntes bleibt als
    /// bereinigter Großbuchstaben-Code erhalten.
    /// </summary>
    public static string Normalisiere(string code)
    {
        // Only letters and digits are kept, in invariant upper case. Example: "Her mes" becomes
        // HERMES, and "DHL_EXPRESS" becomes DHLEXPRESS.
        var roh = new string((code ?? "")
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
        // Stripping removes underscores, so canonical codes containing one only survive through
        // their own arms here. Unknown input passes through stripped, for example "dhl-paket"
        // becomes DHLPAKET.
        return roh switch
        {
            "DHLEXPRESS" => "DHL_EXPRESS",
            "FEDEX" or "FEDERALEXPRESS" => "FEDEX",
            "MYHERMES" or "HERMESGERMANY" => "HERMES",
            "DEUTSCHEPOST" or "POST" => "DEUTSCHE_POST",
            "GLSGERMANY" => "GLS",
            "AMZL" or "AMAZON" or "AMAZONLOGISTICS" or "SWISHIP" => "AMAZON",
            "" => Automatisch,
            _ => roh,
        };
    }

    /// <summary>Anzeigename zum Schlüssel; null bei unbekanntem Schlüssel.</summary>
    public static string? AnzeigeName(string code)
    {
        var normalisiert = Normalisiere(code);
        // An empty result means Automatisch, which has no catalogue entry.
        if (normalisiert.Length == 0)
            return null;
        // Ordinal comparison is enough because the normalised key and the catalogue codes are both
        // upper case.
        for (var i = 0; i < Alle.Count; i++)
            if (string.Equals(Alle[i].Code, normalisiert, StringComparison.Ordinal))
                return Alle[i].Anzeige;
        return null;
    }

    /// <summary>true bei Schlüssel mit Katalogeintrag.</summary>
    public static bool IstBekannt(string code) => AnzeigeName(code) != null;

    /// <summary>Alle wählbaren Dienstleister.</summary>
    public static System.Collections.Generic.IReadOnlyList<VersanddienstleisterEintrag> Alle { get; } =
        new[]
        {
            new VersanddienstleisterEintrag("DHL", "DHL"),
            new VersanddienstleisterEintrag("DHL_EXPRESS", "DHL Express"),
            new VersanddienstleisterEintrag("DPD", "DPD"),
            new VersanddienstleisterEintrag("GLS", "GLS"),
            new VersanddienstleisterEintrag("UPS", "UPS"),
            new VersanddienstleisterEintrag("HERMES", "Hermes"),
            new VersanddienstleisterEintrag("FEDEX", "FedEx"),
            new VersanddienstleisterEintrag("TNT", "TNT"),
            new VersanddienstleisterEintrag("DEUTSCHE_POST", "Deutsche Post"),
            new VersanddienstleisterEintrag("AMAZON", "Amazon"),
        };
}
