using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Wo eine <see cref="EuerFestschreibung"/> zu suchen ist.
/// </summary>
public static class EuerFeststellungsSuche
{
    /// <summary>
    /// Die Jahrschlüssel, unter denen eine Feststellung für diesen Stichtag stehen kann:
    /// das Jahr des Stichtags und das vorhergehende.
    /// </summary>
    public static IReadOnlyList<int> Jahresschluessel(DateTime bis) => new[] { bis.Year - 1, bis.Year };

    /// <summary>
    /// Aus den gefundenen Kandidaten der, der genau diesen Zeitraum erklärt.
    ///
    /// <c>LastOrDefault</c> auf einer nach <c>Id</c> aufsteigend sortierten Folge:
    /// eine Berichtigung gleichen Zeitraums erhält die größere <c>Id</c> als
    /// die erste Feststellung, und die maßgebliche ist demnach die spätere.
    /// </summary>
    public static EuerFestschreibung? MitPassendemZeitraum(IEnumerable<EuerFestschreibung> kandidaten, DateTime von, DateTime bis) =>
        (kandidaten ?? Enumerable.Empty<EuerFestschreibung>())
        .Where(f => f is not null
                    && f.ZeitraumVon.Date == von.Date
                    && f.ZeitraumBis.Date == bis.Date)
        .OrderBy(f => f.Id)
        .LastOrDefault();
}
