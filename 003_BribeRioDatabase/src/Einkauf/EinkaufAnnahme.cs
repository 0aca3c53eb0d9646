using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;
using BribeRio.SharedModels;
using Supabase.Postgrest.Attributes;

namespace BribeRio.Database.Einkauf;

/// <summary>
/// Der vor der Annahme gelesene Stand einer Bestellung: die Version und ein Fingerabdruck ihrer gespeicherten
/// Werte.
/// </summary>
public sealed record EinkaufAnnahmeStand(int Version, string Fingerabdruck);

/// <summary>
/// Hilfen zum Bearbeiten einer Einkaufsbestellung: Laden, Kopieren, Übertragen und der Abgleich vor und nach
/// der Annahme.
/// </summary>
public static class EinkaufBearbeitungsStand
{
    /// <summary>
    /// Die Kopfspalten, die die Annahme selbst ändert; sie gehen nicht in den Fingerabdruck ein.
    /// </summary>
    private static readonly HashSet<string> KopfDerAnnahme = new(StringComparer.Ordinal)
    {
        nameof(EinkaufBestellung.Status),
        nameof(EinkaufBestellung.LieferdatumIst),
        nameof(EinkaufBestellung.BuchhaltungFreigabeAmUtc),
        nameof(EinkaufBestellung.BuchhaltungFreigabeVonMitarbeiterId),
        nameof(EinkaufBestellung.Version),
        nameof(EinkaufBestellung.GeaendertAm),
        nameof(EinkaufBestellung.GeaendertVon),
    };

    /// <summary>
    /// Die Positionsspalten, die die Annahme selbst ändert; sie gehen nicht in den Fingerabdruck ein.
    /// </summary>
    private static readonly HashSet<string> PositionDerAnnahme = new(StringComparer.Ordinal)
    {
        nameof(EinkaufBestellPosition.GelieferteMenge),
    };

    /// <summary>
    /// The cache is filled once per type and shared by concurrent callers.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> Spalten = new();

    /// <summary>
    /// Lädt die Bestellung frisch aus der Datenbank. Hat sie noch keine Nummer oder wird sie nicht gefunden,
    /// wird eine Kopie des Listenobjekts geliefert.
    /// </summary>
    public static async Task<EinkaufBestellung> LadeAsync(
        IEinkaufBestellungRepository repo,
        EinkaufBestellung listenObjekt)
    {
        if (repo is null)
        {
            throw new ArgumentNullException(nameof(repo));
        }

        if (listenObjekt is null)
        {
            throw new ArgumentNullException(nameof(listenObjekt));
        }

        // An id of zero or less is treated as not yet saved, so the database is not asked.
        if (listenObjekt.Id > 0)
        {
            var geladen = await repo.GetBestellungByIdAsync(listenObjekt.Id);
            if (geladen is not null)
            {
                return geladen;
            }
        }

        return Kopie(listenObjekt);
    }

    /// <summary>
    /// Eine flache Kopie der Bestellung ohne Ereignisempfänger und mit eigener Positionsliste.
    /// </summary>
    public static EinkaufBestellung Kopie(EinkaufBestellung quelle)
    {
        if (quelle is null)
        {
            throw new ArgumentNullException(nameof(quelle));
        }

        // Event fields are cleared, so handlers attached to the source are not raised by edits to
        // the copy.
        var kopie = EinkaufKalendertage.KopieOhneEmpfaenger(quelle);

        // The list is new, but the position objects are shared. Adding or removing on the copy
        // leaves the source list alone, while editing a position affects both.
        kopie.Positionen = new System.Collections.ObjectModel.ObservableCollection<EinkaufBestellPosition>(
            quelle.Positionen ?? new System.Collections.ObjectModel.ObservableCollection<EinkaufBestellPosition>());

        return kopie;
    }

    /// <summary>
    /// Überträgt alle Spaltenwerte von <paramref name="von"/> auf <paramref name="nach"/>.
    /// </summary>
    public static void Uebertrage(EinkaufBestellung von, EinkaufBestellung nach)
    {
        if (von is null)
        {
            throw new ArgumentNullException(nameof(von));
        }

        if (nach is null)
        {
            throw new ArgumentNullException(nameof(nach));
        }

        if (ReferenceEquals(von, nach))
        {
            return;
        }

        // Only public settable properties marked Column or PrimaryKey are copied, Id and Version
        // included.
        foreach (var spalte in SpaltenVon(typeof(EinkaufBestellung)))
        {
            spalte.SetValue(nach, spalte.GetValue(von));
        }
    }

    /// <summary>
    /// Liest vor der Annahme den gespeicherten Stand der Bestellung. Liefert <c>null</c>, wenn die Bestellung
    /// keine Nummer hat, nicht gefunden wird oder ihre Version von der bearbeiteten abweicht.
    /// </summary>
    public static async Task<EinkaufAnnahmeStand?> VorDerAnnahmeAsync(
        IEinkaufBestellungRepository repo,
        EinkaufBestellung bearbeitet)
    {
        if (repo is null)
        {
            throw new ArgumentNullException(nameof(repo));
        }

        if (bearbeitet is null || bearbeitet.Id <= 0)
        {
            return null;
        }

        var positionen = await repo.GetPositionenAsync(bearbeitet.Id);
        var frisch = await repo.GetBestellungByIdAsync(bearbeitet.Id);
        // A differing version means the stored order changed since editing began, so no baseline
        // is returned.
        if (frisch is null || frisch.Version != bearbeitet.Version)
        {
            return null;
        }

        return new EinkaufAnnahmeStand(frisch.Version, Fingerabdruck(frisch, positionen));
    }

    /// <summary>
    /// Übernimmt nach der Annahme die von ihr geänderten Kopfwerte in die bearbeitete und die ursprüngliche
    /// Bestellung. Ist der Fingerabdruck unverändert gegenüber <paramref name="vorher"/>, wird auch die neue
    /// Version übernommen und <c>true</c> geliefert; sonst <c>false</c>.
    /// </summary>
    public static async Task<bool> NachDerAnnahmeAsync(
        IEinkaufBestellungRepository repo,
        EinkaufBestellung bearbeitet,
        EinkaufBestellung? original,
        EinkaufAnnahmeStand? vorher)
    {
        if (repo is null)
        {
            throw new ArgumentNullException(nameof(repo));
        }

        if (bearbeitet is null)
        {
            throw new ArgumentNullException(nameof(bearbeitet));
        }

        if (bearbeitet.Id <= 0)
        {
            return false;
        }

        var frisch = await repo.GetBestellungByIdAsync(bearbeitet.Id);
        if (frisch is null)
        {
            return false;
        }

        var positionen = await repo.GetPositionenAsync(frisch.Id);

        // The acceptance's own header values are copied even when the fingerprint later differs,
        // and original may be null.
        foreach (var ziel in new[] { bearbeitet, original })
        {
            if (ziel is null)
            {
                continue;
            }

            ziel.StatusEnum = frisch.StatusEnum;
            ziel.LieferdatumIst = frisch.LieferdatumIst;
            ziel.BuchhaltungFreigabeAmUtc = frisch.BuchhaltungFreigabeAmUtc;
            ziel.BuchhaltungFreigabeVonMitarbeiterId = frisch.BuchhaltungFreigabeVonMitarbeiterId;
        }

        // Without a baseline, or after other columns changed, the new version is withheld from
        // bearbeitet.
        if (vorher is null || !string.Equals(
                Fingerabdruck(frisch, positionen), vorher.Fingerabdruck, StringComparison.Ordinal))
        {
            return false;
        }

        // Only bearbeitet receives the new version, and original keeps its own.
        bearbeitet.Version = frisch.Version;
        return true;
    }

    /// <summary>
    /// Der Fingerabdruck der gespeicherten Spaltenwerte von Kopf und Positionen, ohne die Spalten, die die
    /// Annahme selbst ändert.
    /// </summary>
    internal static string Fingerabdruck(EinkaufBestellung kopf, System.Collections.Generic.IEnumerable<EinkaufBestellPosition>? positionen)
    {
        var text = new StringBuilder();
        Schreibe(text, kopf, KopfDerAnnahme);
        // Sorting by id makes the same positions give the same text whatever order the repository
        // returns.
        foreach (var position in (positionen ?? Enumerable.Empty<EinkaufBestellPosition>()).OrderBy(p => p.Id))
        {
            // \x1e separates records and \x1f separates fields, and each value is prefixed by its
            // column name, so values cannot shift into a neighbouring column.
            text.Append('\x1e');
            Schreibe(text, position, PositionDerAnnahme);
        }

        return text.ToString();
    }

    private static void Schreibe(StringBuilder text, object objekt, HashSet<string> ohne)
    {
        foreach (var spalte in SpaltenVon(objekt.GetType()))
        {
            if (ohne.Contains(spalte.Name))
            {
                continue;
            }

            text.Append(spalte.Name).Append('=').Append(Wert(spalte.GetValue(objekt))).Append('\x1f');
        }
    }

    private static string Wert(object? wert)
    {
        return wert switch
        {
            null => "∅",

            DateTime zeitpunkt => zeitpunkt.Ticks.ToString(CultureInfo.InvariantCulture) + zeitpunkt.Kind,

            IFormattable zahl => zahl.ToString(null, CultureInfo.InvariantCulture),

            _ => wert.ToString() ?? string.Empty,
        };
    }

    /// <summary>
    /// Die öffentlich les- und schreibbaren Spalten eines Typs, nach Namen geordnet.
    /// </summary>
    private static PropertyInfo[] SpaltenVon(Type typ)
    {
        // Ordinal ordering by name fixes the column sequence, because reflection does not promise
        // one.
        return Spalten.GetOrAdd(typ, static t =>
            t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0 && p.CanRead && p.SetMethod is { IsPublic: true }
                    && (p.IsDefined(typeof(ColumnAttribute), true) || p.IsDefined(typeof(PrimaryKeyAttribute), true)))
                .OrderBy(p => p.Name, StringComparer.Ordinal)
                .ToArray());
    }
}
