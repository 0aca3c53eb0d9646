/*
 * Records per-account Claude setup requests under HKLM, one subkey per SID, so each account can
 * read its own request. Schreiben stores the action, a control flag and a UTC round-trip
 * timestamp. Lesen rebuilds the request, returning null when any required value is missing or
 * invalid. IstOffen compares the per-user done file against that timestamp, so a request that is
 * written again becomes open again even after it was marked done.
 */
using Microsoft.Win32;

namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Was der Administrator an diesem Rechner für Claude vorbestellt hat.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class McpEinrichtungsWunsch
{
    public const string RegistryPfad = @"SOFTWARE\BribeRio\ClaudeWunsch";

    public static string ErledigtStandardPfad => Path.Combine(
        Verteilung.AppDatenOrte.LocalAppData, "BribeRio", "claude-einrichten-erledigt.txt");

    public sealed record Wunsch(
        string Sid,
        McpWunschAktion Aktion,
        bool Steuerung,
        string Zeitstempel);

    public static string? AktuelleSid()
    {
        try { return System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value; }
        catch { return null; }
    }

    /// <summary>
    /// The 64-bit view makes 32-bit and 64-bit processes use the same key.
    /// </summary>
    private static RegistryKey Maschine() =>
        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    public static Wunsch Schreiben(
        string sid, McpWunschAktion aktion, bool steuerung, RegistryKey? basis = null)
    {
        if (string.IsNullOrWhiteSpace(sid)) throw new ArgumentException("SID fehlt.", nameof(sid));
        var wunsch = new Wunsch(
            sid.Trim(), aktion, steuerung, DateTime.UtcNow.ToString("O"));
        // Only a key opened here is disposed; a caller-supplied base key stays with the caller.
        var eigen = basis is null ? Maschine() : null;
        try
        {
            // Creates or reopens the SID's subkey, overwriting any earlier request for that
            // account.
            using var schreib = (basis ?? eigen)!.CreateSubKey(RegistryPfad + @"\" + wunsch.Sid, true)!;
            schreib.SetValue("Aktion", aktion.ToString(), RegistryValueKind.String);
            schreib.SetValue("Steuerung", steuerung ? 1 : 0, RegistryValueKind.DWord);
            schreib.SetValue("Zeitstempel", wunsch.Zeitstempel, RegistryValueKind.String);
            return wunsch;
        }
        finally
        {
            eigen?.Dispose();
        }
    }

    /// <summary>
    /// Den Auftrag, der zu DIESEM Konto passt — in HKLM von jedem Konto lesbar, in
    /// HKCU aber nur vom Konto selbst, das im SYSTEM-Kontext nicht mehr werden kann.
    /// </summary>
    public static Wunsch? Lesen(string sid, RegistryKey? basis = null)
    {
        if (string.IsNullOrWhiteSpace(sid)) return null;
        try
        {
            using var grund = basis is null ? Maschine() : null;
            using var satz = (basis ?? grund)!.OpenSubKey(RegistryPfad + @"\" + sid.Trim(), false);
            if (satz is null)
                return null;
            var zeitstempel = satz.GetValue("Zeitstempel") as string;
            if (string.IsNullOrWhiteSpace(zeitstempel))
                return null;
            var aktionText = satz.GetValue("Aktion") as string;
            if (!Enum.TryParse(aktionText, true, out McpWunschAktion aktion))
                return null;
            // Steuerung is true only for a DWORD equal to 1.
            var steuerung = satz.GetValue("Steuerung") is int s && s == 1;
            return new Wunsch(sid.Trim(), aktion, steuerung, zeitstempel);
        }
        catch { return null; }
    }

    /// <summary>
    /// A missing SID yields null through Lesen's blank check.
    /// </summary>
    public static Wunsch? LesenFuerDiesesKonto() => Lesen(AktuelleSid()!);

    public static void Zuruecknehmen(string sid, RegistryKey? basis = null)
    {
        if (string.IsNullOrWhiteSpace(sid)) return;
        // Passing false makes a missing subkey a no-op instead of an error.
        using var grund = basis is null ? Maschine() : null;
        (basis ?? grund)!.DeleteSubKeyTree(RegistryPfad + @"\" + sid.Trim(), false);
    }

    public static bool IstOffen(Wunsch? wunsch, string? erledigtPfad = null)
    {
        if (wunsch is null) return false;
        try
        {
            erledigtPfad ??= ErledigtStandardPfad;
            // A request is open when the done file is absent or holds another timestamp; read
            // errors count as not open.
            return !File.Exists(erledigtPfad)
                || File.ReadAllText(erledigtPfad).Trim() != wunsch.Zeitstempel;
        }
        catch { return false; }
    }

    public static void AlsErledigtMerken(Wunsch wunsch, string? erledigtPfad = null)
    {
        erledigtPfad ??= ErledigtStandardPfad;
        Directory.CreateDirectory(Path.GetDirectoryName(erledigtPfad)!);
        File.WriteAllText(erledigtPfad, wunsch.Zeitstempel);
    }
}
