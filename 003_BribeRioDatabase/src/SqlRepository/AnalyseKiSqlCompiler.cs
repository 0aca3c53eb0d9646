using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using BribeRio.Database.Analyse.Ki;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Uebersetzt die validierte <see cref="AnalyseKiAbfrage"/> in parametrisiertes
/// T-SQL.
///
/// Sicherheitsinvarianten:
/// 1) Das Ergebnis ist ein reines SELECT auf die Tabelle der ausgewaehlten Ansicht.
/// 2) Nutzdaten kommen ausschliesslich als PARAMETER (@firma_id, @p0, @limit) - nie
///    String-Konkatenation von Werten.
/// 3) Feldausdruecke kommen NUR aus der schemafesten Definition der ausgewaehlten Ansicht,
///    nie aus Nutzereingabe.
/// 4) Mandantenfilter `firma_id = @firma_id` wird immer gesetzt.
/// 5) Das Zeilen-Limit (TOP) wird hier gesetzt.
///
/// Wertform: <b>parametrisiert</b>; Typisierung erfolgt strikt gegen <c>Feld.Typ</c>
/// (decimal/bool/DateTime/string statt freier SQL-Literale).
/// </summary>
public static class AnalyseKiSqlCompiler
{
    /// <summary>
    /// Kompiliert eine gepruefte und auf <paramref name="ansicht"/> gebundene Abfrage in
    /// parametrisiertes T-SQL.
    /// Wirft <see cref="InvalidOperationException"/> bei nicht erfuellten Invarianten.
    /// </summary>
    public static AnalyseKiSqlKompilat Kompiliere(AnalyseKiAbfrage abfrage, AnalyseKiAnsicht ansicht,
        int firmaId)
    {
        // ---- Mandanten-Parameter (auch hier nochmal erzwungen).
        if (firmaId <= 0)
        {
            // Zero and negative ids are rejected before any SQL is built, so the tenant filter
            // never binds a non-positive company id.
            throw new InvalidOperationException("Keine aktive Firma - Abfrage abgelehnt.");
        }

        // Parameter names must be unique per command; filter parameters are prefixed with their
        // filter index (@p0, @p1_von, @p2_0) so they cannot collide with each other or with
        // @firma_id and @limit.
        var parameter = new List<(string Name, object? Wert)>
        {
            ("@firma_id", firmaId),
            ("@limit", abfrage.Limit)
        };
        // The tenant condition is always the first WHERE term and every filter is joined with AND,
        // so no filter can widen the result beyond the active company.
        var where = new List<string> { "t.firma_id = @firma_id" };

        // ---- Filter: Feldname muss in der schemafesten Ansicht-Definition stecken, Wert
        //       muss zum Feldtyp passen.
        for (int i = 0; i < abfrage.Filter.Count; i++)
        {
            var f = abfrage.Filter[i];
            // Filters are checked in list order; the first unknown field aborts the whole
            // compilation with an exception.
            var feld = ansicht.Feld(f.Feld) ?? throw Ungueltig("Feld '" + f.Feld + "'");
            where.Add(FilterSql(f, feld, i, parameter));
        }

        // ---- SELECT-Spalten: nur Bedeutungsfelder der Ansicht; Aliase = Feldnamen ->
        //       Ergebnisspalten heissen aus SQL-Sicht genau wie die Felder der KI-Antwort.
        var sb = new StringBuilder("SELECT TOP (@limit)\n    ");
        var grp = abfrage.Gruppierung;
        if (grp != null)
        {
            // Aggregate aliases come from the request, so a closing bracket is doubled to stay
            // inside the bracketed identifier (e.g. "a]b" becomes [a]]b]). A null alias yields an
            // empty bracket pair.
            var teile = grp.Nach.Select(n => Ausdruck(ansicht, n) + " AS [" + n + "]")
                .Concat(grp.Aggregate.Select(a => AggregatSql(a, ansicht) + " AS [" + a.Als?.Replace("]", "]]") + "]"));
            sb.Append(string.Join(",\n    ", teile));
        }
        else
        {
            // Field names are used as aliases without escaping; Ausdruck throws for any name that
            // is not defined in the view, and that check runs before the alias is appended.
            sb.Append(string.Join(",\n    ", abfrage.Felder.Select(n => Ausdruck(ansicht, n) + " AS [" + n + "]")));
        }

        sb.Append($"\nFROM {ansicht.SqlTabelle} t");
        sb.Append("\nWHERE ").Append(string.Join(" AND ", where));

        // With grouping but an empty Nach list only aggregates are selected, and GROUP BY is left
        // out so SQL Server aggregates over all filtered rows.
        if (grp != null && grp.Nach.Count > 0)
        {
            // GROUP BY repeats the column expressions instead of the aliases because T-SQL cannot
            // resolve SELECT aliases in GROUP BY.
            sb.Append("\nGROUP BY ").Append(string.Join(", ", grp.Nach.Select(n => Ausdruck(ansicht, n))));
        }

        // ---- ORDER BY: nur Bedeutungsfelder oder Aggregat-Aliase.
        if (abfrage.Sortierung.Count > 0)
        {
            var ohne = abfrage.Sortierung.Select(s =>
            {
                // Any direction other than exactly "absteigend" sorts ascending.
                var richtung = s.Richtung == "absteigend" ? "DESC" : "ASC";
                // A sort key that matches an aggregate alias (case-insensitive) must be ordered by
                // the alias, because the aggregate has no column expression in the view; every
                // other key is resolved through the view and throws if unknown.
                var istAggregat = grp != null &&
                    grp.Aggregate.Any(a => string.Equals(a.Als, s.Feld, StringComparison.OrdinalIgnoreCase));
                return istAggregat
                    ? "[" + s.Feld?.Replace("]", "]]") + "] " + richtung // Alias
                    : Ausdruck(ansicht, s.Feld) + " " + richtung;
            });
            sb.Append("\nORDER BY ").Append(string.Join(", ", ohne));
        }

        sb.Append(';');

        return new AnalyseKiSqlKompilat { Sql = sb.ToString(), Parameter = parameter };
    }

    /// <summary>
    /// Spaltenausdruck aus der Ansicht-Definition (nie aus Nutzerinput).
    /// </summary>
    private static string Ausdruck(AnalyseKiAnsicht ansicht, string feldName)
    {
        var f = ansicht.Feld(feldName) ?? throw Ungueltig("Feld '" + feldName + "'");
        return f.SqlAusdruck;
    }

    /// <summary>Aggregatfunktion auf ein Bedeutungsfeld bzw. Zeilenanzahl.</summary>
    private static string AggregatSql(AnalyseKiAggregat a, AnalyseKiAnsicht ansicht)
    {
        return a.Fn switch
        {
            "anzahl" => "COUNT(*)",
            "summe" => "SUM(" + Ausdruck(ansicht, a.Feld) + ")",
            "mittelwert" => "AVG(" + Ausdruck(ansicht, a.Feld) + ")",
            "min" => "MIN(" + Ausdruck(ansicht, a.Feld) + ")",
            "max" => "MAX(" + Ausdruck(ansicht, a.Feld) + ")",
            _ => throw Ungueltig("Aggregat '" + a.Fn + "'")
        };
    }

    /// <summary>Filter in einen parametrisierten WHERE-Auszug mit typisiertem Parameter.</summary>
    private static string FilterSql(AnalyseKiFilter f, AnalyseKiFeld feld, int index,
        List<(string Name, object? Wert)> parameter)
    {
        var ausdruck = feld.SqlAusdruck;

        if (f.Op == "zeitraum")
        {
            // Both bounds are inclusive (>= and <=).
            if (!f.Von.HasValue || !f.Bis.HasValue)
            {
                throw Ungueltig("zeitraum ohne Von/Bis (Validator zuerst)");
            }
            // A date range uses two parameters, e.g. filter index 2 binds @p2_von and @p2_bis.
            parameter.Add(($"@p{index}_von", f.Von.Value));
            parameter.Add(($"@p{index}_bis", f.Bis.Value));
            return $"{ausdruck} >= @p{index}_von AND {ausdruck} <= @p{index}_bis";
        }

        if (f.Op == "in")
        {
            // Every list element is typed against the field separately, e.g. filter 1 with three
            // values binds @p1_0, @p1_1 and @p1_2.
            var liste = WertListe(f.Wert);
            // An empty IN list would be invalid T-SQL, so it is rejected here.
            if (liste.Count == 0)
            {
                throw Ungueltig("'in' braucht eine nicht-leere Werteliste");
            }
            var namen = new List<string>();
            for (int i = 0; i < liste.Count; i++)
            {
                var p = $"@p{index}_{i}";
                parameter.Add((p, TypisierterWert(liste[i], feld)));
                namen.Add(p);
            }
            return ausdruck + " IN (" + string.Join(", ", namen) + ")";
        }

        if (f.Op == "enthaelt" || f.Op == "beginnt_mit")
        {
            // LIKE-Sonderzeichen werden escaped.
            if (TypisierterWert(f.Wert, feld) is not string inStr)
            {
                throw Ungueltig("'" + f.Op + "' braucht einen Textwert");
            }
            // The backslash is escaped first so the backslashes added for % and _ are not doubled
            // again. Example: "10%_x" becomes "10\%\_x", and with enthaelt it is bound as
            // "%10\%\_x%".
            var escaped = inStr.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
            parameter.Add((
                $"@p{index}",
                f.Op == "enthaelt" ? "%" + escaped + "%" : escaped + "%"
            ));
            // The ESCAPE character must match the backslash used above. The collation makes the
            // match case-insensitive whatever the column collation is.
            return $"{ausdruck} COLLATE Latin1_General_CI_AS LIKE @p{index} ESCAPE '\\'";
        }

        // Every operator other than the special ones above is inserted verbatim as SQL text; only
        // "!=" is translated to "<>".
        var sqlOp = f.Op == "!=" ? "<>" : f.Op;
        parameter.Add(($"@p{index}", TypisierterWert(f.Wert, feld)));
        return $"{ausdruck} {sqlOp} @p{index}";
    }

    /// <summary>JsonElement-Array der 'in'-Werteliste als echte Liste (leer wenn kein Array).</summary>
    private static List<object?> WertListe(object? wert)
    {
        // Anything that is neither a JSON array nor an object sequence becomes an empty list,
        // which the 'in' branch then rejects.
        return wert switch
        {
            JsonElement el when el.ValueKind == JsonValueKind.Array => el.EnumerateArray().Cast<object?>().ToList(),
            IEnumerable<object?> seq => seq.ToList(),
            _ => new List<object?>()
        };
    }

    /// <summary>
    /// Der reine Wert wird typisiert - nie anderer SQL-Code interpoliert. Passt ein JSON-Wert
    /// nicht zum Feldtyp, schlaegt der Compiler VOR dem Parameter-Bind fehl (keine automatische
    /// Zahlenkonvertierung eines Textfelds).
    /// </summary>
    private static object? TypisierterWert(object? wert, AnalyseKiFeld feld)
    {
        if (wert is JsonElement el)
        {
            return feld.Typ switch
            {
                AnalyseKiFeldTyp.Zahl when el.ValueKind == JsonValueKind.Number => el.GetDecimal(),
                AnalyseKiFeldTyp.JaNein when el.ValueKind == JsonValueKind.True ||
                                             el.ValueKind == JsonValueKind.False => el.GetBoolean(),
                AnalyseKiFeldTyp.Datum when el.ValueKind == JsonValueKind.String &&
                                             DateTime.TryParse(el.GetString(), out var dt) => dt,
                AnalyseKiFeldTyp.Text when el.ValueKind == JsonValueKind.String => el.GetString(),
                _ => throw Ungueltig($"Wert '{el.GetRawText()}' passt nicht zu Feldtyp {feld.Typ} " +
                                     $"('{feld.Name}')")
            };
        }

        // Andere Werte werden durchgereicht; Text fuer Datumsfelder wird zu DateTime.
        return wert switch
        {
            null => throw Ungueltig("Filterwert fuer '" + feld.Name + "' fehlt"),
            string s when feld.Typ == AnalyseKiFeldTyp.Datum && DateTime.TryParse(s, out var dt2) => dt2,
            _ => wert
        };
    }

    private static InvalidOperationException Ungueltig(string was)
        => new InvalidOperationException("Ungueltige Abfrage: " + was + ".");
}
