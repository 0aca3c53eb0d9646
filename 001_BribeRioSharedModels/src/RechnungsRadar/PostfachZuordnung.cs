/*
 * Matches mail recipient addresses against address sets after trimming and lower-casing both
 * sides. Passt checks a chosen selection and IstZuzuordnen checks all known mailboxes, using the
 * same rule: a null or empty set accepts any mail, otherwise at least one recipient must be in the
 * set.
 */
namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>
/// Ordnet Mails über ihre Empfängeradressen einem Postfach zu. Adressen werden ohne
/// Rücksicht auf Gross-/Kleinschreibung verglichen.
/// </summary>
public static class PostfachZuordnung
{
    public static string Normalisiere(string? adresse) =>
        string.IsNullOrWhiteSpace(adresse) ? string.Empty : adresse.Trim().ToLowerInvariant();

    public static bool Passt(IEnumerable<string>? empfaengerAdressen, IReadOnlyCollection<string>? gewaehlt)
    {
        // With no selection every mail passes, even one with no recipients.
        if (gewaehlt is null || gewaehlt.Count == 0) return true;
        var ziel = Menge(gewaehlt);
        return empfaengerAdressen is not null && empfaengerAdressen.Any(a => ziel.Contains(Normalisiere(a)));
    }

    public static bool IstZuzuordnen(IEnumerable<string>? empfaengerAdressen, IReadOnlyCollection<string>? alleBekannten)
    {
        if (alleBekannten is null || alleBekannten.Count == 0) return true;
        var bekannt = Menge(alleBekannten);
        return empfaengerAdressen is not null && empfaengerAdressen.Any(a => bekannt.Contains(Normalisiere(a)));
    }

    private static HashSet<string> Menge(IEnumerable<string> werte)
    {
        var ergebnis = new HashSet<string>(StringComparer.Ordinal);
        foreach (var w in werte)
        {
            var n = Normalisiere(w);
            // Blank entries are left out, so a set made only of blanks matches no mail.
            if (n.Length > 0) ergebnis.Add(n);
        }
        return ergebnis;
    }
}
