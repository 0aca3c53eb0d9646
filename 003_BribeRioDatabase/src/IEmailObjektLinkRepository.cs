/*
 * Declares links between a received mail and any object identified by a type string and an id,
 * which can be queried from either side.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public interface IEmailObjektLinkRepository
    {
        /// <summary>
        /// When omitted, linkType defaults to "manuell" and metaJson to null.
        /// </summary>
        Task AddLinkAsync(int emailReceivedId, string objektTyp, int objektId, string linkType = "manuell", string metaJson = null);
        Task<int> RemoveLinkAsync(int emailReceivedId, string objektTyp, int objektId);
        Task<List<EmailObjektLink>> GetForEmailAsync(int emailReceivedId);
        Task<List<EmailObjektLink>> GetForObjektAsync(string objektTyp, int objektId);
    }
}
