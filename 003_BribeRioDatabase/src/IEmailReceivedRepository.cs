using BribeRio.SharedModels;
using System.Collections.ObjectModel;

namespace BribeRio.Database
{
    /// <summary>
    /// Rows are keyed by account, raw folder path and UID. The overloads that also take uidValidity
    /// tie that key to one generation of the folder. From SearchPageAsync on, every member has a
    /// default body, so implementations that lack them still compile.
    /// </summary>
    public interface IEmailReceivedRepository
    {
        /// <summary>Fuegt ein. False: UID im Postfach existiert schon (Konto+Ordner+UID).</summary>
        Task<bool> AddIfNewAsync(EmailReceivedModel model);
        /// <summary>Upsert mehrerer Zeilen. Liefert Zahl NEU eingefuegter Zeilen.</summary>
        Task<int> UpsertBatchAsync(int kontoId, IReadOnlyList<EmailReceivedModel> rows);
        Task<ObservableCollection<EmailReceivedModel>> GetForKundeAsync(int kundeId);
        Task<ObservableCollection<EmailReceivedModel>> GetForDokumentAsync(int dokumentId);
        /// <summary>
        /// Takes the int row ids also used by UpdateLinkAsync, not the long mail UIDs.
        /// </summary>
        Task<ObservableCollection<EmailReceivedModel>> GetByIdsAsync(IReadOnlyCollection<int> ids);
        /// <summary>
        /// Both links are nullable, so a mail can be linked to a customer, a document, both or
        /// neither.
        /// </summary>
        Task UpdateLinkAsync(int id, int? kundeId, int? dokumentId);

        // --- Abruf-API (folderPath roh, inkl. Rolle-Prefix) ---
        /// <summary>Distinkte Ordner des Kontos inkl. Anzahl und max. Datum.</summary>
        Task<IReadOnlyList<BribeRio.SharedModels.EmailReceivedFolderInfo>> GetFoldersAsync(int kontoId);
        /// <summary>Header-Seite eines Ordners, neueste zuerst (Datum DESC, UID DESC).</summary>
        Task<IReadOnlyList<EmailReceivedModel>> GetHeadersAsync(int kontoId, string folderPath, int take, int skip);
        /// <summary>Vollzeile per UID; null wenn nicht vorhanden.</summary>
        Task<BribeRio.SharedModels.EmailReceivedModel> GetByUidAsync(int kontoId, string folderPath, long uid);
        /// <summary>Suche ueber die synchronisierten Daten (Betreff, Absender-Mail/Name, Text).</summary>
        Task<IReadOnlyList<EmailReceivedModel>> SearchAsync(int kontoId, string folderPath, string query, int take);
        Task SetSeenAsync(int kontoId, string folderPath, long uid, bool seen);
        /// <summary>Ungelesene UIDs einer Ordner-Kopie (UID DESC).</summary>
        Task<IReadOnlyList<long>> GetUnseenUidsAsync(int kontoId, string folderPath);
        /// <summary>
        /// Marks every row of the folder copy as read in one call instead of one SetSeenAsync per
        /// UID.
        /// </summary>
        Task SetAllSeenAsync(int kontoId, string folderPath);
        /// <summary>Entfernt die Metazeile (verschobene Mail).</summary>
        Task RemoveAsync(int kontoId, string folderPath, long uid);
        /// <summary>Entfernt alle Metazeilen eines Ordners (Ordner verschwunden).</summary>
        Task RemoveFolderAsync(int kontoId, string folderPath);
        /// <summary>Farb-Tag: Pastell-Schluessel, "" loescht das Tag.</summary>
        Task SetColorAsync(int kontoId, string folderPath, long uid, string colorKey);
        /// <summary>Stern-Markierung (Mail-Manager-Favoriten).</summary>
        Task SetFavoriteAsync(int kontoId, string folderPath, long uid, bool favorite);
        /// <summary>Benutzerverlauf (Filter-Gruppe); null nimmt die Mail aus der Gruppe.</summary>
        Task SetGroupAsync(int kontoId, string folderPath, long uid, int? groupId);
        /// <summary>Markierte Mails ueber alle Ordner des Kontos (Datum DESC).</summary>
        Task<IReadOnlyList<EmailReceivedModel>> GetFavoritesAsync(int kontoId, int take, int skip);
        /// <summary>Mails mehrerer Filter-Gruppen.</summary>
        Task<IReadOnlyList<EmailReceivedModel>> GetByGroupsAsync(IReadOnlyList<int> groupIds, int take, int skip);
        /// <summary>Einmalig nach dem Upgrade: Metazeilen aelterer Cache-Eintraege (konto_id = 0)
        /// und unbeschriebene Zuordnungen (user_profile_id = 0) auf das Konto schreiben, das sie
        /// eingelesen hat.</summary>
        Task BackfillKontoIdAsync(int kontoId);
        // --- Postfach-Workflow ---
        /// <summary>Setzt den Status auf 0..4 (BribeRio.SharedModels.EmailWorkflowStatus).</summary>
        Task SetStatusAsync(int kontoId, string folderPath, long uid, int status);
        /// <summary>Bearbeiter setzen (null loest die Zuweisung).</summary>
        Task SetAssigneeAsync(int kontoId, string folderPath, long uid, Guid? userId);
        /// <summary>Mails eines Status (Datum DESC).</summary>
        Task<IReadOnlyList<EmailReceivedModel>> GetByStatusAsync(int kontoId, string folderPath, int status, int take, int skip);
        /// <summary>KI-Analyse einer Mail ablegen: Kategorie, Daten-JSON, Ausgabesprache.</summary>
        Task SetKiAnalyseAsync(int kontoId, string folderPath, long uid, string category, string dataJson, string lang);
        /// <summary>KI-Zusammenfassung der Mail ablegen.</summary>
        Task SetKiSummaryAsync(int kontoId, string folderPath, long uid, string summary);
        /// <summary>Mails nach KI-Kategorie (Datum DESC).</summary>
        Task<IReadOnlyList<EmailReceivedModel>> GetByAiCategoryAsync(int kontoId, string folderPath, string category, int take, int skip);

        /// <summary>
        /// These default bodies throw inside the call rather than returning a faulted task. The
        /// NotSupportedException therefore reaches the caller before any await, unlike
        /// VerschiebeAsync, which only reports false.
        /// </summary>
        Task<IReadOnlyList<EmailReceivedModel>> SearchPageAsync(
            EmailSearchScope scope,
            string query,
            int take,
            int skip)
            => throw new NotSupportedException("Scoped email search required.");

        /// <summary>
        /// seen maps each UID to its read flag, and uidValidity names the folder generation those
        /// UIDs belong to. Under IMAP a UID identifies a message only together with the folder's
        /// UIDVALIDITY.
        /// </summary>
        Task ReconcileFolderAsync(
            int kontoId,
            string folderPath,
            long uidValidity,
            IReadOnlyDictionary<long, bool> seen)
            => throw new NotSupportedException("Mailbox reconciliation required.");

        /// <summary>
        /// The extra uidValidity lets a row from an earlier generation of the folder be told apart
        /// from one that reuses the same UID.
        /// </summary>
        Task<EmailReceivedModel> GetByUidAsync(
            int kontoId,
            string folderPath,
            long uid,
            long uidValidity)
            => throw new NotSupportedException("Generation-aware repository required.");

        /// <summary>
        /// Each generation-aware overload from here on mirrors the older member of the same name.
        /// The older ones take no uidValidity, so they cannot tell a reused UID from the original.
        /// </summary>
        Task SetSeenAsync(
            int kontoId,
            string folderPath,
            long uid,
            long uidValidity,
            bool seen)
            => throw new NotSupportedException("Generation-aware repository required.");

        Task RemoveAsync(
            int kontoId,
            string folderPath,
            long uid,
            long uidValidity)
            => throw new NotSupportedException("Generation-aware repository required.");

        /// <summary>
        /// Verschiebt einen lokalen Index-Header in den Zielordner. Ohne eigene Implementierung
        /// liefert der Datenzugang false.
        /// </summary>
        Task<bool> VerschiebeAsync(
            int kontoId,
            string folderPath,
            long uid,
            long uidValidity,
            string zielPfad,
            string zielRolle,
            long zielUid,
            long zielUidValidity)
            => Task.FromResult(false);

        Task SetColorAsync(
            int kontoId,
            string folderPath,
            long uid,
            long uidValidity,
            string colorKey)
            => throw new NotSupportedException("Generation-aware repository required.");

        Task SetFavoriteAsync(
            int kontoId,
            string folderPath,
            long uid,
            long uidValidity,
            bool favorite)
            => throw new NotSupportedException("Generation-aware repository required.");

        Task SetGroupAsync(
            int kontoId,
            string folderPath,
            long uid,
            long uidValidity,
            int? groupId)
            => throw new NotSupportedException("Generation-aware repository required.");

        /// <summary>
        /// status keeps the same 0..4 range documented on the older SetStatusAsync.
        /// </summary>
        Task SetStatusAsync(
            int kontoId,
            string folderPath,
            long uid,
            long uidValidity,
            int status)
            => throw new NotSupportedException("Generation-aware repository required.");

        Task SetAssigneeAsync(
            int kontoId,
            string folderPath,
            long uid,
            long uidValidity,
            Guid? userId)
            => throw new NotSupportedException("Generation-aware repository required.");

        Task SetKiAnalyseAsync(
            int kontoId,
            string folderPath,
            long uid,
            long uidValidity,
            string category,
            string dataJson,
            string lang)
            => throw new NotSupportedException("Generation-aware repository required.");

        Task SetKiSummaryAsync(
            int kontoId,
            string folderPath,
            long uid,
            long uidValidity,
            string summary)
            => throw new NotSupportedException("Generation-aware repository required.");
    }

    /// <summary>Ergebnis des Sperrversuchs für eine einzelne Mailbox-Aktualisierung.</summary>
    public sealed class EmailSyncSperrErgebnis
    {
        /// <summary>True: diese Instanz hält die Mailbox-Sperre (nur dann freigeben).</summary>
        public bool Erhalten { get; set; }
        /// <summary>Text der haltenden Instanz für den Benutzer bei abgelehntem Versuch; sonst null.</summary>
        public string? GehaltenVon { get; set; }
    }
}
