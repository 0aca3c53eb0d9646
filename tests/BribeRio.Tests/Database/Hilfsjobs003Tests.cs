/*
 * Checks the pure helpers of the AI analysis without a database. The SQL gate checks free SQL
 * against the ki views and limits its rows. The catalog validator and compiler turn a structured
 * query into parameterised SQL. The view generator builds the tenant-filtered ki views. The
 * customer KPI validator, SQL builder, formatter and derivations turn metric requests into plans,
 * text and classes. Each test calls static helpers and checks the records they return, so the
 * tests share only the view list and the JSON helper and can run in any order.
 */
using System.Text.Json;
using BribeRio.Database.Analyse.Ki;
using BribeRio.Database.SqlRepository;
using Xunit;

namespace BribeRio.Tests.Database;

/// <summary>Die reinen Helfer der KI-Analyse von 003 (C1-C4): ohne Datenbank.</summary>
public class Hilfsjobs003Tests
{
    /// <summary>
    /// Views the gate accepts after the ki schema. The rejection of ki.benutzer depends on that
    /// name being absent here, and the clamp case passes with ki.Kunden, so the tests expect the
    /// name match to ignore case.
    /// </summary>
    private static readonly string[] Ansichten = { "umsatz_fakten", "kunden" };
    /// <summary>
    /// Turns a JSON literal such as a quoted word, a number or false into the JsonElement that
    /// AnalyseKiFilter.Wert holds.
    /// </summary>
    private static JsonElement J(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Covers the three ways the gate treats TOP. A query without a limit gets TOP 500 injected. A
    /// TOP above the ceiling is cut to 5000 and only the clamp flag is set. A TOP 10 on the outer
    /// select of a CTE is left alone with neither flag set.
    /// </summary>
    [Fact]
    public void C1_SqlGate_SelectAufKi_TopErgaenztUndGeklemmt()
    {
        var ok = AnalyseKiSqlGate.Pruefe("SELECT kunde_id, SUM(effektiv_netto) AS n FROM ki.umsatz_fakten GROUP BY kunde_id", Ansichten);
        Assert.True(ok.Ok);
        Assert.True(ok.TopInjiziert);
        Assert.Contains("TOP 500", ok.FinalesSql);

        var hoch = AnalyseKiSqlGate.Pruefe("SELECT TOP 99999 * FROM ki.Kunden", Ansichten);
        Assert.True(hoch.Ok && hoch.TopGeklemmt && !hoch.TopInjiziert);
        Assert.Contains("TOP 5000", hoch.FinalesSql);

        var cte = AnalyseKiSqlGate.Pruefe("WITH x AS (SELECT kunde_id FROM ki.kunden) SELECT TOP 10 * FROM x", Ansichten);
        Assert.True(cte.Ok && !cte.TopInjiziert && !cte.TopGeklemmt);
    }

    /// <summary>
    /// Covers limits in other spellings. A parenthesised TOP is clamped inside its parentheses. A
    /// parenthesised select still gets TOP 500. An OFFSET without FETCH gets FETCH NEXT 500
    /// appended, and an oversized FETCH is cut to 5000. The last two columns are the expected
    /// injected and clamped flags.
    /// </summary>
    [Theory]
    [InlineData("SELECT TOP (99999) * FROM ki.kunden", "TOP (5000)", false, true)]
    [InlineData("(SELECT kunde_id FROM ki.kunden)", "TOP 500", true, false)]
    [InlineData("SELECT kunde_id FROM ki.kunden ORDER BY kunde_id OFFSET 10 ROWS", "FETCH NEXT 500 ROWS ONLY", true, false)]
    [InlineData("SELECT kunde_id FROM ki.kunden ORDER BY kunde_id OFFSET 0 ROWS FETCH NEXT 99999 ROWS ONLY", "FETCH NEXT 5000 ROWS ONLY", false, true)]
    public void C1_SqlGate_LimitAuchInAnderenFormen(string sql, string limit, bool injiziert, bool geklemmt)
    {
        var e = AnalyseKiSqlGate.Pruefe(sql, Ansichten);
        Assert.True(e.Ok);
        Assert.Contains(limit, e.FinalesSql);
        // Compares both flags as one tuple, so the case fails if the wrong flag is set even when
        // the SQL text matches.
        Assert.Equal((injiziert, geklemmt), (e.TopInjiziert, e.TopGeklemmt));
    }

    /// <summary>
    /// Each row pairs a query the gate must refuse with a fragment of the expected error text.
    /// Table-valued functions are refused both as a schema-qualified call and as a :: call.
    /// </summary>
    [Theory]
    [InlineData("", "Leere")]
    [InlineData("DELETE FROM ki.kunden", "Nur SELECT")]
    [InlineData("SELECT 1 FROM ki.kunden; SELECT 2 FROM ki.kunden", "genau ein Statement")]
    [InlineData("SELECT * INTO ki.x FROM ki.kunden", "INTO")]
    [InlineData("SELECT * FROM ki.kunden -- x", "Kommentare")]
    [InlineData("SELECT * FROM dbo.Kunden", "Schema 'dbo'")]
    [InlineData("SELECT * FROM Kunden", "vollqualifiziert")]
    [InlineData("SELECT * FROM ki.benutzer", "nicht verfuegbar")]
    [InlineData("SELECT * FROM db.ki.kunden", "datenbankuebergreifend")]
    [InlineData("SELECT * FROM dbo.fn_umsatz(2025)", "Tabellenwertfunktionen")]
    [InlineData("SELECT * FROM ::fn_helpcollations()", "Tabellenwertfunktionen")]
    [InlineData("SELECT HASHBYTES('SHA2_256', name) FROM ki.kunden", "HASHBYTES")]
    [InlineData("SELECT * FROM ki.kunden WHERE id = @id", "Variablen")]
    [InlineData("SELECT * FROM ki.kunden WITH (NOLOCK)", "Tabellen-Hints")]
    [InlineData("SELECT TOP 10 PERCENT * FROM ki.kunden", "PERCENT")]
    [InlineData("SELECT * FROM ki.kunden WHERE", "Syntax-Fehler")]
    public void C1_SqlGate_VerbotenesWirdAbgelehnt(string sql, string grund)
    {
        var e = AnalyseKiSqlGate.Pruefe(sql, Ansichten);
        Assert.False(e.Ok);
        // A refused query must return no SQL at all, only the error list, which is then searched
        // for the fragment.
        Assert.Null(e.FinalesSql);
        Assert.Contains(e.Fehler, f => f.Contains(grund));
    }

    [Fact]
    public void C2_KatalogAbfrage_WirdZuParametrisiertemSqlMitFirmaId()
    {
        var abfrage = new AnalyseKiAbfrage
        {
            Quelle = "Belege",
            Felder = new[] { "nr", "kunde_name", "brutto" },
            Filter = new[]
            {
                new AnalyseKiFilter { Feld = "typ", Op = "=", Wert = J("\"rechnung\"") },
                new AnalyseKiFilter { Feld = "bezahlt", Op = "=", Wert = J("false") },
                new AnalyseKiFilter { Feld = "datum", Op = "zeitraum", Wert = J("\"letzter_monat\"") },
                new AnalyseKiFilter { Feld = "kunde_name", Op = "enthaelt", Wert = J("\"10%_x\"") },
            },
            Limit = 100_000,
        };
        // The validator normalises before anything is compiled. Source Belege matches belege,
        // rechnung becomes the catalog spelling Rechnung, and the limit of 100000 is cut to 5000.
        // The period word letzter_monat becomes a Von date at the first of the month before the
        // reference day's month.
        var v = AnalyseKiAbfrageValidator.Pruefe(abfrage, AnalyseKiDatenKatalog.Standard, AnalyseKiBerechtigungen.Alle(), new DateTime(2026, 3, 15));
        Assert.True(v.Ok);
        Assert.Equal(5000, v.Abfrage!.Limit);
        Assert.Equal(("Rechnung", new DateTime(2026, 2, 1)), ((string)v.Abfrage.Filter[0].Wert!, v.Abfrage.Filter[2].Von!.Value));
        Assert.Empty(v.Abfrage.Sortierung); // volles Limit: keine Standardsortierung

        // With company 7, @firma_id comes first and @limit second, then the filter values @p0 and
        // @p1. That is why Take(4) stops before the period and text filters.
        var k = AnalyseKiSqlCompiler.Kompiliere(v.Abfrage, v.Ansicht!, 7);
        Assert.StartsWith("SELECT TOP (@limit)", k.Sql);
        Assert.Contains("FROM dbo.Dokumente t\nWHERE t.firma_id = @firma_id AND t.DokumentTyp = @p0 AND ISNULL(t.Bezahlt, 0) = @p1", k.Sql);
        Assert.Contains("LIKE @p3 ESCAPE", k.Sql);
        Assert.Equal(new object?[] { 7, 5000, "Rechnung", false }, k.Parameter.Take(4).Select(p => p.Wert));
        // The enthaelt value 10%_x has its LIKE wildcards % and _ escaped with a backslash and is
        // wrapped in % on both sides. This matches the ESCAPE clause checked above.
        Assert.Equal("%10\\%\\_x%", k.Parameter.Single(p => p.Name == "@p3").Wert);
        // A company id of 0 is refused with InvalidOperationException rather than compiled with an
        // empty tenant filter.
        Assert.Throws<InvalidOperationException>(() => AnalyseKiSqlCompiler.Kompiliere(v.Abfrage, v.Ansicht!, 0));
    }

    [Fact]
    public void C2_UngleichFilter_SchliesstAlleSchreibweisenDerBelegartAus()
    {
        var v = AnalyseKiAbfrageValidator.Pruefe(new AnalyseKiAbfrage
        {
            Quelle = "belege",
            Filter = new[] { new AnalyseKiFilter { Feld = "typ", Op = "!=", Wert = J("\"Auftragsbestätigung\"") } },
        }, AnalyseKiDatenKatalog.Standard, AnalyseKiBerechtigungen.Alle(), DateTime.Today);
        var k = AnalyseKiSqlCompiler.Kompiliere(v.Abfrage!, v.Ansicht!, 7);
        Assert.Contains("t.DokumentTyp <> @p0 AND t.DokumentTyp <> @p1", k.Sql);
    }

    [Fact]
    public void C2_Validator_SammeltFehlerUndSortiertStandardmaessig()
    {
        var rechte = AnalyseKiBerechtigungen.Alle();
        var katalog = AnalyseKiDatenKatalog.Standard;
        // An unknown source and a missing permission each yield exactly one error. Rights with
        // only Kunden set do not cover umsatz_fakten.
        Assert.Contains("Unbekannte Quelle", AnalyseKiAbfrageValidator.Pruefe(new AnalyseKiAbfrage { Quelle = "x" }, katalog, rechte, DateTime.Today).Fehler.Single());
        Assert.Contains("Keine Berechtigung", AnalyseKiAbfrageValidator.Pruefe(new AnalyseKiAbfrage { Quelle = "umsatz_fakten" }, katalog, new AnalyseKiBerechtigungen { Kunden = true }, DateTime.Today).Fehler.Single());

        // Seven faults spread over fields, filter values, operators, periods, sorting and
        // aggregates must all be collected, so the validator keeps checking after the first one.
        var falsch = AnalyseKiAbfrageValidator.Pruefe(new AnalyseKiAbfrage
        {
            Quelle = "belege",
            Felder = new[] { "gewinn" },
            Filter = new[]
            {
                new AnalyseKiFilter { Feld = "typ", Op = "=", Wert = J("\"Rechnungg\"") },
                new AnalyseKiFilter { Feld = "netto", Op = "zeitraum", Wert = J("\"heute\"") },
                new AnalyseKiFilter { Feld = "datum", Op = "zeitraum", Wert = J("\"morgen\"") },
                new AnalyseKiFilter { Feld = "nr", Op = "like", Wert = J("1") },
            },
            Sortierung = new[] { new AnalyseKiSortierung { Feld = "datum", Richtung = "hoch" } },
            Gruppierung = new AnalyseKiGruppierung { Nach = new[] { "typ" }, Aggregate = new[] { new AnalyseKiAggregat { Fn = "summe", Feld = "kunde_name", Als = "s" } } },
        }, katalog, rechte, DateTime.Today);
        Assert.Equal(7, falsch.Fehler.Count);

        // A query with no sorting and no full limit gets date descending as its default. The
        // compiler turns that into ORDER BY t.Datum DESC.
        var gut = AnalyseKiAbfrageValidator.Pruefe(new AnalyseKiAbfrage { Quelle = "belege" }, katalog, rechte, DateTime.Today);
        Assert.Equal(("datum", "absteigend"), (gut.Abfrage!.Sortierung.Single().Feld, gut.Abfrage.Sortierung.Single().Richtung));
        Assert.Contains("ORDER BY t.Datum DESC", AnalyseKiSqlCompiler.Kompiliere(gut.Abfrage, gut.Ansicht!, 1).Sql);
    }

    [Fact]
    public void C3_KiSicht_MitMandantenfilterUndGesperrtenTabellen()
    {
        // Every identifier is bracketed and a ] inside a name is doubled, so A]b becomes [A]]b] in
        // dbo and [a]]b] in ki. The view name is lower-cased, and rows are limited to the firma_id
        // stored in SESSION_CONTEXT.
        Assert.Equal("CREATE OR ALTER VIEW ki.[a]]b] AS\nSELECT\n    [Name],\n    [x]]y]\nFROM dbo.[A]]b]\nWHERE [firma_id] = CAST(SESSION_CONTEXT(N'firma_id') AS INT);",
            KiSqlSchemaGenerator.BaueViewSql("A]b", new[] { "Name", "x]y" }));
        Assert.True(KiSqlSchemaGenerator.IstTabelleErlaubt("Kunden") && KiSqlSchemaGenerator.IstTabelleErlaubt("Dokumente"));
        // An internal table and a blank name are not turned into views.
        Assert.All(new[] { "oo_users", " " },
            t => Assert.False(KiSqlSchemaGenerator.IstTabelleErlaubt(t)));
        Assert.True(KiSqlSchemaGenerator.IstSpalteErlaubt("Nachname"));
        // The tenant column, a password column and an empty name never appear as view columns.
        Assert.All(new[] { "firma_id", "Passwort", "" }, s => Assert.False(KiSqlSchemaGenerator.IstSpalteErlaubt(s)));
    }

    [Fact]
    public void C4_KundenKennzahl_PlanIstMandantengefiltertOhneEntwuerfe()
    {
        // There are six requests. The period DIESES_JAHR is accepted despite its case. The second
        // anzahl_rechnungen reuses its key and is refused under that key. gewinn is unknown, b has
        // an unknown period, and abc_klasse passes. Without a SpaltenKey, the metric name is used
        // as the key.
        var p = KundenKennzahlValidator.Pruefe(new[]
        {
            new KundenKennzahlAnforderung { Kennzahl = "umsatz_netto", Parameter = new Dictionary<string, string> { ["zeitraum"] = "DIESES_JAHR" } },
            new KundenKennzahlAnforderung { Kennzahl = "anzahl_rechnungen" },
            new KundenKennzahlAnforderung { Kennzahl = "anzahl_rechnungen" },
            new KundenKennzahlAnforderung { Kennzahl = "gewinn" },
            new KundenKennzahlAnforderung { Kennzahl = "umsatz_brutto", SpaltenKey = "b", Parameter = new Dictionary<string, string> { ["zeitraum"] = "morgen" } },
            new KundenKennzahlAnforderung { Kennzahl = "abc_klasse" },
        }, AnalyseKiBerechtigungen.Alle());
        Assert.Equal(new[] { "umsatz_netto", "anzahl_rechnungen", "abc_klasse" }, p.Gueltig.Select(g => g.SpaltenKey));
        Assert.Equal(new[] { "anzahl_rechnungen", "b", "gewinn" }, p.Fehler.Keys.Order());
        // A request with no zeitraum gets gesamt as its period.
        Assert.Equal("gesamt", p.Gueltig[1].Parameter["zeitraum"]);
        Assert.Contains("Keine Berechtigung", KundenKennzahlValidator.Pruefe(new[] { new KundenKennzahlAnforderung { Kennzahl = "umsatz_netto" } }, new AnalyseKiBerechtigungen { Kunden = true }).Fehler["umsatz_netto"]);

        var plan = KundenKennzahlSqlBauer.Baue(p.Gueltig[0], new DateTime(2026, 3, 15));
        // For umsatz_netto this year, the plan filters by tenant and drops drafts after trimming
        // the status and mapping null to empty. It uses a half-open range on the invoice date.
        // @firma_id is left at 0 in the plan, and @von and @bis are the start of the reference
        // year and of the next year.
        Assert.Contains("WHERE t.firma_id = @firma_id AND LTRIM(RTRIM(ISNULL(t.dokument_status, N''))) <> N'Entwurf' AND t.rechnungsdatum >= @von AND t.rechnungsdatum < @bis", plan.Sql);
        Assert.Equal(new (string, object)[] { ("@firma_id", 0), ("@von", new DateTime(2026, 1, 1)), ("@bis", new DateTime(2027, 1, 1)) }, plan.Parameter);
        // abc_klasse is flagged AbleitungInCSharp, which fits the AbcKlassen derivation tested
        // below.
        Assert.True(KundenKennzahlSqlBauer.Baue(p.Gueltig[2], DateTime.Today).AbleitungInCSharp);
        // Baue is called directly, without the validator, so an unknown metric throws
        // ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => KundenKennzahlSqlBauer.Baue(new KundenKennzahlAnforderung { Kennzahl = "x" }, DateTime.Today));
    }

    [Fact]
    public void C4_OffenerBetrag_RechnetSkontoNurMitZahlungenInDerFrist()
    {
        // The plan counts a payment in full when it is made after the discount days following the
        // document date.
        var plan = KundenKennzahlSqlBauer.Baue(new KundenKennzahlAnforderung { Kennzahl = "offener_betrag" }, new DateTime(2026, 3, 15));
        Assert.Contains("WHEN CAST(z.zahlungsdatum AS date) > DATEADD(day, zd.SkontoTage, CAST(zd.Datum AS date)) THEN z.betrag", plan.Sql);
        // The remainder is treated as settled when the raw open amount plus late payments stays
        // within the discount margin, with half a cent of tolerance.
        Assert.Contains("AND r.offen_roh + r.nach_skontofrist <= r.skonto_spielraum + 0.005", plan.Sql);
    }

    [Fact]
    public void C4_Formate_UndAbleitungen()
    {
        // Finde ignores case. Money uses dot thousands separators, a comma decimal and €, while
        // counts have no decimals.
        Assert.Equal("1.234,50 €", KundenKennzahlFormatierer.Formatiere(KundenKennzahlKatalog.Finde("UMSATZ_NETTO")!, 1234.5m));
        Assert.Equal("12.345", KundenKennzahlFormatierer.Formatiere(KundenKennzahlKatalog.Finde("anzahl_rechnungen")!, 12345));
        // A null count is shown as 0, dates as dd.MM.yyyy, and a value of an unexpected type as
        // its own text.
        Assert.Equal("0", KundenKennzahlFormatierer.Formatiere(KundenKennzahlKatalog.Finde("anzahl_rechnungen")!, null));
        Assert.Equal("01.03.2026", KundenKennzahlFormatierer.Formatiere(KundenKennzahlKatalog.Finde("letztes_rechnungsdatum")!, new DateTime(2026, 3, 1)));
        Assert.Equal("abc", KundenKennzahlFormatierer.Formatiere(KundenKennzahlKatalog.Finde("umsatz_netto")!, "abc"));

        // Turnover 70, 20, 10, 0 gives A, A, B, and the customer with 0 gets no class, so only
        // three values come back. Turnover 50, 30, 15, 5 gives A, A, B, C.
        Assert.Equal(new object[] { "A", "A", "B" }, KundenKennzahlAbleitungen.AbcKlassen(new Dictionary<int, decimal> { [1] = 70, [2] = 20, [3] = 10, [4] = 0 }).OrderBy(x => x.Key).Select(x => x.Value));
        Assert.Equal(new object[] { "A", "A", "B", "C" }, KundenKennzahlAbleitungen.AbcKlassen(new Dictionary<int, decimal> { [1] = 50, [2] = 30, [3] = 15, [4] = 5 }).OrderBy(x => x.Key).Select(x => x.Value));

        var jetzt = new DateTime(2026, 6, 1);
        // Four customers are measured against the reference day. One with a single invoice a month
        // old is Neu. One last billed over a year ago is Verloren, and one last billed eight
        // months ago is Inaktiv. One with two invoices, a recent one and a fourth date years back,
        // is Reaktiviert. Only customer 1 has a turnover entry.
        var a = KundenKennzahlAbleitungen.Aktivitaet(new[]
        {
            (1, new DateTime(2026, 5, 1), new DateTime(2026, 5, 1), (DateTime?)null, 1),
            (2, new DateTime(2025, 5, 1), new DateTime(2025, 5, 1), (DateTime?)null, 1),
            (3, new DateTime(2025, 10, 1), new DateTime(2025, 10, 1), (DateTime?)null, 1),
            (4, new DateTime(2026, 4, 1), new DateTime(2026, 4, 1), new DateTime(2024, 1, 1), 2),
        }, new Dictionary<int, decimal> { [1] = 10m }, jetzt);
        Assert.Equal(new object[] { "Neu", "Verloren", "Inaktiv", "Reaktiviert" }, a.OrderBy(x => x.Key).Select(x => x.Value));
    }
}
