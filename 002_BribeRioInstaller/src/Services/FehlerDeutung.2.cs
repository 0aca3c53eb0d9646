using System.Globalization;
using System.Text.RegularExpressions;

namespace BribeRio.Installer.Services;

/// <summary>
/// Deutet den Ausfall eines Einrichtungsschritts.
///
/// <para>Zuerst wird der Exit-Code nachgeschlagen. Ergibt er keine bekannte Art, wird der Dienstausgang als
/// Text geprüft. Beides zählt, weil von <c>sqlcmd.exe</c> dieselbe Ursache in zwei Fassungen kommt: als
/// Exit-Code <c>0x851A001A</c> und als Textzeile mit <c>0x851A001A</c>.</para>
///
/// <para>Ergebnis ist ein <see cref="FehlerBild"/> mit <b>Fehlerart</b>, <b>Schritt</b> und
/// <b>Fehlercode</b>. Welche Zeile davon im Protokoll steht, entscheidet der Aufrufer.</para>
/// </summary>
public static class FehlerDeutung
{
    /// <summary>
    /// Only these keys keep their name in the resulting picture; any other key is passed on as an
    /// empty step, though its short code in the error code still becomes LAUF.
    /// </summary>
    private static readonly string[] BekannteSchritte =
    [
        "suchen", "sqlinstall",
        "dbanlegen", "speichern",
        "laufzeit", "app",
        "verknuepfung", "claude",
    ];

    /// <summary>
    /// Text-Form eines Exit-Codes — <c>code -2147024891</c>, <c>Exit-Code 0x851A001A</c>. Die Ziffern
    /// müssen auf das Kennwort folgen.
    /// </summary>
    private static readonly Regex CodeImText = new(
        @"(?:exit\s*code|exitcode|code)\s*:?\s*(?<wert>0x[0-9a-f]{1,8}|-?\d{1,10})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Welche Einrichtungsschritte es gibt. Ein unbekannter Schritt bleibt leer, statt geraten zu werden.</summary>
    public static bool IstBekannterSchritt(string schritt) => Array.IndexOf(BekannteSchritte, schritt) >= 0;

    /// <summary>Neustart ohne Fehler — ist ausdrücklich <b>kein</b> Schritt-Fehlschlag.</summary>
    public static bool IstErfolgMitNeustart(int exitCode) =>
        exitCode is 1641 or 3010;

    /// <summary>
    /// Exit-Code aus Text gewinnen, den ein fremdes Programm <i>in die Zeile geschrieben</i> hat:
    /// <c>Exit-Code 0x851A001A.</c>, <c>Exit code -2147024891</c>.
    /// </summary>
    public static int? ExitCodeAusText(string? text)
    {
        // Null, empty or whitespace-only text yields no code, so the caller falls back to text
        // interpretation.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only the first match counts; a later code in the same text is ignored.
        var treffer = CodeImText.Match(text);
        if (!treffer.Success) return null;

        // A hex value of up to eight digits is read as unsigned and reinterpreted as int, so
        // 0x851A001A becomes the negative HRESULT that the switch in AusCode compares against.
        var wert = treffer.Groups["wert"].Value;
        if (wert.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // Hex values of up to eight digits always fit into uint, so TryParse does not fail on
            // them.
            return uint.TryParse(wert[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex)
                ? (int)hex
                : null;
        }

        // Ten decimal digits can exceed int; such a value yields null rather than a wrapped
        // number.
        return int.TryParse(wert, NumberStyles.Integer, CultureInfo.InvariantCulture, out var dezimal)
            ? dezimal
            : null;
    }

    /// <summary>Kurzer Schrittname im Fehlercode.</summary>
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
        _ => "LAUF",
    };

    /// <summary>Zweistelliger Code je Fehlerart; liegt hinter <c>OO-</c>.</summary>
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
        _ => 99,
    };

    /// <summary>
    /// <c>OO-SQL-851A001A</c> — der originale Exit-Code, wenn einer da ist (negativ oder über
    /// <c>0xFFFF</c> als achtstellige Hexzahl, sonst dezimal), sonst die Zweistellen-Zahl der erkannten Art.
    /// </summary>
    public static string Fehlercode(string schritt, FehlerArt art, int? exitCode)
    {
        // Exit code 0 counts as no code, so the type's two-digit number stands in its place.
        // Example: 3010 stays decimal, giving OO-SQL-3010; -2147024891 becomes 80070005.
        var zahl = exitCode is { } code and not 0
            ? (code < 0 || code > 0xFFFF ? ((uint)code).ToString("X8", CultureInfo.InvariantCulture)
                                         : code.ToString(CultureInfo.InvariantCulture))
            : ArtCode(art).ToString(CultureInfo.InvariantCulture);

        // The short code is formed from the raw key, not from the checked one, so an unknown step
        // produces LAUF.
        return "OO-" + SchrittKuerzel(schritt) + "-" + zahl;
    }

    /// <summary>
    /// Deutet Ausfall des Schritts.
    /// </summary>
    /// <param name="schritt">Der Schlüssel des Einrichtungsschritts.</param>
    /// <param name="diensttext">Die <b>erste Fehlfassung</b> des Dienstes (Exit-Code, Fehlermeldung, ggf. SQL-Nummer).</param>
    /// <param name="exitCode">Welcher Prozess-Exit-Code des Schritts gilt; ohne ihn wird er aus dem Text gelesen.</param>
    public static FehlerBild Deuten(string schritt, string? diensttext, int? exitCode = null)
    {
        // An explicitly passed exit code takes precedence over the text; the text is only searched
        // for a code when none was passed.
        var wert = exitCode ?? ExitCodeAusText(diensttext);
        // An unknown step becomes empty in the picture instead of the raw key being carried over.
        var bekannt = IstBekannterSchritt(schritt) ? schritt : "";

        // Erfolg mit Neustart ist kein Fehler — bleibt aber mit eigenem Hinweis im Bild.
        if (wert is { } code && IstErfolgMitNeustart(code))
        {
            // 1641 and 3010 are checked before the code lookup, so they are reported as a pending
            // restart with Neustart true and never as a failure.
            return new FehlerBild(FehlerArt.NeustartAusstehend, bekannt,
                Fehlercode(schritt, FehlerArt.NeustartAusstehend, code), Neustart: true);
        }

        // The text is only consulted if there is no code or the code maps to no known type.
        var art = (wert is { } nachCode ? AusCode(nachCode) : null)
               ?? AusText(diensttext);
        // The error code keeps the original exit code even when the type came from the text.
        return new FehlerBild(art, bekannt, Fehlercode(schritt, art, wert), Neustart: false);
    }

    /// <summary>Deutung nach wörtlichem Exit-Code des Schritts.</summary>
    private static FehlerArt? AusCode(int code) => code switch
    {
        -2 or 1223 or 1602 => FehlerArt.Abgebrochen,                                   // Abbruch durch Benutzer
        1618 => FehlerArt.AndereInstallation,                                          // anderer Installer läuft
        39 or 112 or unchecked((int)0x80070070) => FehlerArt.ZuWenigSpeicher,          // Datenträger voll
        5 or 32 or 33 or unchecked((int)0x80070005) or unchecked((int)0x80070020)      // gesperrt / verweigert
            => FehlerArt.DateiGesperrt,
        3017 or unchecked((int)0x80070BC2) => FehlerArt.NeustartAusstehend,            // Neustart nötig
        unchecked((int)0x851A001A) => FehlerArt.DienstStartetNicht,                    // SQL-Dienst startet nicht
        _ => null,
    };

    /// <summary>
    /// Deutung nach Dienstausgang: die Merkmale werden in fester Reihenfolge geprüft, das erste passende
    /// gewinnt.
    /// </summary>
    private static FehlerArt AusText(string? text)
    {
        // Without text there is no indication, so the result stays Unbekannt.
        if (string.IsNullOrWhiteSpace(text)) return FehlerArt.Unbekannt;   // ohne Text keine Deutung erzwungen

        // 1. Abbruch durch den Benutzer
        if (HatAusdrucklich(text, "abgebrochen", "canceled", "cancelled", "OperationCanceled"))
            return FehlerArt.Abgebrochen;

        // 2. Ein anderer Installer läuft gerade
        if (HatAusdrucklich(text, "1618", "andere Installation", "another installation"))
            return FehlerArt.AndereInstallation;

        // 3. Speicherplatz
        if (HatAusdrucklich(text, "Speicherplatz", "nicht genügend Speicher", "nicht genug Speicher",
                                   "Datenträger ist voll", "disk full", "not enough space", "insufficient disk"))
            return FehlerArt.ZuWenigSpeicher;

        // 4. Download kam an, war aber nicht der Sollstand
        if (HatAusdrucklich(text, "unvollständig", "Prüfsumme", "SHA-256", "SHA256", "beschädigt",
                                   "checksum", "incomplete"))
            return FehlerArt.DownloadUnvollstaendig;

        // 5. Netzverbindung
        if (HatAusdrucklich(text, "Internetverbindung", "Internet", "HttpRequest", "Remotename",
                                   "No such host", "nicht aufgelöst", "Download dauerte zu lange",
                                   "Download-Adresse", "SocketException", "Name or service not known",
                                   "Der Download der", "The remote name could not be resolved"))
            return FehlerArt.KeinInternet;

        // 6. Instanzname bereits belegt
        if (HatAusdrucklich(text, "Instanzname", "instance name", "INSTANCENAME", "already in use",
                                   "bereits belegt", "bereits vergeben"))
            return FehlerArt.InstanzBelegt;

        // 7. SQL-Dienst nicht erreichbar
        if (HatAusdrucklich(text, "Dienst", "service", "0x851A001A", "recovery handle",
                                   "network-related", "netzwerkbezogen", "instanzspezifisch", "instance-specific",
                                   "nicht erreichbar", "Verbindung funktioniert nicht"))
            return FehlerArt.DienstStartetNicht;

        // 8. Datei gesperrt oder Zugriff verweigert
        if (HatAusdrucklich(text, "gesperrt", "anderen Prozess verwendet", "being used by another process",
                                   "Zugriff verweigert", "Access to the path", "access is denied",
                                   "UnauthorizedAccess", "Virenscanner", "antivirus"))
            return FehlerArt.DateiGesperrt;

        // 9. Neustart gemeldet
        if (HatAusdrucklich(text, "Neustart", "neu starten", "neu gestartet", "reboot", "restart"))
            return FehlerArt.NeustartAusstehend;

        // Order matters: earlier checks win, so "service" text that also mentions "Internet"
        // counts as KeinInternet.
        return FehlerArt.Unbekannt;                // kein verlässliches Merkmal
    }

    /// <summary>Ob der Text eines der Muster enthält, ohne Rücksicht auf Groß- und Kleinschreibung.</summary>
    private static bool HatAusdrucklich(string text, params string[] muster) =>
        muster.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase));
}
