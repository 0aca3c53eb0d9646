/*
 * Declares async management of email groups, which can sit under an optional parent group, plus a
 * count of mails per group.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public interface IEmailGroupRepository
    {
        Task<IReadOnlyList<EmailGroupModel>> GetGroupsAsync();
        /// <summary>
        /// parentId defaults to null, so a group can be created without a parent.
        /// </summary>
        Task<EmailGroupModel> CreateGroupAsync(string name, int? parentId = null);
        Task RenameGroupAsync(int id, string name);
        Task DeleteGroupAsync(int id);

        /// <summary>Anzahl Mails je Gruppe: GroupId → Anzahl.</summary>
        Task<IReadOnlyDictionary<int, int>> GetMailCountsAsync();
    }
}
