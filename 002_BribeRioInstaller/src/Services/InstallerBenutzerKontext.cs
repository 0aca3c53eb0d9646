/*
 * Determines whether the installer process runs under the same Windows account as the user logged
 * on to the current session. Ermitteln reads the process account name and SID from
 * WindowsIdentity. It queries the session user and domain through WTSQuerySessionInformationW and
 * resolves the session SID by NTAccount translation. It then lets IstGleich decide: SIDs when both
 * exist, otherwise names. Every lookup turns failure into null or an empty string instead of
 * throwing, so a failed lookup leads to the name fallback or to false.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace BribeRio.Installer.Services;

/// <summary>
/// Vergleicht das Konto des Installer-Prozesses mit dem Benutzer der aktuellen Sitzung (wtsapi32).
/// </summary>
public static class InstallerBenutzerKontext
{
    /// <summary>
    /// WTS_CURRENT_SESSION, the session of the calling process; 5 and 7 are the WTSUserName and
    /// WTSDomainName info classes.
    /// </summary>
    private const int WtsCurrentSession = -1;
    private const int WtsUserName = 5;
    private const int WtsDomainName = 7;

    /// <summary>
    /// The buffer this returns is allocated by the API and must be released with WTSFreeMemory, as
    /// SitzungsText does in its finally block.
    /// </summary>
    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(nint hServer, int sessionId, int infoClass, out nint puffer, out int laenge);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
    private static extern void WTSFreeMemory(nint speicher);

    /// <summary>True, wenn der Installer als der angezeigte Benutzer läuft.</summary>
    public static bool IstSitzungsbenutzer() => Ermitteln().IstSitzungsbenutzer;

    public static InstallerBenutzerLage Ermitteln()
    {
        var prozessKonto = ProzessKonto();
        var prozessSid = ProzessSid();
        var (sitzungsBenutzer, sitzungsDomaene) = SitzungsKonto();
        var sitzungsKonto = string.IsNullOrWhiteSpace(sitzungsBenutzer)
            ? null
            : string.IsNullOrWhiteSpace(sitzungsDomaene)
                ? sitzungsBenutzer
                : sitzungsDomaene + "\\" + sitzungsBenutzer;
        // Yields null if domain or user is blank, which makes IstGleich fall back to the name
        // comparison.
        var sitzungsSid = SidErmitteln(sitzungsDomaene, sitzungsBenutzer);
        var gleich = IstGleich(prozessKonto, prozessSid, sitzungsBenutzer, sitzungsDomaene, sitzungsSid);
        return new InstallerBenutzerLage(gleich, prozessKonto, sitzungsKonto, sitzungsSid);
    }

    /// <summary>
    /// Prüft Prozess- gegen Sitzungsbenutzer. Die SID zählt zuerst, ohne beide SIDs
    /// entscheidet der Namensabgleich.
    /// </summary>
    public static bool IstGleich(string prozessKonto, string prozessSid, string sitzungsBenutzer,
        string sitzungsDomaene, string sitzungsSid)
    {
        if (!string.IsNullOrWhiteSpace(prozessSid) && !string.IsNullOrWhiteSpace(sitzungsSid))
        {
            // Both SIDs are trimmed and compared case-insensitively; names are then ignored even
            // if they would differ.
            return string.Equals(prozessSid.Trim(), sitzungsSid.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        return IstGleichesKonto(prozessKonto, sitzungsBenutzer, sitzungsDomaene);
    }

    /// <summary>
    /// Namensabgleich der Konten. Domäne und Benutzer müssen beide übereinstimmen.
    /// </summary>
    public static bool IstGleichesKonto(string prozessKonto, string sitzungsBenutzer, string sitzungsDomaene)
    {
        if (string.IsNullOrWhiteSpace(prozessKonto) || string.IsNullOrWhiteSpace(sitzungsBenutzer))
        {
            return false;
        }
        var slash = prozessKonto.IndexOf('\\');
        if (slash <= 0 || slash >= prozessKonto.Length - 1 || string.IsNullOrWhiteSpace(sitzungsDomaene))
        {
            return false;
        }
        var prozessDomaene = prozessKonto.Substring(0, slash).Trim();
        var prozessBenutzer = prozessKonto.Substring(slash + 1).Trim();
        return string.Equals(prozessBenutzer, sitzungsBenutzer.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(prozessDomaene, sitzungsDomaene.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>SID eines Kontos ermitteln; null, wenn nicht auflösbar.</summary>
    public static string SidErmitteln(string domaene, string benutzer, Func<string, string, string> uebersetzen = null)
    {
        if (string.IsNullOrWhiteSpace(domaene) || string.IsNullOrWhiteSpace(benutzer))
        {
            return null;
        }
        try
        {
            // An optional delegate can replace the NTAccount translation; without it Uebersetzen
            // is used.
            var ubersetzen = uebersetzen ?? Uebersetzen;
            var sid = ubersetzen(domaene.Trim(), benutzer.Trim());
            // Any result that does not start with "S-1-" is treated as unresolved and returned as
            // null.
            return string.IsNullOrWhiteSpace(sid) || !sid.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase)
                ? null
                : sid.Trim();
        }
        catch (Exception ex)
        {
            // A translation failure is logged and becomes null, so the caller falls back to names
            // instead of aborting.
            InstallerLogService.Warn($"SID von {domaene}\\{benutzer} nicht ermittelbar: {ex.Message}");
            return null;
        }
    }

    private static string Uebersetzen(string domaene, string benutzer)
        => new NTAccount(domaene, benutzer).Translate(typeof(SecurityIdentifier)).Value;

    private static string ProzessKonto()
    {
        try
        {
            // An empty string on failure makes IstGleichesKonto return false.
            return WindowsIdentity.GetCurrent().Name ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static string ProzessSid()
    {
        try
        {
            return WindowsIdentity.GetCurrent().User?.Value;
        }
        catch
        {
            return null;
        }
    }

    private static (string benutzer, string domaene) SitzungsKonto()
    {
        return (SitzungsText(WtsUserName), SitzungsText(WtsDomainName));
    }

    private static string? SitzungsText(int infoClass)
    {
        var puffer = nint.Zero;
        try
        {
            // The length output is discarded because PtrToStringUni reads up to the null
            // terminator.
            if (!WTSQuerySessionInformationW(nint.Zero, WtsCurrentSession, infoClass, out puffer, out _) || puffer == nint.Zero)
            {
                return null;
            }
            var text = Marshal.PtrToStringUni(puffer);
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch (Exception ex)
        {
            InstallerLogService.Warn("Sitzungsbenutzer nicht ermittelbar: " + ex.Message);
            return null;
        }
        finally
        {
            // puffer is non-zero only once the API allocated it, and it is freed even when
            // marshalling throws.
            if (puffer != nint.Zero)
            {
                WTSFreeMemory(puffer);
            }
        }
    }
}
