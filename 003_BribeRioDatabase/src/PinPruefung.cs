using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BribeRio.Database
{
    /// <summary>
    /// Antwort der RPC <c>benutzer_pin_pruefen</c>: <see cref="Ergebnis"/> sagt, was passiert ist,
    /// <see cref="VersucheUebrig"/> und <see cref="GesperrtBis"/> geben die verbleibenden Versuche bzw. das Ende der Sperre an.
    /// </summary>
    public sealed record PinPruefung(PinPruefErgebnis Ergebnis, int? VersucheUebrig = null, DateTimeOffset? GesperrtBis = null)
    {
        /// <summary>
        /// These shared instances carry no tries or lockout time; record equality compares all
        /// three values.
        /// </summary>
        public static PinPruefung Richtig { get; } = new(PinPruefErgebnis.Richtig);
        public static PinPruefung Falsch { get; } = new(PinPruefErgebnis.Falsch);
        public static PinPruefung KeinePin { get; } = new(PinPruefErgebnis.KeinePin);

        /// <summary>
        /// Liest das Feld <c>hat_pin</c> aus der Antwort von <c>benutzer_pin_stand</c>; fehlt es oder ist es kein Wahrheitswert,
        /// wird eine <see cref="FormatException"/> ausgelöst.
        /// </summary>
        public static bool HatPinLautStand(string json)
        {
            // Blank input gives a null object, so it also ends in the FormatException.
            JToken token = Objekt(json)?["hat_pin"];
            // Only a JSON boolean passes; the string "true" is rejected.
            if (token?.Type != JTokenType.Boolean)
                throw new FormatException("Unerwartete Antwort von benutzer_pin_stand: " + (json ?? "<leer>"));
            return (bool)token;
        }

        /// <summary>
        /// <see cref="DateParseHandling.None"/>: datumsähnliche Zeichenketten bleiben unverändert.
        /// Ein Array liefert sein erstes Element, sofern es ein Objekt ist.
        /// </summary>
        private static JObject Objekt(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            // Keeps gesperrt_bis a string token; Zeitpunkt accepts only strings and would
            // otherwise return null.
            using var leser = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
            JToken wurzel = JToken.ReadFrom(leser);
            // An empty array or a scalar root gives null.
            return wurzel as JObject ?? (wurzel as JArray)?.First as JObject;
        }

        /// <summary>
        /// A timestamp without offset counts as UTC; unparsable values give null.
        /// </summary>
        private static DateTimeOffset? Zeitpunkt(JToken wert)
            => wert?.Type == JTokenType.String
               && DateTimeOffset.TryParse((string)wert, CultureInfo.InvariantCulture,
                                          DateTimeStyles.AssumeUniversal, out var d)
                ? d
                : null;

        /// <summary>Liest <c>{"ergebnis": …, "versuche_uebrig": …, "gesperrt_bis": …}</c> in <see cref="PinPruefung"/> um.</summary>
        /// <remarks>
        /// <c>Falsch</c> ist der Rückfallwert für jedes unbekannte oder fehlende Ergebnis.
        /// </remarks>
        public static PinPruefung AusAntwort(string json)
        {
            JObject objekt = Objekt(json);
            // Trimming and lower case let " Richtig " match; a missing object or field ends as
            // Falsch.
            PinPruefErgebnis ergebnis = ((string)objekt?["ergebnis"] ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "richtig" => PinPruefErgebnis.Richtig,
                "gesperrt" => PinPruefErgebnis.Gesperrt,
                "keine_pin" => PinPruefErgebnis.KeinePin,
                _ => PinPruefErgebnis.Falsch,
            };
            // Only a JSON integer counts; the string "3" gives null.
            int? uebrig = objekt?["versuche_uebrig"]?.Type == JTokenType.Integer ? (int?)objekt["versuche_uebrig"] : null;
            return new PinPruefung(ergebnis, uebrig, Zeitpunkt(objekt?["gesperrt_bis"]));
        }
    }
}
