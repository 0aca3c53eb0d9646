/*
 * Declares team chat storage: reading a conversation, recent or unread messages, sending, marking
 * as read, fetching attachment bytes and deleting. Each member takes an optional
 * CancellationToken.
 */
using BribeRio.SharedModels.TeamChat;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    public interface IChatRepository
    {
        /// <summary>
        /// hoechstens defaults to 100 here, 300 for ZuletztAsync and 500 for UngelesenAsync.
        /// </summary>
        Task<ChatStand> UnterhaltungAsync(Guid mit, int hoechstens = 100, CancellationToken ct = default);
        Task<ChatStand> ZuletztAsync(int hoechstens = 300, CancellationToken ct = default);
        Task<ChatStand> UngelesenAsync(int hoechstens = 500, CancellationToken ct = default);
        /// <summary>
        /// Besides the recipient and text, it takes a ChatVerweis and ChatAnhangDaten.
        /// </summary>
        Task<ChatNachricht> SendenAsync(Guid an, string text, ChatVerweis verweis, ChatAnhangDaten anhang, CancellationToken ct = default);
        /// <summary>
        /// Takes the sender's Guid and returns an int.
        /// </summary>
        Task<int> GelesenAsync(Guid von, CancellationToken ct = default);
        /// <summary>
        /// Returns the attachment as a byte array for the given long message id.
        /// </summary>
        Task<byte[]> AnhangAsync(long nachrichtId, CancellationToken ct = default);
        Task<bool> LoeschenAsync(long nachrichtId, CancellationToken ct = default);
    }
}
