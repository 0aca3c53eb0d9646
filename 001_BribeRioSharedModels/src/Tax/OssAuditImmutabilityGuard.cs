using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Erzwingt, dass ein OSS-Revisionseintrag nach dem Schreiben hinzugefuegt,
/// nie geaendert und nie geloescht wird.
///
/// Warum eine eigene Pruefung neben dem Supabase-Alter-Verbot: das Verbot sitzt
/// dort, wo der Anbieter es durchsetzt. Diese Pruefung sitzt auf der
/// Domain-Serviceebene -- sie ist aus den Unit-Tests ohne Datenbank ausprobierbar,
/// und sie faengt einen Aufrufer ab, bevor der Anbieter die Zusage zurueckweist.
/// </summary>
public static class OssAuditImmutabilityGuard
{
    /// <summary>Nur ein noch nicht gespeicherter Eintrag darf geschrieben werden.</summary>
    public static void EnsureInsertOnly(OssAuditEintrag eintrag)
    {
        // A null entry is refused before any field is read.
        ArgumentNullException.ThrowIfNull(eintrag);
        // An Id other than zero means the entry was already stored, so writing it again would be
        // an update.
        if (eintrag.Id != 0)
            throw new InvalidOperationException(
                "Ein OSS-Revisionseintrag darf nicht geaendert werden. " +
                "Ein nachtraeglich korrigierbares Protokoll ist kein Protokoll (Auftrag §36). " +
                "Erfasse stattdessen einen neuen Eintrag.");
        // An unset timestamp is DateTime.MinValue, which would sort ahead of every real entry.
        if (eintrag.Zeitpunkt == default)
            throw new InvalidOperationException(
                "Ein OSS-Revisionseintrag ohne Zeitpunkt ist wertlos (Auftrag §36).");
        // Eintrag turns a null type into an empty string, so this check is what catches a missing
        // type.
        if (string.IsNullOrWhiteSpace(eintrag.EntitaetsTyp))
            throw new InvalidOperationException(
                "Ein OSS-Revisionseintrag ohne Entitaetstyp ist nicht zuordenbar (Auftrag §36).");
    }

    /// <summary>
    /// Loeschen kennt keine Ausnahme. Enthaelt der Aufruf auch nur einen
    /// Eintrag, wird er abgelehnt.
    /// </summary>
    public static void EnsureNoDelete(IEnumerable<OssAuditEintrag>? eintraege)
    {
        // A null set deletes nothing and passes.
        if (eintraege == null) return;
        // The first element is enough to refuse, and the rest of the sequence is never enumerated.
        foreach (var _ in eintraege)
        {
            // An empty sequence never reaches this throw and passes.
            throw new InvalidOperationException(
                "OSS-Revisionseintraege werden nicht geloescht (Auftrag §36 und §35).");
        }
    }
}
