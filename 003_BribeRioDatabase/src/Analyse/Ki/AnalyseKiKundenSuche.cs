/*
 * Carries the results of a customer search as ranked candidates and resolves free-text
 * document-type input against the DokumentArt enum. Lookup goes through staged matching, from
 * exact to loose, and then returns the spellings a caller can search with.
 */
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.EnumExtensions;

namespace BribeRio.Database.Analyse.Ki;

public sealed record AnalyseKiKundenKandidat(
    int KundeId,
    string Anzeigename,
    string KundenNr,
    string Ort,
    AnalyseKiKundenMatchArt MatchArt,
    string? Erstellt = null);

public sealed record AnalyseKiKundenSuchErgebnis(
    AnalyseKiKundenMatchArt MatchArt,
    IReadOnlyList<AnalyseKiKundenKandidat> Kandidaten,
    bool AuswahlErforderlich,
    bool HatWeitereTreffer);

public static class AnalyseKiBelegartVokabular
{
    /// <summary>
    /// Built once, when the type is first used, from the descriptions of all DokumentArt values.
    /// </summary>
    public static IReadOnlyList<string> Alle { get; } = Enum.GetValues<DokumentArt>()
        .Select(a => a.GetDescription())
        .ToArray();

    /// <summary>
    /// Returns null for blank or unresolvable input; otherwise the description, plus the enum name
    /// when the two differ ordinally.
    /// </summary>
    public static IReadOnlyList<string>? Schreibweisen(string eingabe)
    {
        if (string.IsNullOrWhiteSpace(eingabe))
            return null;

        var belegart = Finde(eingabe.Trim());
        if (belegart is null)
            return null;

        var anzeigetext = belegart.Value.GetDescription();
        var enumName = belegart.Value.ToString();
        return string.Equals(anzeigetext, enumName, StringComparison.Ordinal)
            ? [anzeigetext]
            : [anzeigetext, enumName];
    }

    /// <summary>
    /// Stages run in order: description, enum name, normalized equality, then unique normalized
    /// prefix. An earlier hit wins even if a later stage would match another value.
    /// </summary>
    private static DokumentArt? Finde(string gesucht)
    {
        var alle = Enum.GetValues<DokumentArt>();

        foreach (var art in alle)
            if (string.Equals(art.GetDescription(), gesucht, StringComparison.OrdinalIgnoreCase))
                return art;

        foreach (var art in alle)
            if (string.Equals(art.ToString(), gesucht, StringComparison.OrdinalIgnoreCase))
                return art;

        var norm = Normalisiere(gesucht);
        // Input made only of separators normalizes to empty, and an empty string would be a prefix
        // of every name.
        if (norm.Length == 0)
            return null;

        foreach (var art in alle)
            if (Normalisiere(art.GetDescription()) == norm || Normalisiere(art.ToString()) == norm)
                return art;

        var vorne = alle
            .Where(a => Normalisiere(a.GetDescription()).StartsWith(norm, StringComparison.Ordinal)
                || Normalisiere(a.ToString()).StartsWith(norm, StringComparison.Ordinal))
            .Distinct()
            .ToList();

        // A prefix matching several types is ambiguous and yields null, not a guess.
        return vorne.Count == 1 ? vorne[0] : null;
    }

    /// <summary>
    /// Drops spaces, hyphens, dots and underscores, then lowercases, so "Auftrags-Best." becomes
    /// "auftragsbest".
    /// </summary>
    private static string Normalisiere(string s) => new string(
        s.Where(c => c is not (' ' or '-' or '.' or '_')).ToArray()).ToLowerInvariant();
}
