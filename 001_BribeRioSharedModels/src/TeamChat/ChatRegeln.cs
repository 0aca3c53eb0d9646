namespace BribeRio.SharedModels.TeamChat;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Die Regeln des internen Team-Chats <b>als Werte</b> — ohne das Netz und ohne die
/// Oberflaeche.
/// </summary>
public static class ChatRegeln
{
    public const int TextLaenge      = 4000;
    public const int TitelLaenge     = 200;
    public const int NameLaenge      = 260;
    public const long AnhangHoechstens = 10 * 1024 * 1024;
    public const int AuszugLaenge    = 140;

    public static readonly IReadOnlyList<string> VerweisModule =
        new[] { "Dokumente", "Kunden", "Produkte", "Belege" };

    /// <summary>Zeilenenden vereinheitlichen und Ränder abschneiden.</summary>
    public static string Bereinige(string? text) =>
        (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();

    /// <summary>
    /// Ob eine Nachricht verschickt werden darf. Gezählt wird der bereinigte Text; ein Anhang
    /// darf weder leer noch größer als <see cref="AnhangHoechstens"/> sein.
    /// </summary>
    public static ChatFehler Pruefe(string? text, ChatVerweis? verweis, string? anhangName, long anhangGroesse)
    {
        var bereinigt = Bereinige(text);
        var hatAnhang = !string.IsNullOrWhiteSpace(anhangName);

        // An empty text still passes when a reference or an attachment name is present. This test
        // runs first, so a message with nothing at all reports Leer rather than an attachment
        // error.
        if (bereinigt.Length == 0 && verweis == null && !hatAnhang)
            return ChatFehler.Leer;
        // Length is measured after Bereinige, so "\r\n" counts as one character and outer
        // whitespace is not counted.
        if (bereinigt.Length > TextLaenge)
            return ChatFehler.TextZuLang;
        // The size is only looked at when a name is given. Without a name any anhangGroesse, even
        // 0, is ignored.
        if (hatAnhang && anhangGroesse <= 0)
            return ChatFehler.AnhangLeer;
        if (hatAnhang && anhangGroesse > AnhangHoechstens)
            return ChatFehler.AnhangZuGross;
        return ChatFehler.Keiner;
    }

    /// <summary>
    /// Einzeilig und gekürzt. Leerraum wird zu einem einzelnen Leerzeichen zusammengefasst;
    /// ist der Text länger als <paramref name="laenge"/>, endet er mit einem Auslassungszeichen.
    /// </summary>
    public static string Auszug(string? text, int laenge = AuszugLaenge)
    {
        // Zeilenumbrüche ERSETZEN: «Absatz\nDrei» wird «Absatz Drei» und nicht «AbsatzDrei».
        var sb = new StringBuilder();
        var lehrTaste = false;  // ob zuletzt Leerraum kam
        foreach (var c in (text ?? "").Trim())
        {
            // Höchstens ein Leerzeichen hintereinander, egal welcher Leerraum es war.
            if (char.IsWhiteSpace(c))
            {
                // The check on sb.Length drops leading whitespace, so the result never starts with
                // a space.
                if (!lehrTaste && sb.Length > 0) sb.Append(' ');
                lehrTaste = true;
            }
            else
            {
                sb.Append(c);
                lehrTaste = false;
            }
        }
        var frei = sb.ToString().TrimEnd();

        // The text is cut to laenge - 1 characters so that the ellipsis brings it back to at most
        // laenge. For example, 200 characters at 140 give 139 plus "…". For laenge 0 the result is
        // "…" alone.
        return frei.Length <= laenge
            ? frei
            : frei[..Math.Max(0, laenge - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// Die Vorschau einer Nachricht. Ist die Mitteilung leer, zählt der Anhang, und fehlt auch
    /// der, der Verweis.
    /// </summary>
    public static string Vorschau(ChatNachricht? n)
    {
        if (n == null) return "";
        var text = Auszug(n.Text);
        if (text.Length > 0) return text;
        if (n.HatAnhang) return n.AnhangName.Trim();
        return (n.VerweisTitel ?? "").Trim();
    }

    /// <summary>
    /// Dateiname ohne Pfad, ohne verbotene und steuernde Zeichen und nicht länger als
    /// <see cref="NameLaenge"/>; die Endung bleibt beim Kürzen erhalten, sofern sie kurz ist.
    /// </summary>
    public static string DateiName(string? name)
    {
        // Both separators become '/', so a Windows or a Unix path is cut to its last segment.
        var n = (name ?? "").Replace('\\', '/');
        var letzt = n.LastIndexOf('/');
        if (letzt >= 0) n = n[(letzt + 1)..];

        var verboten = Path.GetInvalidFileNameChars();
        // Dots are trimmed at both ends after the bad characters are removed, so " .bericht. "
        // becomes "bericht".
        n = new string(n.Where(z => !verboten.Contains(z) && !char.IsControl(z))
                        .ToArray()).Trim().Trim('.');
        // If nothing remains, a fixed name is used so the result is never empty.
        if (n.Length == 0) n = "Datei";

        if (n.Length <= NameLaenge) return n;
        var endung = Path.GetExtension(n);
        // A longer "extension" is treated as part of the name and is cut along with the rest.
        if (endung.Length > 20) endung = "";
        // For example, 300 characters ending in ".pdf" keep the first 256 plus ".pdf", which is
        // exactly 260.
        return n[..(NameLaenge - endung.Length)] + endung;
    }

    private static readonly string[] BildEndungen =
        { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };

    public static bool IstBild(string? name) =>
        BildEndungen.Contains(Path.GetExtension(name ?? "").ToLowerInvariant());

    /// <summary>
    /// Endungen, die Windows ausführen kann; solche Anhänge werden nicht geöffnet.
    /// </summary>
    private static readonly string[] AusfuehrbareEndungen =
    {
        ".exe", ".com", ".bat", ".cmd",
        ".msi", ".msix", ".msixbundle", ".appx", ".appxbundle", ".appinstaller",
        ".ps1", ".psm1", ".psd1",
        ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta",
        ".scr", ".pif", ".cpl", ".lnk", ".url", ".reg", ".jar",
        ".application", ".gadget", ".msc", ".scf", ".inf", ".dll", ".sys",
        ".chm", ".iso", ".img", ".vhd", ".vhdx",
        ".xll", ".docm", ".xlsm", ".pptm",
    };

    /// <summary>
    /// Ob ein Anhang geöffnet werden darf. Leerzeichen und Punkte am Ende werden vorher entfernt,
    /// sonst ginge «Rechnung.exe.» als harmlos durch.
    /// </summary>
    public static bool DarfOeffnen(string? name)
    {
        // The comparison is in lower case, so ".EXE" matches too. A name without an extension
        // gives "" and is refused as well.
        var endung = Path.GetExtension((name ?? "").Trim().TrimEnd('.', ' '))
            .ToLowerInvariant();
        return endung.Length > 0 && !AusfuehrbareEndungen.Contains(endung);
    }

    /// <summary>«12 KB», «3,0 MB» — die Größe in lesbarer Form.</summary>
    public static string Groesse(long bytes, CultureInfo? kultur = null)
    {
        kultur ??= CultureInfo.CurrentCulture;
        if (bytes < 1024) return bytes.ToString(kultur) + " Bytes";
        // For example, 1536 bytes give "2 KB", and 3 * 1024 * 1024 bytes give "3.0 MB" or "3,0 MB"
        // depending on the culture's decimal separator.
        if (bytes < 1024L * 1024) return Math.Max(1, (long)Math.Round(bytes / 1024.0)).ToString(kultur) + " KB";
        return (bytes / 1024.0 / 1024.0).ToString("0.0", kultur) + " MB";
    }

    /// <summary>Wer in einem Faden derjenige ist, mit dem gesprochen wird — der Partner.</summary>
    public static Guid Partner(ChatNachricht n, Guid ich) =>
        n.VonUserId == ich ? n.AnUserId : n.VonUserId;

    /// <summary>
    /// This matches both directions between the two users. A message to oneself matches only when
    /// partner equals ich.
    /// </summary>
    public static bool GehoertZu(ChatNachricht n, Guid ich, Guid partner) =>
        (n.VonUserId == ich && n.AnUserId == partner)
        || (n.VonUserId == partner && n.AnUserId == ich);

    /// <summary>
    /// Only the recipient sees a message as unread, so one's own sent messages never count.
    /// </summary>
    public static bool IstUngelesenFuer(ChatNachricht n, Guid ich) =>
        n.AnUserId == ich && !n.GelesenAm.HasValue;

    /// <summary>Ungelesene Mitteilungen je Absender.</summary>
    public static IReadOnlyDictionary<Guid, int> UngelesenJePartner(IEnumerable<ChatNachricht> nachrichten, Guid ich) =>
        (nachrichten ?? Enumerable.Empty<ChatNachricht>())
            .Where(n => IstUngelesenFuer(n, ich))
            .GroupBy(n => n.Id).Select(g => g.First())   // je Nachricht nur ein Zeiger
            .GroupBy(n => n.VonUserId)
            .ToDictionary(g => g.Key, g => g.Count());

    /// <summary>
    /// Die Unterhaltungen, die mit der jüngsten Nachricht zuerst. Doppelt geladene Ids fallen weg.
    /// </summary>
    public static IReadOnlyList<ChatUnterhaltung> Unterhaltungen(
        IEnumerable<ChatNachricht> zuletzt,
        IEnumerable<ChatNachricht> ungelesen,
        Guid ich)
    {
        // The recent and unread lists are merged so that an unread message older than the recent
        // ones still opens its conversation. Duplicates are removed before counting, so a message
        // in both lists counts once.
        var liste = (zuletzt ?? Enumerable.Empty<ChatNachricht>())
            .Concat(ungelesen ?? Enumerable.Empty<ChatNachricht>())
            .Where(n => n.VonUserId == ich || n.AnUserId == ich)
            .Where(n => n.VonUserId != n.AnUserId)   // eine von sich an sich ist kein Gespraech
            .GroupBy(n => n.Id).Select(g => g.First())
            .ToList();

        // Counting runs on the merged, filtered list, so unread messages sent to oneself are not
        // included.
        var offen = UngelesenJePartner(liste, ich);

        return liste
            .GroupBy(n => Partner(n, ich))
            .Select(g =>
            {
                // Id breaks ties between equal timestamps, so the chosen last message and the
                // order stay the same between calls.
                var letzte = g.OrderByDescending(n => n.ErstelltAm).ThenByDescending(n => n.Id).First();
                return new ChatUnterhaltung(g.Key, letzte, offen.TryGetValue(g.Key, out var z) ? z : 0);
            })
            .OrderByDescending(u => u.Letzte.ErstelltAm)
            .ThenByDescending(u => u.Letzte.Id)
            .ToList();
    }

    /// <summary>Der Verlauf einer Unterhaltung, die ältere zuerst.</summary>
    public static IReadOnlyList<ChatNachricht> Verlauf(IEnumerable<ChatNachricht> nachrichten) =>
        (nachrichten ?? Enumerable.Empty<ChatNachricht>())
            .GroupBy(n => n.Id).Select(g => g.First())
            .OrderBy(n => n.ErstelltAm).ThenBy(n => n.Id)
            .ToList();

    /// <summary>
    /// In welchem Zeitraum eine Nachricht erscheint. <paramref name="jetztLokal"/> ist die lokale Zeit
    /// des Geraetes; um Mitternacht wechseln «Heute» und «Gestern».
    /// </summary>
    public static ChatZeitArt ZeitArt(DateTime erstelltUtc, DateTime jetztLokal)
    {
        // Die Zeit gilt immer als UTC, auch wenn sie ohne Angabe der Zeitzone ankommt.
        var lokal = DateTime.SpecifyKind(erstelltUtc, DateTimeKind.Utc).ToLocalTime();
        // ToLocalTime uses the process time zone, so jetztLokal must be in the same zone or the
        // day boundary shifts.
        var d = lokal.Date;
        var heute = jetztLokal.Date;
        if (d >= heute) return ChatZeitArt.Heute;       // künftige Tage zählen als heute
        if (d == heute.AddDays(-1)) return ChatZeitArt.Gestern;
        // If today is a Monday, Saturday back to Tuesday count as DieseWoche, and the Monday one
        // week earlier is already Frueher.
        if (d > heute.AddDays(-7)) return ChatZeitArt.DieseWoche;
        return ChatZeitArt.Frueher;
    }

    /// <summary>
    /// Titles use the same single-line shortening with the longer limit of 200.
    /// </summary>
    public static string Titel(string? titel) => Auszug(titel, TitelLaenge);
}
