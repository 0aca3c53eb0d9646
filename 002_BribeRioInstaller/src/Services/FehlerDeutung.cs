/*
 * Turns a failed setup step's exit code and message text into a FehlerBild. That FehlerBild holds
 * a category, the step name if it is known, a short display code, and a flag that is true only for
 * the two restart exit codes. Deuten drives the process: it takes the given exit code or one
 * parsed from the text and checks the restart codes first. It then classifies through AusCode and
 * falls back to keyword search through AusText. Fehlercode builds the display code from the step
 * abbreviation plus either the exit code or the category number.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BribeRio.Installer.Services;

public static class FehlerDeutung
{
    /// <summary>
    /// Step keys treated as known; the same strings appear in SchrittKuerzel and in the weight and
    /// duration tables of Gesamtfortschritt.
    /// </summary>
    private static readonly string[] BekannteSchritte = { "suchen", "sqlinstall", "dbanlegen", "speichern", "laufzeit", "app", "verknuepfung", "claude" };

    /// <summary>
    /// Exact, case-sensitive match; null gives false.
    /// </summary>
    public static bool IstBekannterSchritt(string schritt) =>
        schritt != null && Array.Exists(BekannteSchritte, sk => sk == schritt);

    /// <summary>
    /// Deuten checks these two codes before any other classification and reports them as
    /// NeustartAusstehend with the flag set.
    /// </summary>
    public static bool IstErfolgMitNeustart(int exitCode) => exitCode == 3010 || exitCode == 1641;

    public static int? ExitCodeAusText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Only the first match in the text is used.
        Match m = CodeImText.Match(text);
        if (!m.Success)
        {
            return null;
        }

        // Hex values are read as unsigned and reinterpreted, so "0xFFFFFFFF" becomes -1.
        string wert = m.Groups["wert"].Value;
        if (wert.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            return uint.TryParse(wert[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint hex)
                ? unchecked((int)hex) : null;
        }

        // Decimal values outside the int range fail to parse and give null.
        return int.TryParse(wert, NumberStyles.Integer, CultureInfo.InvariantCulture, out int dez) ? dez : null;
    }

    /// <summary>
    /// Null and unlisted steps fall to "LAUF".
    /// </summary>
    public static string SchrittKuerzel(string schritt) => schritt switch
    {
        "suchen" => "SUCHE",
        "sqlinstall" => "SQL",
        "dbanlegen" => "DB",
        "speichern" => "VERB",
        "laufzeit" => "NET",
        "app" => "APP",
        "verknuepfung" => "LNK",
        "claude" => "KI",
        _ => "LAUF"
    };

    /// <summary>
    /// Supplies the number for the display code when no nonzero exit code exists; Unbekannt and
    /// unlisted categories give 99.
    /// </summary>
    public static int ArtCode(FehlerArt art) => art switch
    {
        FehlerArt.KeinInternet => 10,
        FehlerArt.DownloadUnvollstaendig => 11,
        FehlerArt.NeustartAusstehend => 12,
        FehlerArt.ZuWenigSpeicher => 13,
        FehlerArt.DateiGesperrt => 14,
        FehlerArt.InstanzBelegt => 15,
        FehlerArt.DienstStartetNicht => 16,
        FehlerArt.AndereInstallation => 17,
        FehlerArt.Abgebrochen => 18,
        _ => 99
    };

    public static string Fehlercode(string schritt, FehlerArt art, int? exitCode)
    {
        // Examples: step "sqlinstall" with code 1618 gives "OO-SQL-1618"; step "app" with code -1
        // gives "OO-APP-FFFFFFFF"; a null or zero code with ZuWenigSpeicher gives "OO-<step>-13".
        string teil = exitCode is int c && c != 0
            ? (c < 0 || c > 0xFFFF ? unchecked((uint)c).ToString("X8", CultureInfo.InvariantCulture)
                                    : c.ToString(CultureInfo.InvariantCulture))
            : ArtCode(art).ToString(CultureInfo.InvariantCulture);
        return $"OO-{SchrittKuerzel(schritt)}-{teil}";
    }

    public static FehlerBild Deuten(string schritt, string diensttext, int? exitCode = null)
    {
        // An explicit exit code takes precedence over one found in the text.
        int? code = exitCode ?? ExitCodeAusText(diensttext);
        // An unknown step is stored as empty, while Fehlercode still receives the raw value and so
        // shows "LAUF".
        string sk = IstBekannterSchritt(schritt) ? schritt : "";

        if (code is int c && IstErfolgMitNeustart(c))
        {
            return new FehlerBild(FehlerArt.NeustartAusstehend, sk, Fehlercode(schritt, FehlerArt.NeustartAusstehend, c), true);
        }

        // AusCode returns null for unlisted codes, so the text decides; 3017 maps to
        // NeustartAusstehend here but with the flag false.
        FehlerArt art = (code is int cc ? AusCode(cc) : null) ?? AusText(diensttext);
        return new FehlerBild(art, sk, Fehlercode(schritt, art, code), false);
    }

    private static FehlerArt? AusCode(int code) => code switch
    {
        -2 or 1223 or 1602 => FehlerArt.Abgebrochen,
        1618 => FehlerArt.AndereInstallation,
        112 or 39 => FehlerArt.ZuWenigSpeicher,
        -2147024784 => FehlerArt.ZuWenigSpeicher,
        5 or 32 or 33 or -2147024864 or -2147024891 => FehlerArt.DateiGesperrt,
        3017 or -2147021886 => FehlerArt.NeustartAusstehend,
        -2061893606 => FehlerArt.DienstStartetNicht,
        _ => null
    };

    /// <summary>
    /// Groups are tested in order and the first hit wins, so "Der Download der Datei ist
    /// unvollständig" yields DownloadUnvollstaendig, not KeinInternet.
    /// </summary>
    private static FehlerArt AusText(string text)
    {
        // Case-insensitive substring test against each pattern.
        static bool Tr(string text, params string[] muster) =>
            muster.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase));

        if (string.IsNullOrWhiteSpace(text))
        {
            return FehlerArt.Unbekannt;
        }

        if (Tr(text, "abgebrochen", "canceled", "cancelled", "OperationCanceled"))
        {
            return FehlerArt.Abgebrochen;
        }

        if (Tr(text, "1618", "andere Installation", "another installation"))
        {
            return FehlerArt.AndereInstallation;
        }

        if (Tr(text, "Speicherplatz", "nicht genügend Speicher", "nicht genug Speicher", "Datenträger ist voll",
               "disk full", "not enough space", "insufficient disk"))
        {
            return FehlerArt.ZuWenigSpeicher;
        }

        if (Tr(text, "unvollständig", "Prüfsumme", "SHA-256", "SHA256", "beschädigt", "checksum", "incomplete"))
        {
            return FehlerArt.DownloadUnvollstaendig;
        }

        if (Tr(text, "Internetverbindung", "Internet", "HttpRequest", "Remotename", "No such host", "nicht aufgelöst",
               "Download dauerte zu lange", "Download-Adresse", "SocketException", "Name or service not known",
               "Der Download der", "The remote name could not be resolved"))
        {
            return FehlerArt.KeinInternet;
        }

        if (Tr(text, "Instanzname", "instance name", "INSTANCENAME", "already in use", "bereits belegt", "bereits vergeben"))
        {
            return FehlerArt.InstanzBelegt;
        }

        // "Dienst" and "service" are broad and come before the locking group, so a text naming
        // both is classed as DienstStartetNicht.
        if (Tr(text, "Dienst", "service", "0x851A001A", "recovery handle", "network-related", "netzwerkbezogen",
               "instanzspezifisch", "instance-specific", "nicht erreichbar", "Verbindung funktioniert nicht"))
        {
            return FehlerArt.DienstStartetNicht;
        }

        if (Tr(text, "gesperrt", "anderen Prozess verwendet", "being used by another process", "Zugriff verweigert",
               "Access to the path", "access is denied", "UnauthorizedAccess", "Virenscanner", "antivirus"))
        {
            return FehlerArt.DateiGesperrt;
        }

        if (Tr(text, "Neustart", "neu starten", "neu gestartet", "reboot", "restart"))
        {
            return FehlerArt.NeustartAusstehend;
        }

        return FehlerArt.Unbekannt;
    }

    /// <summary>
    /// There is no word boundary, so "code" also matches inside words such as "Errorcode: 5".
    /// </summary>
    private static readonly Regex CodeImText = new Regex(
        @"(?:exit\s*code|exitcode|code)\s*:?\s*(?<wert>0x[0-9a-f]{1,8}|-?\d{1,10})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
