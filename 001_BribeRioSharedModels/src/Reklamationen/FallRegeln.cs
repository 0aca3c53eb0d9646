using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Reklamationen;

/// <summary>
/// Geschäftsregeln der Fälle, ohne Datenbank und ohne Uhr: gleiche Eingaben, gleiches Ergebnis.
///
/// Eine Frist zählt nur, solange der Fall noch nicht beendet ist; ein abgeschlossener
/// Vorgang meldet sich nicht mehr mit Überfälligkeit.
/// </summary>
public static class FallRegeln
{
    /// <summary>
    /// Ob der Fall noch bearbeitet wird – alles außer Abschluss und Stornierung.
    /// Entwurf zählt mit: der hat zwar noch keine Nummer, ist aber nicht abgeschlossen.
    /// </summary>
    public static bool IstOffen(Reklamation? fall)
    {
        // Null is never open; the draft state counts as open.
        return fall is not null && !fall.IstBeendet;
    }

    /// <summary>
    /// Collects the case deadline, the follow-up date and the promised dates of contacts. Runs
    /// lazily; a null case yields nothing.
    /// </summary>
    private static IEnumerable<DateTime> OffeneFristen(
        Reklamation? fall, IEnumerable<ReklamationKontakt>? kontakte)
    {
        if (fall is null)
        {
            yield break;
        }

        if (fall.FaelligAmUtc is { } faellig)
        {
            yield return faellig;
        }
        if (fall.WiedervorlageAmUtc is { } wieder)
        {
            yield return wieder;
        }
        // Null contacts count as none, and null entries are skipped.
        foreach (var k in kontakte ?? [])
        {
            if (k is null)
            {
                continue;
            }
            // A promise date only counts while that promise is still open.
            if (k.ZusageBisUtc is { } zusage && k.HatOffeneZusage)
            {
                yield return zusage;
            }
        }
    }

    /// <summary>
    /// Die früheste offene Frist des Falls; ohne eine auch null.
    /// </summary>
    public static DateTime? NaechsteFrist(Reklamation? fall, IEnumerable<ReklamationKontakt>? kontakte)
    {
        var offene = OffeneFristen(fall, kontakte).ToList();
        // Min would throw on an empty list, hence the count check first.
        return offene.Count == 0 ? null : offene.Min();
    }

    /// <summary>
    /// Ob der Fall offen ist und seine früheste offene Frist vor dem angegebenen Zeitpunkt liegt.
    /// </summary>
    public static bool IstUeberfaellig(
        Reklamation? fall, IEnumerable<ReklamationKontakt>? kontakte, DateTime jetztUtc)
    {
        // A closed case is never overdue, even with past dates.
        if (!IstOffen(fall))
        {
            return false;
        }
        var frist = NaechsteFrist(fall, kontakte);
        // Strictly earlier: a deadline equal to now is not yet overdue.
        return frist is not null && frist.Value < jetztUtc;
    }

    /// <summary>
    /// Tage seit dem letzten Kontakt; ohne Kontakt null.
    /// </summary>
    public static int? TageOhneKontakt(IEnumerable<ReklamationKontakt>? kontakte, DateTime jetztUtc)
    {
        var letzte = (kontakte ?? [])
            .Where(k => k is not null)
            .Select(k => k.KontaktAmUtc)
            .ToList();
        if (letzte.Count == 0)
        {
            return null;
        }
        // Partial days are dropped: 1.9 days gives 1. A contact later than now gives 0, not a
        // negative count.
        var tage = (int)Math.Floor((jetztUtc - letzte.Max()).TotalDays);
        return tage < 0 ? 0 : tage;
    }

    /// <summary>
    /// Die einzeilige Zusammenfassung für Berichtkopf und Listenkarte.
    /// </summary>
    public static string Zusammenfassung(Reklamation? fall, IEnumerable<ReklamationKontakt>? kontakte, DateTime jetztUtc)
    {
        if (fall is null)
        {
            return string.Empty;
        }
        var teile = new List<string>();
        // A case without a number (such as a draft) starts directly with its status.
        if (!string.IsNullOrWhiteSpace(fall.ReklamationsNr))
        {
            teile.Add(fall.ReklamationsNr);
        }
        teile.Add(EnumHelper.GetDescriptionFromValue<ReklamationStatus>(fall.Status));
        var frist = NaechsteFrist(fall, kontakte);
        // The deadline is only shown for open cases, in line with IstUeberfaellig.
        if (frist is not null && IstOffen(fall))
        {
            // The date is shown in local time; ToLocalTime treats an Unspecified value as UTC.
            teile.Add(frist.Value < jetztUtc ? $"überfällig seit {frist.Value.ToLocalTime():dd.MM.yyyy}"
                                             : $"Frist {frist.Value.ToLocalTime():dd.MM.yyyy}");
        }
        return string.Join(" · ", teile);
    }
}
