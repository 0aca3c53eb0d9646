/*
 * Reads one company's payment ledger data for the EÜR from SQL Server, along with that company's
 * VAT status periods and fiscal-year periods. Each public method resolves the company id once,
 * opens its own connection and first checks that its table exists; if the table is missing, it
 * returns an empty result instead of failing. GetEuerDatenAsync chains its queries on that one
 * connection: transactions in the period, then the allocations of those transactions, then the
 * documents and receipts those allocations reference. It also compares the old payment table
 * against the ledger to report rows and amounts that were not carried over.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Tax.Euer;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Implementierung des Zahlungsledgers (/datum/09 + /datum/10). Lädt die vom EÜR benötigten
/// Sätze (Vorgänge, Zuordnungen, Dokumente, Belege) in einem einzigen Abruf. Alle Abfragen sind
/// mandantentreu (WHERE firma_id = @firma_id).
/// </summary>
public sealed class SqlZahlungsledgerRepository : IZahlungsledgerRepository
{
    /// <summary>
    /// The existence checks and the interpolated SQL use these names, but the transaction query and
    /// the drift query write zahlungsvorgaenge literally, so renaming TblVorgang alone does not
    /// change them.
    /// </summary>
    private const string TblVorgang     = "zahlungsvorgaenge";
    private const string TblZuordnung   = "zahlungszuordnungen";
    private const string TblSteuerstatus  = "firma_umsatzsteuerstatus";
    private const string TblWirtschaftsjahr = "firma_wirtschaftsjahr";

    /// <summary>
    /// Called once per public method; the connection it returns is disposed when that method ends.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Read once per public method, so every query in one call filters by the same company id, even
    /// if the provider would answer differently part-way through.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;

    public SqlZahlungsledgerRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
    }

    /// <inheritdoc/>
    public async Task<EuerLedgerDaten> GetEuerDatenAsync(DateTime von, DateTime bis)
    {
        // Filled step by step; each early return hands back whatever is loaded by then.
        var daten = new EuerLedgerDaten();
        int firmaId = _firmaIdProvider();

        // All queries share this connection, and each reader is disposed before the next command
        // runs, since a SqlConnection allows only one open reader unless MARS is enabled.
        await using var con = _connectionFactory();
        await con.OpenAsync();

        // LedgerVorhanden is then not set to true, so callers can tell missing ledger tables apart
        // from an empty period.
        if (!await TabelleVorhandenAsync(con, TblVorgang))
            return daten; // Ledger-Tabellen fehlen
        daten.LedgerVorhanden = true;

        // Runs before the period query and covers all of the company's rows, not just the period,
        // so these figures are set even when the period has no transactions.
        var (anzDrift, derivat) = await ZaehleDriftAsync(con, firmaId);
        daten.NichtUebernommeneAltzahlungen = anzDrift;
        daten.BetragsdifferenzAltNeu = derivat;

        // 1) Vorgänge mit datums_guete = 3 bzw. mit Datum im Zeitraum
        await using (var cmd = con.CreateCommand())
        {
            // Rows with datums_guete = 3 are loaded whatever their dates; any other row qualifies
            // if either date falls in the range, and a row matching on both dates still comes back
            // once.
            cmd.CommandText = @"
SELECT * FROM dbo.[zahlungsvorgaenge]
WHERE firma_id = @firma_id
  AND ( datums_guete = 3
     OR (buchungsdatum      >= @von AND buchungsdatum      <= @bis)
     OR (wertstellungsdatum >= @von AND wertstellungsdatum <= @bis) );";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@von", von.Date);
            // Inclusive end of day: bis = 31.03. 14:30 gives 31.03. 23:59:59.9999999. The type is
            // set explicitly because AddWithValue types a DateTime as SQL datetime, whose 1/300 s
            // precision would round this value up to the next midnight and pull in that day's
            // rows.
            cmd.Parameters.Add("@bis", SqlDbType.DateTime2).Value = bis.Date.AddDays(1).AddTicks(-1);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                daten.Vorgaenge.Add(SqlModelMapper.Map<PaymentTransaction>(r));
        }

        // Without transactions there are no allocations to load, so allocations, documents and
        // receipts stay empty.
        if (daten.Vorgaenge.Count == 0)
            return daten;

        var vorgangIds = daten.Vorgaenge.Select(v => v.Id).ToList();

        // 2) Zuordnungen der geladenen Vorgänge
        foreach (var teil in vorgangIds.Chunk(2000))
        await using (var cmd = con.CreateCommand())
        {
            // Each id becomes its own parameter (@v0, @v1, ...), so the ids never enter the SQL
            // text; SQL Server allows at most 2100 parameters per command, which bounds how many
            // ids one call can carry, so the ids are sent in batches.
            string idParam = BaueIdParameter(cmd, teil.ToList(), "@v");
            cmd.CommandText = $@"
SELECT * FROM dbo.[{TblZuordnung}]
WHERE firma_id = @firma_id AND zahlungsvorgang_id IN ({idParam});";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                daten.Zuordnungen.Add(SqlModelMapper.Map<PaymentAllocation>(r));
        }

        // 3) Dokumente + Belege der Zuordnungen
        var dokumentIds = daten.Zuordnungen.Where(z => z.DokumentId.HasValue)
            .Select(z => z.DokumentId!.Value).Distinct().ToList();
        var belegIds = daten.Zuordnungen.Where(z => z.BelegId.HasValue)
            .Select(z => z.BelegId!.Value).Distinct().ToList();

        // An empty id list gives no batch, so no empty IN list (a syntax error) is sent.
        foreach (var teil in dokumentIds.Chunk(2000))
        {
            // Each batch gets a fresh command, so the @d0, @d1 ... names start again at zero and
            // do not collide with the previous batch; with @firma_id that makes at most 2001
            // parameters.
            await using var cmd = con.CreateCommand();
            string idParam = BaueIdParameter(cmd, teil.ToList(), "@d");
            cmd.CommandText = $@"
SELECT * FROM dbo.Dokumente
WHERE firma_id = @firma_id AND id IN ({idParam});";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                daten.Dokumente.Add(SqlModelMapper.Map<Dokument>(r));
        }

        foreach (var teil in belegIds.Chunk(2000))
        {
            // Receipts come from eingangbuch and are batched the same way, for example 4500 ids as
            // 2000, 2000 and 500.
            await using var cmd = con.CreateCommand();
            string idParam = BaueIdParameter(cmd, teil.ToList(), "@b");
            cmd.CommandText = $@"
SELECT * FROM dbo.eingangbuch
WHERE firma_id = @firma_id AND id IN ({idParam});";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                daten.Belege.Add(SqlModelMapper.Map<BelegModel>(r));
        }

        return daten;
    }

    // ------------------------------------------------------------------
    // Umsatzsteuer-Status (Z 3/4/19)
    // ------------------------------------------------------------------

    /// <inheritdoc/>
    public async Task<List<UmsatzsteuerStatusZeitraum>> GetUmsatzsteuerStatusAsync()
    {
        var liste = new List<UmsatzsteuerStatusZeitraum>();
        int firmaId = _firmaIdProvider();

        await using var con = _connectionFactory();
        await con.OpenAsync();

        // A missing table gives the same empty list as a company with no rows.
        if (!await TabelleVorhandenAsync(con, TblSteuerstatus))
            return liste;

        await using var cmd = con.CreateCommand();
        cmd.CommandText = $@"
SELECT id, firma_id, art, gueltig_von, gueltig_bis, quelle
FROM dbo.[{TblSteuerstatus}]
WHERE firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Columns are read by position, so the SELECT list order must match these indexes;
            // NULLs become 0, the default enum value, DateTime.MinValue, null for GueltigBis and
            // an empty string. There is no ORDER BY, so the list comes back in whatever order the
            // server returns.
            liste.Add(new UmsatzsteuerStatusZeitraum
            {
                Id        = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0)),
                FirmaId   = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)),
                Art       = r.IsDBNull(2) ? default : (UmsatzsteuerStatusArt)Convert.ToInt32(r.GetValue(2)),
                GueltigVon = r.IsDBNull(3) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(3)),
                GueltigBis = r.IsDBNull(4) ? null : Convert.ToDateTime(r.GetValue(4)),
                Quelle    = r.IsDBNull(5) ? string.Empty : Convert.ToString(r.GetValue(5)) ?? string.Empty,
            });
        }

        return liste;
    }

    // ------------------------------------------------------------------
    // Wirtschaftsjahr (Z 15)
    // ------------------------------------------------------------------

    /// <inheritdoc/>
    public async Task<List<WirtschaftsjahrZeitraum>> GetWirtschaftsjahrAsync()
    {
        var liste = new List<WirtschaftsjahrZeitraum>();
        int firmaId = _firmaIdProvider();

        await using var con = _connectionFactory();
        await con.OpenAsync();

        if (!await TabelleVorhandenAsync(con, TblWirtschaftsjahr))
            return liste;

        await using var cmd = con.CreateCommand();
        cmd.CommandText = $@"
SELECT id, firma_id, beginn_monat, gueltig_von, gueltig_bis, quelle
FROM dbo.[{TblWirtschaftsjahr}]
WHERE firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Same positional mapping as the VAT status; a NULL beginn_monat becomes 0, which is
            // outside 1–12.
            liste.Add(new WirtschaftsjahrZeitraum
            {
                Id         = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0)),
                FirmaId    = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)),
                BeginnMonat = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2)),
                GueltigVon = r.IsDBNull(3) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(3)),
                GueltigBis = r.IsDBNull(4) ? null : Convert.ToDateTime(r.GetValue(4)),
                Quelle     = r.IsDBNull(5) ? string.Empty : Convert.ToString(r.GetValue(5)) ?? string.Empty,
            });
        }

        return liste;
    }

    // ------------------------------------------------------------------
    // Hilfsmethoden
    // ------------------------------------------------------------------

    /// <summary>Anzahl alter Zahlungen ohne Vorgang + Differenz Alt- zu Ledger-Summe, sofern die
    /// Altmigration gelaufen ist.</summary>
    private static async Task<(int anzahl, decimal differenz)> ZaehleDriftAsync(SqlConnection con, int firmaId)
    {
        // Both checks are needed: without the alt_zahlung_id column the query below would fail to
        // compile on the server, not just return nothing.
        if (!await TabelleVorhandenAsync(con, "eingangbuch_Zahlungseingaenge")
            || !await SpalteVorhandenAsync(con, TblVorgang, "alt_zahlung_id"))
            return (0, 0m);

        await using var cmd = con.CreateCommand();
        // Example: 10 old payments, 7 distinct migrated alt ids among live transactions and 1
        // live-less transaction with quelle 90 and no alt id give 10 − 7 − 1 = 2. ISNULL turns the
        // sum over an empty set into 0, so the amount difference stays a number.
        cmd.CommandText = @"
SELECT
    (SELECT COUNT(*) FROM dbo.[eingangbuch_Zahlungseingaenge] WHERE firma_id=@firma_id)
  - (SELECT COUNT(DISTINCT alt_zahlung_id) FROM dbo.[zahlungsvorgaenge]
      WHERE firma_id=@firma_id AND alt_zahlung_id IS NOT NULL
        AND status <> @storniert AND storniert_transaktion_id IS NULL)
  - (SELECT COUNT(*) FROM dbo.[zahlungsvorgaenge]
      WHERE firma_id=@firma_id AND quelle IN (90,91,92) AND alt_zahlung_id IS NULL)
  AS zeilendifferenz,
    (SELECT ISNULL(SUM(betrag),0) FROM dbo.[eingangbuch_Zahlungseingaenge] WHERE firma_id=@firma_id)
  - (SELECT ISNULL(SUM(betrag),0) FROM dbo.[zahlungsvorgaenge]
      WHERE firma_id=@firma_id AND status <> @storniert AND storniert_transaktion_id IS NULL)
  AS betragsdifferenz;";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        // The `status <>` comparison also excludes rows whose status is NULL, because a comparison
        // with NULL is not true.
        cmd.Parameters.AddWithValue("@storniert", (int)PaymentTransactionStatus.Storniert);

        await using var r = await cmd.ExecuteReaderAsync();
        // The scalar subqueries always produce exactly one row; this guard returns zeros if none
        // is read.
        if (!await r.ReadAsync()) return (0, 0m);

        int anzahl = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0));
        decimal differenz = r.IsDBNull(1) ? 0m : Convert.ToDecimal(r.GetValue(1));
        return (anzahl, differenz);
    }

    private static async Task<bool> SpalteVorhandenAsync(SqlConnection con, string tabelle, string spalte)
    {
        await using var cmd = con.CreateCommand();
        // COL_LENGTH returns NULL when either the table or the column is missing, so one check
        // covers both.
        cmd.CommandText = @"SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END;";
        cmd.Parameters.AddWithValue("@t", $"dbo.{tabelle}");
        cmd.Parameters.AddWithValue("@c", spalte);
        object? ergebnis = await cmd.ExecuteScalarAsync();
        // The CASE yields an int, so any other result, including null, counts as absent.
        return ergebnis is int i && i == 1;
    }

    private static async Task<bool> TabelleVorhandenAsync(SqlConnection con, string name)
    {
        await using var cmd = con.CreateCommand();
        // OBJECT_ID is given a schema-qualified name such as dbo.zahlungsvorgaenge and returns
        // NULL when no such object exists.
        cmd.CommandText = @"SELECT CASE WHEN OBJECT_ID(@n) IS NULL THEN 0 ELSE 1 END;";
        cmd.Parameters.AddWithValue("@n", $"dbo.{name}");
        object? ergebnis = await cmd.ExecuteScalarAsync();
        return ergebnis is int i && i == 1;
    }

    private static string BaueIdParameter(SqlCommand cmd, List<int> ids, string praefix)
    {
        // Example: ids [17, 42] with prefix "@d" add @d0 = 17 and @d1 = 42 to the command and
        // return "@d0,@d1" for the IN list.
        var parameterNamen = new List<string>(ids.Count);
        for (int i = 0; i < ids.Count; i++)
        {
            string name = praefix + i.ToString(CultureInfo.InvariantCulture);
            cmd.Parameters.AddWithValue(name, ids[i]);
            parameterNamen.Add(name);
        }
        return string.Join(",", parameterNamen);
    }
}
