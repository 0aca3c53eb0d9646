/*
 * Searches one company's stock rows and cleans up duplicate storage locations and duplicate stock
 * rows. The search builds a LIKE pattern and maps each row through SqlModelMapper. Each cleanup
 * method opens a single connection and runs several batches on it in a fixed order, so temp tables
 * created by one batch stay visible to the next. Every cleanup step only touches rows of the given
 * company, and a company id of zero or below returns zero counts without opening a connection.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository;

public sealed partial class SqlLagerRepository : ILagerRepository
{
    /// <summary>
    /// Inserts one audit row for an inventory campaign and returns the generated key through OUTPUT
    /// INSERTED.id, so ExecuteScalar yields the new id.
    /// </summary>
    private static readonly string ProtokollInsertSql = @"
INSERT INTO dbo.[inventur_kampagne_protokoll]
    (firma_id, kampagne_id, aktion, von_status, nach_status, anzahl, vorher, nachher, begruendung, detail, benutzer_id, benutzer_name, zeitpunkt)
OUTPUT INSERTED.id
VALUES (@firma, @kampagne, @aktion, @von, @nach, @anzahl, @vorher, @nachher, @begruendung, @detail, @benutzer, @name, @zeit);";

    /// <summary>
    /// Turns null into DBNull.Value, because a SqlParameter whose Value is C# null counts as not
    /// supplied instead of being sent as SQL NULL.
    /// </summary>
    internal static object DbWert(object w)
    {
        return w ?? DBNull.Value;
    }

    public async Task<List<Lagerbestand>> SearchArtikelLagerorteAsync(int firmaId, string suchbegriff, int limit = 100)
    {
        // Empty or whitespace input returns an empty list without opening a connection.
        if (string.IsNullOrWhiteSpace(suchbegriff))
            return new List<Lagerbestand>();

        // For example " abc " becomes "%abc%", which matches the text anywhere in the column; any
        // % or _ in the input still act as wildcards.
        string term = "%" + suchbegriff.Trim() + "%";
        List<Lagerbestand> results = new List<Lagerbestand>();

        using (SqlConnection con = _connectionFactory())
        {
            await con.OpenAsync();
            using (SqlCommand cmd = con.CreateCommand())
            {
                // Only rows with a positive quantity are returned, and product rows are matched on
                // both product id and company id; TblBestand is interpolated, while every value
                // from the caller goes through parameters.
                cmd.CommandText = $@"
SELECT TOP (@limit) lb.*
FROM dbo.[{TblBestand}] lb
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
                using (SqlDataReader r = await cmd.ExecuteReaderAsync())
                {
                    while (await r.ReadAsync())
                        results.Add(SqlModelMapper.Map<Lagerbestand>(r));
                    // Returning inside the using blocks disposes the reader, command and
                    // connection on the way out.
                    return results;
                }
            }
        }
    }

    public async Task<(int Orte, long Bestaende)> CleanupJtlLagerDuplikateAsync(int firmaId, bool alleBestaendeWerdenNeuGeschrieben = false, CancellationToken ct = default)
    {
        if (firmaId <= 0) return (0, 0);

        int dupOrte = 0;
        long dupBestand = 0;

        await using var con = _connectionFactory();
        await con.OpenAsync(ct);

        await using (var cmdMap = con.CreateCommand())
        {
            // Created in its own parameterless batch: parameterized commands run through
            // sp_executesql, and a temp table created inside that call would be dropped when it
            // returns, so the later batches could not see it.
            cmdMap.CommandText = "IF OBJECT_ID('tempdb..#canon_map') IS NOT NULL DROP TABLE #canon_map; CREATE TABLE #canon_map (dup_id BIGINT NOT NULL, canon_id BIGINT NOT NULL);";
            await cmdMap.ExecuteNonQueryAsync(ct);
        }

        // 1. Duplikat-LagerOrte identifizieren
        await using (var cmd = con.CreateCommand())
        {
            cmd.CommandTimeout = 600;
            // Only locations whose description contains JTL-Wawi-Import are grouped, by name,
            // parent (null as 0) and short code (null as empty); the lowest id in each group is
            // kept. Example: ids 5, 9 and 12 in one group give rows (9,5) and (12,5), so the count
            // is 2.
            cmd.CommandText = @"
DELETE FROM #canon_map;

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
INSERT INTO #canon_map (dup_id, canon_id)
SELECT j.id AS dup_id, c.canon_id
FROM jtl j
JOIN canon c
  ON c.firma_id = j.firma_id
 AND c.[name]   = j.[name]
 AND c.pid      = j.pid
 AND c.kc       = j.kc
WHERE j.id <> c.canon_id;

CREATE INDEX IX_canon_map_dup ON #canon_map(dup_id);

SELECT CAST(COUNT(*) AS INT) FROM #canon_map;";

            cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = firmaId });
            var c = await cmd.ExecuteScalarAsync(ct);
            dupOrte = Convert.ToInt32(c ?? 0);
        }

        // With no duplicates the table is dropped in the other branch instead, so it never
        // outlives this method's batches.
        if (dupOrte > 0)
        {
            // 2. Verweise auf Duplikat-LagerOrte umbiegen (parent_lagerort_id, lagerbestaende.lagerort_id, lagerbewegungen.lagerort_id)
            await using (var cmd = con.CreateCommand())
            {
                cmd.CommandTimeout = 3600;
                // Parents, stock rows and movements are pointed at the kept location before the
                // duplicates are deleted, so no row still refers to a removed location. Moving
                // stock rows this way can leave two rows for one product and location; step 3
                // below removes those.
                cmd.CommandText = @"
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

UPDATE bew
SET    [lagerort_id] = cm.canon_id
FROM   dbo.[lagerbewegungen] bew
JOIN   #canon_map cm ON cm.dup_id = bew.[lagerort_id]
WHERE  bew.firma_id = @firma_id;

-- Duplikat-LagerOrte löschen
DELETE FROM dbo.[lagerorte]
WHERE id IN (SELECT dup_id FROM #canon_map);

DROP TABLE #canon_map;";

                cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = firmaId });
                await cmd.ExecuteNonQueryAsync(ct);
            }
        }
        else
        {
            await using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = "IF OBJECT_ID('tempdb..#canon_map') IS NOT NULL DROP TABLE #canon_map;";
                await cmd.ExecuteNonQueryAsync(ct);
            }
        }

        // 3. Doppelte Lagerbestand-Zeilen (die gleiche Kombination Produkt+LagerOrt existiert mehrfach)
        //    - ohne JTL-Neuschreib-Option: den neuesten Satz behalten.
        //    - mit Neuschreib-Option (alleBestaendeWerdenNeuGeschrieben = true): ALLE
        //      JTL-Import-Zeilen löschen, weil danach die gesamte lagerbestaende-Tabelle
        //      anhand der aktuellen JTL-Rohdaten neu geschrieben wird.
        await using (var cmd = con.CreateCommand())
        {
            cmd.CommandTimeout = 3600;
            // Within each company, product and location, every row except the one with the highest
            // id is queued. Example: ids 10, 11 and 14 for the same pair queue 10 and 11. With the
            // flag set, every row at a JTL-import location is queued as well, and NOT EXISTS keeps
            // ids from being queued twice.
            cmd.CommandText = $@"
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
{(alleBestaendeWerdenNeuGeschrieben ? @"
INSERT INTO #lb_todelete (id)
SELECT lb.id
FROM   dbo.[lagerbestaende] lb
JOIN   dbo.[lagerorte] lo
  ON   lo.id = lb.lagerort_id
WHERE  lb.firma_id = @firma_id
  AND  lo.firma_id = @firma_id
  AND  lo.[beschreibung] LIKE '%JTL-Wawi-Import%'
  AND  NOT EXISTS (SELECT 1 FROM #lb_todelete d WHERE d.id = lb.id);
" : string.Empty)}
CREATE INDEX IX_lb_todel ON #lb_todelete(id);

DECLARE @ids TABLE (id BIGINT PRIMARY KEY);
DECLARE @gesamt BIGINT = 0;
DECLARE @stapel INT = 1;

WHILE @stapel > 0
BEGIN
    DELETE FROM @ids;

    DELETE TOP ({50000}) FROM #lb_todelete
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
            // The batch deletes the queued ids in chunks of 50000 until a chunk comes back empty,
            // and returns the running total as its single value, which becomes the stock count in
            // the result.
            var r3 = await cmd.ExecuteScalarAsync(ct);
            dupBestand = Convert.ToInt64(r3 ?? 0L);
        }

        return (dupOrte, dupBestand);
    }

    public async Task<long> DeduplicateLagerbestandAsync(int firmaId, CancellationToken ct = default)
    {
        if (firmaId <= 0)
            return 0L;

        long geloescht = 0L;

        await using var con = _connectionFactory();
        await con.OpenAsync(ct);

        // 1) Lagerbestand-Zeilen, die auf nicht mehr existierende LagerOrte zeigen
        await using (var cmd = con.CreateCommand())
        {
            cmd.CommandTimeout = 600;
            // Removes rows whose location is missing or belongs to another company, since the join
            // requires matching company ids.
            cmd.CommandText = @"
DELETE lb
FROM   dbo.[lagerbestaende] lb
LEFT JOIN dbo.[lagerorte] lo
       ON lo.id = lb.lagerort_id AND lo.firma_id = lb.firma_id
WHERE  lb.firma_id = @firma_id
  AND  lo.id IS NULL;

SELECT CAST(@@ROWCOUNT AS BIGINT);";

            cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = firmaId });
            var r1 = await cmd.ExecuteScalarAsync(ct);
            geloescht += Convert.ToInt64(r1 ?? 0L);
        }

        // 2) Exakte Duplikate von lagerbestaende entfernen: gleiche (firma_id, produkt_id, lagerort_id)
        await using (var cmd = con.CreateCommand())
        {
            cmd.CommandTimeout = 1800;
            // Keeps the row with the latest letztes_update per product and location; a null date
            // sorts as 1900-01-01, and ties keep the highest id.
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
            var r2 = await cmd.ExecuteScalarAsync(ct);
            geloescht += Convert.ToInt64(r2 ?? 0L);
        }

        // 3) Duplikat-LagerOrte (gleicher Name + gleicher Parent + gleicher Kurzcode) zusammenführen.
        //    Ergebnis: Duplikat-Orte verschwinden, Lagerbestand + Stammdaten hängen am Kanon.
        await using (var cmd = con.CreateCommand())
        {
            cmd.CommandTimeout = 1800;
            // Unlike the JTL cleanup, this covers all of the company's locations with the same
            // name, parent and short code, and the lowest id is kept. Before stock rows are moved,
            // a row at a duplicate location is deleted if the kept location already has that
            // product, or if another duplicate of the same kept location holds that product with a
            // higher id. Only these collision deletes are returned; moved rows, redirected parents
            // and movements, and deleted locations are not counted.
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
    UNION
    SELECT lb_dup.id AS dup_id
    FROM   dbo.[lagerbestaende] lb_dup
    JOIN   #canon_any cm ON cm.dup_id = lb_dup.lagerort_id
    JOIN   dbo.[lagerbestaende] lb_oth
      ON   lb_oth.firma_id   = lb_dup.firma_id
     AND   lb_oth.produkt_id = lb_dup.produkt_id
     AND   lb_oth.id         > lb_dup.id
    JOIN   #canon_any cm2 ON cm2.dup_id = lb_oth.lagerort_id AND cm2.canon_id = cm.canon_id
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

-- Duplikat-LagerOrte, die auf andere Parents verweisen, umbiegen
UPDATE lo
SET    [parent_lagerort_id] = cm.canon_id
FROM   dbo.[lagerorte] lo
JOIN   #canon_any cm ON cm.dup_id = lo.[parent_lagerort_id]
WHERE  lo.firma_id = @firma_id;

-- Bewegungen auf Kanon umhängen
UPDATE bew
SET    lagerort_id = cm.canon_id
FROM   dbo.[lagerbewegungen] bew
JOIN   #canon_any cm ON cm.dup_id = bew.lagerort_id
WHERE  bew.firma_id = @firma_id;

-- Leere Duplikat-LagerOrte löschen
DELETE FROM dbo.[lagerorte]
WHERE id IN (SELECT dup_id FROM #canon_any);

DROP TABLE #canon_any;

SELECT @bestandGeloescht;";

            cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = firmaId });
            var r3 = await cmd.ExecuteScalarAsync(ct);
            // The total is the sum of orphan rows, exact duplicates and collision deletes from the
            // three steps.
            geloescht += Convert.ToInt64(r3 ?? 0L);
        }

        return geloescht;
    }
}
