/*
 * Declares async storage of per-recipient delivery status rows, each tied to a send log entry.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public interface IEmailEmpfaengerStatusRepository
    {
        Task<EmailEmpfaengerStatusModel> InsertAsync(EmailEmpfaengerStatusModel model);
        Task<List<EmailEmpfaengerStatusModel>> GetForSendLogAsync(int sendLogId);
        /// <summary>
        /// Batch form of GetForSendLogAsync that reads several send log ids in one call.
        /// </summary>
        Task<List<EmailEmpfaengerStatusModel>> GetForSendLogsAsync(IReadOnlyCollection<int> sendLogIds);
        /// <summary>
        /// Overwrites one row's status, SMTP code and diagnosis text, its optional bounce mail id,
        /// and the time of its latest event.
        /// </summary>
        Task UpdateStatusAsync(int id, string status, string smtpStatusCode, string diagnoseText,
                               int? bounceEmailId, System.DateTime letzterEventAt);
    }
}
