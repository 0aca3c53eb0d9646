using System.Text.Json;

namespace BribeRio.SharedModels.Befunde;

/// <summary>
/// Ablage der zurückgestellten Befunde einer Firma — als eine Datei pro Firma und Benutzer.
/// Sperre neben der Datei, Schreiben per <see cref="BefundDateien.SchreibeAsync"/>,
/// Anhalten vor dem Überschreiben einer defekten Datei — die defekte Datei bleibt liegen,
/// statt von den Folgeschritten bloß übermalt zu werden.
/// </summary>
public sealed class ZurueckstellungenDatei(string? ordner = null) : IZurueckstellungsspeicher
{
    private readonly string _ordner = ordner ?? BefundDateien.StandardOrdner;

    /// <summary>Der Name des Ordners, in dem a-Shell_4 diese Datei anlegt.</summary>
    public const string Ordnername = "Befunde";

    /// <summary>
    /// Die Datei für diese Firma und diesen Benutzer (MIG-1.2-Ablage; a-Shell_4 steuert den
    /// Pfad bei): GUID ohne Bindestriche im Namen.
    /// </summary>
    public string Datei(int firmaId, Guid benutzer) => Path.Combine(_ordner, $"firma-{firmaId}-{benutzer:N}.json");

    /// <inheritdoc />
    public async Task<IReadOnlyList<Zurueckstellung>> AlleAsync(int firmaId, Guid benutzer, CancellationToken abbruch = default)
    {
        string datei = Datei(firmaId, benutzer);
        if (!File.Exists(datei))
        {
            return [];
        }

        await using var sperre = await BefundDateien.SperreAsync(datei + ".lock", abbruch);
        // The existence check is repeated under the lock because the file may have been removed
        // meanwhile; a missing file yields an empty list, a damaged one throws.
        return File.Exists(datei) ? Lies(await File.ReadAllBytesAsync(datei, abbruch), datei) : [];
    }

    /// <inheritdoc />
    public async Task<T> AendernAsync<T>(
        int firmaId, Guid benutzer, Func<List<Zurueckstellung>, T> aenderung, CancellationToken abbruch = default)
    {
        Directory.CreateDirectory(_ordner);
        string datei = Datei(firmaId, benutzer);
        await using var sperre = await BefundDateien.SperreAsync(datei + ".lock", abbruch);

        // A damaged file throws here, before the change runs or anything is written, so the stored
        // deferrals are never overwritten by an empty list.
        List<Zurueckstellung> alle = File.Exists(datei) ? Lies(await File.ReadAllBytesAsync(datei, abbruch), datei) : [];
        // The change works directly on the loaded list; that list, not the result, is what gets
        // saved, and the result is only returned to the caller.
        T ergebnis = aenderung(alle);
        await BefundDateien.SchreibeAsync(datei, JsonSerializer.Serialize(alle, BefundDateien.Json), abbruch);
        return ergebnis;
    }

    /// <exception cref="ZurueckstellungenDefektException">
    /// Der Inhalt der Datei kann nicht gelesen werden (leer, abgeschnitten …) — statt als
    /// leere Liste durchzugehen und dann überschrieben zu werden, obwohl die
    /// Zurückstellungen dort noch stehen.
    /// </exception>
    private static List<Zurueckstellung> Lies(byte[] inhalt, string datei)
    {
        string? text = BefundDateien.Text(inhalt);
        if (text is null)
        {
            throw Defekt(datei, null);
        }

        try
        {
            // A JSON null literal deserializes to null and is also treated as damaged.
            return JsonSerializer.Deserialize<List<Zurueckstellung>>(text, BefundDateien.Json)
                   ?? throw Defekt(datei, null);
        }
        catch (JsonException ursache)
        {
            throw Defekt(datei, ursache);
        }
    }

    /// <summary>
    /// The message points to the .bak copy only if one exists next to the file; otherwise it asks
    /// for the file to be set aside.
    /// </summary>
    private static ZurueckstellungenDefektException Defekt(string datei, Exception? ursache) => new(
        $"Die Liste der zurückgestellten Befunde {datei} ist leer oder beschädigt und wird nicht " +
        "überschrieben — bitte " +
        (File.Exists(datei + ".bak")
             ? $"die Vorversion {datei}.bak zurückkopieren."
             : "beiseitelegen."),
        ursache);
}
