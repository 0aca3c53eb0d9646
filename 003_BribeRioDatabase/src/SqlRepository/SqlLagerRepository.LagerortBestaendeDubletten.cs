/*
 * Reads stock-by-location data for the SQL repository and cleans up duplicate storage locations
 * and stock rows. Simple queries return a company's stock rows, inventory heads and article search
 * hits. Two maintenance methods run large server-side SQL batches one after another on a single
 * connection. In those, an earlier batch merges duplicate locations, so that a later batch can
 * find the stock rows the merge made redundant. A private helper books one inventory position
 * inside a caller's transaction using an optimistic check, and another tests whether a column
 * exists.
 */
using Microsoft.Data.SqlClient;
using BribeRio.Database.Lager;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager.Inventur;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using System.Data;
using System.Data.Common;

namespace BribeRio.Database.SqlRepository;

public sealed partial class SqlLagerRepository : ILagerRepository, IInventurRepository, IEbayLagerRepository,
    IInventurMobileZaehlRepository, ILagerBuchungAtomarRepository, ILagerBestandPflegeRepository,
    IInventurKampagnenStartRepository, IBelegLagerRuecknahmeRepository, ILagerRepositoryMitFaehigkeiten
{
    /// <summary>
    /// Marks one inventory position as booked inside the caller's connection and transaction. The
    /// WHERE clause is an optimistic check: the row changes only if it is still unbooked (NULL
    /// counts as unbooked) and its ist_menge still equals istMenge. A second booking or a recount
    /// in between therefore affects zero rows, and the method throws instead of recording a stale
    /// difference.
    /// </summary>
    private async Task MarkierePositionGebuchtAsync(SqlConnection con, SqlTransaction tx, int firmaId,
        int positionId, int istMenge, int differenz, DateTime nowUtc, decimal? ekNetto)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        // ek_netto_gebucht joins the SET list only when ekNetto has a value, so a null price
        // leaves the stored column untouched instead of writing NULL into it.
        cmd.CommandText = @"
UPDATE dbo.[inventur_positionen]
SET bestand_korrigiert = 1,
    korrigiert_am      = @now,
    gebuchte_differenz = @diff" + (ekNetto.HasValue ? @",
    ek_netto_gebucht   = @ek" : "") + @"
WHERE id = @id AND firma_id = @firma AND ISNULL(bestand_korrigiert, 0) = 0
  AND ist_menge = @ist;";
        cmd.Parameters.Add(new SqlParameter("@now", SqlDbType.DateTime2) { Value = nowUtc });
        cmd.Parameters.Add(new SqlParameter("@diff", SqlDbType.Int) { Value = differenz });
        if (ekNetto.HasValue)
        {
            // Precision 18 and scale 4 let the parameter carry four decimal places, e.g. 12.3456.
            cmd.Parameters.Add(new SqlParameter("@ek", SqlDbType.Decimal)
            { Precision = 18, Scale = 4, Value = ekNetto.Value });
        }
        cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = positionId });
        cmd.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = firmaId });
        cmd.Parameters.Add(new SqlParameter("@ist", SqlDbType.Int) { Value = istMenge });
        // Zero affected rows means the position was already booked, belongs to another company, or
        // its count changed. The exception message names the position and the expected count.
        if (await cmd.ExecuteNonQueryAsync() <= 0)
            throw new InvalidOperationException(InventurBuchungsMeldungen.ZaehlungHatSichGeaendert(positionId, istMenge));
    }

    /// <summary>
    /// Tests whether a column exists in a dbo table, within the given transaction. COL_LENGTH
    /// yields NULL when either the table or the column is missing, and the null/DBNull check turns
    /// that into false. Callers pass the bare table name because the dbo. prefix is added here.
    /// </summary>
    private static async Task<bool> HatSpalteAsync(SqlConnection con, SqlTransaction tx,
        string tabelle, string spalte)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COL_LENGTH(@tabelle, @spalte);";
        cmd.Parameters.Add(new SqlParameter("@tabelle", SqlDbType.NVarChar, 200) { Value = "dbo." + tabelle });
        cmd.Parameters.Add(new SqlParameter("@spalte", SqlDbType.NVarChar, 200) { Value = spalte });
        var o = await cmd.ExecuteScalarAsync();
        return o != null && o != DBNull.Value;
    }



    /// <summary>
    /// Liefert alle offenen Lagerbestands-Einträge für einen Lagerort (qty &gt; 0).
    /// </summary>
    public async Task<List<Lagerbestand>> GetLagerbestaendeByLagerortAsync(int firmaId, int lagerortId)
    {
        var list = new List<Lagerbestand>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // SELECT * is mapped by SqlModelMapper into Lagerbestand, so the model is filled from the
        // table's columns. Rows with zero or negative stock are skipped, and the result is ordered
        // by ascending produkt_id.
        cmd.CommandText = @"
SELECT *
FROM dbo.[lagerbestaende]
WHERE firma_id = @firma_id AND lagerort_id = @loid AND bestand_menge > 0
ORDER BY produkt_id;";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@loid", lagerortId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<Lagerbestand>(r));
        return list;
    }

    /// <summary>
    /// Liefert ALLE Lagerbestand-Zeilen eines Lagerorts (inkl. leerer Zeilen).
    /// </summary>
    public async Task<List<Lagerbestand>> GetAlleLagerbestaendeByLagerortAsync(int firmaId, int lagerortId)
    {
        var list = new List<Lagerbestand>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // Unlike the query above, rows with zero or negative stock are kept. The secondary sort on
        // id places several rows of the same product next to each other in ascending id order.
        cmd.CommandText = @"
SELECT *
FROM dbo.[lagerbestaende]
WHERE firma_id = @firma_id AND lagerort_id = @loid
ORDER BY produkt_id, id;";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@loid", lagerortId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<Lagerbestand>(r));
        return list;
    }

    /// <summary>
    /// Gathers the input for per-location inventory position counts with two reads on one
    /// connection: all positive stock rows that have a location, and the distinct parent product
    /// ids. Both lists go to InventurPositionsZaehlung.JeLagerort, which builds the dictionary; no
    /// counting happens in this method.
    /// </summary>
    public async Task<Dictionary<int, int>> GetInventurPositionenJeLagerortAsync(int firmaId)
    {
        var zeilen = new List<Lagerbestand>();
        var vaeter = new List<int>();

        using var con = _connectionFactory();
        await con.OpenAsync();

        // Ending the using block disposes the first reader before the second command runs, because
        // a SqlConnection without MARS allows only one open reader at a time.
        using (var cmd = con.CreateCommand())
        {

            cmd.CommandText = @"
SELECT lagerort_id, produkt_id, bestand_menge
FROM dbo.[lagerbestaende]
WHERE firma_id = @firma_id AND bestand_menge > 0 AND lagerort_id IS NOT NULL;";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // A NULL produkt_id becomes 0. The other two columns cannot be NULL here, because
                // the WHERE clause excludes rows without a location and requires positive stock.
                zeilen.Add(new Lagerbestand
                {
                    LagerOrtId = Convert.ToInt32(r.GetValue(0)),
                    ProduktId = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)),
                    BestandMenge = Convert.ToInt32(r.GetValue(2)),
                });
            }
        }


        using (var cmd = con.CreateCommand())
        {
            // Collects each product id that appears as some product's parent; DISTINCT ensures
            // each id is listed once.
            cmd.CommandText = "SELECT DISTINCT VaterProduktId FROM dbo.[Produkte] WHERE VaterProduktId IS NOT NULL;";
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) vaeter.Add(Convert.ToInt32(r.GetValue(0)));
        }

        return InventurPositionsZaehlung.JeLagerort(zeilen, vaeter);
    }

    /// <summary>
    /// Returns the company's inventory heads in every status except cancelled; status is compared
    /// with the integer value of InventurStatus.Storniert.
    /// </summary>
    public async Task<List<LagerplatzInventur>> GetInventurKoepfeFuerStandAsync(int firmaId)
    {
        var list = new List<LagerplatzInventur>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT *
FROM dbo.[lagerplatz_inventuren]
WHERE firma_id = @firma_id AND status <> @storniert;";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@storniert", (int)BribeRio.SharedModels.Enums.InventurStatus.Storniert);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<LagerplatzInventur>(r));
        return list;
    }

    /// <summary>
    /// Artikelsuche: liefert alle JTL-Bestandszeilen (lagerort_id pro Produkt) mit bestand_menge &gt; 0.
    /// </summary>
    public async Task<List<Lagerbestand>> SearchArtikelLagerorteAsync(int firmaId, string suchbegriff, int limit = 100)
    {
        // A null, empty or blank search term returns an empty list without opening a connection.
        if (string.IsNullOrWhiteSpace(suchbegriff)) return new List<Lagerbestand>();
        // Trims the term and wraps it for a contains match, e.g. " 4711 " becomes "%4711%".
        var term = "%" + suchbegriff.Trim() + "%";
        var list = new List<Lagerbestand>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // The join also requires the product to belong to the same company. Each matching stock
        // row is one hit, so a product stored at three locations yields three rows. TOP (@limit)
        // caps the rows returned after ordering by description and then location.
        cmd.CommandText = @"
SELECT TOP (@limit) lb.*
FROM dbo.[lagerbestaende] lb
INNER JOIN dbo.[Produkte] p ON lb.produkt_id = p.id AND lb.firma_id = p.firma_id
WHERE lb.firma_id = @firma_id
  AND lb.bestand_menge > 0
  AND (
    p.ArtikelNr LIKE @term
    OR p.Bezeichnung LIKE @term
    OR p.Hersteller LIKE @term
    OR p.HerstellerNummer LIKE @term
    OR p.EAN LIKE @term
    OR p.Barcode LIKE @term
  )
ORDER BY p.Bezeichnung, lb.lagerort_id;";
        cmd.Parameters.AddWithValue("@limit", limit);
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@term", term);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<Lagerbestand>(r));
        return list;
    }

    /// <summary>
    /// Merges duplicate JTL-import locations, then deletes duplicate stock rows, in two batches on
    /// one connection. Returns the number of merged locations and the number of deleted stock rows;
    /// the second value is a row count, not a quantity. A non-positive firmaId returns (0, 0)
    /// without touching the database.
    /// </summary>
    public async Task<(int dubletten, long mengeKorrektur)> CleanupJtlLagerDuplikateAsync(
        int firmaId,
        bool alleBestaendeWerdenNeuGeschrieben = false,
        CancellationToken ct = default)
    {
        if (firmaId <= 0) return (0, 0);

        int dupOrte = 0;
        long dupBestand = 0;

        // The connection is disposed asynchronously when the method returns, and both batches run
        // on it in order.
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);


        await using (var cmd = con.CreateCommand())
        {
            // CommandTimeout is in seconds, so 3600 allows the batch one hour.
            cmd.CommandTimeout = 3600;
            // Only locations whose description contains JTL-Wawi-Import are considered. They are
            // grouped by name, parent (NULL as 0) and short code (NULL as empty), and the lowest
            // id in each group is canonical. For example, ids 7, 12 and 30 with equal keys give
            // map rows 12→7 and 30→7 and a count of 2. Child locations, stock rows and, when that
            // table exists, movements are repointed before the duplicate locations are deleted. A
            // leftover #canon_map in the session is dropped first, so SELECT INTO can create it
            // again.
            cmd.CommandText = @"
IF OBJECT_ID('tempdb..#canon_map') IS NOT NULL DROP TABLE #canon_map;

;WITH jtl AS (
    SELECT id, firma_id, [name],
           ISNULL([parent_lagerort_id], 0) AS pid,
           ISNULL([kurzcode], '') AS kc
    FROM dbo.[lagerorte]
    WHERE firma_id = @firma_id
      AND [beschreibung] LIKE '%JTL-Wawi-Import%'
),
canon AS (
    SELECT firma_id, [name], pid, kc, MIN(id) AS canon_id
    FROM jtl
    GROUP BY firma_id, [name], pid, kc
)
SELECT j.id AS dup_id, c.canon_id
INTO #canon_map
FROM jtl j
JOIN canon c
  ON c.firma_id = j.firma_id
 AND c.[name]   = j.[name]
 AND c.pid      = j.pid
 AND c.kc       = j.kc
WHERE j.id <> c.canon_id;

CREATE INDEX IX_canon_map_dup ON #canon_map(dup_id);

DECLARE @dupOrte INT = (SELECT COUNT(*) FROM #canon_map);
-- Verweise auf Duplikat-LagerOrte umbiegen
UPDATE lo
SET    [parent_lagerort_id] = cm.canon_id
FROM   dbo.[lagerorte] lo
JOIN   #canon_map cm ON cm.dup_id = lo.[parent_lagerort_id]
WHERE  lo.firma_id = @firma_id;

UPDATE lb
SET    [lagerort_id] = cm.canon_id
FROM   dbo.[lagerbestaende] lb
JOIN   #canon_map cm ON cm.dup_id = lb.[lagerort_id]
WHERE  lb.firma_id = @firma_id;

IF OBJECT_ID(N'dbo.lagerbewegungen', N'U') IS NOT NULL
BEGIN
    UPDATE bew
    SET    [lagerort_von_id] = cm.canon_id
    FROM   dbo.[lagerbewegungen] bew
    JOIN   #canon_map cm ON cm.dup_id = bew.[lagerort_von_id]
    WHERE  bew.firma_id = @firma_id;

    UPDATE bew
    SET    [lagerort_nach_id] = cm.canon_id
    FROM   dbo.[lagerbewegungen] bew
    JOIN   #canon_map cm ON cm.dup_id = bew.[lagerort_nach_id]
    WHERE  bew.firma_id = @firma_id;
END;

-- Duplikat-LagerOrte löschen
DELETE FROM dbo.[lagerorte]
WHERE id IN (SELECT dup_id FROM #canon_map);

DROP TABLE #canon_map;
SELECT @dupOrte;";
            cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = firmaId });
            var r = await cmd.ExecuteScalarAsync(ct);
            // A null scalar is read as zero merged locations.
            dupOrte = Convert.ToInt32(r ?? 0);
        }


        // This batch runs after the merge: stock rows moved onto a canonical location now share
        // its lagerort_id, so the partition below catches them as duplicates.
        await using (var cmd = con.CreateCommand())
        {
            // In each company/product/location group, the row with the highest id survives and all
            // other rows are staged for deletion. When alleBestaendeWerdenNeuGeschrieben is true,
            // every stock row at a JTL-import location is staged as well. The NOT EXISTS check
            // keeps an id from being staged twice.
            cmd.CommandTimeout = 3600;


            // Deletion runs in chunks. Each pass moves up to 50000 ids from the staging table into
            // @ids and deletes those rows from the table interpolated as TblBestand, until a pass
            // finds nothing left. For example, 120000 staged ids give passes of 50000, 50000 and
            // 20000, then an empty pass, for a total of 120000.
            cmd.CommandText = @"
IF OBJECT_ID('tempdb..#lb_todelete') IS NOT NULL DROP TABLE #lb_todelete;

-- CAST statt blankem 'id': SELECT..INTO wuerde sonst die IDENTITY-Eigenschaft
-- der Quellspalte mitnehmen und das spaetere INSERT INTO #lb_todelete scheitern
-- lassen (""IDENTITY_INSERT ist OFF"").
SELECT CAST(id AS BIGINT) AS id
INTO   #lb_todelete
FROM (
    SELECT id,
           ROW_NUMBER() OVER (
               PARTITION BY firma_id, produkt_id, lagerort_id
               ORDER BY id DESC
           ) AS rn
    FROM dbo.[lagerbestaende]
    WHERE firma_id = @firma_id
) r
WHERE r.rn > 1;
" + (alleBestaendeWerdenNeuGeschrieben
    ? @"
INSERT INTO #lb_todelete (id)
SELECT lb.id
FROM   dbo.[lagerbestaende] lb
JOIN   dbo.[lagerorte] lo
  ON   lo.id = lb.lagerort_id
WHERE  lb.firma_id = @firma_id
  AND  lo.firma_id = @firma_id
  AND  lo.[beschreibung] LIKE '%JTL-Wawi-Import%'
  AND  NOT EXISTS (SELECT 1 FROM #lb_todelete d WHERE d.id = lb.id);
"
    : string.Empty) + $@"
CREATE INDEX IX_lb_todel ON #lb_todelete(id);

DECLARE @ids TABLE (id BIGINT PRIMARY KEY);
DECLARE @gesamt BIGINT = 0;
DECLARE @stapel INT = 1;

WHILE @stapel > 0
BEGIN
    DELETE FROM @ids;

    DELETE TOP (50000) FROM #lb_todelete
    OUTPUT deleted.id INTO @ids;

    SET @stapel = @@ROWCOUNT;

    IF @stapel > 0
    BEGIN
        DELETE lb
        FROM   dbo.[{TblBestand}] lb
        WHERE  lb.id IN (SELECT id FROM @ids);

        SET @gesamt = @gesamt + @stapel;
    END
END

DROP TABLE #lb_todelete;

SELECT CAST(@gesamt AS BIGINT);";
            cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = firmaId });
            var r = await cmd.ExecuteScalarAsync(ct);
            // @gesamt is the sum of the chunk sizes, so this is the number of stock rows deleted.
            dupBestand = Convert.ToInt64(r ?? 0L);
        }

        return (dupOrte, dupBestand);
    }

    /// <summary>
    /// Cleans stock rows in three batches on one connection and returns the total number of stock
    /// rows deleted; removed locations are not counted. A non-positive firmaId returns 0.
    /// </summary>
    public async Task<long> DeduplicateLagerbestandAsync(int firmaId, CancellationToken ct = default)
    {
        if (firmaId <= 0) return 0;
        long geloescht = 0;

        await using var con = _connectionFactory();
        await con.OpenAsync(ct);


        await using (var cmd = con.CreateCommand())
        {
            cmd.CommandTimeout = 600;
            // Deletes stock rows whose location does not exist for the same company. A NULL
            // lagerort_id matches no location either, so such rows are deleted as well.
            cmd.CommandText = @"
DELETE lb
FROM   dbo.[lagerbestaende] lb
LEFT JOIN dbo.[lagerorte] lo
       ON lo.id = lb.lagerort_id AND lo.firma_id = lb.firma_id
WHERE  lb.firma_id = @firma_id
  AND  lo.id IS NULL;

SELECT CAST(@@ROWCOUNT AS BIGINT);";
            cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = firmaId });
            var r = await cmd.ExecuteScalarAsync(ct);
            geloescht += Convert.ToInt64(r ?? 0L);
        }


        await using (var cmd = con.CreateCommand())
        {
            cmd.CommandTimeout = 1800;
            // Keeps one row per company, product and location. The latest letztes_update wins, a
            // missing timestamp sorts as 1900-01-01 and so comes last, and ties go to the higher
            // id. For example, row 5 with a timestamp survives over row 9 without one.
            cmd.CommandText = @"
;WITH ranked AS (
    SELECT id,
           ROW_NUMBER() OVER (
               PARTITION BY firma_id, produkt_id, lagerort_id
               ORDER BY ISNULL(letztes_update, '1900-01-01') DESC, id DESC
           ) AS rn
    FROM dbo.[lagerbestaende]
    WHERE firma_id = @firma_id
)
DELETE lb
FROM   dbo.[lagerbestaende] lb
JOIN   ranked r ON r.id = lb.id
WHERE  r.rn > 1;

SELECT CAST(@@ROWCOUNT AS BIGINT);";
            cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = firmaId });
            var r = await cmd.ExecuteScalarAsync(ct);
            geloescht += Convert.ToInt64(r ?? 0L);
        }

        await using (var cmd = con.CreateCommand())
        {
            cmd.CommandTimeout = 1800;
            // Uses the same grouping as the JTL merge, but over all of the company's locations,
            // and HAVING COUNT(*) > 1 limits the map to real duplicates. Stock at a duplicate
            // location is deleted when the canonical location already holds that product.
            // Remaining rows are then repointed, which can still bring one product from two
            // duplicates onto the canonical location, so a ranked pass keeps one of them. Child
            // locations and movements are repointed before the duplicates are deleted.
            cmd.CommandText = @"
IF OBJECT_ID('tempdb..#canon_any') IS NOT NULL DROP TABLE #canon_any;

;WITH gruppe AS (
    SELECT id,
           firma_id,
           [name],
           ISNULL([parent_lagerort_id], 0) AS pid,
           ISNULL([kurzcode], '')          AS kc
    FROM dbo.[lagerorte]
    WHERE firma_id = @firma_id
),
kanon AS (
    SELECT firma_id, [name], pid, kc, MIN(id) AS canon_id
    FROM gruppe
    GROUP BY firma_id, [name], pid, kc
    HAVING COUNT(*) > 1
)
SELECT g.id AS dup_id, k.canon_id
INTO   #canon_any
FROM   gruppe g
JOIN   kanon k
  ON   k.firma_id = g.firma_id
 AND   k.[name]   = g.[name]
 AND   k.pid      = g.pid
 AND   k.kc       = g.kc
WHERE  g.id <> k.canon_id;

-- Lagerbestand-Duplikate vorher löschen, wo Kanon bereits einen Bestand hat
;WITH kollision AS (
    SELECT lb_dup.id AS dup_id
    FROM   dbo.[lagerbestaende] lb_dup
    JOIN   #canon_any cm ON cm.dup_id = lb_dup.lagerort_id
    JOIN   dbo.[lagerbestaende] lb_can
      ON   lb_can.firma_id    = lb_dup.firma_id
     AND   lb_can.produkt_id  = lb_dup.produkt_id
     AND   lb_can.lagerort_id = cm.canon_id
    WHERE  lb_dup.firma_id = @firma_id
)
DELETE lb
FROM   dbo.[lagerbestaende] lb
JOIN   kollision k ON k.dup_id = lb.id;

DECLARE @bestandGeloescht BIGINT = @@ROWCOUNT;

-- Nicht kollidierende Lagerbestand-Zeilen auf Kanon umhängen
UPDATE lb
SET    lagerort_id = cm.canon_id
FROM   dbo.[lagerbestaende] lb
JOIN   #canon_any cm ON cm.dup_id = lb.lagerort_id
WHERE  lb.firma_id = @firma_id;

-- Mehrere umgehängte Zeilen desselben Produkts am Kanon auf eine reduzieren
;WITH ranked_kanon AS (
    SELECT id,
           ROW_NUMBER() OVER (
               PARTITION BY firma_id, produkt_id, lagerort_id
               ORDER BY ISNULL(letztes_update, '1900-01-01') DESC, id DESC
           ) AS rn
    FROM dbo.[lagerbestaende]
    WHERE firma_id = @firma_id
      AND lagerort_id IN (SELECT canon_id FROM #canon_any)
)
DELETE lb
FROM   dbo.[lagerbestaende] lb
JOIN   ranked_kanon rk ON rk.id = lb.id
WHERE  rk.rn > 1;

SET @bestandGeloescht = @bestandGeloescht + @@ROWCOUNT;

-- Duplikat-LagerOrte, die auf andere Parents verweisen, umbiegen
UPDATE lo
SET    [parent_lagerort_id] = cm.canon_id
FROM   dbo.[lagerorte] lo
JOIN   #canon_any cm ON cm.dup_id = lo.[parent_lagerort_id]
WHERE  lo.firma_id = @firma_id;

-- Bewegungen auf Kanon umhängen
IF OBJECT_ID(N'dbo.lagerbewegungen', N'U') IS NOT NULL
BEGIN
    UPDATE bew
    SET    lagerort_von_id = cm.canon_id
    FROM   dbo.[lagerbewegungen] bew
    JOIN   #canon_any cm ON cm.dup_id = bew.lagerort_von_id
    WHERE  bew.firma_id = @firma_id;

    UPDATE bew
    SET    lagerort_nach_id = cm.canon_id
    FROM   dbo.[lagerbewegungen] bew
    JOIN   #canon_any cm ON cm.dup_id = bew.lagerort_nach_id
    WHERE  bew.firma_id = @firma_id;
END;

-- Leere Duplikat-LagerOrte löschen
DELETE FROM dbo.[lagerorte]
WHERE id IN (SELECT dup_id FROM #canon_any);

DROP TABLE #canon_any;

SELECT @bestandGeloescht;";
            cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = firmaId });
            var r = await cmd.ExecuteScalarAsync(ct);
            // Only stock rows deleted in this batch are added; the deleted locations do not count
            // toward the total.
            geloescht += Convert.ToInt64(r ?? 0L);
        }

        return geloescht;
    }


    /// <summary>
    /// Audit insert for inventory campaign actions. OUTPUT INSERTED.id returns the new row's id as
    /// a single scalar, and the caller must supply all thirteen parameters.
    /// </summary>
    private static readonly string ProtokollInsertSql = @"
INSERT INTO dbo.[inventur_kampagne_protokoll]
    (firma_id, kampagne_id, aktion, von_status, nach_status, anzahl, vorher, nachher, begruendung, detail, benutzer_id, benutzer_name, zeitpunkt)
OUTPUT INSERTED.id
VALUES (@firma, @kampagne, @aktion, @von, @nach, @anzahl, @vorher, @nachher, @begruendung, @detail, @benutzer, @name, @zeit);";

    /// <summary>
    /// Maps null to DBNull.Value, which ADO.NET needs in order to send SQL NULL; non-null values
    /// pass through unchanged.
    /// </summary>
    internal static object DbWertOderNull(object? wert)
    {
        return wert ?? DBNull.Value;
    }
}
