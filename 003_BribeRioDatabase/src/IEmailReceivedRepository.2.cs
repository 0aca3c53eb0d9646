using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    /// <summary>
    /// Repository für eingehende Mails (IMAP-Inbox-Cache). Hinweis: Interface-Name ist
    /// hier bewusst EmailReceived (Singular) statt EmailsReceived, da im Codebase die
    /// Singular-Form verwendet wird.
    /// </summary>
    public interface IEmailReceivedRepository
    {
        /// <summary>
        /// Legt eine eingehende Mail ab, falls unter UidValidity+Uid noch nicht vorhanden;
        /// liefert false bei Duplikat (idempotent für Sync-Läufe).
        /// </summary>
        Task<bool> AddIfNewAsync(EmailReceivedModel model);

        /// <summary>
        /// Idempotenter Batch-Upsert: je Mail ON CONFLICT DO NOTHING über
        /// (kontoId, ordner, uidValidity, uid). Liefert die Zahl tatsächlich neu
        /// eingefügter Zeilen (Dubletten → 0).
        /// </summary>
        Task<int> UpsertBatchAsync(int kontoId, IReadOnlyList<EmailReceivedModel> rows);

        /// <summary>
        /// Loads the mails linked to a customer through the link set by UpdateLinkAsync.
        /// </summary>
        Task<ObservableCollection<EmailReceivedModel>> GetForKundeAsync(int kundeId);
        Task<ObservableCollection<EmailReceivedModel>> GetForDokumentAsync(int dokumentId);

        /// <summary>Mails anhand IDs punkt-exakt – storno-/löschsicher.</summary>
        Task<ObservableCollection<EmailReceivedModel>> GetByIdsAsync(IReadOnlyCollection<int> ids);
        /// <summary>
        /// Null customer or document ids clear the link.
        /// </summary>
        Task UpdateLinkAsync(int id, int? kundeId, int? dokumentId);

        // ===== IMAP-Synchronisation (Cache) =====
        /// <summary>Ordner eines Kontos mit ihren Mail-Angaben.</summary>
        Task<IReadOnlyList<EmailReceivedFolderInfo>> GetFoldersAsync(int kontoId);

        /// <summary>
        /// take and skip page the headers; skip counts mails already shown, so page 3 of 50 is take
        /// 50, skip 100.
        /// </summary>
        Task<IReadOnlyList<EmailReceivedModel>> GetHeadersAsync(int kontoId, string folderPath, int take, int skip);
        /// <summary>
        /// A UID identifies a mail only together with account and folder path, so all three are
        /// required.
        /// </summary>
        Task<EmailReceivedModel> GetByUidAsync(int kontoId, string folderPath, long uid);
        /// <summary>
        /// take caps the hit count; search is limited to a single folder of one account.
        /// </summary>
        Task<IReadOnlyList<EmailReceivedModel>> SearchAsync(int kontoId, string folderPath, string query, int take);

        /// <summary>Setzt das Gelesen-Flag einer Mail.</summary>
        Task SetSeenAsync(int kontoId, string folderPath, long uid, bool seen);

        /// <summary>Alle ungelesenen (IsSeen=0) UIDs eines Ordners – Gelesen-Stand
        /// für den Archiv-Job.</summary>
        Task<IReadOnlyList<long>> GetUnseenUidsAsync(int kontoId, string folderPath);

        /// <summary>Markiert alle Mails eines Ordners als gelesen (IsSeen=1).</summary>
        Task SetAllSeenAsync(int kontoId, string folderPath);

        /// <summary>Entfernt eine Mail aus dem lokalen Cache (lokale Zeile löschen,
        /// nicht IsDeleted – Dubletten fehlt die ServerId).</summary>
        Task RemoveAsync(int kontoId, string folderPath, long uid);

        /// <summary>Entfernt alle Mails eines Ordners aus dem Cache (UIDVALIDITY-Reset).</summary>
        Task RemoveFolderAsync(int kontoId, string folderPath);

        /// <summary>Setzt die persönliche Markierungsfarbe einer Mail (null = keine).</summary>
        Task SetColorAsync(int kontoId, string folderPath, long uid, string colorKey);

        /// <summary>Setzt das Favoriten-Flag einer Mail.</summary>
        Task SetFavoriteAsync(int kontoId, string folderPath, long uid, bool favorite);

        /// <summary>Ordnet eine Mail einer Gruppe zu (null = aus der Gruppe lösen).</summary>
        Task SetGroupAsync(int kontoId, string folderPath, long uid, int? groupId);

        /// <summary>Alle favorisierten Mails eines Kontos.</summary>
        Task<IReadOnlyList<EmailReceivedModel>> GetFavoritesAsync(int kontoId, int take, int skip);

        /// <summary>Alle Mails der zugeordneten Gruppen (GroupIds) — kontoübergreifend.</summary>
        Task<IReadOnlyList<EmailReceivedModel>> GetByGroupsAsync(IReadOnlyList<int> groupIds, int take, int skip);

        /// <summary>Ordnet Bestands-Mails (KontoId=0) dem angegebenen Konto zu.</summary>
        Task BackfillKontoIdAsync(int kontoId);

        /// <summary>Manueller Status der Mail: 0=keiner, 1=offen, 2=erledigt.</summary>
        Task SetStatusAsync(int kontoId, string folderPath, long uid, int status);

        /// <summary>Bearbeiter der Mail (AssignedUserId); null = niemand.</summary>
        Task SetAssigneeAsync(int kontoId, string folderPath, long uid, System.Guid? userId);

        /// <summary>Mails nach manuellem Status.</summary>
        Task<IReadOnlyList<EmailReceivedModel>> GetByStatusAsync(int kontoId, string folderPath, int status, int take, int skip);

        /// <summary>KI-Analyse einer Mail behalten: Art + strukturierte Daten + Sprache.</summary>
        Task SetKiAnalyseAsync(int kontoId, string folderPath, long uid, string category, string dataJson, string lang);

        /// <summary>KI-Kurzfassung (TL;DR) einer Mail behalten.</summary>
        Task SetKiSummaryAsync(int kontoId, string folderPath, long uid, string summary);

        /// <summary>Mails einer Mail-Art (Filter, z.B. "Angebotsanfrage").</summary>
        Task<IReadOnlyList<EmailReceivedModel>> GetByAiCategoryAsync(int kontoId, string folderPath, string category, int take, int skip);
    }
}
