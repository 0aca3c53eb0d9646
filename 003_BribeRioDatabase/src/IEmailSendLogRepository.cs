/*
 * Declares the log of sent emails. Entries are added, then found by customer, document, recipient
 * addresses, message id or provider message id. Their delivery status is updated by id together
 * with a timestamp.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public interface IEmailSendLogRepository
    {
        Task<EmailSendLogModel> AddSendLogAsync(EmailSendLogModel model);
        /// <summary>
        /// Customer, document and recipient lookups return an ObservableCollection, while the
        /// message-id lookups return a List.
        /// </summary>
        Task<ObservableCollection<EmailSendLogModel>> GetForKundeAsync(int kundeId);
        Task<ObservableCollection<EmailSendLogModel>> GetForDokumentAsync(int dokumentId);
        /// <summary>
        /// Takes a list of addresses so that several recipients are matched in one call.
        /// </summary>
        Task<ObservableCollection<EmailSendLogModel>> GetForEmpfaengerAsync(IReadOnlyList<string> adressen);

        /// <summary>SendLogs nach Message-ID (Bounce-Zuordnung, §E5.5).</summary>
        Task<List<EmailSendLogModel>> GetByMessageIdsAsync(IReadOnlyCollection<string> messageIds);

        /// <summary>SendLogs nach Graph-/Gmail-Message-ID (Status+Live-Liste, §E5.6).</summary>
        Task<List<EmailSendLogModel>> GetByProviderMessageIdsAsync(IReadOnlyCollection<string> providerMessageIds);

        /// <summary>Zustell-Status setzen (§E5.6: Sendruf→Zugestellt→Eröffnet→deliveryFailed).</summary>
        Task UpdateZustellStatusAsync(int id, string zustellStatus, DateTime at);
    }
}
