/*
 * Decides whether a mailbox item belongs in a chosen recipient filter by comparing trimmed,
 * lower-cased addresses as ordinal strings. An empty selection lets every item through, and blank
 * addresses never match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>Gemeinsame Entscheidung, wann ein Postfach-Eingang in einem gewählten Filter erscheinen soll.</summary>
public static class PostfachZuordnung
{
    public static string Normalisiere(string? adresse) =>
        string.IsNullOrWhiteSpace(adresse) ? string.Empty : adresse.Trim().ToLowerInvariant();

    /// <summary>
    /// With no selection every item fits; otherwise at least one recipient must be in the
    /// normalized selection, and a null recipient list fails.
    /// </summary>
    public static bool Passt(IEnumerable<string?>? empfaengerAdressen,
        IReadOnlyCollection<string> gewaehlt) =>
        gewaehlt is not { Count: > 0 } || MengeVon(gewaehlt) is var ziel
            && (empfaengerAdressen?.Any(a => ziel.Contains(Normalisiere(a))) == true);

    /// <summary>
    /// Runs the same test against all known mailboxes; when none are known, every item can be
    /// assigned.
    /// </summary>
    public static bool IstZuzuordnen(IEnumerable<string?>? empfaengerAdressen,
        IReadOnlyCollection<string>? alleBekannten) =>
        alleBekannten is not { Count: > 0 }
        || empfaengerAdressen?.Any(a => MengeVon(alleBekannten!).Contains(Normalisiere(a))) == true;

    private static HashSet<string> MengeVon(IEnumerable<string> werte)
    {
        var menge = new HashSet<string>(StringComparer.Ordinal);
        foreach (var wert in werte)
        {
            var normalisiert = Normalisiere(wert);
            if (normalisiert.Length > 0)
                menge.Add(normalisiert);
        }
        return menge;
    }
}
