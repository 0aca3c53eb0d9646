/*
 * Checks an AI-generated SQL text with the T-SQL 160 parser and returns either a rewritten,
 * row-limited SELECT or a list of reasons for rejecting it. Pruefe runs its checks in a fixed
 * order: parse errors, exactly one statement, a SelectStatement without INTO, a token scan for
 * comments and blocked keywords, SperrVisitor over the expression tree, and ObjektVisitor over
 * table references. Any failed check returns at once through Abgelehnt. Only after every check
 * passes does Pruefe change the parsed tree to add or clamp TOP/FETCH. The returned SQL is
 * produced from that tree by the script generator, not taken from the input string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Ergebnis der Pruefung einer KI-SQL-Antwort durch <see cref="AnalyseKiSqlGate"/>.
/// </summary>
public sealed class AnalyseKiSqlGateErgebnis
{
    /// <summary>
    /// True only on the success path of Pruefe; rejections leave FinalesSql null and put their
    /// reasons in Fehler.
    /// </summary>
    public bool Ok { get; init; }
    public IReadOnlyList<string> Fehler { get; init; } = System.Array.Empty<string>();
    public string? FinalesSql { get; init; }

    /// <summary>Kein TOP bzw. kein FETCH zum OFFSET war angegeben - das Standardlimit wurde eingesetzt.</summary>
    public bool TopInjiziert { get; init; }

    /// <summary>Der verlangte TOP- bzw. FETCH-Wert ueberschritt das Hartlimit
    /// (5000) und wurde geklemmt (z.B. TOP 99999 -> max. 5000 Zeilen).</summary>
    public bool TopGeklemmt { get; init; }
}

/// <summary>
/// Gate fuer die KI-Text-zu-SQL-Antwort. Geprueft wird mit dem T-SQL-Parser:
/// genau EIN Statement, nur SELECT, keine Kommentare/Variablen/Hints/INTO, alle Objekte
/// ausschliesslich als explizites ki.*, alle Funktionen von einer Whitelist. Danach wird
/// das Zeilenlimit (TOP) gesetzt bzw. geklemmt.
/// </summary>
public static class AnalyseKiSqlGate
{
    /// <summary>TOP, falls keiner angegeben ist.</summary>
    public const int StandardTop = 500;

    /// <summary>Hartes Maximum der Zeilenzahl - auch wenn der KI-Text TOP 100000 verlangt.</summary>
    public const int HartesMaxZeilen = 5_000;

    /// <summary>
    /// Compared case-insensitively with the text of each token other than string literals and
    /// quoted identifiers. An unquoted identifier spelled like one of these words is therefore
    /// rejected as well.
    /// </summary>
    private static readonly HashSet<string> GesperrteTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "DELETE", "INSERT", "UPDATE", "DROP", "TRUNCATE", "ALTER", "CREATE", "GRANT",
        "REVOKE", "DENY", "EXEC", "EXECUTE", "MERGE", "DBCC", "BACKUP", "RESTORE",
        "SHUTDOWN", "KILL", "BULK", "OPENROWSET", "OPENDATASOURCE", "OPENQUERY", "OPENXML",
        "WAITFOR", "REVERT", "GO"
    };

    /// <summary>
    /// Compared case-insensitively with FunctionCall.FunctionName in SperrVisitor; a function call
    /// whose name is not in this set makes the query fail.
    /// </summary>
    private static readonly HashSet<string> ErlaubteFunktionen = new(StringComparer.OrdinalIgnoreCase)
    {
        "SUM", "COUNT", "COUNT_BIG", "AVG", "MIN", "MAX", "STRING_AGG",
        "ROW_NUMBER", "RANK", "DENSE_RANK", "NTILE", "LAG", "LEAD", "FIRST_VALUE", "LAST_VALUE",
        "DATEADD", "DATEDIFF", "GETDATE", "SYSDATETIME", "EOMONTH", "YEAR", "MONTH", "DAY",
        "DATEPART", "DATENAME", "DATEFROMPARTS", "DATETRUNC",
        "UPPER", "LOWER", "LEN", "LTRIM", "RTRIM", "TRIM", "SUBSTRING",
        "CONCAT", "CONCAT_WS", "REPLACE", "FORMAT", "CHARINDEX", "STR", "STUFF",
        "ROUND", "ABS", "CEILING", "FLOOR", "ISNULL", "IIF", "CHOOSE", "SIGN", "POWER", "SQRT"
    };

    /// <summary>
    /// erlaubteAnsichten holds view names without the ki schema prefix; ObjektVisitor matches them
    /// case-insensitively.
    /// </summary>
    public static AnalyseKiSqlGateErgebnis Pruefe(string? sql, IReadOnlyCollection<string> erlaubteAnsichten)
    {
        // Null, empty and whitespace-only input is rejected before the parser is created.
        if (string.IsNullOrWhiteSpace(sql))
        {
            return Abgelehnt("Leere SQL-Abfrage.");
        }

        // With initialQuotedIdentifiers true, double-quoted text parses as identifiers, which
        // PruefeTokens then skips like bracketed names.
        var parser = new TSql160Parser(initialQuotedIdentifiers: true);
        TSqlFragment fragment;
        IList<ParseError> parseFehler;
        using (var reader = new StringReader(sql))
        {
            fragment = parser.Parse(reader, out parseFehler);
        }

        // Only the first three parse errors are reported, each with its line, so the message stays
        // short.
        if (parseFehler.Count > 0)
        {
            return Abgelehnt("Syntax-Fehler: " + string.Join("; ",
                parseFehler.Take(3).Select(p => $"Zeile {p.Line}: {p.Message}")));
        }

        if (fragment is not TSqlScript script)
        {
            return Abgelehnt("Kein auswertbares SQL-Skript.");
        }

        // Statements from all batches are counted together, so two statements separated by GO
        // count as two, and an input with no statement is rejected as well.
        var batches = script.Batches.SelectMany(b => b.Statements).ToList();
        if (batches.Count != 1)
        {
            return Abgelehnt($"Es ist genau ein Statement erlaubt (gefunden: {batches.Count}).");
        }

        if (batches[0] is not SelectStatement select)
        {
            return Abgelehnt("Nur SELECT-Abfragen sind erlaubt.");
        }

        if (select.Into != null)
        {
            return Abgelehnt("SELECT ... INTO ist nicht erlaubt.");
        }

        // -- Token-Pruefung: gesperrte Schluesselwoerter und Kommentare.
        var tokenPruefung = PruefeTokens(script);
        // The scan covers the whole script token stream, which catches comments even though the
        // parsed tree no longer contains them.
        if (tokenPruefung != null)
        {
            return Abgelehnt(tokenPruefung);
        }

        // -- Statische Pruefung auf den gesamten Ausdrucksbaum.
        var visitor = new SperrVisitor();
        // The visitor walks the whole statement, including CTEs, subqueries and the ORDER BY
        // clause.
        select.Accept(visitor);
        if (visitor.Fehler.Count > 0)
        {
            // Distinct collapses repeated hits, so three variable references produce a single
            // message.
            return Abgelehnt(visitor.Fehler.Distinct().ToArray());
        }

        // -- Objektzugriffsregel: nur explizite ki.<bekannt> oder CTE-Namen.
        var cteNamen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // CTE names are collected first so that ObjektVisitor can accept unqualified references to
        // them; only the WITH clause of the outer statement is read.
        if (select.WithCtesAndXmlNamespaces != null)
        {
            foreach (var cte in select.WithCtesAndXmlNamespaces.CommonTableExpressions)
            {
                cteNamen.Add(cte.ExpressionName.Value);
            }
        }

        var objektVisitor = new ObjektVisitor(erlaubteAnsichten, cteNamen);
        select.Accept(objektVisitor);
        if (objektVisitor.Fehler.Count > 0)
        {
            return Abgelehnt(objektVisitor.Fehler.Distinct().ToArray());
        }

        // -- Zeilenlimit: zu hohes TOP/FETCH klemmen, fehlendes TOP (ohne OFFSET) bzw. FETCH ergaenzen.
        var topInjiziert = false;
        var topGeklemmt = false;
        // A query in parentheses is limited as the query inside, unless the parentheses carry
        // their own ORDER BY or OFFSET.
        var abfrage = select.QueryExpression;
        // Strips plain wrapping parentheses, e.g. ((SELECT a FROM ki.x)), until the inner query is
        // reached, so TOP is applied to the real query specification.
        while (abfrage is QueryParenthesisExpression klammer && klammer.OrderByClause == null && klammer.OffsetClause == null)
        {
            abfrage = klammer.QueryExpression;
        }

        if (abfrage is QuerySpecification spec)
        {
            if (spec.TopRowFilter is { } top)
            {
                // PERCENT is refused because a percentage cannot be compared with the fixed row
                // maximum.
                if (top.Percent)
                {
                    return Abgelehnt("TOP ... PERCENT ist nicht erlaubt.");
                }

                // Only a literal integer TOP is clamped, also in parentheses; TOP with another
                // expression stays unchanged. Example: TOP 99999 becomes TOP 5000, TOP (99999) TOP (5000).
                if (OhneKlammern(top.Expression) is IntegerLiteral lit &&
                    long.TryParse(lit.Value, out var wert) && wert > HartesMaxZeilen)
                {
                    // Only an integer literal above 5000 is rewritten: TOP 99999 becomes 5000,
                    // while TOP 200 stays unchanged. A variable in TOP never gets here, because
                    // SperrVisitor has already rejected it.
                    lit.Value = HartesMaxZeilen.ToString();
                    topGeklemmt = true;
                }
            }
            else if (spec.OffsetClause == null)
            {
                // TOP and OFFSET cannot appear together in T-SQL, so TOP 500 is added only when
                // there is no OFFSET clause.
                spec.TopRowFilter = new TopRowFilter
                {
                    Expression = new IntegerLiteral { Value = StandardTop.ToString() }
                };
                topInjiziert = true;
            }
            else if (spec.OffsetClause.FetchExpression == null)
            {
                // OFFSET without FETCH would return every remaining row, so the standard limit of
                // 500 is set as the FETCH value.
                spec.OffsetClause.FetchExpression = new IntegerLiteral { Value = StandardTop.ToString() };
                topInjiziert = true;
            }
            else if (OhneKlammern(spec.OffsetClause.FetchExpression) is IntegerLiteral fetch &&
                     long.TryParse(fetch.Value, out var wert) && wert > HartesMaxZeilen)
            {
                // Clamps an oversized literal FETCH in the same way as TOP, e.g. FETCH NEXT 8000
                // ROWS becomes 5000.
                fetch.Value = HartesMaxZeilen.ToString();
                topGeklemmt = true;
            }
        }

        // Regenerates the text from the modified tree with uppercase keywords and no semicolons.
        // This is the only place where the added or clamped values appear in the output.
        var generator = new Sql160ScriptGenerator(new SqlScriptGeneratorOptions
        {
            KeywordCasing = KeywordCasing.Uppercase,
            IncludeSemicolons = false
        });
        generator.GenerateScript(select, out var formatiert);

        return new AnalyseKiSqlGateErgebnis
        {
            Ok = true,
            FinalesSql = formatiert,
            TopInjiziert = topInjiziert,
            TopGeklemmt = topGeklemmt,
        };
    }

    /// <summary>
    /// Returns the message for the first offending token, or null when the whole stream passes.
    /// </summary>
    private static string? PruefeTokens(TSqlScript script)
    {
        foreach (var token in script.ScriptTokenStream)
        {
            switch (token.TokenType)
            {
                // Any comment token, line or block, ends the check immediately.
                case TSqlTokenType.SingleLineComment:
                case TSqlTokenType.MultilineComment:
                    return "Kommentare (-- oder /* */) sind nicht erlaubt.";
                // String literals and quoted identifiers are skipped, so a value such as 'DELETE'
                // or a column named [Update] does not trigger the block list.
                case TSqlTokenType.AsciiStringLiteral:
                case TSqlTokenType.UnicodeStringLiteral:
                case TSqlTokenType.QuotedIdentifier:
                    break;
                default:
                    // Token text can be null, so it is checked before the set lookup.
                    if (token.Text != null && GesperrteTokens.Contains(token.Text))
                    {
                        return "'" + token.Text.ToUpperInvariant() + "' ist gesperrt. Erlaubt ist " +
                               "ausschliesslich lesendes SELECT auf ki.*-Ansichten.";
                    }
                    break;
            }
        }

        return null;
    }

    /// <summary>
    /// Removes any depth of parentheses, e.g. ((99999)) yields the literal 99999, so that a
    /// parenthesised TOP or FETCH is clamped as well.
    /// </summary>
    private static ScalarExpression OhneKlammern(ScalarExpression ausdruck)
    {
        while (ausdruck is ParenthesisExpression klammer)
        {
            ausdruck = klammer.Expression;
        }

        return ausdruck;
    }

    /// <summary>
    /// Takes params so that a visitor's distinct error array can be passed straight through.
    /// </summary>
    private static AnalyseKiSqlGateErgebnis Abgelehnt(params string[] gruende)
        => new()
        {
            Ok = false,
            Fehler = gruende
        };

    /// <summary>
    /// Objektpruefung entlang des gesamten Parser-Baums:
    ///  - Objekte muessen qualifiziert als ki.&lt;ansicht&gt; benannt werden
    ///    (kein Server, keine DB, nur das KI-Schema)
    ///  - nur bekannte Ansicht-Namen bzw. unqualifizierte CTE-Namen sind zulaessig
    /// Sammelt Fehler, damit alle zugleich gemeldet werden.
    /// </summary>
    private sealed class ObjektVisitor : TSqlFragmentVisitor
    {
        private readonly IReadOnlyCollection<string> _ansichten;
        /// <summary>
        /// Holds only the CTE names of the outer WITH clause, matched case-insensitively.
        /// </summary>
        private readonly HashSet<string> _cteNamen;
        public List<string> Fehler { get; } = new();

        public ObjektVisitor(IReadOnlyCollection<string> ansichten, HashSet<string> cteNamen)
        {
            _ansichten = ansichten;
            _cteNamen = cteNamen;
        }

        public override void Visit(NamedTableReference node)
        {
            var schemaObj = node.SchemaObject;
            // Three- and four-part names are rejected before the schema is examined, so
            // server.db.ki.x fails even though its schema is ki.
            if (schemaObj.ServerIdentifier != null || schemaObj.DatabaseIdentifier != null)
            {
                Fehler.Add("Server-/datenbankuebergreifende Namen sind nicht erlaubt.");
                return;
            }

            var schema = schemaObj.SchemaIdentifier?.Value;
            // An empty string stands in for a missing base name, so the lookups below never
            // receive null.
            var name = schemaObj.BaseIdentifier?.Value ?? "";

            // Ohne Schema-Angabe (unqualifiziert) zulaessig NUR fuer CTE-Namen.
            if (schema == null)
            {
                // An unqualified name is accepted only as a CTE reference, e.g. FROM umsatz passes
                // only when WITH umsatz AS (...) is present.
                if (_cteNamen.Contains(name))
                {
                    return;
                }
                Fehler.Add("'" + name + "': Objekte muessen vollqualifiziert als ki.<ansicht> angegeben werden.");
                return;
            }

            // Any schema other than ki, compared case-insensitively, is rejected, dbo included.
            if (!schema.Equals("ki", StringComparison.OrdinalIgnoreCase))
            {
                Fehler.Add("Schema '" + schema + "' ist nicht erlaubt - nur ki.*.");
                return;
            }

            // The error message lists every available view with its ki prefix, so the caller sees
            // the valid choices.
            if (!_ansichten.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                Fehler.Add("'ki." + name + "' ist nicht verfuegbar. Verfuegbar: " +
                           string.Join(", ", _ansichten.Select(a => "ki." + a)) + ".");
            }
        }

        // Table-valued functions are no ki.* views, whatever their schema.
        public override void Visit(SchemaObjectFunctionTableReference node)
            => Fehler.Add("'" + node.SchemaObject.BaseIdentifier.Value + "': Tabellenwertfunktionen sind nicht erlaubt - nur ki.<ansicht>.");

        // The ::fn_ form names a system function without its schema.
        public override void Visit(BuiltInFunctionTableReference node)
            => Fehler.Add("'" + node.Name.Value + "': Tabellenwertfunktionen sind nicht erlaubt - nur ki.<ansicht>.");
    }

    /// <summary>
    /// Sperrt Variablen, Hints, FOR XML/JSON, Volltextpraedikate und Funktionen ausserhalb
    /// der Whitelist.
    /// </summary>
    private sealed class SperrVisitor : TSqlFragmentVisitor
    {
        /// <summary>
        /// Collects every violation found in one walk instead of stopping at the first.
        /// </summary>
        public List<string> Fehler { get; } = new();

        public override void Visit(VariableReference node)
            => Fehler.Add("Variablen sind nicht erlaubt.");

        public override void Visit(GlobalVariableExpression node)
            => Fehler.Add("Systemvariablen (@@...) sind nicht erlaubt.");

        public override void Visit(OptimizerHint node)
            => Fehler.Add("Query-Hints (OPTION ...) sind nicht erlaubt.");

        public override void Visit(TableHint node)
            => Fehler.Add("Tabellen-Hints (WITH (...)) sind nicht erlaubt.");

        public override void Visit(XmlForClause node)
            => Fehler.Add("FOR XML ist nicht erlaubt.");

        public override void Visit(JsonForClause node)
            => Fehler.Add("FOR JSON ist nicht erlaubt.");

        public override void Visit(FullTextPredicate node)
            => Fehler.Add("CONTAINS/FREETEXT ist nicht erlaubt.");

        /// <summary>
        /// Only the bare function name is checked against the whitelist.
        /// </summary>
        public override void Visit(FunctionCall node)
        {
            var name = node.FunctionName?.Value;
            if (name != null && !ErlaubteFunktionen.Contains(name))
            {
                Fehler.Add("Funktion '" + name.ToUpperInvariant() + "' ist nicht erlaubt (Whitelist).");
            }
        }
    }
}
