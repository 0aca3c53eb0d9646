using System.Text.Json;

namespace BribeRio.SharedModels.Befunde;

/// <summary>
/// Ablage der aktuellen Befundliste einer Firma MIT der eingetragenen Bereiche — als eine
/// Datei pro Firma und Benutzer, gleiche Annahmen wie <see cref="ZurueckstellungenDatei"/>
/// (Sperre neben der Datei, SchreibeAsync, Anhalten vor dem Überschreiben). Im Gegensatz zur
/// Zurückstellungsliste darf diese Datei bei einem beschädigten Inhalt NICHT liegen bleiben
/// (die Befundliste nimmt den gezeigten Stand davon noch am selben Tag ab — eine defekte
/// Stand-Datei aber liefe jede nachfolgende Sitzung ins Leere): sie wird neu angelegt, die
/// defekte Version jedoch zuvor beiseitegelegt (<see cref="AendernAsync"/>).
/// </summary>
public sealed class BefundstandDatei(string? ordner = null) : IBefundstandspeicher
{
    /// <summary>
    /// Without an explicit folder, the shared default location from BefundDateien is used, so both
    /// stores land side by side.
    /// </summary>
    private readonly string _ordner = ordner ?? BefundDateien.StandardOrdner;

    /// <summary>Der Ordner, in dem a-Shell_4 diese Datei anlegt. Nur zu Anzeigezwecken.</summary>
    public string Ordner => _ordner;

    /// <summary>Die Datei für diese Firma und diesen Benutzer (MIG-1.4-Ablage; a-Shell_4 steuert den Pfad bei).</summary>
    public string Datei(int firmaId, Guid benutzer) => Path.Combine(_ordner, $"stand-firma-{firmaId}-{benutzer:N}.json");

    /// <inheritdoc />
    public async Task<Befundstand?> LiesAsync(int firmaId, Guid benutzer, CancellationToken abbruch = default)
    {
        string datei = Datei(firmaId, benutzer);
        if (!File.Exists(datei))
        {
            return null;
        }

        // The existence check above is repeated under the lock, because the file may vanish
        // between the first check and taking the lock.
        await using var sperre = await BefundDateien.SperreAsync(datei + ".lock", abbruch);
        return File.Exists(datei) ? Lies(await File.ReadAllBytesAsync(datei, abbruch)) : null;
    }

    /// <inheritdoc />
    public async Task<Befundstand> AendernAsync(
        int firmaId, Guid benutzer, Func<Befundstand, Befundstand> aenderung, CancellationToken abbruch = default)
    {
        Directory.CreateDirectory(_ordner);
        string datei = Datei(firmaId, benutzer);
        await using var sperre = await BefundDateien.SperreAsync(datei + ".lock", abbruch);

        Befundstand? alt = null;
        if (File.Exists(datei))
        {
            byte[] inhalt = await File.ReadAllBytesAsync(datei, abbruch);
            alt = Lies(inhalt);
            // Defekt: die neue Stand-Datei kommt, die alte wird aber nicht stillschweigend
            // überschrieben, sondern zuvor beiseitegelegt
            if (alt is null)
            {
                // The damaged bytes are copied aside before the lock is released and the file is
                // rewritten, so an unreadable state can still be inspected; an earlier .defekt
                // copy is replaced.
                await File.WriteAllBytesAsync(datei + ".defekt", inhalt, abbruch);
            }
        }

        // A missing or damaged file both start from Befundstand.Leer, so the change function never
        // receives null.
        Befundstand neu = aenderung(alt ?? Befundstand.Leer);
        // Only the returned state is written; a change function that mutates its input without
        // returning it is not persisted.
        await BefundDateien.SchreibeAsync(datei, JsonSerializer.Serialize(neu, BefundDateien.Json), abbruch);
        return neu;
    }

    /// <summary><c>null</c>, wenn der Inhalt nicht gelesen werden kann (leer, abgeschnitten …).</summary>
    private static Befundstand? Lies(byte[] inhalt)
    {
        string? text = BefundDateien.Text(inhalt);
        if (text is null)
        {
            return null;
        }

        try
        {
            Befundstand? stand = JsonSerializer.Deserialize<Befundstand>(text, BefundDateien.Json);
            // A document that parses but has no Bereiche counts as damaged, just like broken JSON.
            return stand is not null && stand.Bereiche is not null ? stand : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
