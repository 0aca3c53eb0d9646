using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;

namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Ein Einrichtungswunsch für BribeRio für Claude, je Konto (SID) in HKLM abgelegt. Der Desktop
/// liest ihn für das eigene Konto, führt ihn aus und merkt sich, dass er erledigt ist.
/// </summary>
[SupportedOSPlatform("windows")]
public static class McpEinrichtungsWunsch
{
    public const string RegistryPfad = @"SOFTWARE\BribeRio\ClaudeWunsch";

    /// <summary>
    /// Wo der Desktop sich merkt, welchen Wunsch er bereits ausgeführt hat.
    /// </summary>
    public static string ErledigtStandardPfad => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BribeRio",
        "claude-einrichten-erledigt.txt");

    /// <summary>
    /// Eigene SID dieser Arbeitssitzung, <c>null</c> wenn sie nicht lesbar ist.
    /// </summary>
    public static string? AktuelleSid()
    {
        try
        {
            // User is null for some identities. Any error also yields null.
            return WindowsIdentity.GetCurrent().User?.Value;
        }
        catch
        {
            return null;
        }
    }

    private static RegistryKey Maschine() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    /// <summary>
    /// Wunsch schreiben. <paramref name="basis"/> ersetzt den Maschinenschlüssel (z. B. in Tests).
    /// </summary>
    public static Wunsch Schreiben(string sid, McpWunschAktion aktion, bool steuerung, RegistryKey? basis = null)
    {
        if (string.IsNullOrWhiteSpace(sid))
        {
            throw new ArgumentException("SID fehlt.", nameof(sid));
        }

        // The UTC round-trip timestamp identifies this request. Writing a new request changes it,
        // so the request counts as open again.
        var wunsch = new Wunsch(sid.Trim(), aktion, steuerung, DateTime.UtcNow.ToString("O"));
        // A caller-supplied base key belongs to the caller and is not disposed; only a key opened
        // here is disposed.
        using var machine = basis is null ? Maschine() : null;
        using var key = (basis ?? machine!).CreateSubKey(RegistryPfad + @"\" + wunsch.Sid, writable: true)!;
        key.SetValue("Aktion", aktion.ToString(), RegistryValueKind.String);
        key.SetValue("Steuerung", steuerung ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("Zeitstempel", wunsch.Zeitstempel, RegistryValueKind.String);
        return wunsch;
    }

    /// <summary>
    /// Wunsch dieser SID, <c>null</c> wenn keiner steht (oder der Schlüssel leer ist).
    /// </summary>
    public static Wunsch? Lesen(string sid, RegistryKey? basis = null)
    {
        if (string.IsNullOrWhiteSpace(sid))
        {
            return null;
        }

        try
        {
            using var machine = basis is null ? Maschine() : null;
            using var key = (basis ?? machine!).OpenSubKey(RegistryPfad + @"\" + sid.Trim(), writable: false);
            if (key is null)
            {
                return null;
            }

            // A key without a timestamp or with an unknown action counts as no request at all.
            if (key.GetValue("Zeitstempel") is not string zeitstempel || string.IsNullOrWhiteSpace(zeitstempel))
            {
                return null;
            }

            if (!Enum.TryParse(key.GetValue("Aktion") as string, ignoreCase: true, out McpWunschAktion aktion))
            {
                return null;
            }

            // Only a DWORD exactly equal to 1 turns control on; a missing value or any other type
            // means off.
            var steuerung = key.GetValue("Steuerung") is int wert && wert == 1;
            return new Wunsch(sid.Trim(), aktion, steuerung, zeitstempel);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// With no readable SID this passes null, and Lesen returns null for it.
    /// </summary>
    public static Wunsch? LesenFuerDiesesKonto() => Lesen(AktuelleSid()!);

    public static void Zuruecknehmen(string sid, RegistryKey? basis = null)
    {
        if (string.IsNullOrWhiteSpace(sid))
        {
            return;
        }

        using var machine = basis is null ? Maschine() : null;
        (basis ?? machine!).DeleteSubKeyTree(RegistryPfad + @"\" + sid.Trim(), throwOnMissingSubKey: false);
    }

    /// <summary>
    /// Offen, solange der Desktop diesen Wunsch nicht ausgeführt und gemerkt hat.
    /// </summary>
    public static bool IstOffen(Wunsch? wunsch, string? erledigtPfad = null)
    {
        if (wunsch is null)
        {
            return false;
        }

        try
        {
            var pfad = erledigtPfad ?? ErledigtStandardPfad;
            // The request stays open until the stored timestamp exactly matches its own. A missing
            // file means not yet done, while a read error counts as not open.
            return !File.Exists(pfad) || File.ReadAllText(pfad).Trim() != wunsch.Zeitstempel;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Merkt sich den ausgeführten Wunsch.
    /// </summary>
    public static void AlsErledigtMerken(Wunsch wunsch, string? erledigtPfad = null)
    {
        var pfad = erledigtPfad ?? ErledigtStandardPfad;
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        File.WriteAllText(pfad, wunsch.Zeitstempel);
    }

    public sealed record Wunsch(string Sid, McpWunschAktion Aktion, bool Steuerung, string Zeitstempel);
}
