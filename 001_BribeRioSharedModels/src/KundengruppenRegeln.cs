using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace BribeRio.SharedModels;

/// <summary>
/// Regeln für den Katalog der Kundengruppen. Die Gruppe steht als freier Text auf dem
/// Kunden; der Katalog sitzt im Konfigurationssatz.
/// </summary>
public static class KundengruppenRegeln
{
    /// <summary>Höchstlänge eines Gruppennamens.</summary>
    public const int MaxLaenge = 60;

    private static readonly StringComparer Sortierung = StringComparer.InvariantCultureIgnoreCase;

    /// <summary>
    /// Säubert einen Namen für den Katalog: getrimmt und Leerraum innen zu je einem
    /// Leerzeichen eingezogen.
    /// </summary>
    public static string Bereinige(string? name)
    {
        // Null, empty and whitespace-only names all become "", which every caller treats as "no
        // group".
        if (string.IsNullOrWhiteSpace(name))
        {
            return "";
        }

        var puffer = new System.Text.StringBuilder(name.Length);
        var nachLuecke = false;
        var s = name.Trim();
        // Any run of whitespace inside the name, tabs and line breaks included, becomes one space,
        // e.g. "  Groß \t Kunde " gives "Groß Kunde".
        for (var i = 0; i < s.Length; i++)
        {
            var zeichen = s[i];
            if (char.IsWhiteSpace(zeichen))
            {
                nachLuecke = true;
                continue;
            }

            if (nachLuecke && puffer.Length > 0)
            {
                puffer.Append(' ');
            }

            nachLuecke = false;
            puffer.Append(zeichen);
        }

        return puffer.ToString();
    }

    /// <summary>Gleichheit von Gruppennamen: ohne Rücksicht auf Groß-/Kleinschreibung und Leerraum.</summary>
    public static bool Gleich(string? a, string? b) =>
        string.Equals(Bereinige(a), Bereinige(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Prüft einen einzutragenden Namen. <paramref name="umbenennen"/> ist der alte Name,
    /// wenn an ihm gearbeitet wird — er zählt dann nicht als Dublette.
    /// </summary>
    public static KundengruppenNamensfehler Pruefe(
        string? name,
        IEnumerable<string> vorhandene,
        string? umbenennen = null)
    {
        var sauber = Bereinige(name);
        // The checks run in this order, so a blank name reports Leer before any length or
        // duplicate check.
        if (sauber.Length == 0)
        {
            return KundengruppenNamensfehler.Leer;
        }

        // Length is measured after cleaning, so extra inner spaces do not count toward MaxLaenge.
        if (sauber.Length > MaxLaenge)
        {
            return KundengruppenNamensfehler.ZuLang;
        }

        // An entry matching the old name is skipped, so changing only the case of the name being
        // renamed is not a duplicate.
        if ((vorhandene ?? Array.Empty<string>()).Any(v => Gleich(v, sauber) && (umbenennen is null || !Gleich(v, umbenennen))))
        {
            return KundengruppenNamensfehler.Vergeben;
        }

        return KundengruppenNamensfehler.Keiner;
    }

    /// <summary>
    /// Die Liste der Gruppen entsteht aus Katalog und vorhandenen Kunden,
    /// zusammengeführt und ohne Dubletten.
    /// </summary>
    public static IReadOnlyList<KundengruppeEintrag> Liste(
        IEnumerable<string> katalog,
        IEnumerable<KundengruppeZuordnung> kunden)
    {
        // Groups are merged by ordinal case-insensitive keys, but the result is sorted with the
        // invariant culture.
        var treffer = new Dictionary<string, Sammler>(StringComparer.OrdinalIgnoreCase);

        // Catalog entries go in first, so customers whose group matches one add to that entry, and
        // it keeps the catalog spelling.
        foreach (var name in Katalog(katalog))
        {
            treffer[name] = new Sammler(name, imKatalog: true);
        }

        foreach (var k in kunden ?? Array.Empty<KundengruppeZuordnung>())
        {
            var name = Bereinige(k?.Gruppe);
            if (name.Length == 0)
            {
                continue;
            }

            if (!treffer.TryGetValue(name, out var sammler))
            {
                // A group not in the catalog is only created here for a non-blank customer name,
                // so Schreibweisen is never empty when its most frequent spelling is picked.
                treffer[name] = sammler = new Sammler(name, imKatalog: false);
            }

            sammler.Kunden++;
            // Spellings are counted with ordinal comparison, so "Handel" and "handel" are counted
            // separately.
            sammler.Schreibweisen[name] = sammler.Schreibweisen.GetValueOrDefault(name) + 1;
        }

        // Im Katalog gilt dessen Schreibweise; sonst die auf den Kunden häufigste.
        return treffer.Values
            .Select(g => new KundengruppeEintrag(
                g.ImKatalog ? g.Name : g.Schreibweisen.OrderByDescending(s => s.Value).First().Key,
                g.Kunden,
                g.ImKatalog))
            .OrderBy(e => e.Name, Sortierung)
            .ToList();
    }

    /// <summary>Wie viele Kunden stehen in keiner Gruppe.</summary>
    public static int OhneGruppe(IEnumerable<KundengruppeZuordnung> kunden) =>
        (kunden ?? Array.Empty<KundengruppeZuordnung>()).Count(k => Bereinige(k?.Gruppe).Length == 0);

    /// <summary>Die Kunden einer Gruppe. Der Vergleich folgt der Regel (ohne Groß-/Kleinschreibung).</summary>
    public static IReadOnlyList<KundengruppeZuordnung> InGruppe(
        IEnumerable<KundengruppeZuordnung> kunden,
        string gruppe) =>
        (kunden ?? Array.Empty<KundengruppeZuordnung>())
            .Where(k => k is not null && Bereinige(k.Gruppe).Length > 0 && Gleich(k.Gruppe, gruppe))
            .ToList();

    /// <summary>
    /// Der Katalog gesäubert, sortiert und ohne Dublette.
    /// </summary>
    public static List<string> Katalog(IEnumerable<string> katalog)
    {
        // A case-insensitive duplicate is dropped, so the first spelling seen is the one kept.
        var puffer = new List<string>();
        foreach (var eintrag in katalog ?? Array.Empty<string>())
        {
            var name = Bereinige(eintrag);
            if (name.Length > 0 && !puffer.Any(n => Gleich(n, name)))
            {
                puffer.Add(name);
            }
        }

        puffer.Sort(Sortierung);
        return puffer;
    }

    /// <summary>
    /// The new name is appended last, so if the catalog already has it the existing spelling stays;
    /// a blank name is dropped.
    /// </summary>
    public static List<string> MitName(IEnumerable<string> katalog, string name) =>
        Katalog((katalog ?? Array.Empty<string>()).Append(name));

    /// <summary>
    /// The old name is removed before the new one is added, so a rename that only changes case
    /// keeps the new spelling.
    /// </summary>
    public static List<string> OhneName(IEnumerable<string> katalog, string name) =>
        Katalog((katalog ?? Array.Empty<string>()).Where(n => !Gleich(n, name)));

    /// <summary>Tauscht einen Eintrag gegen einen neuen.</summary>
    public static List<string> Umbenannt(IEnumerable<string> katalog, string alt, string neu) =>
        MitName(OhneName(katalog, alt), neu);

    /// <summary>
    /// Übernimmt Katalog und Standardgruppe aus dem Konfigurationssatz der Datenbank
    /// in das Ziel.
    /// </summary>
    public static void BehalteKatalog(AppConfig ziel, AppConfig datenbank)
    {
        if (ziel is null || datenbank is null || ReferenceEquals(ziel, datenbank))
        {
            return;
        }

        // The catalog is copied into a new list so the target does not share it; a null catalog
        // stays null.
        ziel.Kundengruppen = datenbank.Kundengruppen?.ToList();
        ziel.KundengruppeStandard = datenbank.KundengruppeStandard;
    }

    /// <summary>
    /// Hält eine gebundene Auswahlliste mit dem Soll-Bestand in derselben Reihenfolge, ohne
    /// die Liste zu leeren: Überzählige Einträge werden entfernt, vorhandene verschoben und
    /// fehlende eingefügt, sodass gültige Einträge und ihre Auswahlzustände erhalten bleiben.
    /// </summary>
    public static void Abgleichen(ObservableCollection<string> liste, IReadOnlyList<string> soll)
    {
        // Removal runs from the end so indices not yet visited stay valid.
        for (var i = liste.Count - 1; i >= 0; i--)
        {
            if (!soll.Contains(liste[i]))
            {
                liste.RemoveAt(i);
            }
        }

        for (var ziel = 0; ziel < soll.Count; ziel++)
        {
            // Comparison is ordinal, so an entry that differs only in case is moved or inserted,
            // not kept.
            if (ziel < liste.Count && string.Equals(liste[ziel], soll[ziel], StringComparison.Ordinal))
            {
                continue;
            }

            var enthalten = liste.IndexOf(soll[ziel]);
            if (enthalten >= 0)
            {
                liste.Move(enthalten, ziel);
            }
            else
            {
                liste.Insert(ziel, soll[ziel]);
            }
        }
    }

    private sealed class Sammler(string name, bool imKatalog)
    {
        public string Name { get; } = name;

        public bool ImKatalog { get; } = imKatalog;

        public int Kunden { get; set; }

        public Dictionary<string, int> Schreibweisen { get; } =
            new(StringComparer.Ordinal);
    }
}
