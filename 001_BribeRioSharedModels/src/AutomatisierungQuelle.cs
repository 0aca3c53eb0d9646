using System.Collections.Generic;

namespace BribeRio.SharedModels;

/// <summary>
/// Hängt Automatisierungen um, wenn ihr Quell-Dokument neu angelegt wurde.
///
/// **Warum gibt es diese Klasse?** Wird eine Vorlage gelöscht und neu
/// hochgeladen, entsteht ein neues <c>Dokument</c> – die alte ID
/// verschwindet, und mit ihr verlieren alle daran hängenden Automatisierungen
/// ihr Ziel. Eine rein optische Warnung reicht nicht: die Automatisierung muss
/// dauerhaft in der <c>Dokument_Automatisierung</c>-Tabelle auf die neue ID verweisen.
///
/// Die Klasse braucht keine Datenbankverbindung, damit sie in den Tests
/// ohne Supabase-Verbindung prüfbar bleibt.
/// </summary>
public static class AutomatisierungQuelle
{
    /// <summary>
    /// Setzt für alle Automatisierungen, die auf <paramref name="alteId"/>
    /// zeigen, den Verweis auf <paramref name="neueId"/>.
    ///
    /// Liefert die geänderten Datensätze – sie müssen anschließend dauerhaft
    /// gespeichert werden. Die Eingabe selbst wird verändert; die Rückgabe
    /// enthält genau diese Datensätze, ist also meist nach dem Aufruf nur noch
    /// zum Speichern da.
    /// </summary>
    public static List<DokumentAutomatisierung> Umhaengen(
        IEnumerable<DokumentAutomatisierung> alle,
        int alteId,
        int neueId)
    {
        var geaendert = new List<DokumentAutomatisierung>();
        // Non-positive IDs count as no valid reference, and equal IDs would change nothing; in
        // every such case an empty list comes back, never null, so the caller can save it
        // unconditionally.
        if (alle == null || alteId <= 0 || neueId <= 0 || alteId == neueId) return geaendert;

        foreach (var auto in alle)
        {
            // The null-conditional skips null entries: a null compares unequal to alteId and is
            // passed over instead of throwing.
            if (auto?.QuelleDokumentId != alteId) continue;
            // This mutates the passed-in object itself, so the caller's collection already carries
            // the new ID even if saving fails.
            auto.QuelleDokumentId = neueId;
            geaendert.Add(auto);
        }
        return geaendert;
    }
}
