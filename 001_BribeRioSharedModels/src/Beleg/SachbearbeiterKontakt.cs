using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BribeRio.SharedModels.Beleg
{
    /// <summary>
    /// Telefon/Email des Sachbearbeiters eines Projektes, als kompaktes JSON abgelegt.
    /// Lese-Fehler sind bewusst tolerant ausgelegt (kaputtes JSON → <c>null</c>, kein Absturz).
    /// </summary>
    public sealed record SachbearbeiterKontakt(string Telefon, string Email)
    {
        /// <summary>
        /// Records with positional properties are immutable, so one shared empty instance is
        /// enough.
        /// </summary>
        public static SachbearbeiterKontakt Leer { get; } = new SachbearbeiterKontakt(string.Empty, string.Empty);

        /// <summary>
        /// Assumes both fields are non-null. Aus and AusJson always pass trimmed, non-null strings.
        /// </summary>
        public bool IstLeer => Telefon.Length == 0 && Email.Length == 0;

        /// <summary>
        /// Baut den Kontakt aus dem Benutzer-Datensatz. Email faellt auf den Benutzernamen
        /// zurueck, falls im Datensatz keine Email hinterlegt ist und der Benutzername eine
        /// Adresse ist.
        /// </summary>
        public static SachbearbeiterKontakt Aus(BenutzerFirma benutzer)
        {
            if (benutzer == null)
            {
                return Leer;
            }
            // The user name is used only when the stored e-mail, after trimming, contains no '@'.
            string email = AlsAdresse(benutzer.Email);
            if (email.Length == 0)
            {
                email = AlsAdresse(benutzer.Benutzername);
            }
            return new SachbearbeiterKontakt(Sauber(benutzer.Telefon), email);
        }

        /// <summary>Nur Text mit <c>@</c> gilt als Email — der Benutzername ist oft ein
        /// Anmeldename ohne Adresse.</summary>
        private static string AlsAdresse(string text)
        {
            string wert = Sauber(text);
            return wert.Contains('@') ? wert : string.Empty;
        }

        /// <summary>Kompaktes JSON-Objekt <c>{"telefon":"…","email":"…"}</c> — exakt diese
        /// zwei Keys.</summary>
        public string ZuJson()
        {
            // The key names must match the ones AusJson reads. Formatting.None leaves out all
            // whitespace.
            return new JObject
            {
                ["telefon"] = Telefon,
                ["email"] = Email
            }.ToString(Formatting.None);
        }

        /// <summary>Gegenstueck zu <see cref="ZuJson"/>. Tolerant: leeres oder ungueltiges JSON
        /// bzw. kein Objekt ergibt <c>null</c>, fehlende Keys ergeben leere Felder.</summary>
        public static SachbearbeiterKontakt AusJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            // Only parse and conversion exceptions become null; any other exception propagates.
            try
            {
                // JSON arrays and plain values are not objects and give null.
                if (!(JToken.Parse(json) is JObject objekt))
                {
                    return null;
                }
                // A missing key gives a null token, which Text turns into an empty string.
                return new SachbearbeiterKontakt(Text(objekt["telefon"]), Text(objekt["email"]));
            }
            catch (Exception ex) when (ex is JsonException
                                       || ex is ArgumentException
                                       || ex is InvalidCastException
                                       || ex is FormatException)
            {
                return null;
            }
        }

        private static string Text(JToken wert)
        {
            // Numbers and booleans are converted invariantly. JSON null, nested objects and arrays
            // give an empty string.
            return wert is JValue wertJ && wertJ.Value != null
                ? Sauber(Convert.ToString(wertJ.Value, System.Globalization.CultureInfo.InvariantCulture))
                : string.Empty;
        }

        private static string Sauber(string text)
        {
            return (text ?? string.Empty).Trim();
        }
    }
}
