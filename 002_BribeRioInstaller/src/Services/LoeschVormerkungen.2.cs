/*
 * Edits the Windows list of file operations queued for the next restart, removing delete requests
 * for files inside a given folder. OhneOrdner filters the list as source/target pairs in memory,
 * and LiegtIn decides folder membership. Aufheben reads and writes the list through a Speicher
 * pair of delegates, with Maschine bound to the machine-wide registry value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace BribeRio.Installer.Services;

public static class LoeschVormerkungen
{
    public const string Schluessel = @"SYSTEM\CurrentControlSet\Control\Session Manager";
    public const string Wert = "PendingFileRenameOperations";

    public static (string[] Eintraege, int Anzahl) OhneOrdner(IReadOnlyList<string> eintraege, string ordner)
    {
        var behalten = new List<string>(eintraege.Count);
        var aufgehoben = 0;
        int i;
        // Entries come in source/target pairs and an empty target marks a delete, so only such
        // pairs under the folder are dropped. Example: ["\??\D:\App\a.exe", "", "\??\D:\x",
        // "\??\D:\y"] with folder "D:\App" keeps the second pair and returns 1.
        for (i = 0; i + 1 < eintraege.Count; i += 2)
        {
            var quelle = eintraege[i] ?? "";
            var ziel = eintraege[i + 1] ?? "";
            if (ziel.Length == 0 && LiegtIn(quelle, ordner))
            {
                aufgehoben++;
                continue;
            }
            behalten.Add(quelle);
            behalten.Add(ziel);
        }
        // A trailing entry without a partner is kept; null entries are carried on as empty
        // strings.
        for (; i < eintraege.Count; i++)
            behalten.Add(eintraege[i] ?? "");
        return (behalten.ToArray(), aufgehoben);
    }

    [SupportedOSPlatform("windows")]
    public static int Aufheben(string ordner, Speicher speicher)
    {
        var eintraege = speicher.Lesen();
        if (eintraege is null || eintraege.Length == 0)
            return 0;
        var (behalten, aufgehoben) = OhneOrdner(eintraege, ordner);
        // Writes only when something was removed; an emptied list deletes the value instead of
        // storing an empty array.
        if (aufgehoben > 0)
            speicher.Schreiben(behalten.Length == 0 ? null : behalten);
        return aufgehoben;
    }

    internal static bool LiegtIn(string quelle, string ordner)
    {
        var vordergrund = quelle.Trim();
        // Only the first matching NT path prefix is stripped before comparing.
        foreach (var praefix in new[] { @"\??\", @"\\?\" })
        {
            if (vordergrund.StartsWith(praefix, StringComparison.Ordinal))
            {
                vordergrund = vordergrund.Substring(praefix.Length);
                break;
            }
        }
        if (vordergrund.Length == 0 || string.IsNullOrWhiteSpace(ordner))
            return false;
        var ordnerNormal = Path.TrimEndingDirectorySeparator(ordner.Trim());
        var quelleNormal = Path.TrimEndingDirectorySeparator(vordergrund);
        // The separator appended to the folder keeps "D:\App2\a" from matching folder "D:\App",
        // while the folder itself also matches.
        return string.Equals(quelleNormal, ordnerNormal, StringComparison.OrdinalIgnoreCase)
            || quelleNormal.StartsWith(ordnerNormal + Path.DirectorySeparatorChar,
                   StringComparison.OrdinalIgnoreCase);
    }

    public static Speicher Maschine { get; } = new(
        () =>
        {
            // Reading without expanding environment names returns the strings as stored, so
            // writing them back leaves the kept entries unchanged.
            using var k = Registry.LocalMachine.OpenSubKey(LoeschVormerkungen.Schluessel, false);
            return k?.GetValue(LoeschVormerkungen.Wert, null,
                RegistryValueOptions.DoNotExpandEnvironmentNames) as string[];
        },
        werte =>
        {
            using var k = Registry.LocalMachine.OpenSubKey(LoeschVormerkungen.Schluessel, true);
            // A missing key means nothing is written.
            if (k is null) return;
            if (werte is null || werte.Length == 0)
                k.DeleteValue(LoeschVormerkungen.Wert, false);
            else
                k.SetValue(LoeschVormerkungen.Wert, werte, RegistryValueKind.MultiString);
        });

    /// <summary>
    /// Lets a caller supply other read and write delegates in place of the registry.
    /// </summary>
    public sealed record Speicher(Func<string[]?> Lesen, Action<string[]?> Schreiben);
}
