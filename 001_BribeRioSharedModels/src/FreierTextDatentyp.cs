/*
 * Maps free-text field type labels, including English and abbreviated synonyms, onto seven fixed
 * type names, then uses that normalized type to check, display and store a field's string value.
 * Every method that takes a datentyp runs it through Normalize first, so a blank or unknown label
 * behaves like Freitext and its value is accepted unchecked. Dates are read by DatumLesen through
 * a fixed cascade of formats and cultures and are written back as ISO yyyy-MM-dd. Decimals pick
 * German or invariant parsing from the separator positions. FuerFreiesTextfeld maps a numbered UI
 * key onto its entry in a per-position list of type labels.
 */
using System.Globalization;

namespace BribeRio.SharedModels;

/// <summary>
/// Datentypen fuer freie Texte und freie Textfelder.
/// Der Datentyp ist Metadaten; ohne Datentyp bleibt das Feld normaler Text.
/// </summary>
public static class FreierTextDatentyp
{
    /// <summary>
    /// Normalize returns this for null, blank and unrecognized labels, and IstGueltig accepts any
    /// value of this type.
    /// </summary>
    public const string Freitext = "Freitext";
    public const string Checkbox = "Checkbox";
    public const string Ganzzahl = "Ganzzahl";
    /// <summary>
    /// The stored name keeps the hyphen. Normalize also maps "EMail", "Email" and "Mail" onto it.
    /// </summary>
    public const string Email = "E-Mail";
    public const string Dezimalzahl = "Dezimalzahl";
    public const string Datum = "Datum";
    /// <summary>Web-Adresse.</summary>
    public const string Link = "Link";

    /// <summary>Invariantes Datums-Speicherformat (ISO).</summary>
    public const string DatumSpeicherformat = "yyyy-MM-dd";

    /// <summary>
    /// Holds the seven names that Normalize can return, with Freitext first.
    /// </summary>
    public static readonly List<string> All = new()
    {
        Freitext, Checkbox, Ganzzahl, Email, Dezimalzahl, Datum, Link
    };

    /// <summary>Normalisiert Auswahl/DB-Werte auf den festen Anzeigenamen.</summary>
    public static string Normalize(string? raw)
    {
        // A missing type label is treated as plain text, not as an error.
        if (string.IsNullOrWhiteSpace(raw))
            return Freitext;

        var t = raw.Trim();
        // Every comparison is ordinal and case-insensitive on the trimmed text, so " bool " yields
        // Checkbox.
        if (t.Equals(Checkbox, StringComparison.OrdinalIgnoreCase)
            || t.Equals("Boolean", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Bool", StringComparison.OrdinalIgnoreCase))
            return Checkbox;
        // "Zahl" maps to Ganzzahl, not Dezimalzahl.
        if (t.Equals(Ganzzahl, StringComparison.OrdinalIgnoreCase)
            || t.Equals("Integer", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Int", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Zahl", StringComparison.OrdinalIgnoreCase))
            return Ganzzahl;
        if (t.Equals(Email, StringComparison.OrdinalIgnoreCase)
            || t.Equals("EMail", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Email", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Mail", StringComparison.OrdinalIgnoreCase))
            return Email;
        if (t.Equals(Dezimalzahl, StringComparison.OrdinalIgnoreCase)
            || t.Equals("Dezimal", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Kommazahl", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Decimal", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Double", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Float", StringComparison.OrdinalIgnoreCase))
            return Dezimalzahl;
        if (t.Equals(Datum, StringComparison.OrdinalIgnoreCase)
            || t.Equals("Date", StringComparison.OrdinalIgnoreCase)
            || t.Equals("DateTime", StringComparison.OrdinalIgnoreCase))
            return Datum;
        if (t.Equals(Link, StringComparison.OrdinalIgnoreCase)
            || t.Equals("URL", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Webseite", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Website", StringComparison.OrdinalIgnoreCase))
            return Link;

        // Unbekannte Werte → Freitext
        return Freitext;
    }

    /// <summary>Anzeigetext: Datum im Kulturformat, Checkbox als Ja/Nein-Text.</summary>
    public static string AnzeigeText(string? value, string? datentyp, string ja, string nein,
        CultureInfo? kultur = null)
    {
        // Null, empty and whitespace values are returned as they are, so null passes through
        // despite the non-nullable return type.
        if (string.IsNullOrWhiteSpace(value))
            return value!;

        var dt = Normalize(datentyp);
        if (dt == Datum)
        {
            // A date that cannot be read is shown exactly as entered instead of being blanked.
            if (!DatumLesen(value, out var d, kultur))
                return value;

            // Uses the short date pattern "d" of the given culture, or of the current culture when
            // none is given.
            return d.ToString("d", kultur ?? CultureInfo.CurrentCulture);
        }

        // Every type except Datum and Checkbox is shown unchanged.
        if (dt != Checkbox)
            return value;

        // Any text that IstJa does not recognize shows the nein text, including values that
        // IstNein would not accept either.
        if (!IstJa(value))
            return nein;

        return ja;
    }

    /// <summary>Versteht ISO (Speicher) und alle gaengigen DE/EN-Kurzformate.</summary>
    public static bool DatumLesen(string? wert, out DateTime datum, CultureInfo? kultur = null)
    {
        datum = default;
        if (string.IsNullOrWhiteSpace(wert))
            return false;

        var t = wert.Trim();

        // Stored ISO values are tried first with the invariant culture, so they read the same on
        // any machine. The .Date below drops any time part that the longer ISO formats carry.
        if (DateTime.TryParseExact(t, IsoFormate, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out datum))
        {
            datum = datum.Date;
            return true;
        }

        // The caller's culture is tried only when one is passed in.
        if (kultur != null
            && DateTime.TryParse(t, kultur, DateTimeStyles.AllowWhiteSpaces, out datum))
        {
            datum = datum.Date;
            return true;
        }

        // The German formats are parsed with the invariant culture, so d.M.yyyy input works even
        // when the current culture is English.
        if (DateTime.TryParseExact(t, DeutscheFormate, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out datum))
        {
            datum = datum.Date;
            return true;
        }

        // As a last resort the machine's current culture is used, so acceptance of other layouts
        // can differ between machines.
        if (DateTime.TryParse(t, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out datum))
        {
            datum = datum.Date;
            return true;
        }

        datum = default;
        return false;
    }

    /// <summary>ISO-Speicherformat <c>yyyy-MM-dd</c>.</summary>
    public static string DatumSpeichern(DateTime datum) =>
        datum.ToString(DatumSpeicherformat, CultureInfo.InvariantCulture);

    /// <summary>Speicherform: Datum immer ISO; ungueltiges Datum bleibt unveraendert.</summary>
    public static string? Speicherform(string? wert, string? datentyp, CultureInfo? kultur = null)
    {
        if (string.IsNullOrWhiteSpace(wert))
            return wert;

        // Only dates are rewritten. All other types are stored exactly as typed.
        if (Normalize(datentyp) != Datum)
            return wert;

        // Unreadable dates are kept as entered so the input is not lost.
        if (!DatumLesen(wert, out var d, kultur))
            return wert;

        return DatumSpeichern(d);
    }

    /// <summary>Prueft den Wert gegen den Datentyp. Leere Werte sind gueltig.</summary>
    public static bool IstGueltig(string? wert, string? datentyp)
    {
        // Emptiness never fails this check, whatever the type.
        if (string.IsNullOrWhiteSpace(wert))
            return true;

        var t = wert.Trim();
        var norm = Normalize(datentyp);
        switch (norm)
        {
            case Checkbox:
                // Tolerant: 1/0, ja/nein, x
                return IstJa(t) || IstNein(t);
            case Ganzzahl:
                // Accepts only digits with an optional leading sign, within the range of long. For
                // example, "-42" passes, while "1.000" and "1,5" fail.
                return long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _);
            case Dezimalzahl:
                return DezimalLesen(t, out _);
            case Datum:
                // No culture is passed here, so only ISO, the German formats and the current
                // culture count.
                return DatumLesen(t, out _);
            case Email:
                return IstEmailAdresse(t);
            case Link:
                return LinkZiel(t) is not null;
            default:
                return true;
        }
    }

    /// <summary>DE/EN: Komma hinter dem letzten Punkt → de-DE, sonst Invariant.</summary>
    public static bool DezimalLesen(string? wert, out decimal zahl)
    {
        // zahl stays 0 whenever false is returned.
        zahl = 0;
        if (string.IsNullOrWhiteSpace(wert))
            return false;

        // Only ASCII spaces are removed, so "1 216,50" becomes "1216,50" before parsing.
        var t = wert.Trim().Replace(" ", string.Empty);
        var styles = NumberStyles.AllowLeadingSign
                     | NumberStyles.AllowDecimalPoint
                     | NumberStyles.AllowThousands;
        // When neither separator occurs, both indexes are -1 and the invariant culture is used.
        // With "1,216" the comma index is 1 and the dot index is -1, so de-DE applies and the
        // result is 1.216.
        var lastDot = t.LastIndexOf('.');
        var lastComma = t.LastIndexOf(',');
        // "1.216,50" → de-DE; "3,50" → de-DE; "1,216.50" → Invariant; "3.50" → Invariant
        var kultur = lastComma > lastDot
            ? CultureInfo.GetCultureInfo("de-DE")
            : CultureInfo.InvariantCulture;
        // The styles allow sign, decimal point and group separators only; exponents and currency
        // symbols fail.
        return decimal.TryParse(t, styles, kultur, out zahl);
    }

    /// <summary>Normalisiert <c>www.…</c> und akzeptiert absolute <c>http(s)</c>-URLs; sonst <c>null</c>.</summary>
    public static Uri? LinkZiel(string? wert)
    {
        if (string.IsNullOrWhiteSpace(wert))
            return null;

        var t = wert.Trim();
        // Embedded whitespace makes the value invalid rather than being trimmed away.
        if (t.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) >= 0)
            return null;
        if (t.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            t = "https://" + t;

        if (!Uri.TryCreate(t, UriKind.Absolute, out var uri))
            return null;
        // Schemes other than http and https, such as mailto or ftp, are rejected.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return null;
        // The host must contain a dot, so single-label hosts such as localhost are rejected.
        return string.IsNullOrWhiteSpace(uri.Host) || uri.Host.IndexOf('.') < 0 ? null : uri;
    }

    /// <summary>E-Mail-Adresse: genau ein @-Zeichen, Teile nicht leer, Domain mit Punkt.</summary>
    public static bool IstEmailAdresse(string? wert)
    {
        if (string.IsNullOrWhiteSpace(wert))
            return false;
        var t = wert.Trim();
        if (t.IndexOfAny(new[] { ' ', '\t', '\r', '\n', ',', ';' }) >= 0)
            return false;

        var at = t.IndexOf('@');
        // at <= 0 rejects a missing @ (-1) and a leading @ (0). The LastIndexOf comparison rejects
        // a second @.
        if (at <= 0 || at != t.LastIndexOf('@'))
            return false;

        var domain = t.Substring(at + 1);
        var dot = domain.LastIndexOf('.');
        if (dot <= 0 || dot >= domain.Length - 2)
            return false;

        return true;
    }

    /// <summary>Nein: 0, false, nein, no.</summary>
    public static bool IstNein(string? value)
    {
        // "x" has no counterpart here, so it counts only as yes.
        if (string.IsNullOrWhiteSpace(value))
            return false;
        var t = value.Trim();
        return t.Equals("0", StringComparison.OrdinalIgnoreCase)
               || t.Equals("false", StringComparison.OrdinalIgnoreCase)
               || t.Equals("nein", StringComparison.OrdinalIgnoreCase)
               || t.Equals("no", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Datentyp fuer UI-Keys <c>FreierText1</c>, <c>FreierText2</c>, … anhand der Liste der Datentypen.
    /// </summary>
    public static string? FuerFreiesTextfeld(string? uniqueKey, IReadOnlyList<string>? datentypen)
    {
        if (datentypen is null || string.IsNullOrWhiteSpace(uniqueKey))
            return null;

        var k = uniqueKey.Trim();
        const string prefix = "FreierText";
        if (!k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return null;

        // NumberStyles.None allows digits only. "FreierText3" gives idx 3 and reads datentypen[2],
        // while "FreierText0", "FreierText+1" and indexes beyond Count return null.
        if (!int.TryParse(k.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var idx)
            || idx < 1 || idx > datentypen.Count)
            return null;

        var raw = datentypen[idx - 1];
        // A blank entry returns null, whereas Normalize would have mapped it to Freitext.
        return string.IsNullOrWhiteSpace(raw) ? null : Normalize(raw);
    }

    /// <summary>Ja: 1, true, ja, yes, x.</summary>
    public static bool IstJa(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        var t = value.Trim();
        return t.Equals("1", StringComparison.OrdinalIgnoreCase)
               || t.Equals("true", StringComparison.OrdinalIgnoreCase)
               || t.Equals("ja", StringComparison.OrdinalIgnoreCase)
               || t.Equals("yes", StringComparison.OrdinalIgnoreCase)
               || t.Equals("x", StringComparison.OrdinalIgnoreCase);
    }

    // ISO zuerst (Speicherformat), dann deutsche Kurzformate
    private static readonly string[] IsoFormate =
    {
        "yyyy-MM-dd",
        "yyyy-MM-ddTHH:mm:ss",
        "yyyy-MM-ddTHH:mm:ssZ",
        "yyyy-MM-ddTHH:mm:ss.fff",
        "yyyy-MM-ddTHH:mm:ss.fffZ",
        "yyyy-MM-dd HH:mm:ss",
    };

    /// <summary>
    /// The two-digit-year formats are resolved by the invariant calendar's two-digit-year rule.
    /// </summary>
    private static readonly string[] DeutscheFormate =
    {
        "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yy", "d.M.yy",
        "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm",
    };
}
