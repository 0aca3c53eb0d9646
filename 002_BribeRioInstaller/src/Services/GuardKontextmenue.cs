using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace BribeRio.Installer.Services;

/// <summary>
/// Das Kontextmenü „Mit BribeRio Guard scannen": in HKLM unter <c>Software\Classes\…</c> für
/// jeden Benutzer, drei Arten – eine Datei, ein Ordner, ein Laufwerk. Statuslos, arbeitet auf einem
/// geöffneten <see cref="RegistryKey"/> – nachweisbar ohne Admin unter einem Test-Stamm.
/// </summary>
public static class GuardKontextmenue
{
    /// <summary>Der Verbschlüssel (Schlüssel exakt „BribeRioGuard").</summary>
    public const string Verb = "BribeRioGuard";

    public const string TextSchluessel = "Verwaltung.Guard.Kontextmenue";

    public static readonly IReadOnlyList<string> Arten = new[] { "*", "Directory", "Drive" };

    public static string Pfad(string art) => art + "\\shell\\" + Verb;

    /// <summary>Der Standardbefehl: Datei und Ordner als <c>--scan "%1"</c>, das Laufwerk als <c>--scan %1</c>.</summary>
    public static string Befehl(string exe, string art)
    {
        // Only the drive kind gets %1 unquoted. Example: exe C:\P\g.exe with Directory gives
        // "C:\P\g.exe" --scan "%1", and with Drive gives "C:\P\g.exe" --scan %1.
        bool laufwerk = string.Equals(art, Laufwerk, StringComparison.OrdinalIgnoreCase);
        return "\"" + exe + "\" --scan " + (laufwerk ? "%1" : "\"%1\"");
    }

    public const string Laufwerk = "Drive";

    /// <summary>Die Maschinenklassen – HKLM\Software\Classes (gelten für jeden Benutzer).</summary>
    public static RegistryKey MaschinenKlassen(bool schreiben)
    {
        // The 64-bit view is opened whatever the bitness of the process. The base key is disposed
        // here, but the returned subkey stays open and the caller owns it.
        using var maschine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        return maschine.OpenSubKey(@"Software\Classes", schreiben)
               ?? throw new IOException(@"HKLM\Software\Classes ist nicht lesbar.");
    }

    /// <summary>
    /// Eintragen: die Arten, jede neu angelegt mit dem Befehl, dem Anzeigetext und dem Programmsymbol.
    /// </summary>
    public static void Eintragen(RegistryKey klassen, string exe, string text)
    {
        if (string.IsNullOrWhiteSpace(exe)) throw new ArgumentException("Programmpfad fehlt.", nameof(exe));
        if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("Text fehlt.", nameof(text));
        // This is not transactional. If one kind fails, the kinds before it stay entered and the
        // later ones are not written.
        foreach (var art in Arten)
        {
            // Each kind is deleted first and rebuilt from scratch, so no values or subkeys from an
            // earlier entry survive.
            klassen.DeleteSubKeyTree(Pfad(art), throwOnMissingSubKey: false);
            using var schluessel = klassen.CreateSubKey(Pfad(art))
                                   ?? throw new IOException("Kontextmenü nicht anlegbar: " + Pfad(art));
            schluessel.SetValue("MUIVerb", text, RegistryValueKind.String);
            schluessel.SetValue("Icon", exe, RegistryValueKind.String);
            using var befehl = schluessel.CreateSubKey("command")
                               ?? throw new IOException("Kontextmenü nicht anlegbar: " + Pfad(art) + @"\command");
            // The empty name sets the key's default value, which Explorer uses as the command
            // line.
            befehl.SetValue("", Befehl(exe, art), RegistryValueKind.String);
        }
    }

    /// <summary>Austragen – jede Art; dass sie fehlt, ist kein Fehler (idempotent).</summary>
    public static void Austragen(RegistryKey klassen)
    {
        foreach (var art in Arten)
            klassen.DeleteSubKeyTree(Pfad(art), throwOnMissingSubKey: false);
    }

    /// <summary>Da? – wenigstens eine Art (für die Rückfrage vor dem Entfernen).</summary>
    public static bool IstDa(RegistryKey klassen)
    {
        // One existing kind is enough for true, so a partly entered menu still counts as present.
        foreach (var art in Arten)
            using (var s = klassen.OpenSubKey(Pfad(art), writable: false))
                if (s != null) return true;
        return false;
    }
}
