using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Email;

/// <summary>
/// Fasst die Probleme beim Abruf eines Postfachs zu einem benannten Grund zusammen
/// und ordnet sie fuer die Anzeige.
/// </summary>
public static class PostfachAbrufProbleme
{
    /// <summary>
    /// Ein Grund je Konto: der Hinweis hat Vorrang, sonst gilt ein Ordnerfehler als Teilfehler.
    /// Ohne beides gibt es kein Problem (<c>null</c>).
    /// </summary>
    public static PostfachAbrufProblem? Aus(
        int kontoId,
        string? adresse,
        string? hinweis,
        string? ordnerFehler)
    {
        // Der Hinweis beschreibt Verbindungs- und Anmeldefehler; seine Art wird aus dem Text bestimmt.
        if (!string.IsNullOrWhiteSpace(hinweis))
            return new PostfachAbrufProblem
            {
                KontoId = kontoId,
                Adresse = (adresse ?? string.Empty).Trim(),
                Grund = hinweis!.Trim(),
                Art = PostfachAbrufGruende.ArtVon(hinweis)
            };

        // Ein Fehler in einzelnen Ordnern ist nur ein Teilfehler.
        if (!string.IsNullOrWhiteSpace(ordnerFehler))
            return new PostfachAbrufProblem
            {
                KontoId = kontoId,
                Adresse = (adresse ?? string.Empty).Trim(),
                Grund = ordnerFehler!.Trim(),
                Art = PostfachAbrufArt.Teilfehler
            };

        // Neither a notice nor a folder error means the account was fetched without problems;
        // callers must skip null rather than add it to the list.
        return null;
    }

    /// <summary>
    /// Ordnet die Probleme: selbst behebbare zuerst, dann gar nicht abgerufene,
    /// danach nach Adresse (ohne Beachtung der Gross-/Kleinschreibung).
    /// </summary>
    public static IReadOnlyList<PostfachAbrufProblem> Ordne(
        IEnumerable<PostfachAbrufProblem> probleme)
        => (probleme ?? Enumerable.Empty<PostfachAbrufProblem>())
            .Where(p => p != null)
            .OrderByDescending(p => p.SelbstBehebbar)
            .ThenByDescending(p => p.GarNichtAbgerufen)
            .ThenBy(p => p.Adresse, System.StringComparer.OrdinalIgnoreCase)
            .ToList();
}
