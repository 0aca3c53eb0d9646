/*
 * Turns a requested customer metric into one parameterised SQL Server query plan that yields one
 * row per customer, with the columns kunde_id and wert. Baue resolves an optional zeitraum
 * parameter into a date window through KundenKennzahlZeitraum and then hands off to one builder
 * per metric. The sum, count and average builders share ZeitraumKlausel for their date filter.
 * Every plan that carries SQL binds @firma_id and applies the shared Entwurf filter. Customers
 * without matching rows get no row, and the two derived metrics return a plan without SQL that is
 * flagged for computation in C#.
 */
using BribeRio.Database.Analyse.Ki;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Baut die mandantenfesten Windows-SQL-Server-Aggregationen zum Kundenstamm
/// (CRM-KI-Kundenabfragen auf dem Standarddialekt). Eine Kennzahl
/// wird in EINER Anfrage kundengruppiert zu allen Kunden berechnet; Faktenquelle
/// ist durchgängig die dokumentkanonische Stammdatenfassung
/// <c>dbo.vw_StatistikPositionEffektiv</c> bzw. die Dokumenttabelle
/// <c>Dokumente</c>. Jede Anfrage trägt <c>firma_id</c> (Mandantendisziplin,
/// Standardbaustein 15) und blendet Entwürfe aus; Storno-Korrekturen
/// (<c>Rechnungskorrektur</c>) zählen bei den Umsatzkennzahlen negativ.
/// Rein statischer Baustein ohne Datenbankzugriff – deterministisch testbar.
/// </summary>
public static class KundenKennzahlSqlBauer
{
    /// <summary>
    /// ISNULL plus trimming means a NULL or blank status still passes the filter, and a padded '
    /// Entwurf ' is excluded. Without ISNULL, a NULL status would compare as UNKNOWN and the row
    /// would be dropped.
    /// </summary>
    private const string EntwurfFilterFakten = "LTRIM(RTRIM(ISNULL(t.dokument_status, N''))) <> N'Entwurf'";
    private const string EntwurfFilterDok = "LTRIM(RTRIM(ISNULL(d.DokumentStatus, N''))) <> N'Entwurf'";

    /// <summary>
    /// Die Umsatzlogik je Dokumentart: Korrektur/Gutschrift/Stornorechnung
    /// vermindern, alles andere erhöht. Öffentlich, damit die Logik direkt
    /// geprüft werden kann.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> UmsatzVorzeichen =
        new Dictionary<string, int>
        {
            ["Rechnung"] = 1,
            ["Abschlagsrechnung"] = 1,
            ["Schlussrechnung"] = 1,
            ["Rechnungskorrektur"] = -1,
            ["Gutschrift"] = -1,
            ["Stornorechnung"] = -1
        };

    /// <summary>
    /// Shared by OffenerBetrag and TageSeitRechnung. DokMaxDatum spells out the same three types
    /// inline, while anzahl_rechnungen counts only plain Rechnung.
    /// </summary>
    private const string RechnungsTypen =
        "N'Rechnung', N'Abschlagsrechnung', N'Schlussrechnung'";

    /// <summary>
    /// Only the sum, count and average metrics use the resolved window. Without a zeitraum entry,
    /// von and bis stay null and those queries cover all dates.
    /// </summary>
    public static KundenKennzahlSqlPlan Baue(
        KundenKennzahlAnforderung a, DateTime jetzt)
    {
        DateTime? von = null, bis = null;
        if (a.Parameter.TryGetValue("zeitraum", out var zr))
        {
            (von, bis) = KundenKennzahlZeitraum.Aufloesen(zr, jetzt);
        }

        // The switch compares exact, case-sensitive strings, so any other spelling reaches the
        // ArgumentOutOfRangeException arm.
        return a.Kennzahl switch
        {
            "umsatz_netto" => FaktenSumme(a, "t.effektiv_netto", von, bis),
            "umsatz_brutto" => FaktenSumme(a, "t.effektiv_brutto", von, bis),
            "umsatz_vorjahresvergleich" => Vorjahresvergleich(a, jetzt),
            "anzahl_rechnungen" => DokAnzahl(a, "N'Rechnung'", von, bis),
            "anzahl_angebote" => DokAnzahl(a, "N'Angebot'", von, bis),
            "anzahl_auftraege" => DokAnzahl(a, "N'Auftrag'", von, bis),
            "anzahl_lieferscheine" => DokAnzahl(a, "N'Lieferschein'", von, bis),
            "anzahl_gutschriften" => DokAnzahl(
                a, "N'Gutschrift', N'Rechnungskorrektur'", von, bis),
            "offener_betrag" => OffenerBetrag(a, jetzt, false),
            "ueberfaelliger_betrag" => OffenerBetrag(a, jetzt, true),
            "durchschnittlicher_rechnungswert" =>
                DurchschnittRechnungswert(a, von, bis),
            "letztes_rechnungsdatum" => DokMaxDatum(a, true),
            "letztes_dokumentdatum" => DokMaxDatum(a, false),
            "letzter_dokumenttyp" => LetzterTyp(a),
            "tage_seit_letzter_rechnung" => TageSeitRechnung(a, jetzt),
            // Reine Ableitungsspalten (ABC-Klasse, Aktivitätsstatus) werden in
            // C# aus anderen Teilantworten abgeleitet.
            "abc_klasse" or "aktivitaets_status" => new KundenKennzahlSqlPlan
            {
                SpaltenKey = a.SpaltenKey,
                AbleitungInCSharp = true
            },
            _ => throw new ArgumentOutOfRangeException(nameof(a), a.Kennzahl,
                "Unbekannte Kennzahl.")
        };
    }

    private static (string klausel, List<(string, object)> param) ZeitraumKlausel(
        string datumSpalte, DateTime? von, DateTime? bis)
    {
        var k = "";
        var p = new List<(string, object)>();
        if (von.HasValue)
        {
            k += $" AND {datumSpalte} >= @von";
            p.Add(("@von", von.Value));
        }
        if (bis.HasValue)
        {
            k += $" AND {datumSpalte} < @bis";
            p.Add(("@bis", bis.Value));
        }
        return (k, p);
    }

    private static KundenKennzahlSqlPlan FaktenSumme(KundenKennzahlAnforderung a,
        string ausdruck, DateTime? von, DateTime? bis)
    {
        var (zk, p) = ZeitraumKlausel("t.rechnungsdatum", von, bis);
        // Put ahead of any @von/@bis entries, so every plan's parameter list starts with the
        // tenant key.
        p.Insert(0, ("@firma_id", 0));
        // One SUM per customer over the effective position view, whose amount columns the caller
        // picks (net or gross).
        return new KundenKennzahlSqlPlan
        {
            SpaltenKey = a.SpaltenKey,
            Sql = $@"SELECT t.kunde_id AS kunde_id, SUM({ausdruck}) AS wert
FROM dbo.vw_StatistikPositionEffektiv t
WHERE t.firma_id = @firma_id AND {EntwurfFilterFakten}{zk}
GROUP BY t.kunde_id",
            Parameter = p
        };
    }

    private static KundenKennzahlSqlPlan Vorjahresvergleich(KundenKennzahlAnforderung a,
        DateTime jetzt)
    {
        // The first day of the current year is the split point. Dates before it count as the
        // previous year, and dates from it onward count as the current year.
        var djVon = new DateTime(jetzt.Year, 1, 1);
        return new KundenKennzahlSqlPlan
        {
            SpaltenKey = a.SpaltenKey,
            Sql = @"SELECT t.kunde_id AS kunde_id,
       SUM(CASE WHEN t.rechnungsdatum >= @dj_von THEN t.effektiv_netto ELSE 0 END)
     - SUM(CASE WHEN t.rechnungsdatum <  @dj_von THEN t.effektiv_netto ELSE 0 END) AS wert
FROM dbo.vw_StatistikPositionEffektiv t
WHERE t.firma_id = @firma_id AND LTRIM(RTRIM(ISNULL(t.dokument_status, N''))) <> N'Entwurf'
  AND t.rechnungsdatum >= @vj_von AND t.rechnungsdatum < @dj_bis
GROUP BY t.kunde_id",
            Parameter = new List<(string, object)>
            {
                ("@firma_id", 0),
                ("@vj_von", new DateTime(jetzt.Year - 1, 1, 1)),
                ("@dj_von", djVon),
                ("@dj_bis", new DateTime(jetzt.Year + 1, 1, 1))
            }
        };
    }

    /// <summary>
    /// typListe is pasted in as a ready SQL list of N'' literals, so anzahl_gutschriften counts
    /// both Gutschrift and Rechnungskorrektur. Cancelled documents (Storniert) are excluded
    /// alongside drafts.
    /// </summary>
    private static KundenKennzahlSqlPlan DokAnzahl(KundenKennzahlAnforderung a,
        string typListe, DateTime? von, DateTime? bis)
    {
        var (zk, p) = ZeitraumKlausel("d.Datum", von, bis);
        p.Insert(0, ("@firma_id", 0));
        return new KundenKennzahlSqlPlan
        {
            SpaltenKey = a.SpaltenKey,
            Sql = $@"SELECT d.KundeId AS kunde_id, COUNT(*) AS wert
FROM dbo.Dokumente d
WHERE d.firma_id = @firma_id AND d.DokumentTyp IN ({typListe})
  AND ISNULL(d.Storniert, 0) = 0 AND {EntwurfFilterDok}{zk}
GROUP BY d.KundeId",
            Parameter = p
        };
    }

    private static KundenKennzahlSqlPlan OffenerBetrag(KundenKennzahlAnforderung a,
        DateTime jetzt, bool nurUeberfaellig)
    {
        // Offen = Brutto abzgl. Rechnungskorrekturen abzgl. bezahlt; Überzahlung
        // clamped auf 0. Skonto: Bezahlungen innerhalb des Skontofensters lassen
        // den offenen Rest auf 0. Überfällig =
        // Zahlungsziel angesetzt und verstrichen.
        var ueberfaelligKlausel = nurUeberfaellig
            ? " AND r.ZahlungszielInTagen > 0 AND DATEADD(day, r.ZahlungszielInTagen, CAST(r.Datum AS date)) < CAST(@jetzt AS date)"
            : "";
        // A correction payment reduces the invoice's gross and is never counted as paid. Gross
        // minus corrections is floored at 0, but subtracting payments can make offen_roh negative;
        // the outer CASE then counts such documents as 0. Payments dated after the Skonto window
        // (nach_skontofrist) do not count towards the discount.
        var cte = $@"WITH zahl AS (
    SELECT z.dokument_id,
           SUM(CASE WHEN z.zahlungsart = N'Rechnungskorrektur' THEN 0 ELSE z.betrag END) AS bezahlt,
           SUM(CASE WHEN z.zahlungsart = N'Rechnungskorrektur' THEN -z.betrag ELSE 0 END) AS korrektur,
           SUM(CASE WHEN z.zahlungsart = N'Rechnungskorrektur' THEN 0
                    WHEN CAST(z.zahlungsdatum AS date) > DATEADD(day, zd.SkontoTage, CAST(zd.Datum AS date)) THEN z.betrag
                    ELSE 0 END) AS nach_skontofrist
    FROM dbo.[eingangbuch_Zahlungseingaenge] z
    LEFT JOIN dbo.Dokumente zd ON zd.ID = z.dokument_id
    WHERE z.firma_id = @firma_id
    GROUP BY z.dokument_id
), r AS (
    SELECT d.KundeId, d.Datum, d.ZahlungszielInTagen,
           CASE WHEN d.Brutto - ISNULL(z.korrektur, 0) < 0 THEN 0
                ELSE d.Brutto - ISNULL(z.korrektur, 0) END - ISNULL(z.bezahlt, 0) AS offen_roh,
           ISNULL(z.bezahlt, 0) AS bezahlt,
           ISNULL(z.nach_skontofrist, 0) AS nach_skontofrist,
           CASE WHEN d.SkontoPercent > 0 AND d.SkontoTage > 0
                THEN ROUND(d.Brutto * d.SkontoPercent / 100.0, 2) ELSE 0 END AS skonto_spielraum
    FROM dbo.Dokumente d
    LEFT JOIN zahl z ON z.dokument_id = d.ID
    WHERE d.firma_id = @firma_id AND d.DokumentTyp IN ({RechnungsTypen})
      AND ISNULL(d.Storniert, 0) = 0 AND {EntwurfFilterDok}
)";
        // @jetzt is added only when the overdue clause actually references it.
        var param = new List<(string, object)> { ("@firma_id", 0) };
        if (nurUeberfaellig) param.Add(("@jetzt", jetzt));
        // Amounts within 0.005 count as settled. Worked example: Brutto 1000 with 2 % Skonto gives
        // skonto_spielraum 20. If 980 is paid inside the window, offen_roh is 20 and
        // nach_skontofrist is 0, and 20 <= 20.005, so the invoice counts 0. If the same 980 is
        // paid late, nach_skontofrist is 980, the test fails, and the invoice counts 20.
        return new KundenKennzahlSqlPlan
        {
            SpaltenKey = a.SpaltenKey,
            Sql = cte + $@"
SELECT r.KundeId AS kunde_id,
       SUM(CASE WHEN r.offen_roh > 0.005
                 AND NOT (r.skonto_spielraum > 0 AND r.bezahlt > 0.005
                          AND r.offen_roh + r.nach_skontofrist <= r.skonto_spielraum + 0.005)
                THEN r.offen_roh ELSE 0 END) AS wert
FROM r
WHERE 1 = 1{ueberfaelligKlausel}
GROUP BY r.KundeId",
            Parameter = param
        };
    }

    /// <summary>
    /// Divides all net amounts, including negative corrections, by the number of distinct
    /// positive-sign documents. Example: invoices of 500 and 300 with a -100 correction give 700 /
    /// 2 = 350. NULLIF yields NULL instead of a division error when a customer has no positive
    /// document.
    /// </summary>
    private static KundenKennzahlSqlPlan DurchschnittRechnungswert(
        KundenKennzahlAnforderung a, DateTime? von, DateTime? bis)
    {
        // Filters on the same date column as FaktenSumme, so both follow the same zeitraum.
        var (zk, p) = ZeitraumKlausel("t.rechnungsdatum", von, bis);
        p.Insert(0, ("@firma_id", 0));
        return new KundenKennzahlSqlPlan
        {
            SpaltenKey = a.SpaltenKey,
            Sql = @"SELECT t.kunde_id AS kunde_id,
       SUM(t.effektiv_netto)
       / NULLIF(COUNT(DISTINCT CASE WHEN t.vorzeichen = 1 THEN t.dokument_id END), 0) AS wert
FROM dbo.vw_StatistikPositionEffektiv t
WHERE t.firma_id = @firma_id AND LTRIM(RTRIM(ISNULL(t.dokument_status, N''))) <> N'Entwurf'" +
                zk + @"
GROUP BY t.kunde_id",
            Parameter = p
        };
    }

    /// <summary>
    /// Returns the latest document date per customer. With nurRechnungen false, any non-cancelled,
    /// non-draft document type counts. It ignores zeitraum.
    /// </summary>
    private static KundenKennzahlSqlPlan DokMaxDatum(KundenKennzahlAnforderung a,
        bool nurRechnungen)
    {
        var typKlausel = nurRechnungen
            ? " AND d.DokumentTyp IN (N'Rechnung', N'Abschlagsrechnung', N'Schlussrechnung')"
            : "";
        return new KundenKennzahlSqlPlan
        {
            SpaltenKey = a.SpaltenKey,
            Sql = $@"SELECT d.KundeId AS kunde_id, MAX(d.Datum) AS wert
FROM dbo.Dokumente d
WHERE d.firma_id = @firma_id AND ISNULL(d.Storniert, 0) = 0 AND {EntwurfFilterDok}{typKlausel}
GROUP BY d.KundeId",
            Parameter = new List<(string, object)> { ("@firma_id", 0) }
        };
    }

    /// <summary>
    /// Picks the type of each customer's most recent document. Because ORDER BY adds ID DESC as a
    /// tie-breaker, a customer with two documents on the same date still yields exactly one row
    /// with rn = 1.
    /// </summary>
    private static KundenKennzahlSqlPlan LetzterTyp(KundenKennzahlAnforderung a)
    {
        return new KundenKennzahlSqlPlan
        {
            SpaltenKey = a.SpaltenKey,
            Sql = $@"SELECT s.KundeId AS kunde_id, s.DokumentTyp AS wert
FROM (
    SELECT d.KundeId, d.DokumentTyp,
           ROW_NUMBER() OVER (PARTITION BY d.KundeId ORDER BY d.Datum DESC, d.ID DESC) AS rn
    FROM dbo.Dokumente d
    WHERE d.firma_id = @firma_id AND ISNULL(d.Storniert, 0) = 0 AND {EntwurfFilterDok}
) s
WHERE s.rn = 1",
            Parameter = new List<(string, object)> { ("@firma_id", 0) }
        };
    }

    private static KundenKennzahlSqlPlan TageSeitRechnung(KundenKennzahlAnforderung a,
        DateTime jetzt)
    {
        return new KundenKennzahlSqlPlan
        {
            SpaltenKey = a.SpaltenKey,
            Sql = $@"SELECT d.KundeId AS kunde_id, DATEDIFF(day, MAX(d.Datum), @jetzt) AS wert
FROM dbo.Dokumente d
WHERE d.firma_id = @firma_id AND d.DokumentTyp IN ({RechnungsTypen})
  AND ISNULL(d.Storniert, 0) = 0 AND {EntwurfFilterDok}
GROUP BY d.KundeId",
            Parameter = new List<(string, object)>
            {
                ("@firma_id", 0),
                ("@jetzt", jetzt)
            }
        };
    }
}
