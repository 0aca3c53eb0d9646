/*
 * Merges copies of the same change reported by different sources. Entries are sorted newest first,
 * repeated Schluessel values are dropped, and the rest are grouped by target kind, trimmed target
 * id, Art and person key. A new entry merges into a kept one with the same key when its source
 * differs, is not already in AuchIn and its timestamp is within the window. The richer of the two
 * is kept, its blank fields are filled from the other, and the other's source is added to AuchIn.
 * Entries without a target are never merged.
 */
namespace BribeRio.SharedModels.Aenderungen;

/// <summary>
/// Zusammenführung derselben Änderung aus mehreren Quellen.
/// </summary>
public static class AenderungsZusammenfuehrung
{
    /// <summary>
    /// Toleranz für die Zusammenführung: so weit dürfen die Zeitstempel derselben Änderung auseinanderliegen.
    /// </summary>
    public static readonly TimeSpan Fenster = TimeSpan.FromMinutes(2);

    public static IReadOnlyList<Aenderung> Zusammenfuehren(
        IEnumerable<Aenderung> alle, TimeSpan? fenster = null)
    {
        // The window defaults to two minutes and is compared in ticks.
        var grenze = (fenster ?? Fenster).Ticks;

        // The ordinal tie-break on Schluessel makes the order, and so the merge result, the same
        // on every run.
        var sortiert = alle
            .Where(a => a is not null)
            .OrderByDescending(a => a.ZeitpunktUtc)
            .ThenBy(a => a.Schluessel, StringComparer.Ordinal)
            .ToList();

        var ergebnis = new List<Aenderung>(sortiert.Count);

        // Für den Schnelllauf: Vergleichsschlüssel → Positionen in ergebnis (absteigend nach Zeit).
        var gruppen = new Dictionary<string, List<int>>(StringComparer.Ordinal);

        // Dieselbe Kennung nur einmal, auch wenn die Liste sie doppelt führt.
        var gesehen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var neu in sortiert)
        {
            // An empty Schluessel is never treated as a repeat.
            if (neu.Schluessel.Length > 0 && !gesehen.Add(neu.Schluessel)) continue;

            var vgl = Vergleichsschluessel(neu);
            if (vgl is null) { ergebnis.Add(neu); continue; }

            if (!gruppen.TryGetValue(vgl, out var positionen))
                gruppen[vgl] = positionen = new List<int>();

            // Gleiche Quelle ergibt keinen Treffer per AuchIn - die Änderung steht schon mit dieser Quelle.
            var idx = positionen.FirstOrDefault(i =>
            {
                // The first matching position wins, and it always holds the current merged entry.
                // Example: a Logger entry kept at 10:03 and a LiveSyncer entry at 10:01:30 are 90
                // s apart, so they merge; a third source at 09:59 is 4 min from 10:03 and starts a
                // new entry.
                var vorhanden = ergebnis[i];
                return vorhanden.Quelle != neu.Quelle
                    && !vorhanden.AuchIn.Contains(neu.Quelle)
                    && Math.Abs((vorhanden.ZeitpunktUtc - neu.ZeitpunktUtc).Ticks) <= grenze;
            }, -1);

            if (idx >= 0)
            {
                // Replacing the entry in place keeps every stored index in positionen valid.
                ergebnis[idx] = Vereine(ergebnis[idx], neu);
            }
            else
            {
                // The index is recorded before Add, so it points at the new entry.
                positionen.Add(ergebnis.Count);
                ergebnis.Add(neu);
            }
        }

        // Sorted again because a merged entry can carry the other copy's timestamp.
        return ergebnis
            .OrderByDescending(a => a.ZeitpunktUtc)
            .ThenBy(a => a.Schluessel, StringComparer.Ordinal)
            .ToList();
    }

    private static string? Vergleichsschluessel(Aenderung a)
    {
        if (!a.Ziel.Vorhanden) return null;
        return string.Join("|",
            a.Ziel.Art,
            a.Ziel.Id.Trim(),
            a.Art,
            AenderungsPersonen.Schluessel(a));
    }

    private static Aenderung Vereine(Aenderung vorhanden, Aenderung dazu)
    {
        // On equal content the source with higher priority is kept, and on a full tie the existing
        // entry is kept.
        var (reich, arm) = Reicher(vorhanden, dazu) ? (vorhanden, dazu) : (dazu, vorhanden);

        var auchIn = vorhanden.AuchIn
            .Concat(dazu.AuchIn)
            .Append(arm.Quelle)
            .Where(q => q != reich.Quelle)
            .Distinct()
            .ToList();

        // Felder, time, source and Art stay with the richer entry; only blank text fields and
        // missing ids are taken from the other.
        return reich with
        {
            Wer           = Erstes(reich.Wer, arm.Wer),
            BenutzerId    = reich.BenutzerId ?? arm.BenutzerId,
            MitarbeiterId = reich.MitarbeiterId ?? arm.MitarbeiterId,
            DatensatzArt  = Erstes(reich.DatensatzArt, arm.DatensatzArt),
            DatensatzName = Erstes(reich.DatensatzName, arm.DatensatzName),
            Kontext       = Erstes(reich.Kontext, arm.Kontext),
            Text          = Erstes(reich.Text, arm.Text),
            Herkunft      = Erstes(reich.Herkunft, arm.Herkunft),
            AuchIn        = auchIn,
        };
    }

    private static bool Reicher(Aenderung a, Aenderung b)
    {
        var inhaltA = Inhalt(a);
        var inhaltB = Inhalt(b);
        return inhaltA != inhaltB
            ? inhaltA > inhaltB
            : Vorrang(a.Quelle) >= Vorrang(b.Quelle);
    }

    /// <summary>
    /// Fields outweigh text and context together: Felder plus Kontext scores 5, while Text plus
    /// Kontext scores 3.
    /// </summary>
    private static int Inhalt(Aenderung a)
        => (a.Felder.Count > 0 ? 4 : 0)
         + (a.Text.Length > 0 ? 2 : 0)
         + (a.Kontext.Length > 0 ? 1 : 0);

    /// <summary>
    /// Sources other than these two rank highest, with LiveSyncer above Logger.
    /// </summary>
    private static int Vorrang(AenderungsQuelle quelle) => quelle switch
    {
        AenderungsQuelle.LiveSyncer                => 1,
        AenderungsQuelle.Logger                    => 0,
        _                                          => 2,
    };

    private static string Erstes(string a, string b)
        => !string.IsNullOrWhiteSpace(a) ? a : (b ?? "");
}
