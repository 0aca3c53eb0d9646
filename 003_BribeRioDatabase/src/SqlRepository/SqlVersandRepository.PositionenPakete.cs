/*
 * Reads and writes shipment positions, packages and package positions in SQL Server, always
 * restricting each row to the current firma_id by joining up to its parent shipment header. Each
 * method opens its own connection from the connection factory and disposes it before returning.
 * Reads map each result row with SqlModelMapper. Inserts and full updates run SQL plans that
 * _builder builds per table and that are filled with the entity and the repository context. The
 * label methods and DeletePaket put extra conditions in their WHERE clauses, so that a package
 * holding a valid, non-cancelled label is neither relabelled nor deleted.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Versand;
using System.Data;

namespace BribeRio.Database.SqlRepository;

public sealed partial class SqlVersandRepository : IVersandRepository, IVersandKernRepository
{
    // Auftragsversand (ShipmentPosition)
    public async Task<List<ShipmentPosition>> GetShipmentPositionenAsync(int shipmentId)
    {
        // The context is taken before the query runs. Positions whose shipment belongs to another
        // firma_id are dropped by the join, so a foreign shipmentId returns an empty list rather
        // than an error.
        SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
        var output = new List<ShipmentPosition>();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = """
SELECT sp.* FROM dbo.[shipment_positionen] sp
INNER JOIN dbo.[shipments] s ON s.id = sp.shipment_id
WHERE sp.shipment_id = @sid AND s.firma_id = @firma_id
ORDER BY sp.id;
""";
        cmd.Parameters.AddWithValue("@sid", shipmentId);
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            output.Add(SqlModelMapper.Map<ShipmentPosition>(r));
        return output;
    }

    /// <summary>
    /// Inserts through the builder's plan for TblPosition. ExecuteScalar returns the generated key,
    /// which is written back into position.Id, so the returned object is the same instance the
    /// caller passed in.
    /// </summary>
    public async Task<ShipmentPosition> AddShipmentPositionAsync(ShipmentPosition position)
    {
        if (position is null)
            throw new ArgumentNullException(nameof(position));
        await using var con = _connectionFactory();
        await con.OpenAsync();
        SqlAutoCommandBuilder.SqlInsertPlan<ShipmentPosition> plan =
            await _builder.BuildInsertAsync<ShipmentPosition>(con, TblPosition);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        plan.FillParams(cmd, position, GetCtx());
        object? scalar = await cmd.ExecuteScalarAsync();
        // TrySet assigns the property by name. The caller must not rely on Id before this line has
        // run.
        SqlModelMapper.TrySet(position, "Id", Convert.ToInt32(scalar));
        return position;
    }

    /// <summary>
    /// The plan is keyed on "id" and "firma_id". The entity's own Id is passed as the key value, so
    /// an unset Id matches no row and the update silently does nothing.
    /// </summary>
    public async Task<ShipmentPosition> UpdateShipmentPositionAsync(ShipmentPosition position)
    {
        if (position is null)
            throw new ArgumentNullException(nameof(position));
        await using var con = _connectionFactory();
        await con.OpenAsync();
        SqlAutoCommandBuilder.SqlUpdatePlan<ShipmentPosition> plan =
            await _builder.BuildUpdateAsync<ShipmentPosition>(con, TblPosition, "id", "firma_id");
        await using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        plan.FillParams(cmd, position, GetCtx(), position.Id);
        // The affected row count is discarded, so updating a row of another firma_id is
        // indistinguishable from success.
        await cmd.ExecuteNonQueryAsync();
        return position;
    }

    public async Task DeleteShipmentPositionAsync(int id)
    {
        SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Erst die Packstück-Zuordnungen, dann die Position.
        cmd.CommandText = """
DELETE pp
FROM dbo.[paket_positionen] pp
INNER JOIN dbo.[shipment_positionen] sp ON sp.id = pp.shipment_position_id
INNER JOIN dbo.[shipments] s ON s.id = sp.shipment_id
WHERE pp.shipment_position_id = @id AND s.firma_id = @firma_id;
DELETE sp
FROM dbo.[shipment_positionen] sp
INNER JOIN dbo.[shipments] s ON s.id = sp.shipment_id
WHERE sp.id = @id AND s.firma_id = @firma_id;
""";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        // If the id does not exist or belongs to another firma_id, both statements match zero rows
        // and no error is raised.
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Loads the packages of many shipments in one pass. The whole result is filtered by firma_id
    /// and sorted in memory at the end.
    /// </summary>
    public async Task<List<Paket>> GetPaketeByShipmentIdsAsync(IReadOnlyCollection<int> shipmentIds)
    {
        var output = new List<Paket>();
        // A null input counts as empty, non-positive ids are dropped and duplicates are removed.
        // For example, [3, 0, 3, -1, 7] becomes [3, 7], and an input left empty returns an empty
        // list without touching the database.
        List<int> eindeutig = (shipmentIds ?? Array.Empty<int>()).Where(id => id > 0).Distinct().ToList();
        if (eindeutig.Count == 0)
            return output;
        SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        // Ids are sent in blocks of 500 parameters each, which keeps every command well under SQL
        // Server's 2100-parameter limit. For example, 1200 ids run three queries with 500, 500 and
        // 200 placeholders.
        foreach (int[] block in eindeutig.Chunk(500))
        {
            // A fresh command per block lets Platzhalter restart its names at @sid0 without
            // clashing with the previous block's parameters.
            await using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT p.* FROM dbo.[pakete] p " +
                              "INNER JOIN dbo.[shipments] s ON s.id = p.shipment_id " +
                              "WHERE s.firma_id = @firma_id AND p.shipment_id IN (" +
                              string.Join(",", Platzhalter(cmd, block)) + ");";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                output.Add(SqlModelMapper.Map<Paket>(r));
        }
        // The blocks arrive in database order, block after block. This final sort makes the output
        // independent of chunking: by shipment, then by package number, then by id as a
        // tie-breaker.
        return output.OrderBy(p => p.ShipmentId).ThenBy(p => p.PaketNr).ThenBy(p => p.Id).ToList();
    }

    private static List<string> Platzhalter(SqlCommand cmd, int[] block)
    {
        var names = new List<string>(block.Length);
        for (int i = 0; i < block.Length; i++)
        {
            string name = "@sid" + i;
            names.Add(name);
            cmd.Parameters.AddWithValue(name, block[i]);
        }
        return names;
    }

    // Pakete (Packstücke)
    public async Task<List<Paket>> GetPaketeAsync(int shipmentId)
    {
        SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
        var output = new List<Paket>();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Sorted by package number, unlike the batch variant, which sorts by shipment first.
        cmd.CommandText = """
SELECT p.* FROM dbo.[pakete] p
INNER JOIN dbo.[shipments] s ON s.id = p.shipment_id
WHERE p.shipment_id = @sid AND s.firma_id = @firma_id
ORDER BY p.paket_nr;
""";
        cmd.Parameters.AddWithValue("@sid", shipmentId);
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            output.Add(SqlModelMapper.Map<Paket>(r));
        return output;
    }

    /// <summary>
    /// Blank or whitespace-only input returns null without opening a connection. Otherwise the
    /// value is trimmed before matching, so "  ABC " finds "ABC".
    /// </summary>
    public async Task<Paket?> GetPaketByTrackingAsync(string trackingNummer)
    {
        if (string.IsNullOrWhiteSpace(trackingNummer))
            return null;
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Das Tracking ist nur je Firma eindeutig —
        // also immer ueber die Firma des Versand-Headers filtern.
        cmd.CommandText = """
SELECT TOP 1 p.* FROM dbo.[pakete] p
INNER JOIN dbo.[shipments] s ON s.id = p.shipment_id
WHERE s.firma_id = @firma_id AND p.tracking_nummer = @t;
""";
        // Here the firma id comes straight from _firmaIdProvider instead of the repository context
        // used elsewhere.
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@t", trackingNummer.Trim());
        await using var r = await cmd.ExecuteReaderAsync();
        // TOP 1 without ORDER BY picks an arbitrary row if several packages of the same firma
        // share the tracking number.
        return await r.ReadAsync() ? SqlModelMapper.Map<Paket>(r) : null;
    }

    /// <summary>
    /// Same insert pattern as for positions: the builder's plan for TblPaket, then the generated
    /// key is written back into paket.Id.
    /// </summary>
    public async Task<Paket> AddPaketAsync(Paket paket)
    {
        if (paket is null)
            throw new ArgumentNullException(nameof(paket));
        await using var con = _connectionFactory();
        await con.OpenAsync();
        SqlAutoCommandBuilder.SqlInsertPlan<Paket> plan =
            await _builder.BuildInsertAsync<Paket>(con, TblPaket);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        plan.FillParams(cmd, paket, GetCtx());
        object? scalar = await cmd.ExecuteScalarAsync();
        SqlModelMapper.TrySet(paket, "Id", Convert.ToInt32(scalar));
        return paket;
    }

    public async Task<Paket> UpdatePaketAsync(Paket paket)
    {
        if (paket is null)
            throw new ArgumentNullException(nameof(paket));
        await using var con = _connectionFactory();
        await con.OpenAsync();
        SqlAutoCommandBuilder.SqlUpdatePlan<Paket> plan =
            await _builder.BuildUpdateAsync<Paket>(con, TblPaket, "id", "firma_id");
        await using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        // The update is keyed on paket.Id and firma_id, and the affected row count is ignored.
        plan.FillParams(cmd, paket, GetCtx(), paket.Id);
        await cmd.ExecuteNonQueryAsync();
        return paket;
    }

    /// <summary>
    /// Bulk-Update fuer Massenaktionen:
    /// setzt NUR Vorlage + Gewicht + Laenge/Breite/Hoehe — nichts anderes.
    /// </summary>
    public async Task UpdatePaketMasseAsync(Paket paket)
    {
        if (paket is null)
            throw new ArgumentNullException(nameof(paket));
        SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = """
UPDATE p
SET p.verpackungsvorlage_id = @vorlage, p.gewicht_kg = @gewicht, p.laenge_cm = @laenge, p.breite_cm = @breite, p.hoehe_cm = @hoehe
FROM dbo.[pakete] p
INNER JOIN dbo.[shipments] s ON s.id = p.shipment_id
WHERE p.id = @id AND s.firma_id = @firma_id;
""";
        // Null properties are stored as DBNull, so a mass update with an empty field clears that
        // column rather than leaving it unchanged.
        cmd.Parameters.AddWithValue("@vorlage", (object?)paket.VerpackungsvorlageId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@gewicht", (object?)paket.GewichtKg ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@laenge", (object?)paket.LaengeCm ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@breite", (object?)paket.BreiteCm ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@hoehe", (object?)paket.HoeheCm ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", paket.Id);
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        // No result is returned. A package of another firma_id is skipped silently.
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns true only when exactly one row was updated. False means the id was not found for
    /// this firma_id or the package already holds a valid label.
    /// </summary>
    public async Task<bool> TrageLabelEinAsync(Paket paket)
    {
        if (paket is null)
            throw new ArgumentNullException(nameof(paket));
        SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Nur solange das Tracking noch leer ist ODER das Label storniert wurde
        // (nach einer Stornierung das Packstück wieder abschicken). Ein gültiges Label
        // wird nicht überschrieben. Liefert @@ROWCOUNT als 1 bei Erfolg, 0 wenn ein anderer Job
        // dem Packstück schneller ein Label verpasst hat.
        cmd.CommandText = """
UPDATE p
SET p.tracking_nummer = @tracking, p.tracking_url = @url, p.label_pdf_pfad = @pfad, p.label_erstellt_am = @am,
    p.carrier_referenz = @referenz, p.status = @status,
    p.label_storniert = 0, p.label_storniert_am = NULL, p.label_storniert_grund = NULL
FROM dbo.[pakete] p
INNER JOIN dbo.[shipments] s ON s.id = p.shipment_id
WHERE p.id = @id AND s.firma_id = @firma_id
  AND (NULLIF(LTRIM(RTRIM(p.tracking_nummer)), N'') IS NULL OR ISNULL(p.label_storniert, 0) = 1);
SELECT @@ROWCOUNT;
""";
        cmd.Parameters.AddWithValue("@tracking", (object?)paket.TrackingNummer ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@url", (object?)paket.TrackingUrl ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@pfad", (object?)paket.LabelPdfPfad ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@am", (object?)paket.LabelErstelltAm ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@referenz", (object?)paket.CarrierReferenz ?? DBNull.Value);
        // Status is bound without a null fallback, unlike the optional label fields above.
        cmd.Parameters.AddWithValue("@status", paket.Status);
        cmd.Parameters.AddWithValue("@id", paket.Id);
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        // The batch's only result set is the SELECT @@ROWCOUNT, so ExecuteScalar reads the
        // UPDATE's row count.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 1;
    }

    /// <summary>
    /// Schreibt NUR <c>label_pdf_pfad</c> — die uebrigen Label-Felder bleiben unberuehrt.
    /// Geschrieben wird nur, solange die Tracking-Nummer noch passt und das Label nicht
    /// storniert ist, damit ein Job, dessen Label unterwegs storniert wurde, nichts zurueckschreibt.
    /// </summary>
    public async Task SetzeLabelPdfPfadAsync(int paketId, string trackingNummer, string? pfad)
    {
        SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = """
UPDATE p
SET p.label_pdf_pfad = @pfad
FROM dbo.[pakete] p
INNER JOIN dbo.[shipments] s ON s.id = p.shipment_id
WHERE p.id = @id AND s.firma_id = @firma_id AND p.tracking_nummer = @tracking AND ISNULL(p.label_storniert, 0) = 0;
""";
        cmd.Parameters.AddWithValue("@pfad", (object?)pfad ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", paketId);
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        // A null tracking number is bound as an empty string, since the equality comparison cannot
        // match NULL anyway.
        cmd.Parameters.AddWithValue("@tracking", trackingNummer ?? "");
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Deletes a package only if it has no valid label, then its package positions, all inside one
    /// transaction. A missing package is a silent no-op, while a package with a valid label throws
    /// InvalidOperationException.
    /// </summary>
    public async Task DeletePaketAsync(int id)
    {
        int firmaId = _firmaIdProvider();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        // The transaction keeps the conditional delete, the position cleanup and the existence
        // check consistent and undoes them together on any error.
        await using SqlTransaction tx = con.BeginTransaction();
        try
        {
            int geloescht;
            await using (var cmd = con.CreateCommand())
            {
                // Each command must be enlisted in tx explicitly. SqlClient rejects commands on a
                // connection with a pending transaction that lack it.
                cmd.Transaction = tx;
                // Ein Paket mit gueltigem Label darf nicht geloescht werden
                // — erst stornieren, dann loeschen. Firmen-Filter ueber den Versand-Header.
                // Stornierte Labels zaehlen als frei.
                cmd.CommandText = """
DELETE p
FROM dbo.[pakete] p
INNER JOIN dbo.[shipments] s ON s.id = p.shipment_id
WHERE p.id = @id AND s.firma_id = @firma_id
  AND (NULLIF(LTRIM(RTRIM(p.tracking_nummer)), N'') IS NULL OR ISNULL(p.label_storniert, 0) = 1);
SELECT @@ROWCOUNT;
""";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                // 1 means the package existed in this firma_id and had no valid label. 0 has to be
                // told apart by the follow-up check.
                geloescht = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            }
            if (geloescht == 1)
            {
                await using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                // Runs only after the package row itself was removed, so positions of a protected
                // package survive.
                cmd.CommandText = "DELETE FROM dbo.[paket_positionen] WHERE paket_id = @id;";
                cmd.Parameters.AddWithValue("@id", id);
                await cmd.ExecuteNonQueryAsync();
            }
            else
            {
                // Nichts geloescht: gibt es das Paket in der Firma, hat es noch ein gueltiges Label.
                await using var check = con.CreateCommand();
                check.Transaction = tx;
                check.CommandText = """
SELECT p.paket_nr
FROM dbo.[pakete] p
INNER JOIN dbo.[shipments] s ON s.id = p.shipment_id
WHERE p.id = @id AND s.firma_id = @firma_id;
""";
                check.Parameters.AddWithValue("@id", id);
                check.Parameters.AddWithValue("@firma_id", firmaId);
                object? nr = await check.ExecuteScalarAsync();
                // No row means the package does not exist for this firma_id. Nothing is thrown and
                // the empty transaction is committed.
                if (nr != null && nr != DBNull.Value)
                    throw new InvalidOperationException(
                        $"Paket {Convert.ToInt32(nr)} hat ein gültiges Label — erst stornieren, dann löschen.");
            }
            tx.Commit();
        }
        catch
        {
            // Rolls back on every exception, including the label error thrown above, and rethrows
            // it unchanged.
            tx.Rollback();
            throw;
        }
    }

    // Paket-Positionen
    public async Task<List<PaketPosition>> GetPaketPositionenAsync(int paketId)
    {
        SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
        var output = new List<PaketPosition>();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Two joins are needed because package positions reach the firma_id only through package
        // and shipment.
        cmd.CommandText = """
SELECT pp.* FROM dbo.[paket_positionen] pp
INNER JOIN dbo.[pakete] p ON p.id = pp.paket_id
INNER JOIN dbo.[shipments] s ON s.id = p.shipment_id
WHERE pp.paket_id = @pid AND s.firma_id = @firma_id
ORDER BY pp.id;
""";
        cmd.Parameters.AddWithValue("@pid", paketId);
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            output.Add(SqlModelMapper.Map<PaketPosition>(r));
        return output;
    }

    public async Task<PaketPosition> AddPaketPositionAsync(PaketPosition pos)
    {
        if (pos is null)
            throw new ArgumentNullException(nameof(pos));
        await using var con = _connectionFactory();
        await con.OpenAsync();
        SqlAutoCommandBuilder.SqlInsertPlan<PaketPosition> plan =
            await _builder.BuildInsertAsync<PaketPosition>(con, TblPaketPos);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        plan.FillParams(cmd, pos, GetCtx());
        object? scalar = await cmd.ExecuteScalarAsync();
        SqlModelMapper.TrySet(pos, "Id", Convert.ToInt32(scalar));
        return pos;
    }

    public async Task DeletePaketPositionAsync(int id)
    {
        SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Removes only the assignment row. The package and the shipment position are left
        // untouched, and an id of another firma_id matches nothing.
        cmd.CommandText = """
DELETE pp
FROM dbo.[paket_positionen] pp
INNER JOIN dbo.[pakete] p ON p.id = pp.paket_id
INNER JOIN dbo.[shipments] s ON s.id = p.shipment_id
WHERE pp.id = @id AND s.firma_id = @firma_id;
""";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Alle gepackten PAKET-POSITIONEN ueber einem Auftrag (Header → Pakete →
    /// Positionen). Header erbt Mandanten-Filter.
    /// </summary>
    public async Task<List<PaketPosition>> GetPaketInhaltAsync(int shipmentId)
    {
        SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
        var output = new List<PaketPosition>();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Ordering by paket_id first returns the rows grouped package by package, in insertion
        // order within each package.
        cmd.CommandText = """
SELECT pp.*
FROM dbo.[paket_positionen] pp
INNER JOIN dbo.[pakete] p ON p.id = pp.paket_id
INNER JOIN dbo.[shipments] s ON s.id = p.shipment_id
WHERE p.shipment_id = @sid AND s.firma_id = @firma_id
ORDER BY pp.paket_id, pp.id;
""";
        cmd.Parameters.AddWithValue("@sid", shipmentId);
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            output.Add(SqlModelMapper.Map<PaketPosition>(r));
        return output;
    }
}
