using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace BribeRio.Installer.Services;

/// <summary>
/// Eine Datei, die beim nächsten Start verschwindet, obwohl niemand sie gelöscht hat: das
/// Vormerkungsregister <c>PendingFileRenameOperations</c>.
/// </summary>
/// <remarks>
/// Die Einträge kommen paarweise (Quelle, Ziel); ein leeres Ziel bedeutet Löschen. Nur solche
/// Löschungen im angegebenen Ordner werden gestrichen, alles andere bleibt unverändert. Der Zugriff
/// auf das Register geht über den <see cref="Speicher"/> – die Grammatik lässt sich ohne
/// Administratorrechte prüfen.
/// </remarks>
public static class LoeschVormerkungen
{
    public const string Schluessel = @"SYSTEM\CurrentControlSet\Control\Session Manager";

    public const string Wert = "PendingFileRenameOperations";

    /// <summary>
    /// Alle Löschvormerkungen auf den Ordner oder Dateien darin streichen; liefert die Zahl der
    /// gestrichenen Paare.
    /// </summary>
    public static int Aufheben(string ordner, Speicher speicher)
    {
        var eintraege = speicher.Lesen();
        // An absent or empty value means nothing is written back and the result is 0.
        if (eintraege == null || eintraege.Length == 0) return 0;
        var (rein, entfernt) = OhneOrdner(eintraege, ordner);
        // The register is written only when something was removed. An empty remainder deletes the
        // value instead of writing an empty multi-string.
        if (entfernt > 0) speicher.Schreiben(rein.Length == 0 ? null : rein);
        return entfernt;
    }

    /// <summary>Die reine Grammatik – ohne Register, ohne Dateisystem.</summary>
    public static (string[] Eintraege, int Entfernt) OhneOrdner(IReadOnlyList<string> eintraege, string ordner)
    {
        var rein = new List<string>(eintraege.Count);
        var entfernt = 0;
        var i = 0;
        // Entries are walked in (source, target) pairs. Example: ["\??\C:\X\a", "", "\??\C:\Y\b",
        // "\??\C:\Y\c"] with ordner C:\X keeps only the second pair, so Entfernt is 1.
        for (; i + 1 < eintraege.Count; i += 2)
        {
            var quelle = eintraege[i] ?? "";
            // A null target counts as empty and therefore as a deletion.
            var ziel = eintraege[i + 1] ?? "";
            // nur Löschungen (leeres Ziel) im Ordner fallen weg
            if (ziel.Length == 0 && LiegtIn(quelle, ordner)) entfernt++;
            else { rein.Add(quelle); rein.Add(ziel); }
        }
        // A trailing unpaired entry is kept unchanged.
        for (; i < eintraege.Count; i++) rein.Add(eintraege[i] ?? "");
        return (rein.ToArray(), entfernt);
    }

    /// <summary>Liegt die Quelle (ohne <c>\??\</c>- oder <c>\\?\</c>-Präfix) im Ordner oder ist sie der Ordner selbst?</summary>
    internal static bool LiegtIn(string quelle, string ordner)
    {
        var pfad = quelle.Trim();
        // Only the first matching prefix is removed.
        foreach (var praefix in new[] { @"\??\", @"\\?\" })
        {
            if (pfad.StartsWith(praefix, StringComparison.Ordinal))
            {
                pfad = pfad.Substring(praefix.Length);
                break;
            }
        }
        if (pfad.Length == 0 || string.IsNullOrWhiteSpace(ordner)) return false;
        var stamm = Path.TrimEndingDirectorySeparator(ordner.Trim());
        pfad = Path.TrimEndingDirectorySeparator(pfad);
        // The appended separator keeps C:\X from matching C:\XY\file. The folder itself also
        // matches.
        return string.Equals(pfad, stamm, StringComparison.OrdinalIgnoreCase)
               || pfad.StartsWith(stamm + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Die maschinenweite Datenbasis: <c>HKLM\SYSTEM\CurrentControlSet\Control\Session Manager</c>.
    /// </summary>
    public static Speicher Maschine { get; } = new(
        () =>
        {
            using var key = Registry.LocalMachine.OpenSubKey(Schluessel, writable: false);
            // Environment names are left unexpanded, so they are written back as stored. A value
            // that is not a multi-string reads as null and counts as having no entries.
            return key?.GetValue(Wert, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string[];
        },
        werte =>
        {
            using var key = Registry.LocalMachine.OpenSubKey(Schluessel, writable: true);
            // If the key is missing, nothing is written and no error is raised.
            if (key == null) return;
            if (werte == null || werte.Length == 0) key.DeleteValue(Wert, throwOnMissingValue: false);
            else key.SetValue(Wert, werte, RegistryValueKind.MultiString);
        });

    public sealed record Speicher(Func<string[]?> Lesen, Action<string[]?> Schreiben);
}
