using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BribeRio.Database.Einladungen;

/// <summary>
/// Eine für den Angemeldeten offene Einladung in eine Firma.
/// </summary>
public sealed record OffeneEinladung(
    [property: JsonProperty("firmen_benutzer_id")] long FirmenBenutzerId,
    [property: JsonProperty("firma_id")] long FirmaId,
    [property: JsonProperty("firma_name")] string? FirmaName,
    [property: JsonProperty("firma_ort")] string? FirmaOrt,
    [property: JsonProperty("inhaber_email")] string? InhaberEmail,
    [property: JsonProperty("eingeladen_am")] DateTimeOffset? EingeladenAm)
{
    /// <summary>
    /// Die Höchstlänge eines Anzeigetexts in Zeichen.
    /// </summary>
    public const int Hoechstlaenge = 120;

    /// <summary>
    /// Zerlegt die REST-Antwort der Funktion. <b>Unbekannte Felder werden überlesen.</b>
    /// </summary>
    public static IReadOnlyList<OffeneEinladung> AusAntwort(string? json)
    {
        var offen = new List<OffeneEinladung>();

        if (string.IsNullOrWhiteSpace(json))
        {
            return offen;
        }

        // DateParseHandling.None keeps eingeladen_am a string token. Otherwise the reader would
        // turn it into a Date token, and Zeitpunkt, which accepts only strings, would return null.
        using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
        {
            if (JToken.ReadFrom(reader) is not JArray zeilen)
            {
                throw new FormatException($"Unerwartete Antwort von einladungen_offen: {json}");
            }

            foreach (var zeile in zeilen)
            {
                // Only the two ids are required. A name, place, email or date of the wrong type
                // becomes null instead of failing the whole list.
                if (zeile is not JObject eintrag
                    || eintrag["firmen_benutzer_id"]?.Type != JTokenType.Integer
                    || eintrag["firma_id"]?.Type != JTokenType.Integer)
                {
                    throw new FormatException($"Unerwartete Zeile in einladungen_offen: {zeile}");
                }

                offen.Add(
                    new OffeneEinladung(
                        FirmenBenutzerId: (long)eintrag["firmen_benutzer_id"]!,
                        FirmaId: (long)eintrag["firma_id"]!,
                        FirmaName: Text(eintrag["firma_name"]),
                        FirmaOrt: Text(eintrag["firma_ort"]),
                        InhaberEmail: Text(eintrag["inhaber_email"]),
                        EingeladenAm: Zeitpunkt(eintrag["eingeladen_am"])));
            }

            return offen;
        }
    }

    /// <summary>
    /// Macht aus dem von der Datenbank angelieferten Text ein Anzeigebild.
    /// </summary>
    /// <remarks>
    /// Leerraum, Steuer- und Trennzeichen werden zu einem einzelnen Leerzeichen zusammengefasst, am Anfang und
    /// am Ende entfallen sie. Formatzeichen (etwa Richtungsübersteuerungen und nullbreite Zeichen) werden entfernt.
    /// </remarks>
    /// <returns>
    /// Das Anzeigebild; <c>null</c>, wenn <paramref name="roh"/> keines hat (nicht vorhanden, leer oder nur
    /// Steuerzeichen). Ist das Bild länger als 120 Zeichen, wird es gekürzt und endet auf «…».
    /// </returns>
    public static string? Anzeigetext(string? roh)
    {
        if (string.IsNullOrEmpty(roh))
        {
            return null;
        }

        // Capacity stops at 121, because one character past the limit is enough to know the text
        // must be shortened.
        var bild = new StringBuilder(Math.Min(roh.Length, Hoechstlaenge + 1));
        var abstand = false;

        foreach (var zeichen in roh)
        {
            switch (char.GetUnicodeCategory(zeichen))
            {
                // The flag is set only after visible text, so leading separators never yield a
                // space. Trailing ones set it, but nothing follows, so they vanish.
                case UnicodeCategory.SpaceSeparator
                    or UnicodeCategory.Control
                    or UnicodeCategory.LineSeparator
                    or UnicodeCategory.ParagraphSeparator:
                    abstand = bild.Length > 0;
                    break;

                case UnicodeCategory.Format:
                    // Formatzeichen werden entfernt, ohne einen Abstand zu erzeugen.
                    continue;

                default:
                    // Whitespace outside the categories above is treated the same way.
                    if (char.IsWhiteSpace(zeichen))
                    {
                        abstand = bild.Length > 0;
                        continue;
                    }

                    if (abstand)
                    {
                        bild.Append(' ');
                    }

                    abstand = false;
                    bild.Append(zeichen);
                    break;
            }

            // Reading stops at 121 characters, and the rest of the input is never looked at.
            if (bild.Length > Hoechstlaenge)
            {
                break;
            }
        }

        if (bild.Length == 0)
        {
            return null;
        }

        if (bild.Length <= Hoechstlaenge)
        {
            return bild.ToString();
        }

        // For example, 121 collected characters keep the first 119, lose trailing spaces and gain
        // «…», so the result is at most 120 characters.
        var beginn = Hoechstlaenge - 1;
        if (char.IsHighSurrogate(bild[beginn - 1]))
        {
            // Ist die 119 das obere Ersatzzeichen, stünde ein halbes hinter dem «…».
            beginn--;
        }

        return bild.ToString(0, beginn).TrimEnd() + '…';
    }

    private static string? Text(JToken? wert)
    {
        return wert?.Type != JTokenType.String ? null : Anzeigetext((string)wert);
    }

    private static DateTimeOffset? Zeitpunkt(JToken? wert)
    {
        return wert?.Type is not JTokenType.String
            || !DateTimeOffset.TryParse(
                (string)wert!, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var zeitpunkt)
                ? null
                : zeitpunkt;
    }
}
