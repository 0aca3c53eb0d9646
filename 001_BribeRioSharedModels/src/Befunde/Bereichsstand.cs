using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Befunde;

/// <summary>Was ein Bereich festgestellt hat, und zu welchem Stand.</summary>
public sealed record Bereichsstand(
    Abdeckung Abdeckung,
    string Am,
    string Von,
    IReadOnlyList<Befund> Befunde);

/// <summary>
/// Der vorgemerkte Befundstand einer Firma, je Bereich.
///
/// Die Bereiche sind nach ihrem Rang in <see cref="Befundbereich.Alle"/> geordnet, bei gleichem
/// Rang ordinal nach ihrem Namen.
/// </summary>
public sealed record Befundstand
{
    private readonly int _fassung;
    private readonly IReadOnlyList<Bereichsstand> _bereiche;

    public Befundstand(int Fassung, IReadOnlyList<Bereichsstand> Bereiche)
    {
        _fassung = Fassung;
        _bereiche = Bereiche;
    }

    public int Fassung
    {
        get
        {
            return _fassung;
        }
        init
        {
            _fassung = value;
        }
    }

    public IReadOnlyList<Bereichsstand> Bereiche
    {
        get
        {
            return _bereiche;
        }
        init
        {
            _bereiche = value;
        }
    }

    public void Deconstruct(out int Fassung, out IReadOnlyList<Bereichsstand> Bereiche)
    {
        Fassung = this.Fassung;
        Bereiche = this.Bereiche;
    }

    public const int AktuelleFassung = 1;
    public const string VonKi = "ki";
    public const string VonProgramm = "programm";

    /// <summary>Alle Befunde über sämtliche Bereiche.</summary>
    [JsonIgnore]
    public IEnumerable<Befund> AlleBefunde
    {
        get
        {
            return Bereiche.SelectMany(b => b.Befunde);
        }
    }

    /// <summary>Der späteste Prüfungszeitpunkt über die Bereiche — was die Kopfzeile zeigt.</summary>
    [JsonIgnore]
    public DateTimeOffset? Zuletzt
    {
        get
        {
            // Am values that do not parse are skipped. If none is left, Max yields null.
            return Bereiche.Select(b => Zeitpunkt(b.Am)).Where(z => z.HasValue).Max();
        }
    }

    public static DateTimeOffset? Zeitpunkt(string am)
    {
        return DateTimeOffset.TryParse(am, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var z)
            ? z : null;
    }

    /// <summary>
    /// Nimmt das Ergebnis einer einzeln neu geprüften Beanstandung auf. Der Befund mit dieser Id wird
    /// durch den neuen ersetzt, wenn dieser zum selben Bereich gehört, sonst entfernt. Ein nicht
    /// ersetzter neuer Befund wird an seinen Bereich angehängt oder legt diesen teilweise geprüft an.
    /// </summary>
    public Befundstand MitNeuPruefung(string id, Befund neu)
    {
        bool ersetzt = false;

        // The lambda sets ersetzt as a side effect, so ToList must run the whole projection before
        // ersetzt is read below. Keep it eager.
        var bereiche = Bereiche.Select(b =>
        {
            var ohneKettenglied = b.Befunde.ToList();
            // Only the first finding with this Id in each area is handled. Later duplicates stay.
            int alt = ohneKettenglied.FindIndex(x => x.Id == id);

            if (alt < 0)
                return b;

            // A null neu removes the finding from every area holding it. A neu from another area
            // moves the finding there.
            if (neu is not null && neu.Bereich == b.Abdeckung.Bereich)
            {
                ohneKettenglied[alt] = neu;
                ersetzt = true;
            }
            else
            {
                ohneKettenglied.RemoveAt(alt);
            }

            return b with { Befunde = ohneKettenglied };
        }).ToList();

        // If the Id was not found and neu is null, only the order and Fassung change.
        if (neu is not null && !ersetzt)
        {
            int index = bereiche.FindIndex(b => b.Abdeckung.Bereich == neu.Bereich);

            if (index >= 0)
                bereiche[index] = bereiche[index] with { Befunde = [.. bereiche[index].Befunde, neu] };
            else
                bereiche.Add(new Bereichsstand(new Abdeckung(
                        neu.Bereich, "teilweise", "", "Nur einzelne Befunde neu geprüft.", [], []),
                    "", VonProgramm, [neu]));
        }

        return new Befundstand(AktuelleFassung, Geordnet(bereiche));
    }

    /// <summary>
    /// Übernimmt einen Lauf: Jeder darin abgedeckte oder mit Befunden genannte Bereich wird ersetzt,
    /// die übrigen Bereiche bleiben unverändert.
    /// </summary>
    public Befundstand MitLauf(
        IReadOnlyList<Abdeckung> abdeckung, IReadOnlyList<Befund> befunde,
        DateTimeOffset am, string von)
    {
        // The round-trip "O" format keeps the offset, which Zeitpunkt reads back with
        // RoundtripKind.
        string zeit = am.ToString("O", CultureInfo.InvariantCulture);
        // This throws if the stored state holds two areas with the same name.
        var vorher = Bereiche.ToDictionary(b => b.Abdeckung.Bereich, StringComparer.Ordinal);
        foreach (string bereich in abdeckung.Select(a => a.Bereich)
                     .Concat(befunde.Select(b => b.Bereich)).Distinct(StringComparer.Ordinal))
        {
            // If the coverage names an area twice, the last entry wins.
            var probiert = abdeckung.LastOrDefault(a => a.Bereich == bereich)
                ?? new Abdeckung(bereich, "teilweise", "", "Ohne Angabe zur Abdeckung.", [], []);
            // An area that is covered but has no findings gets an empty list, which clears its
            // earlier findings.
            vorher[bereich] = new Bereichsstand(
                probiert, zeit, von, befunde.Where(b => b.Bereich == bereich).ToList());
        }

        return new Befundstand(AktuelleFassung, Geordnet(vorher.Values));
    }

    private static IReadOnlyList<Bereichsstand> Geordnet(IEnumerable<Bereichsstand> bereiche)
    {
        return bereiche
            .OrderBy(b => Rang(b.Abdeckung.Bereich))
            .ThenBy(b => b.Abdeckung.Bereich, StringComparer.Ordinal)
            .ToList();
    }

    private static int Rang(string bereich)
    {
        for (int i = 0; i < Befundbereich.Alle.Count; i++)
            if (Befundbereich.Alle[i] == bereich)
                return i;
        // Unknown areas sort after all known ones, then by name.
        return int.MaxValue;
    }

    public static Befundstand Leer { get; } = new(
        AktuelleFassung, Array.Empty<Bereichsstand>());
}

public sealed class BefundstandDatei : IBefundstandspeicher
{
    private readonly string _ordner;

    public BefundstandDatei(string ordner = null)
    {
        _ordner = ordner ?? BefundDateien.StandardOrdner;
    }

    public string Ordner
    {
        get
        {
            return _ordner;
        }
    }

    public string Datei(int firmaId, Guid benutzer)
    {
        return System.IO.Path.Combine(_ordner, $"stand-firma-{firmaId}-{benutzer:N}.json");
    }

    /// <summary>Der Stand, falls gemerkt, sonst nichts. Nur lesen.</summary>
    public async Task<Befundstand> LiesAsync(int firmaId, Guid benutzer,
        CancellationToken abbruch = default)
    {
        string datei = Datei(firmaId, benutzer);
        // This check runs before taking the lock so a missing state needs no lock. It is checked
        // again under the lock because the file may vanish meanwhile.
        if (!System.IO.File.Exists(datei))
            return null;

        await using var sperre = await BefundDateien.SperreAsync(datei + ".lock", abbruch);
        return System.IO.File.Exists(datei)
            ? Lies(await System.IO.File.ReadAllBytesAsync(datei, abbruch)) : null;
    }

    /// <summary>
    /// Den Stand unter der Sperre lesen, die Änderung anwenden und das Ergebnis schreiben. Ein
    /// unlesbarer Stand wird als „.defekt“ beiseitegelegt, und die Änderung beginnt beim leeren Stand.
    /// </summary>
    public async Task<Befundstand> AendernAsync(int firmaId, Guid benutzer,
        Func<Befundstand, Befundstand> aenderung, CancellationToken abbruch = default)
    {
        // The lock file sits in this folder, so the folder must exist before locking.
        System.IO.Directory.CreateDirectory(_ordner);
        string datei = Datei(firmaId, benutzer);

        await using var sperre = await BefundDateien.SperreAsync(datei + ".lock", abbruch);
        // Nach dem Warten den aktuellen Inhalt holen — der des Aufrufers kann selbst gealtert sein.
        Befundstand alt = null;
        if (System.IO.File.Exists(datei))
        {
            byte[] inhalt = await System.IO.File.ReadAllBytesAsync(datei, abbruch);
            alt = Lies(inhalt);
            if (alt is null)
                await System.IO.File.WriteAllBytesAsync(datei + ".defekt", inhalt, abbruch);
        }

        var neu = aenderung(alt ?? Befundstand.Leer);
        await BefundDateien.SchreibeAsync(datei,
            JsonSerializer.Serialize(neu, BefundDateien.Json), abbruch);
        return neu;
    }

    private static Befundstand Lies(byte[] inhalt)
    {
        var text = BefundDateien.Text(inhalt);
        if (text is null)
            return null;

        try
        {
            var s = JsonSerializer.Deserialize<Befundstand>(text, BefundDateien.Json);
            // A state without Bereiche counts as unreadable, just like invalid JSON.
            return s is not null && s.Bereiche is not null ? s : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

public static class Befundstatus
{
    public const string Offen = "offen";

    public const string Zurueckgestellt = "zurueckgestellt";

    /// <summary>Wieder offen: seit der Rückstellung geändert oder Rückstellung abgelaufen.</summary>
    public const string WiederOffen = "wieder_offen";

    /// Den Karteieintrag an diese Beanstandung messen und als eines von dreien benennen.
    ///
    /// Zurückgestellt zählt nur, solange der Befund unverändert bleibt und die Frist läuft.
    /// Ändert er sich, fällt die Rückstellung weg und der Befund ist wieder offen.
    public static (string, string) Aus(Befund befund, Zurueckstellung zurueckgestellt, DateTime heute)
    {
        if (zurueckgestellt is not Zurueckstellung z)
            return (Befundstatus.Offen, null);

        // This is checked before expiry, so a changed finding is reported as changed even if its
        // deferral has also lapsed.
        if (z.Stand != befund.Stand)
            return (Befundstatus.WiederOffen,
                $"Zurückgestellt am {z.Am} ({z.Grund}) — seither geändert.");

        if (Abgelaufen(z, heute))
            return (Befundstatus.WiederOffen,
                $"Zurückgestellt bis {z.Bis} ({z.Grund}) — abgelaufen.");

        return (Befundstatus.Zurueckgestellt,
            $"Zurückgestellt am {z.Am}" + (z.Bis is not null ? " bis " + z.Bis : "")
            + $" von {z.Von}: {z.Grund}");
    }

    public static bool Abgelaufen(Zurueckstellung z, DateTime heute)
    {
        string bis = z.Bis;
        // A missing Bis, or one not in yyyy-MM-dd form, never expires. Only dates are compared, so
        // the deferral still holds on the Bis day itself and lapses from the next day.
        return bis is not null
            && DateTime.TryParseExact(bis, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var frist)
            && frist.Date < heute.Date;
    }
}
