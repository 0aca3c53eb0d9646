using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels;

/// <summary>
/// Bündelt die einzeln protokollierten Klicks "Überspringen" zu einer
/// sprechenden Zeile im Verlauf.
///
/// Hintergrund, warum nicht einfach in der Oberfläche zusammengefasst wird:
/// - Jeder Klick wird einzeln protokolliert – Übersprungene belegen den Termin
///   und erscheinen trotzdem nicht als fällig.
/// - Die Oberfläche sortiert im Datagrid jede Spalte für sich. Zusammengefasst
///   wird daher hier, nachdem nach Automatisierung gruppiert und nach Zeit
///   sortiert wurde – so bleiben die Klicks nebeneinander.
///
/// Gezählt wird nur das Überspringen: Fertigstellen und Stornieren sind je ein
/// bewusster Akt und stehen für sich.
///
/// Diese Klasse liegt hier ohne jede Bibliotheksabhängigkeit, damit die Logik
/// ohne Supabase prüfbar bleibt.
/// </summary>
public static class AutomatisierungVerlauf
{
    /// <summary>
    /// Klicks auf "Überspringen", die höchstens diese Zeitspanne auseinanderliegen,
    /// gehören zu einem Block.
    ///
    /// Überspringt der Benutzer einen Block am Stück, liegen die Klicks nur
    /// Sekunden auseinander – eng genug, um zusammengezählt zu werden.
    /// Streicht er zwei Wochen später aus gleichem Grund noch einmal, ist das ein
    /// anderer Entschluss und gehört in eine neue Zeile.
    ///
    /// Zwei Minuten sind nicht gemessen: nicht so eng, dass ein gemächlich
    /// weggeklickter Block aufspaltet, und noch deutlich unter jedem Abstand
    /// zwischen zwei Entschlüssen.
    /// </summary>
    public static readonly TimeSpan Sammelfenster = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Bündelt die Verlaufszeilen je Automatisierung. Die Eingabe wird nicht
    /// verändert; ihre Reihenfolge spielt keine Rolle, gruppiert und sortiert
    /// wird hier.
    /// </summary>
    public static List<IReadOnlyList<DokumentAutomatisierungLauf>> Buendeln(
        IEnumerable<DokumentAutomatisierungLauf>? laeufe)
    {
        var gruppen = new List<List<DokumentAutomatisierungLauf>>();
        if (laeufe == null) return new List<IReadOnlyList<DokumentAutomatisierungLauf>>();

        // Die Zeilen können in beliebiger Reihenfolge ankommen. Deshalb je
        // Automatisierung nach Fälligkeit und Erledigung sortieren, sonst
        // bricht das Zusammenlegen an einer zufälligen Grenze.
        foreach (var automatisierung in laeufe.GroupBy(l => l.AutomatisierungId))
        {
            List<DokumentAutomatisierungLauf>? aktuell = null;
            // ErledigtAm as tie-breaker keeps several rows with the same due date in click order,
            // so GehoertDazu sees the true predecessor.
            foreach (var lauf in automatisierung.OrderBy(l => l.FaelligAm).ThenBy(l => l.ErledigtAm))
            {
                // Compared only with the block's last row, not its first: a chain of clicks each
                // under two minutes apart stays one block even if it lasts longer overall.
                if (aktuell != null && GehoertDazu(aktuell[aktuell.Count - 1], lauf))
                {
                    aktuell.Add(lauf);
                    continue;
                }
                // Every row that does not fit opens its own block, so a completed or cancelled row
                // always stands alone as a single-element block.
                aktuell = new List<DokumentAutomatisierungLauf> { lauf };
                gruppen.Add(aktuell);
            }
        }

        // Jüngster Block zuerst, gemessen an seiner letzten Zeile.
        return gruppen
            .OrderByDescending(b => b[b.Count - 1].FaelligAm)
            .ThenByDescending(b => b[b.Count - 1].ErledigtAm)
            .Select(b => (IReadOnlyList<DokumentAutomatisierungLauf>)b)
            .ToList();
    }

    /// <summary>
    /// Gehört <paramref name="lauf"/> (die chronologisch spätere Zeile) noch
    /// zum Block von <paramref name="vorher"/>?
    ///
    /// Drei Bedingungen, und keine ist entbehrlich:
    /// - beide Zeilen sind Überspringen zugeordnet. Ein anderer Entschluss beendet den Block.
    /// - derselbe Benutzer. Wer etwas anderes aufräumt, gehört nicht mit dazu.
    /// - kleiner Abstand. Ohne ihn fielen alle Überspringen eines Benutzers
    ///   in einen einzigen Block.
    /// </summary>
    private static bool GehoertDazu(DokumentAutomatisierungLauf vorher, DokumentAutomatisierungLauf lauf)
    {
        // Both sides are checked because vorher is the block's last row; a preceding completion
        // must not pull the next skip into its block.
        if (vorher.StatusEnum != AutomatisierungLaufStatus.Uebersprungen) return false;
        if (lauf.StatusEnum != AutomatisierungLaufStatus.Uebersprungen) return false;
        // OrdinalIgnoreCase treats "Meier" and "meier" as the same user; two null values count as
        // equal and would join.
        if (!string.Equals(vorher.ErledigtVon, lauf.ErledigtVon,
                StringComparison.OrdinalIgnoreCase)) return false;

        // Duration() makes the gap unsigned; since rows are sorted by FaelligAm, ErledigtAm can
        // still run backwards. Example: 10:00:00 and 10:02:00 are exactly two minutes apart and
        // still belong together.
        return (lauf.ErledigtAm - vorher.ErledigtAm).Duration() <= Sammelfenster;
    }
}
