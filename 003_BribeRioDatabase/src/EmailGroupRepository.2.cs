/*
 * Manages a company's email groups, which form a tree through ParentId, and the link from received
 * mails to those groups via group_id. Every method first awaits a valid session and scopes its
 * queries to the current company id from DatabaseSupabase. Creating and renaming trim the name and
 * reject empty ones, and creating also rejects a name already used under the same parent. Deleting
 * collects the whole subtree from one load of all groups, clears group_id on the mails of those
 * groups, then deletes the groups themselves.
 */
using BribeRio.SharedModels;
using Supabase.Postgrest;
using Supabase.Postgrest.Responses;

namespace BribeRio.Database;

public class EmailGroupRepository : IEmailGroupRepository
{
    private readonly DatabaseSupabase databaseSupabase;

    public EmailGroupRepository(DatabaseSupabase databaseSupabase)
    {
        this.databaseSupabase = databaseSupabase;
    }

    public async Task<IReadOnlyList<EmailGroupModel>> GetGroupsAsync()
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Sorted ascending by sort_order; CreateGroupAsync always stores 0 there, so newly created
        // groups share the same value.
        var response = await databaseSupabase.Client.From<EmailGroupModel>()
            .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
            .Order("sort_order", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get();
        return response.Models;
    }

    /// <summary>
    /// legt eine neue Gruppe an — `parentId` null = Root-Ebene, sonst
    /// Unter-Gruppe der angegebenen ID.
    /// </summary>
    public async Task<EmailGroupModel> CreateGroupAsync(string name, int? parentId = null)
    {
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
            throw new ArgumentException("Gruppenname darf nicht leer sein.", nameof(name));
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Rows with the same trimmed name are fetched company-wide and then filtered in memory by
        // parent, so one name may exist under different parents; a null parentId matches only
        // other root groups.
        var existing = await databaseSupabase.Client.From<EmailGroupModel>()
            .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
            .Filter("name", Supabase.Postgrest.Constants.Operator.Equals, trimmed)
            .Get();
        if (existing.Models.Any(m => m.ParentId == parentId))
            throw new InvalidOperationException($"Gruppe \"{trimmed}\" existiert hier bereits.");
        var model = new EmailGroupModel
        {
            FirmaId = firmaId,
            Name = trimmed,
            SortOrder = 0,
            CreatedAt = DateTime.UtcNow,
            ParentId = parentId,
        };
        var resp = await databaseSupabase.Client.From<EmailGroupModel>().Insert(model);
        // Prefers the row sent back by the insert, which can carry values set by the database such
        // as the Id; with an empty response the local model is returned instead.
        return resp.Models.Count > 0 ? resp.Models[0] : model;
    }

    public async Task RenameGroupAsync(int id, string name)
    {
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
            throw new ArgumentException("Gruppenname darf nicht leer sein.", nameof(name));
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        var rows = await databaseSupabase.Client.From<EmailGroupModel>()
            .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Get();
        var row = rows.Models.Count > 0 ? rows.Models[0] : null;
        // An id not found for the current company returns without error and without writing
        // anything.
        if (row == null) return;
        row.Name = trimmed;
        await databaseSupabase.Client.From<EmailGroupModel>()
            .Where(x => x.Id == row.Id).Update(row);
    }

    /// <summary>
    /// löscht Gruppe samt **allen Nachfahren** und setzt `group_id` bei
    /// zugeordneten Mails auf null.
    /// </summary>
    public async Task DeleteGroupAsync(int id)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Welche Gruppen sind betroffen — id + alle direkten/indirekten Kindes?
        var all = await databaseSupabase.Client.From<EmailGroupModel>()
            .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
            .Get();
        // The list grows while it is walked, so index i also reaches children added during the
        // walk. For groups 1 → 2 → 3 and id 1, the pass at i=0 adds 2, at i=1 adds 3, giving [1,
        // 2, 3]. The Contains check keeps a ParentId cycle from adding a group twice.
        var subtree = new List<int> { id };
        for (int i = 0; i < subtree.Count; i++)
        {
            var pid = subtree[i];
            foreach (var m in all.Models)
            {
                if (m.ParentId == pid && !subtree.Contains(m.Id)) subtree.Add(m.Id);
            }
        }
        // Mails aller betroffenen Gruppen entkoppeln
        foreach (var gid in subtree)
        {
            // Each affected mail is fetched and then updated by its own request, so the number of
            // calls grows with the number of grouped mails.
            var mails = await databaseSupabase.Client.From<EmailReceivedModel>()
                .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
                .Filter("group_id", Supabase.Postgrest.Constants.Operator.Equals, gid)
                .Get();
            foreach (var row in mails.Models)
            {
                row.GroupId = null;
                await databaseSupabase.Client.From<EmailReceivedModel>()
                    .Where(x => x.Id == row.Id).Update(row);
            }
        }
        // Kinder zuerst, dann Eltern löschen (falls FK-Constraint ohne ON DELETE CASCADE),
        // um sicherzustellen dass keine Orphans entstehen.
        for (int i = subtree.Count - 1; i >= 0; i--)
        {
            // Because the walk lists every parent before its children, going backwards through
            // subtree deletes the deepest groups first.
            await databaseSupabase.Client.From<EmailGroupModel>()
                .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
                .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, subtree[i])
                .Delete();
        }
    }

    public async Task<IReadOnlyDictionary<int, int>> GetMailCountsAsync()
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Nur group_id selektieren — minimaler Datentransfer auch bei vielen Mails.
        var response = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Select("group_id")
            .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
            .Not("group_id", Supabase.Postgrest.Constants.Operator.Is, "null")
            .Get();
        var counts = new Dictionary<int, int>();
        foreach (var m in response.Models)
        {
            // The not-null filter already excludes ungrouped mails; the HasValue check still
            // guards the Value access.
            if (m.GroupId.HasValue)
            {
                int gid = m.GroupId.Value;
                // Groups without mails get no key in the result, so callers must read a missing
                // key as zero.
                counts[gid] = counts.TryGetValue(gid, out var c) ? c + 1 : 1;
            }
        }
        return counts;
    }
}
