/*
 * Reads stock rows and inventory headers of one firma for storage-place inventory. Two methods
 * return the stock rows of one place, one with positive quantities only and one with every row. A
 * third loads positive stock rows and parent product ids and hands both to the shared counting
 * logic to get counts per place. The last loads every inventory header that is not cancelled, and
 * each method opens its own connection.
 */
#nullable enable
using Microsoft.Data.SqlClient;
using SharedInventur = BribeRio.SharedModels.Lager.Inventur;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Implementierung: lagerort-gebundene Bestands- und Inventurkopf-Abfragen sowie die
/// Zählung der Inventurpositionen je Lagerort (fachliche Logik in
/// SharedInventur.InventurPositionsZaehlung).
/// </summary>
public partial class SqlLagerRepository
{
    /// <summary>
    /// Only rows with a positive quantity are returned, ordered by product id; empty or negative
    /// stock is left out.
    /// </summary>
    public async Task<List<BribeRio.SharedModels.Lagerbestand>>
        GetLagerbestaendeByLagerortAsync(int firmaId, int lagerortId)
    {
        var liste = new List<BribeRio.SharedModels.Lagerbestand>();

        await using var con = _connectionFactory();
        await con.OpenAsync();

        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT *
FROM dbo.[lagerbestaende]
WHERE firma_id = @firma_id AND lagerort_id = @loid AND bestand_menge > 0
ORDER BY produkt_id;";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@loid", lagerortId);

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            liste.Add(SqlModelMapper.Map<BribeRio.SharedModels.Lagerbestand>(r));

        return liste;
    }

    /// <summary>
    /// Unlike the method above, rows with zero or negative quantity are included, and id breaks
    /// ties between rows of the same product so the order is stable.
    /// </summary>
    public async Task<List<BribeRio.SharedModels.Lagerbestand>>
        GetAlleLagerbestaendeByLagerortAsync(int firmaId, int lagerortId)
    {
        var liste = new List<BribeRio.SharedModels.Lagerbestand>();

        await using var con = _connectionFactory();
        await con.OpenAsync();

        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT *
FROM dbo.[lagerbestaende]
WHERE firma_id = @firma_id AND lagerort_id = @loid
ORDER BY produkt_id, id;";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@loid", lagerortId);

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            liste.Add(SqlModelMapper.Map<BribeRio.SharedModels.Lagerbestand>(r));

        return liste;
    }

    public async Task<Dictionary<int, int>>
        GetInventurPositionenJeLagerortAsync(int firmaId)
    {
        var zeilen = new List<BribeRio.SharedModels.Lagerbestand>();
        var vaeter = new List<int>();

        await using var con = _connectionFactory();
        await con.OpenAsync();

        // The first reader sits in its own block so it is closed before the second command runs; a
        // connection without MARS cannot run a command while a reader is still open.
        await using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = @"
SELECT lagerort_id, produkt_id, bestand_menge
FROM dbo.[lagerbestaende]
WHERE firma_id = @firma_id AND bestand_menge > 0 AND lagerort_id IS NOT NULL;";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            await using var r = await cmd.ExecuteReaderAsync();
            // Only place, product and quantity are filled; a NULL product id becomes 0, while the
            // query already excludes rows without a place.
            while (await r.ReadAsync())
                zeilen.Add(new BribeRio.SharedModels.Lagerbestand
                {
                    LagerOrtId = Convert.ToInt32(r.GetValue(0)),
                    ProduktId = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)),
                    BestandMenge = Convert.ToInt32(r.GetValue(2)),
                });
        }

        await using (var cmd = con.CreateCommand())
        {
            // Parent product ids are read from every Produkte row, with no firma filter, each id
            // once.
            cmd.CommandText = "SELECT DISTINCT VaterProduktId FROM dbo.[Produkte] WHERE VaterProduktId IS NOT NULL;";
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                vaeter.Add(Convert.ToInt32(r.GetValue(0)));
        }

        // The counting itself is done by InventurPositionsZaehlung.JeLagerort, which receives the
        // stock rows and the parent ids.
        return SharedInventur.InventurPositionsZaehlung.JeLagerort(zeilen, vaeter);
    }

    public async Task<List<BribeRio.SharedModels.LagerplatzInventur>>
        GetInventurKoepfeFuerStandAsync(int firmaId)
    {
        var liste = new List<BribeRio.SharedModels.LagerplatzInventur>();

        await using var con = _connectionFactory();
        await con.OpenAsync();

        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT *
FROM dbo.[lagerplatz_inventuren]
WHERE firma_id = @firma_id AND status <> @storniert;";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        // Cancelled headers are excluded by binding the Abgebrochen enum value as a parameter
        // rather than a literal status number.
        cmd.Parameters.AddWithValue("@storniert", (int)BribeRio.SharedModels.LagerplatzInventurStatus.Abgebrochen);

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            liste.Add(SqlModelMapper.Map<BribeRio.SharedModels.LagerplatzInventur>(r));

        return liste;
    }
}
