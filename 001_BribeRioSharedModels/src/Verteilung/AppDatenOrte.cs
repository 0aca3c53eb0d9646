using System.Runtime.InteropServices;
using System.Text;

namespace BribeRio.SharedModels.Verteilung;

/// <summary>
/// Wo die Änderungsprogramme ihren Zustand ablegen.
///
/// Eine Store-App sieht unter paketierter Identität nur ihren isolierten
/// Daten-Ordner; außerdem teilen sich Paketfamilien unter demselben Benutzer
/// dieses Verzeichnis. Paketierte Ausgaben lösen ihren Ordner deshalb über die
/// echte Paketidentität auf.
/// </summary>
public static class AppDatenOrte
{
    /// <summary>
    /// Both folder arguments are the same folder here, so only the package family decides whether
    /// the path is redirected.
    /// </summary>
    public static string LocalAppData => Waehle(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Paketumgebung.Familienname,
        roaming: false);

    public static string RoamingAppData => Waehle(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Paketumgebung.Familienname,
        roaming: true);

    /// <summary>
    /// With no package family, the usual folder is returned unchanged. Otherwise both kinds resolve
    /// under the real LocalAppData. For example, family F with roaming gives
    /// &lt;LocalAppData&gt;\Packages\F\LocalCache\Roaming, so the roaming kind never points at
    /// ApplicationData.
    /// </summary>
    public static string Waehle(
        string gewohnt,
        string echtesLocalAppData,
        string? familie,
        bool roaming)
    {
        if (string.IsNullOrEmpty(familie))
            return gewohnt;
        return Path.Combine(
            echtesLocalAppData, "Packages", familie, "LocalCache",
            roaming ? "Roaming" : "Local");
    }
}

/// <summary>
/// Eigene Paketidentität dieses Prozesses. Außerhalb des MSIX-Dachs ist die
/// Familie unbekannt, und die Auflösung meldet Fehlercode 15700.
/// </summary>
public static class Paketumgebung
{
    private const int ErfolgOhneFehler = 0;
    private const int PufferZuKlein = 122;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetCurrentPackageFamilyName(
        ref uint laenge, StringBuilder? name);

    public static string? Familienname => Familie.Value;

    public static bool IstPaketiert => Familienname is not null;

    /// <summary>
    /// Der Aliaspfad einer Ausgabe unter WindowsApps — der Pfad, den eine
    /// paketierte Ausgabe ohne Umleitung gelesen hat.
    /// </summary>
    public static string Aliaspfad(string echtesLocalAppData, string aliasName)
        => Path.Combine(echtesLocalAppData, "Microsoft", "WindowsApps", aliasName);

    public static string Aliaspfad(string aliasName)
        => Aliaspfad(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            aliasName);

    /// <summary>
    /// The family is resolved once per process. Later reads reuse the cached value, including null.
    /// </summary>
    private static readonly Lazy<string?> Familie = new(FamilieLesen);

    private static string? FamilieLesen()
    {
        // The native function exists only from Windows 8 on. This check also returns null on other
        // operating systems before any native call is made.
        if (!OperatingSystem.IsWindowsVersionAtLeast(8))
            return null;
        try
        {
            uint laenge = 0;
            // The sizing call without a buffer must report code 122 and set the required length,
            // which counts the terminating null. Any other code, such as 15700 for an unpackaged
            // process, means there is no family.
            if (GetCurrentPackageFamilyName(ref laenge, null) != PufferZuKlein || laenge == 0)
                return null;
            var puffer = new StringBuilder((int)laenge);
            return GetCurrentPackageFamilyName(ref laenge, puffer) == ErfolgOhneFehler
                   && puffer.Length > 0
                ? puffer.ToString()
                : null;
        }
        catch (Exception)
        {
            // A failure to load or bind the native function is treated as running unpackaged.
            return null;
        }
    }
}
