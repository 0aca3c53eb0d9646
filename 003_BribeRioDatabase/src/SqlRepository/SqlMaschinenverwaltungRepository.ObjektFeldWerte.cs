/*
 * Reads, replaces and deletes per-machine field values and field definitions in SQL Server,
 * opening a fresh connection from the injected factory for each call. Deletion is scoped to the
 * firm returned by the firm-id provider, while reading and saving values filter only by machine
 * id. Saving replaces a machine's whole value set inside one transaction.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository;

public partial class SqlMaschinenverwaltungRepository : IMaschinenverwaltungRepository
{
    public async Task DeleteObjektFeldAsync(int id)
    {
        using var con = _connectionFactory();
        await con.OpenAsync();

        using var cmd = con.CreateCommand();
        // Values go first, then the field row, and only for a field owned by the current firm; if
        // id belongs to another firm, neither statement matches any row.
        cmd.CommandText = @"DELETE FROM dbo.MV_ObjektFeldWerte WHERE feld_id IN (SELECT id FROM dbo.MV_ObjektFelder WHERE id = @id AND firma_id = @firma_id);
                                DELETE FROM dbo.MV_ObjektFelder WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<ObjektFeldWert>> GetObjektFeldWerteAsync(int maschineId)
    {
        var list = new List<ObjektFeldWert>();

        using var con = _connectionFactory();
        await con.OpenAsync();

        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT * FROM dbo.MV_ObjektFeldWerte WHERE maschine_id = @mid;";
        cmd.Parameters.AddWithValue("@mid", maschineId);

        using var r = await cmd.ExecuteReaderAsync();

        // Each row is mapped by SqlModelMapper; an unknown machine id yields an empty list.
        while (await r.ReadAsync())
            list.Add(SqlModelMapper.Map<ObjektFeldWert>(r));

        return list;
    }

    public async Task SaveObjektFeldWerteAsync(int maschineId, IEnumerable<ObjektFeldWert> werte)
    {
        using var con = _connectionFactory();
        await con.OpenAsync();

        // The delete and all inserts share this transaction, so an exception before Commit
        // disposes it uncommitted and the old values remain.
        using var tx = con.BeginTransaction();

        using (var delCmd = con.CreateCommand())
        {
            delCmd.Transaction = tx;
            delCmd.CommandText = "DELETE FROM dbo.MV_ObjektFeldWerte WHERE maschine_id = @mid;";
            delCmd.Parameters.AddWithValue("@mid", maschineId);
            await delCmd.ExecuteNonQueryAsync();
        }

        foreach (var item in werte)
        {
            // Blank or whitespace-only values are skipped, so saving an empty value clears that
            // field for the machine.
            if (string.IsNullOrWhiteSpace(item.Wert))
                continue;
            using var insCmd = con.CreateCommand();
            insCmd.Transaction = tx;
            insCmd.CommandText = @"INSERT INTO dbo.MV_ObjektFeldWerte (maschine_id, feld_id, wert)
                                       VALUES (@mid, @fid, @wert);";
            insCmd.Parameters.AddWithValue("@mid", maschineId);
            insCmd.Parameters.AddWithValue("@fid", item.FeldId);
            insCmd.Parameters.AddWithValue("@wert", item.Wert);
            await insCmd.ExecuteNonQueryAsync();
        }

        tx.Commit();
    }

}
