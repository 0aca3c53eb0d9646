/*
 * Keeps the catalogue of file attachments in dbo.BelegAnhaenge, scoped by a company id that an
 * injected provider supplies on every call. Each method opens its own connection from the factory,
 * runs one parameterized command and disposes both when it finishes. Inserting stamps the company
 * and current user onto the object before writing it and returns that same object with the new id.
 * Listing and deleting filter by company id, so rows of another company are never returned or
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Implementierung des <see cref="IBelegAnhangRepository"/> – Katalog der
/// Datei-Anhänge an Dokumenten. Bindet direkt an SQL Server.
/// </summary>
public sealed class SqlBelegAnhangRepository : IBelegAnhangRepository
{
    /// <summary>
    /// Invoked once per method call; the connection it returns belongs to that call and is disposed
    /// by the await using.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Read at the moment each command is built, so a changed company context applies from the next
    /// call on.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid?> _userIdProvider;

    public SqlBelegAnhangRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider,
        Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    public async Task<BelegAnhang> InsertAsync(BelegAnhang anhang)
    {
        // Overwrites whatever FirmaId and HinzugefuegtVonId the caller had set on the object.
        anhang.FirmaId = _firmaIdProvider();
        anhang.HinzugefuegtVonId = _userIdProvider();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
INSERT INTO dbo.BelegAnhaenge
  (firma_id, dokument_id, datei_name, unterordner, content_type, groesse, hinzugefuegt_am, hinzugefuegt_von_id, hinzugefuegt_von_name)
OUTPUT INSERTED.id
VALUES (@firma_id, @dokument_id, @datei_name, @unterordner, @content_type, @groesse, @hinzugefuegt_am, @hinzugefuegt_von_id, @hinzugefuegt_von_name);";
        cmd.Parameters.AddWithValue("@firma_id", anhang.FirmaId);
        cmd.Parameters.AddWithValue("@dokument_id", anhang.DokumentId);
        // A null file name or subfolder is stored as an empty string, whereas a null content type,
        // user id or user name is stored as DBNull.
        cmd.Parameters.AddWithValue("@datei_name", anhang.DateiName ?? "");
        cmd.Parameters.AddWithValue("@unterordner", anhang.Unterordner ?? "");
        cmd.Parameters.AddWithValue("@content_type", (object?)anhang.ContentType ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@groesse", anhang.Groesse);
        cmd.Parameters.AddWithValue("@hinzugefuegt_am", anhang.HinzugefuegtAm);
        cmd.Parameters.AddWithValue("@hinzugefuegt_von_id", (object?)anhang.HinzugefuegtVonId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@hinzugefuegt_von_name", (object?)anhang.HinzugefuegtVonName ?? DBNull.Value);
        // OUTPUT INSERTED.id makes the generated id the single scalar result, which is unboxed as
        // int and written back onto the caller's object.
        anhang.Id = (int)(await cmd.ExecuteScalarAsync())!;
        return anhang;
    }

    public async Task<IReadOnlyList<BelegAnhang>> ListByDokumentAsync(int dokumentId)
    {
        var liste = new List<BelegAnhang>();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Newest first; id DESC breaks ties, so ids 7 and 9 with equal timestamps list as 9 then
        // 7.
        cmd.CommandText = @"SELECT * FROM dbo.BelegAnhaenge
WHERE firma_id = @firma_id AND dokument_id = @dokument_id
ORDER BY hinzugefuegt_am DESC, id DESC;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@dokument_id", dokumentId);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            liste.Add(SqlModelMapper.Map<BelegAnhang>(r));
        // Empty list when the document has no attachments for this company.
        return liste;
    }

    public async Task DeleteAsync(int id)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Requiring firma_id means an id of another company matches nothing, and since the
        // affected count is discarded, no error is raised.
        cmd.CommandText = "DELETE FROM dbo.BelegAnhaenge WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        await cmd.ExecuteNonQueryAsync();
    }
}
