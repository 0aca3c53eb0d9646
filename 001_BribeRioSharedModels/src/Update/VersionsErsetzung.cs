using System.IO.Compression;

namespace BribeRio.SharedModels.Update;

/// <summary>
/// Ein Programmordner wird durch ein geladenes Paket ersetzt: ob überhaupt (<see cref="EinspielungWarum"/>) und das
/// Platzieren der Dateien unter der gehaltenen <see cref="ErsetzenSperre"/>.
/// </summary>
public sealed class VersionsErsetzung
{
    public enum Warum { Neuinstallation, Ersetzen, BereitsAktuell }

    private readonly bool _programmDa;
    private readonly string? _fassung;

    /// <param name="programmDa">Das Programm liegt schon im Zielordner.</param>
    /// <param name="installierteFassung">Seine Fassung, soweit bekannt.</param>
    public VersionsErsetzung(bool programmDa, string? installierteFassung = null)
    {
        _programmDa = programmDa;
        _fassung = installierteFassung;
    }

    /// <summary>Warum das Paket der angebotenen Fassung eingespielt wird - oder dass es schon da ist.</summary>
    public Warum EinspielungWarum(string angeboten)
    {
        if (!_programmDa) return Warum.Neuinstallation;
        return _fassung is not null && !VersionsVergleich.IstNeuer(angeboten, _fassung)
            ? Warum.BereitsAktuell : Warum.Ersetzen;
    }

    /// <summary>
    /// Entpackt das Paket neben dem Ziel, hält beim Ersetzen vorher das Programm an (<paramref name="angehalten"/>)
    /// und legt die Dateien dann in den Zielordner.
    /// </summary>
    public static void Platziere(string zip, string ordner, Warum stand, IDisposable sperre, Action? angehalten = null)
    {
        ArgumentNullException.ThrowIfNull(sperre);
        if (stand == Warum.BereitsAktuell) return;
        var zwischen = ordner.TrimEnd('\\', '/') + ".neu";
        if (Directory.Exists(zwischen)) Directory.Delete(zwischen, true);
        ZipFile.ExtractToDirectory(zip, zwischen);
        try
        {
            if (stand == Warum.Ersetzen) angehalten?.Invoke();
            foreach (var datei in Directory.EnumerateFiles(zwischen, "*", SearchOption.AllDirectories))
            {
                var ziel = Path.Combine(ordner, Path.GetRelativePath(zwischen, datei));
                Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                File.Copy(datei, ziel, overwrite: true);
            }
        }
        finally
        {
            try { Directory.Delete(zwischen, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Der Fehler heißt: eine Datei im Ordner ist noch belegt (nicht: das Paket ist kaputt).</summary>
    public static bool BleibtBelegt(Exception ex)
        => ex is UnauthorizedAccessException or TimeoutException
           || (ex is IOException io && (io.HResult & 0xFFFF) is 32 or 33);
}
