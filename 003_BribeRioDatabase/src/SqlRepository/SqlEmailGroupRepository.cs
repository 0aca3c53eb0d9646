/*
 * Stores and reads e-mail groups in SQL Server, limited to the company id that the injected
 * provider returns when each operation starts. Every method opens its own connection from the
 * factory, runs parameterized commands and disposes them before returning. Groups form a tree
 * through parent_id. Creating a group rejects a duplicate name among its siblings. Deleting a
 * group removes its whole subtree after detaching received mails from it, and mail counts come
 * back keyed by group id.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL Server/IONOS-Implementierung des E-Mail-Gruppen-Repositories.
/// </summary>
public class SqlEmailGroupRepository : IEmailGroupRepository
{
    /// <summary>
    /// Called once per operation to produce an unopened connection, which that method opens and
    /// disposes.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Read at the start of each operation, so every statement filters on the company id current at
    /// that moment.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;

    public SqlEmailGroupRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
    }

    public async Task<IReadOnlyList<EmailGroupModel>> GetGroupsAsync()
    {
        var list = new List<EmailGroupModel>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // Returns a flat list; the hierarchy is only expressed through ParentId. Groups with equal
        // sort_order (new ones get 0) come out in alphabetical order.
        cmd.CommandText = "SELECT id, firma_id, name, sort_order, created_at, parent_id FROM dbo.EmailGroup\r\nWHERE firma_id=@firma_id ORDER BY sort_order, name;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // NULL columns map to defaults: an empty name, sort order 0, DateTime.MinValue and no
            // parent.
            list.Add(new EmailGroupModel
            {
                Id = r.GetInt32(0),
                FirmaId = r.GetInt32(1),
                Name = r.IsDBNull(2) ? "" : r.GetString(2),
                SortOrder = r.IsDBNull(3) ? 0 : r.GetInt32(3),
                CreatedAt = r.IsDBNull(4) ? DateTime.MinValue : r.GetDateTime(4),
                ParentId = r.IsDBNull(5) ? null : r.GetInt32(5)
            });
        }
        return list;
    }

    public async Task<EmailGroupModel> CreateGroupAsync(string name, int? parentId = null)
    {
        // A null name counts as empty, so null or whitespace-only input throws before any
        // connection is opened.
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
            throw new ArgumentException("Gruppenname darf nicht leer sein.", nameof(name));
        var firmaId = _firmaIdProvider();

        using var con = _connectionFactory();
        await con.OpenAsync();
        // Dubletten-Prüfung: gleicher Name auf gleicher Ebene (gleicher Eltern-Knoten) blockieren.
        const string dupSql = "SELECT TOP 1 id FROM dbo.EmailGroup\r\nWHERE firma_id=@firma_id AND name=@name\r\nAND ((@parent_id IS NULL AND parent_id IS NULL) OR parent_id=@parent_id);";
        using (var dup = con.CreateCommand())
        {
            dup.CommandText = dupSql;
            dup.Parameters.AddWithValue("@firma_id", firmaId);
            dup.Parameters.AddWithValue("@name", trimmed);
            // Typed explicitly as Int because AddWithValue cannot infer a type from DBNull. The
            // SQL needs the separate IS NULL branch because parent_id=NULL never matches, so
            // top-level siblings would otherwise never be found as duplicates.
            dup.Parameters.Add("@parent_id", SqlDbType.Int).Value = (object?)parentId ?? DBNull.Value;
            var existing = await dup.ExecuteScalarAsync();
            if (existing != null && existing != DBNull.Value)
                throw new InvalidOperationException($"Gruppe \"{trimmed}\" existiert hier bereits.");
        }

        // CreatedAt is set here and passed to the insert, so the returned model carries the value
        // that was written. Id is filled only after the insert.
        var model = new EmailGroupModel { FirmaId = firmaId, Name = trimmed, SortOrder = 0, CreatedAt = DateTime.UtcNow, ParentId = parentId };

        using var cmd = con.CreateCommand();
        cmd.CommandText = "INSERT INTO dbo.EmailGroup (firma_id, name, sort_order, created_at, parent_id)\r\nOUTPUT INSERTED.id VALUES (@firma_id, @name, @sort_order, @created_at, @parent_id);";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@name", trimmed);
        cmd.Parameters.AddWithValue("@sort_order", 0);
        cmd.Parameters.AddWithValue("@created_at", model.CreatedAt);
        cmd.Parameters.Add("@parent_id", SqlDbType.Int).Value = (object?)parentId ?? DBNull.Value;
        var insertedId = await cmd.ExecuteScalarAsync();
        // The new id comes from OUTPUT INSERTED.id. If nothing comes back or it does not parse,
        // model.Id keeps its default.
        if (insertedId != null && int.TryParse(insertedId.ToString(), out int rid))
            model.Id = rid;
        return model;
    }

    public async Task RenameGroupAsync(int id, string name)
    {
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
            throw new ArgumentException("Gruppenname darf nicht leer sein.", nameof(name));

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // The firma_id condition means an unknown id, or one from another company, updates nothing
        // without error. Unlike creation, no sibling duplicate check is made.
        cmd.CommandText = "UPDATE dbo.EmailGroup SET name=@name WHERE firma_id=@firma_id AND id=@id;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@name", trimmed);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteGroupAsync(int id)
    {
        var firmaId = _firmaIdProvider();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // Mails der Gruppe und aller Unter-Gruppen zurück auf "Alle";
        // danach werden die Gruppe und alle Unter-Gruppen gelöscht.
        cmd.CommandText = "\r\nWITH tree AS (\r\n    SELECT id FROM dbo.EmailGroup WHERE firma_id=@firma_id AND id=@id\r\n    UNION ALL\r\n    SELECT g.id FROM dbo.EmailGroup g INNER JOIN tree t ON g.parent_id = t.id\r\n    WHERE g.firma_id=@firma_id\r\n)\r\nSELECT id INTO #tree FROM tree;\r\nUPDATE dbo.EmailReceived SET group_id=NULL WHERE firma_id=@firma_id AND group_id IN (SELECT id FROM #tree);\r\nDELETE FROM dbo.EmailGroup WHERE firma_id=@firma_id AND id IN (SELECT id FROM #tree);\r\nDROP TABLE #tree;";
        // The recursive CTE starts at the given group and follows parent_id downward. For example,
        // deleting 5 with child 7 and grandchild 9 collects {5, 7, 9}. The ids go into #tree
        // because a CTE lasts for only one statement, and both the update and the delete need
        // them. Mails are detached first, so no received mail is left pointing at a deleted group.
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<IReadOnlyDictionary<int, int>> GetMailCountsAsync()
    {
        var dict = new Dictionary<int, int>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // Ungrouped mails are excluded, and groups without mail get no key, so a missing key means
        // a count of zero.
        cmd.CommandText = "SELECT group_id, COUNT(*) FROM dbo.EmailReceived\r\nWHERE firma_id=@firma_id AND group_id IS NOT NULL GROUP BY group_id;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            dict[r.GetInt32(0)] = r.GetInt32(1);
        return dict;
    }
}
