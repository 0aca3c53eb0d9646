/*
 * Manages the current company's mail groups as a tree linked through ParentId, and counts the
 * received mails assigned to each group. Create and rename trim the name and reject an empty one.
 * Create also rejects a name already used under the same parent. Delete gathers the group and all
 * its descendants in memory, unassigns their mails, then removes the groups deepest-first. Mail
 * counts are tallied in memory from the group_id column alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using Supabase.Postgrest;

namespace BribeRio.Database
{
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
            var response = await databaseSupabase.Client.From<EmailGroupModel>()
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Order("sort_order", Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task<EmailGroupModel> CreateGroupAsync(string name, int? parentId = null)
        {
            // Null is treated as empty, so a null or whitespace-only name throws before any
            // database call.
            var trimmed = (name ?? "").Trim();
            if (trimmed.Length == 0)
            {
                throw new ArgumentException("Gruppenname darf nicht leer sein.", nameof(name));
            }

            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            // All same-named groups of the company are fetched, and their parents are compared in
            // memory. Because ParentId == parentId compares int? values, null matches only
            // top-level groups. For example, "Kunden" may exist both at top level and under group
            // 5, but a second top-level "Kunden" throws.
            var bestehend = (await databaseSupabase.Client.From<EmailGroupModel>()
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Filter("name", Constants.Operator.Equals, trimmed)
                .Get()).Models;
            if (bestehend.Any(m => m.ParentId == parentId))
            {
                throw new InvalidOperationException("Gruppe \"" + trimmed + "\" existiert hier bereits.");
            }

            var model = new EmailGroupModel
            {
                FirmaId = firmaId,
                Name = trimmed,
                SortOrder = 0,
                CreatedAt = DateTime.UtcNow,
                ParentId = parentId,
            };
            var response = await databaseSupabase.Client.From<EmailGroupModel>().Insert(model);
            // The server-returned row carries the generated id. If the response is empty, the
            // unsaved model is returned instead.
            return response.Models.Count > 0 ? response.Models[0] : model;
        }

        public async Task RenameGroupAsync(int id, string name)
        {
            var trimmed = (name ?? "").Trim();
            if (trimmed.Length == 0)
            {
                throw new ArgumentException("Gruppenname darf nicht leer sein.", nameof(name));
            }

            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;
            var res = await databaseSupabase.Client.From<EmailGroupModel>()
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Filter("id", Constants.Operator.Equals, id)
                .Get();
            // An unknown id, or an id of another company, is a silent no-op.
            if (res.Models.Count == 0)
            {
                return;
            }

            var row = res.Models[0];
            row.Name = trimmed;
            // The full row is written back by id, with only Name changed.
            await databaseSupabase.Client.From<EmailGroupModel>()
                .Where(x => x.Id == row.Id)
                .Update(row);
        }

        public async Task DeleteGroupAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            // All groups are loaded once, so the subtree walk needs no further queries.
            var alleGruppen = (await databaseSupabase.Client.From<EmailGroupModel>()
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Get()).Models;

            // The list serves as a breadth-first queue: i moves forward while children are
            // appended behind it, and the Contains guard stops a cycle from looping forever. For
            // example, with 2 and 4 under 1 and 3 under 2, deleting 1 yields [1,2,4,3].
            var subtree = new List<int> { id };
            for (int i = 0; i < subtree.Count; i++)
            {
                int current = subtree[i];
                foreach (var g in alleGruppen)
                {
                    if (g.ParentId == current && !subtree.Contains(g.Id))
                    {
                        subtree.Add(g.Id);
                    }
                }
            }

            // Mails are detached before their groups are deleted. Each mail gets its own update
            // with group_id set to null, so the mails survive unassigned.
            foreach (var groupId in subtree)
            {
                var res = await databaseSupabase.Client.From<EmailReceivedModel>()
                    .Filter("firma_id", Constants.Operator.Equals, firmaId)
                    .Filter("group_id", Constants.Operator.Equals, groupId)
                    .Get();
                foreach (var row in res.Models)
                {
                    row.GroupId = null;
                    await databaseSupabase.Client.From<EmailReceivedModel>()
                        .Where(x => x.Id == row.Id)
                        .Update(row);
                }
            }

            // Unterordner vor ihrem Elternordner weg.
            for (int i = subtree.Count - 1; i >= 0; i--)
            {
                // Walking the breadth-first list backwards deletes every group after all of its
                // descendants, e.g. 3,4,2,1 for [1,2,4,3]. Each delete is also limited to the
                // company.
                await databaseSupabase.Client.From<EmailGroupModel>()
                    .Filter("firma_id", Constants.Operator.Equals, firmaId)
                    .Filter("id", Constants.Operator.Equals, subtree[i])
                    .Delete();
            }
        }

        public async Task<IReadOnlyDictionary<int, int>> GetMailCountsAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;
            var counts = new Dictionary<int, int>();
            // Only group_id is selected, and the "not is null" filter skips unassigned mails.
            var response = await databaseSupabase.Client.From<EmailReceivedModel>()
                .Select("group_id")
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Not("group_id", Constants.Operator.Is, "null")
                .Get();
            foreach (var m in response.Models)
            {
                if (m.GroupId.HasValue)
                {
                    int gid = m.GroupId.Value;
                    // For example, three mails in group 7 give {7: 3}. Groups without mails are
                    // absent from the dictionary rather than mapped to 0.
                    counts[gid] = counts.TryGetValue(gid, out int c) ? c + 1 : 1;
                }
            }
            return counts;
        }
    }
}
