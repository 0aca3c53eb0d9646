using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Xml.Serialization;
using BribeRio.SharedModels;

namespace BribeRio.SharedModels.Versand
{
    /// <summary>
    /// Kanonischer Katalog der bekannten Versanddienstleister.
    ///
    /// Über <see cref="Normalisiere"/> wird Text aus ERP-Systemen, Excel-Dateien
    /// oder Nutzereingaben auf den kanonischen Code abgebildet.
    /// </summary>
    public static class VersanddienstleisterKatalog
    {
        /// <summary>
        /// Leerstring => kein expliziter Dienstleister (automatische Ermittlung).
        /// </summary>
        public const string Automatisch = "";

        /// <summary>
        /// Each code must equal what Normalisiere returns for it, or AnzeigeName and IstBekannt
        /// will never find that entry.
        /// </summary>
        public static IReadOnlyList<VersanddienstleisterEintrag> Alle { get; } = new[]
        {
            new VersanddienstleisterEintrag("DHL",        "DHL"),
            new VersanddienstleisterEintrag("DHL_EXPRESS","DHL Express"),
            new VersanddienstleisterEintrag("DPD",        "DPD"),
            new VersanddienstleisterEintrag("GLS",        "GLS"),
            new VersanddienstleisterEintrag("UPS",        "UPS"),
            new VersanddienstleisterEintrag("HERMES",     "Hermes"),
            new VersanddienstleisterEintrag("FEDEX",      "FedEx"),
            new VersanddienstleisterEintrag("TNT",        "TNT"),
            new VersanddienstleisterEintrag("DEUTSCHE_POST","Deutsche Post"),
            new VersanddienstleisterEintrag("AMAZON",     "Amazon"),
        };

        /// <summary>
        /// Normalisiert einen beliebigen Eingabewert auf den kanonischen Code.
        /// Unbekannte Werte werden uppercase zurückgegeben, damit benutzerdefinierte
        /// Provider ohne Eingriff in den Katalog übergeben werden können.
        /// </summary>
        public static string Normalisiere(string? code)
        {
            
            // Drops every character that is not a letter or digit and uppercases invariantly. For
            // example, "dhl-express" and "DHL Express" both become "DHLEXPRESS". Null, and input
            // made only of punctuation or spaces, become the empty string.
            var einheitlich = new string(
                (code ?? "")
                .Where(char.IsLetterOrDigit)
                .Select(char.ToUpperInvariant)
                .ToArray());

            // Catalog codes with an underscore need an arm here, because the filtering above drops
            // the underscore. Without this arm, "DHL_EXPRESS" would come back as "DHLEXPRESS" and
            // count as unknown. Codes without separators, such as "DPD" or "UPS", pass through the
            // default arm unchanged.
            return einheitlich switch
            {
                "DHLEXPRESS"    => "DHL_EXPRESS",
                "FEDEX" or "FEDERALEXPRESS"   => "FEDEX",
                "MYHERMES" or "HERMESGERMANY" => "HERMES",
                "DEUTSCHEPOST" or "POST"       => "DEUTSCHE_POST",
                "GLSGERMANY"   => "GLS",
                "AMZL" or "AMAZON" or "AMAZONLOGISTICS" or "SWISHIP" => "AMAZON",
                // Leerstring => automatisch ermitteln
                ""             => "",
                _               => einheitlich,
            };
        }

        /// <summary>Liefert den Anzeigenamen des Dienstleisters.</summary>
        public static string? AnzeigeName(string? code)
        {
            var normalisiert = Normalisiere(code);
            // An empty result means Automatisch, which has no catalog entry, so it returns null.
            if (normalisiert.Length == 0) return null;
            // Ordinal comparison is enough because both sides are already uppercase. Unknown codes
            // give null.
            return Alle.FirstOrDefault(e => string.Equals(e.Code, normalisiert, StringComparison.Ordinal))?.Anzeige;
        }

        /// <summary><c>true</c>, wenn der Code im Katalog verzeichnet ist.</summary>
        public static bool IstBekannt(string? code) => AnzeigeName(code) is not null;
    }
}
