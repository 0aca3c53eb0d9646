/*
 * Keeps a per-company cache of received e-mails in a Supabase table, where each row is addressed
 * by account id, folder path, message UID and UID validity, and lets callers add, read, search,
 * flag, move and delete those rows. Each public method that reaches the database first calls
 * EnsureSessionValidAsync and then reads the company id from the shared DatabaseSupabase object,
 * so every query is limited to the company of the current session. Writes and single-row reads go
 * through EmailReceivedModel, while list and search pages read EmailReceivedCurrentModel with a
 * fixed column list. Most per-message setters come in two overloads, one matching by UID alone and
 * one also matching UID validity. SearchPageAsync splits the query into terms and runs one
 * SuchSeiteAsync query per account before merging pages, and ReconcileFolderAsync loads a folder
 * through GetHeadersAsync and then corrects or deletes rows one by one.
 */
using BribeRio.SharedModels;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;
using System.Collections.ObjectModel;

namespace BribeRio.Database;

/// <summary>
/// E-Mail-Cache der empfangenen Nachrichten je Firma, Konto und Ordner.
/// </summary>
public class EmailReceivedRepository : IEmailReceivedRepository
{
    /// <summary>
    /// Shared connection state holding Client, Session and FirmenModel; the company id is read from
    /// it on every call rather than stored here.
    /// </summary>
    private readonly DatabaseSupabase databaseSupabase;

    public EmailReceivedRepository(DatabaseSupabase databaseSupabase)
    {
        this.databaseSupabase = databaseSupabase;
    }

    /// <summary>
    /// Listenspalten ohne Textkörper und Anhänge.
    /// </summary>
    private const string HeaderSelect =
        "id,firma_id,konto_id,folder_path,folder_role,uid,uidvalidity,\"emailFrom\",\"emailFromName\",\"emailTo\",betreff,datum,is_seen,has_attachments,\"previewSnippet\",color_key,is_favorite,group_id,status,assignee_user_id,ai_category";

    /// <summary>
    /// Same columns as HeaderSelect plus emailCc, attachmentsJson and bodyText, which are the text
    /// columns that OderGruppe filters on, so search pages carry them while plain list pages do
    /// not.
    /// </summary>
    private const string SuchSelect =
        "id,firma_id,konto_id,folder_path,folder_role,uid,uidvalidity,\"emailFrom\",\"emailFromName\",\"emailTo\",betreff,datum,is_seen,has_attachments,\"previewSnippet\",color_key,is_favorite,group_id,status,assignee_user_id,ai_category,\"emailCc\",\"attachmentsJson\",\"bodyText\"";

    /// <summary>
    /// Stamps the caller's model with the session user and the company, then looks for a row with
    /// the same company, account, folder, UID validity and UID. It returns false when such a row
    /// exists, and otherwise inserts the model and returns true only if the insert response
    /// contains a row.
    /// </summary>
    public async Task<bool> AddIfNewAsync(EmailReceivedModel model)
    {
        await databaseSupabase.EnsureSessionValidAsync();

        // Guid.Parse throws a FormatException if the session user id is not a GUID, so nothing is
        // queried or inserted in that case.
        model.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
        model.FirmaId = databaseSupabase.FirmenModel.Id;

        var firmaId = databaseSupabase.FirmenModel.Id;
        var existing = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, model.KontoId)
            .Filter("folder_path", Operator.Equals, model.FolderPath)
            .Filter("uidvalidity", Operator.Equals, model.UidValidity.ToString())
            .Filter("uid", Operator.Equals, model.Uid.ToString())
            .Get();
        // An existing row at the same five-part position is left untouched; the incoming model is
        // not merged into it.
        if (existing.Models.Count > 0) return false;

        var inserted = await databaseSupabase.Client.From<EmailReceivedModel>().Insert(model);
        return inserted.Models.Count > 0;
    }

    /// <summary>
    /// Inserts only the rows whose UID is not yet cached and returns how many were inserted; 0 for
    /// a null or empty list, which returns before any session check or request.
    /// </summary>
    public async Task<int> UpsertBatchAsync(int kontoId, IReadOnlyList<EmailReceivedModel> rows)
    {
        if (rows == null || rows.Count == 0) return 0;
        await databaseSupabase.EnsureSessionValidAsync();

        var userId = Guid.Parse(databaseSupabase.Session.User.Id);
        var firmaId = databaseSupabase.FirmenModel.Id;
        // The existing-UID set is loaded only for the folder path and UID validity of the first
        // row, so callers are expected to pass rows from one folder and one UID validity.
        var folderPath = rows[0].FolderPath;
        var uidValidity = rows[0].UidValidity;

        // Collects every cached UID at that position in pages of 500, ordered by UID so pages do
        // not overlap; Range bounds are inclusive, so von = 0 asks for rows 0 to 499.
        var existing = new HashSet<long>();
        var von = 0;
        while (true)
        {
            var seite = await databaseSupabase.Client.From<EmailReceivedModel>()
                .Select("uid")
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Filter("uidvalidity", Operator.Equals, uidValidity.ToString())
                .Order("uid", Ordering.Ascending)
                .Range(von, von + 500 - 1)
                .Get();
            var anzahl = seite.Models.Count;
            if (anzahl == 0) break;
            foreach (var m in seite.Models) existing.Add(m.Uid);
            // The offset advances by the rows actually returned, not by 500, so a server that
            // returns shorter pages is still walked completely. Example with 1,234 cached UIDs:
            // pages start at 0, 500 and 1000, the third returns 234 rows, and the request starting
            // at 1234 comes back empty and ends the loop.
            von += anzahl;
        }

        // Rows that survive the filter are changed in place: account, company and user are
        // overwritten on the caller's objects before insertion. Duplicate UIDs inside rows itself
        // are not removed here.
        var toInsert = new List<EmailReceivedModel>();
        foreach (var m in rows)
        {
            if (existing.Contains(m.Uid)) continue;
            m.KontoId = kontoId;
            m.FirmaId = firmaId;
            m.User_Id = userId;
            toInsert.Add(m);
        }
        // Nothing new means no insert request at all.
        if (toInsert.Count == 0) return 0;

        // Counts rows per successful chunk, assuming a chunk that does not throw inserted all of
        // its rows.
        var inserted = 0;
        // Stückweise 100 Zeilen einfügen; bei Teilfehlern fallback zu Einzel-Insert.
        for (var offset = 0; offset < toInsert.Count; offset += 100)
        {
            // Chunks of at most 100: with 250 new rows the offsets are 0, 100 and 200 and the
            // sizes 100, 100 and 50.
            var chunk = toInsert.GetRange(offset, Math.Min(100, toInsert.Count - offset));
            try
            {
                await databaseSupabase.Client.From<EmailReceivedModel>().Insert(chunk);
                inserted += chunk.Count;
            }
            catch
            {
                // After any exception from a chunk insert, each row of that chunk goes through
                // AddIfNewAsync, which checks for an existing row first, so rows already present,
                // including earlier rows of the same chunk, are skipped and not counted.
                // Exceptions thrown by AddIfNewAsync itself are not caught.
                foreach (var m in chunk)
                {
                    if (await AddIfNewAsync(m)) inserted++;
                }
            }
        }
        return inserted;
    }

    /// <summary>
    /// Mails zu einem Kundendatensatz (Anzeige über alle Konten und Ordner der Firma).
    /// </summary>
    public async Task<ObservableCollection<EmailReceivedModel>> GetForKundeAsync(int kundeId)
    {
        // No account, folder or UID validity filter is applied, so links from every account of the
        // company are returned as full rows in server order.
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        var result = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Where(x => x.FirmaId == firmaId && x.KundeId == kundeId)
            .Get();
        return new ObservableCollection<EmailReceivedModel>(result.Models);
    }

    public async Task<ObservableCollection<EmailReceivedModel>> GetForDokumentAsync(int dokumentId)
    {
        // Like GetForKundeAsync, but keyed on the linked document id.
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        var result = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Where(x => x.FirmaId == firmaId && x.DokumentId == dokumentId)
            .Get();
        return new ObservableCollection<EmailReceivedModel>(result.Models);
    }

    public async Task<ObservableCollection<EmailReceivedModel>> GetByIdsAsync(IReadOnlyCollection<int> ids)
    {
        // An empty or null id list returns an empty collection without a session check or an In
        // filter with no values.
        if (ids == null || ids.Count == 0) return new ObservableCollection<EmailReceivedModel>();
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // The company condition is combined with the id list, so ids belonging to another company
        // are simply missing from the result rather than causing an error.
        var result = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Where(x => x.FirmaId == firmaId)
            .Filter("id", Operator.In, ids.Select(i => (object)i).ToList())
            .Get();
        return new ObservableCollection<EmailReceivedModel>(result.Models);
    }

    /// <summary>
    /// Nachträgliche Verknüpfung (manuelle Zuordnung in der UI).
    /// </summary>
    public async Task UpdateLinkAsync(int id, int? kundeId, int? dokumentId)
    {
        // Reads the row by id within the company and does nothing when it is not found; both link
        // fields are then overwritten, so passing null for one of them clears that link.
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        var current = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Where(x => x.FirmaId == firmaId && x.Id == id)
            .Get();
        var row = current.Models.Count > 0 ? current.Models[0] : null;
        if (row == null) return;
        row.KundeId = kundeId;
        row.DokumentId = dokumentId;
        // Writes the whole fetched row back by id, not only the two link fields.
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Where(x => x.Id == row.Id)
            .Update(row);
    }

    public async Task<IReadOnlyList<EmailReceivedFolderInfo>> GetFoldersAsync(int kontoId)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Folder information comes from a server-side function called with the company and account
        // ids; its JSON content is deserialized with Newtonsoft.Json.
        var ergebnis = await databaseSupabase.Client.Rpc("fn_email_received_folders",
            new Dictionary<string, object>
            {
                { "p_firma_id", firmaId },
                { "p_konto_id", kontoId }
            });
        var json = ergebnis?.Content;
        // A missing response, blank content or the literal JSON null all give an empty list;
        // malformed JSON is not caught and throws from DeserializeObject.
        if (string.IsNullOrWhiteSpace(json) || json.Trim() == "null")
            return new List<EmailReceivedFolderInfo>();
        return Newtonsoft.Json.JsonConvert.DeserializeObject<List<EmailReceivedFolderInfo>>(json)
               ?? new List<EmailReceivedFolderInfo>();
    }

    public async Task<IReadOnlyList<EmailReceivedModel>> GetHeadersAsync(int kontoId, string folderPath, int take, int skip)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Newest first, with id descending as tie-breaker so rows with the same date keep a fixed
        // order across pages. Range is inclusive: skip = 50 and take = 25 request rows 50 to 74.
        var result = await databaseSupabase.Client.From<EmailReceivedCurrentModel>()
            .Select(HeaderSelect)
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Order("datum", Ordering.Descending)
            .Order("id", Ordering.Descending)
            .Range(skip, skip + take - 1)
            .Get();
        return result.Models;
    }

    public async Task<EmailReceivedModel> GetByUidAsync(int kontoId, string folderPath, long uid)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Matches any UID validity and requests no ordering, so if rows with the same UID exist
        // under several UID validities, which one is returned is up to the server; null when there
        // is none.
        var result = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Get();
        return result.Models.Count > 0 ? result.Models[0] : null;
    }

    public async Task<EmailReceivedModel> GetByUidAsync(int kontoId, string folderPath, long uid, long uidValidity)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Exact match on all five position parts; null when no row exists there.
        var result = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Filter("uidvalidity", Operator.Equals, uidValidity.ToString())
            .Get();
        return result.Models.Count > 0 ? result.Models[0] : null;
    }

    public async Task<IReadOnlyList<EmailReceivedModel>> SearchAsync(int kontoId, string folderPath, string query, int take)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Case-insensitive substring match over subject, sender address and body; a null or empty
        // query is searched as the empty text.
        var filter = EmailSuchMuster.PostgrestEnthaelt(query ?? "");
        // One page from the newest row on, limited to take with no skip. The body text is filtered
        // on but not part of HeaderSelect, so it is not returned.
        var safeQ = databaseSupabase.Client.From<EmailReceivedCurrentModel>()
            .Select(HeaderSelect)
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Or(new List<Supabase.Postgrest.Interfaces.IPostgrestQueryFilter>
            {
                new QueryFilter("betreff", Operator.ILike, filter),
                new QueryFilter("emailFrom", Operator.ILike, filter),
                new QueryFilter("bodyText", Operator.ILike, filter)
            })
            .Order("datum", Ordering.Descending)
            .Order("id", Ordering.Descending)
            .Limit(take);
        var safe = await safeQ.Get();
        return safe.Models;
    }

    public async Task SetSeenAsync(int kontoId, string folderPath, long uid, bool seen)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Read-then-write pattern shared by the setters below: fetch by position, return silently
        // when nothing matches, change one field, then write the whole row back by id. Without a
        // UID validity only the first matching row is changed.
        var current = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Get();
        var row = current.Models.Count > 0 ? current.Models[0] : null;
        if (row == null) return;
        row.IsSeen = seen;
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Where(x => x.Id == row.Id)
            .Update(row);
    }

    public async Task SetSeenAsync(int kontoId, string folderPath, long uid, long uidValidity, bool seen)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Same as the overload above, but only the row with this exact UID validity is looked up
        // and changed.
        var current = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Filter("uidvalidity", Operator.Equals, uidValidity.ToString())
            .Get();
        var row = current.Models.Count > 0 ? current.Models[0] : null;
        if (row == null) return;
        row.IsSeen = seen;
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Where(x => x.Id == row.Id)
            .Update(row);
    }

    /// <summary>
    /// UIDs der ungelesenen Mails eines Ordners.
    /// </summary>
    public async Task<IReadOnlyList<long>> GetUnseenUidsAsync(int kontoId, string folderPath)
    {
        // Only the uid column is selected and no UID validity filter is applied, so UIDs from
        // different UID validities of the folder end up in one list; a single request without
        // Range is made.
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        var response = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Select("uid")
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("is_seen", Operator.Equals, "false")
            .Get();
        return response.Models.Select(m => m.Uid).ToList();
    }

    public async Task SetAllSeenAsync(int kontoId, string folderPath)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // One bulk update instead of the read-then-write pattern; the is_seen = false filter
        // restricts the write to rows that actually change.
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("is_seen", Operator.Equals, "false")
            .Set(x => x.IsSeen, true)
            .Update();
    }

    public async Task RemoveAsync(int kontoId, string folderPath, long uid)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Deletes every row with this UID in the folder regardless of UID validity; no match is
        // not an error.
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Delete();
    }

    public async Task RemoveAsync(int kontoId, string folderPath, long uid, long uidValidity)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Deletes only the row with this exact UID and UID validity.
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Filter("uidvalidity", Operator.Equals, uidValidity.ToString())
            .Delete();
    }

    /// <summary>
    /// Lokales Verschieben: ändert nur die Position eines Cache-Eintrags
    /// (kein IMAP MOVE). Liegt unter den Zielkoordinaten bereits ein Eintrag
    /// oder meldet die Datenbank einen doppelten Schlüssel, gibt es false zurück.
    /// </summary>
    public async Task<bool> VerschiebeAsync(
        int kontoId, string folderPath, long uid, long uidValidity,
        string zielPfad, string zielRolle, long zielUid, long zielUidValidity)
    {
        // Returns false early when the target position is already taken, checked within the same
        // account.
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;

        // Vorcheck gegen Ziel-UID.
        var zielExistent = await GetByUidAsync(kontoId, zielPfad, zielUid, zielUidValidity);
        if (zielExistent != null) return false;

        try
        {
            // A single filtered update moves folder, role, UID and UID validity together, so the
            // row keeps its id and every other column.
            var resp = await databaseSupabase.Client.From<EmailReceivedModel>()
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Filter("uid", Operator.Equals, uid.ToString())
                .Filter("uidvalidity", Operator.Equals, uidValidity.ToString())
                .Set(m => m.FolderPath, zielPfad)
                .Set(m => m.FolderRole, zielRolle)
                .Set(m => m.Uid, zielUid)
                .Set(m => m.UidValidity, zielUidValidity)
                .Update();
            // Kein Eintrag hat dem Filter gepasst -> Fehlschlag.
            return resp.Models.Count == 1;
        }
        catch (Supabase.Postgrest.Exceptions.PostgrestException ex) when (
            ex.Message != null
            && (ex.Message.Contains("23505", StringComparison.Ordinal)
                || ex.Message.Contains("duplicate key", StringComparison.OrdinalIgnoreCase)))
        {
            // Position wäre doppelt.
            return false;
        }
    }

    public async Task RemoveFolderAsync(int kontoId, string folderPath)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Deletes all cached rows of the folder across every UID validity.
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Delete();
    }

    public async Task SetColorAsync(int kontoId, string folderPath, long uid, string colorKey)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Same lookup and write-back as the seen setters; colorKey is stored as given, null
        // included.
        var current = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Get();
        var row = current.Models.Count > 0 ? current.Models[0] : null;
        if (row == null) return;
        row.ColorKey = colorKey;
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Where(x => x.Id == row.Id)
            .Update(row);
    }

    public async Task SetColorAsync(int kontoId, string folderPath, long uid, long uidValidity, string colorKey)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Exact-position variant; a row with another UID validity is not touched.
        var current = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Filter("uidvalidity", Operator.Equals, uidValidity.ToString())
            .Get();
        var row = current.Models.Count > 0 ? current.Models[0] : null;
        if (row == null) return;
        row.ColorKey = colorKey;
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Where(x => x.Id == row.Id)
            .Update(row);
    }

    public async Task SetFavoriteAsync(int kontoId, string folderPath, long uid, bool favorite)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Stores the favourite flag by rewriting the whole first matching row.
        var current = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Get();
        var row = current.Models.Count > 0 ? current.Models[0] : null;
        if (row == null) return;
        row.IsFavorite = favorite;
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Where(x => x.Id == row.Id)
            .Update(row);
    }

    public async Task SetFavoriteAsync(int kontoId, string folderPath, long uid, long uidValidity, bool favorite)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Exact-position variant of the favourite setter.
        var current = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Filter("uidvalidity", Operator.Equals, uidValidity.ToString())
            .Get();
        var row = current.Models.Count > 0 ? current.Models[0] : null;
        if (row == null) return;
        row.IsFavorite = favorite;
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Where(x => x.Id == row.Id)
            .Update(row);
    }

    public async Task SetGroupAsync(int kontoId, string folderPath, long uid, int? groupId)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // A null groupId removes the row from its group.
        var current = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Get();
        var row = current.Models.Count > 0 ? current.Models[0] : null;
        if (row == null) return;
        row.GroupId = groupId;
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Where(x => x.Id == row.Id)
            .Update(row);
    }

    public async Task SetGroupAsync(int kontoId, string folderPath, long uid, long uidValidity, int? groupId)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Exact-position variant of the group setter.
        var current = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Filter("uidvalidity", Operator.Equals, uidValidity.ToString())
            .Get();
        var row = current.Models.Count > 0 ? current.Models[0] : null;
        if (row == null) return;
        row.GroupId = groupId;
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Where(x => x.Id == row.Id)
            .Update(row);
    }

    public async Task<IReadOnlyList<EmailReceivedModel>> GetFavoritesAsync(int kontoId, int take, int skip)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Has no folder filter, so favourites from every folder of the account are paged together,
        // newest first.
        var result = await databaseSupabase.Client.From<EmailReceivedCurrentModel>()
            .Select(HeaderSelect)
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("is_favorite", Operator.Equals, "true")
            .Order("datum", Ordering.Descending)
            .Order("id", Ordering.Descending)
            .Range(skip, skip + take - 1)
            .Get();
        return result.Models;
    }

    public async Task SetStatusAsync(int kontoId, string folderPath, long uid, int status)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Status is stored as a plain integer with no range check.
        var current = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Get();
        var row = current.Models.Count > 0 ? current.Models[0] : null;
        if (row == null) return;
        row.Status = status;
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Where(x => x.Id == row.Id)
            .Update(row);
    }

    public async Task SetStatusAsync(int kontoId, string folderPath, long uid, long uidValidity, int status)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Exact-position variant of the status setter.
        var current = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Filter("uidvalidity", Operator.Equals, uidValidity.ToString())
            .Get();
        var row = current.Models.Count > 0 ? current.Models[0] : null;
        if (row == null) return;
        row.Status = status;
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Where(x => x.Id == row.Id)
            .Update(row);
    }

    public async Task SetAssigneeAsync(int kontoId, string folderPath, long uid, Guid? userId)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // A null userId clears the assignment.
        var current = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Get();
        var row = current.Models.Count > 0 ? current.Models[0] : null;
        if (row == null) return;
        row.AssigneeUserId = userId;
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Where(x => x.Id == row.Id)
            .Update(row);
    }

    public async Task SetAssigneeAsync(int kontoId, string folderPath, long uid, long uidValidity, Guid? userId)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Exact-position variant of the assignee setter.
        var current = await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Filter("uidvalidity", Operator.Equals, uidValidity.ToString())
            .Get();
        var row = current.Models.Count > 0 ? current.Models[0] : null;
        if (row == null) return;
        row.AssigneeUserId = userId;
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Where(x => x.Id == row.Id)
            .Update(row);
    }

    public async Task<IReadOnlyList<EmailReceivedModel>> GetByStatusAsync(int kontoId, string folderPath, int status, int take, int skip)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // The status integer is passed to the filter directly rather than as text; paging follows
        // the same inclusive Range as GetHeadersAsync.
        var result = await databaseSupabase.Client.From<EmailReceivedCurrentModel>()
            .Select(HeaderSelect)
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("status", Operator.Equals, status)
            .Order("datum", Ordering.Descending)
            .Order("id", Ordering.Descending)
            .Range(skip, skip + take - 1)
            .Get();
        return result.Models;
    }

    /// <summary>
    /// Mails der Firma, die einer der angegebenen Gruppen zugeordnet sind.
    /// </summary>
    public async Task<IReadOnlyList<EmailReceivedModel>> GetByGroupsAsync(IReadOnlyList<int> groupIds, int take, int skip)
    {
        // An empty or null group list returns an empty list without any request.
        if (groupIds == null || groupIds.Count == 0)
            return new List<EmailReceivedModel>();
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        var headersMitKonvo = "id,firma_id,konto_id,folder_path,folder_role,uid,uidvalidity,\"emailFrom\",\"emailFromName\",\"emailTo\",betreff,datum,is_seen,has_attachments,\"previewSnippet\",color_key,is_favorite,group_id,status,assignee_user_id,ai_category,konto_id";
        // Filters only by company and group, so rows from every account and folder of the company
        // are paged together.
        var result = await databaseSupabase.Client.From<EmailReceivedCurrentModel>()
            .Select(headersMitKonvo)
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("group_id", Operator.In, groupIds.Select(x => (object)x).ToList())
            .Order("datum", Ordering.Descending)
            .Order("id", Ordering.Descending)
            .Range(skip, skip + take - 1)
            .Get();
        return result.Models;
    }

    /// <summary>
    /// Cache-Einträge mit konto_id = 0 dem angegebenen Konto zuordnen.
    /// </summary>
    public async Task BackfillKontoIdAsync(int kontoId)
    {
        // Account ids of 0 or below are ignored, since 0 is the value being replaced.
        if (kontoId <= 0) return;
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // A single update assigns every row of the company with konto_id 0, in all folders, to
        // this one account.
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, 0)
            .Set(x => x.KontoId, kontoId)
            .Update();
    }

    public async Task SetKiAnalyseAsync(int kontoId, string folderPath, long uid, string category, string dataJson, string lang)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Bulk update without a prior read: all rows with this UID in the folder, under any UID
        // validity, receive the same analysis, and no match is not reported.
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Set(x => x.AiCategory, category)
            .Set(x => x.AiDataJson, dataJson)
            .Set(x => x.AiLang, lang)
            .Set(x => x.AiAnalyzedAt, DateTime.UtcNow)
            .Update();
    }

    public async Task SetKiAnalyseAsync(int kontoId, string folderPath, long uid, long uidValidity, string category, string dataJson, string lang)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Exact-position variant; only the row with this UID validity receives the analysis.
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Filter("uidvalidity", Operator.Equals, uidValidity.ToString())
            .Set(x => x.AiCategory, category)
            .Set(x => x.AiDataJson, dataJson)
            .Set(x => x.AiLang, lang)
            .Set(x => x.AiAnalyzedAt, DateTime.UtcNow)
            .Update();
    }

    public async Task SetKiSummaryAsync(int kontoId, string folderPath, long uid, string summary)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Writes only the summary column, leaving category, data and timestamp as they are.
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Set(x => x.AiSummaryText, summary)
            .Update();
    }

    public async Task SetKiSummaryAsync(int kontoId, string folderPath, long uid, long uidValidity, string summary)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Exact-position variant of the summary setter.
        await databaseSupabase.Client.From<EmailReceivedModel>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("uid", Operator.Equals, uid.ToString())
            .Filter("uidvalidity", Operator.Equals, uidValidity.ToString())
            .Set(x => x.AiSummaryText, summary)
            .Update();
    }

    public async Task<IReadOnlyList<EmailReceivedModel>> GetByAiCategoryAsync(int kontoId, string folderPath, string category, int take, int skip)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // Exact match on the stored category within one folder, paged newest first like the other
        // list queries.
        var result = await databaseSupabase.Client.From<EmailReceivedCurrentModel>()
            .Select(HeaderSelect)
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("konto_id", Operator.Equals, kontoId)
            .Filter("folder_path", Operator.Equals, folderPath)
            .Filter("ai_category", Operator.Equals, category)
            .Order("datum", Ordering.Descending)
            .Order("id", Ordering.Descending)
            .Range(skip, skip + take - 1)
            .Get();
        return result.Models;
    }

    /// <summary>
    /// Übergreifende Suche (je Suchbegriff ODER über die gewählten Felder; eine Seite).
    /// </summary>
    public async Task<IReadOnlyList<EmailReceivedModel>> SearchPageAsync(EmailSearchScope scope, string query, int take, int skip)
    {
        // Called once here; SuchSeiteAsync does not check the session itself, so calling it from
        // elsewhere needs this step first.
        await databaseSupabase.EnsureSessionValidAsync();
        // Clamping keeps the inclusive Range valid: take 0 becomes 1 and a negative skip becomes
        // 0.
        take = Math.Max(1, take);
        skip = Math.Max(0, skip);

        // Terms and their fields come from EmailSuchAnfrage.Zerlege and are reused unchanged for
        // every account query below.
        var begriffe = EmailSuchAnfrage.Zerlege(query, scope.Felder);
        // Ordner mehrerer Konten: je Konto abfragen und die Seiten zusammenführen.
        if (scope.GroupIds == null && scope.Ordner != null)
        {
            // Explicit folders are grouped by account because one query can filter only a single
            // konto_id together with its folder list.
            var firstGroup = scope.Ordner
                .GroupBy(o => o.KontoId)
                .ToList();
            if (firstGroup.Count == 0) return new List<EmailReceivedModel>();
            // With a single account the requested window is fetched directly with the real skip
            // and take.
            if (firstGroup.Count == 1)
                return await SuchSeiteAsync(scope, begriffe, firstGroup[0].Key,
                    firstGroup[0].Select(o => o.FolderPath).ToList(), skip, take);

            var seiten = new List<IReadOnlyList<EmailReceivedModel>>();
            foreach (var kontoGroup in firstGroup)
            {
                // With several accounts each one is asked for its first skip + take rows from
                // position 0. For skip = 40, take = 20 and three accounts, up to 60 rows come from
                // each, so every row that belongs in positions 40 to 59 of a combined date and id
                // order is among them for Mische to cut out.
                seiten.Add(await SuchSeiteAsync(scope, begriffe, kontoGroup.Key,
                    kontoGroup.Select(o => o.FolderPath).ToList(), 0, skip + take));
            }
            return EmailSuchSeiten.Mische(seiten, skip, take);
        }

        // Group scopes, and scopes without an explicit folder list, run as one query that reads
        // accounts and folders from the scope itself.
        return await SuchSeiteAsync(scope, begriffe, null, null, skip, take);
    }

    /// <summary>
    /// Builds one filtered, ordered page. Scope precedence: GroupIds first (every account and
    /// folder), then an explicit account with its folder list, otherwise the scope's account ids or
    /// single account with its favourite and folder rules. The remaining filters then apply in
    /// every case.
    /// </summary>
    private async Task<IReadOnlyList<EmailReceivedModel>> SuchSeiteAsync(
        EmailSearchScope scope, IReadOnlyList<EmailSuchBegriff> begriffe,
        int? ordnerKonto, List<string> ordnerPfade, int skip, int take)
    {
        var firmaId = databaseSupabase.FirmenModel.Id;
        var ergebnis = new List<EmailReceivedModel>();
        // Listenspalten plus die durchsuchten Textspalten.
        var q = databaseSupabase.Client.From<EmailReceivedCurrentModel>()
            .Select(SuchSelect)
            .Filter("firma_id", Operator.Equals, firmaId);
        if (scope.GroupIds != null)
        {
            // An empty but non-null group list means no match, answered without a request.
            if (scope.GroupIds.Count == 0) return ergebnis;
            q = q.Filter("group_id", Operator.In, new List<int>(scope.GroupIds));
        }
        else if (ordnerKonto != null)
        {
            q = q.Filter("konto_id", Operator.Equals, ordnerKonto.Value);
            // Folder paths are escaped by InListe before going into the In filter.
            q = q.Filter("folder_path", Operator.In, InListe(ordnerPfade));
        }
        else
        {
            if (scope.KontoIds != null)
            {
                // An empty but non-null account list also returns nothing without querying;
                // duplicates are removed before the In filter.
                if (scope.KontoIds.Count == 0) return ergebnis;
                q = q.Filter("konto_id", Operator.In,
                    scope.KontoIds.Distinct().ToList());
            }
            else q = q.Filter("konto_id", Operator.Equals, scope.KontoId);
            // Favourites ignore folders, and AlleOrdner likewise skips any folder filter.
            if (scope.Favorites)
            {
                q = q.Filter("is_favorite", Operator.Equals, "true");
            }
            else if (!scope.AlleOrdner)
            {
                if (scope.FolderPaths != null)
                {
                    // An empty but non-null folder list returns nothing; a null list falls back to
                    // the single FolderPath, where null becomes the empty path.
                    if (scope.FolderPaths.Count == 0) return ergebnis;
                    q = q.Filter("folder_path", Operator.In, InListe(scope.FolderPaths));
                }
                else q = q.Filter("folder_path", Operator.Equals, scope.FolderPath ?? "");
            }
        }
        if (scope.Status.HasValue) q = q.Filter("status", Operator.Equals, scope.Status.Value);
        if (!string.IsNullOrEmpty(scope.Category))
            q = q.Filter("ai_category", Operator.Equals, scope.Category);
        // Excludes the Trash and Junk roles; rows whose folder_role is null are dropped as well,
        // because under SQL null rules the negated In test is not true for them.
        if (scope.OhnePapierkorbUndSpam)
            q = q.Not("folder_role", Operator.In, new List<string> { "Trash", "Junk" });
        // Zeitraum in Ortszeit eingegeben; die Datenbank vergleicht UTC (timestamptz).
        if (scope.Von.HasValue) q = q.Filter("datum", Operator.GreaterThanOrEqual, Zeitpunkt(scope.Von.Value));
        if (scope.Bis.HasValue) q = q.Filter("datum", Operator.LessThan, Zeitpunkt(scope.Bis.Value));
        if (scope.NurUngelesen) q = q.Filter("is_seen", Operator.Equals, "false");
        if (scope.NurMitAnhang) q = q.Filter("has_attachments", Operator.Equals, "true");
        if (scope.NurFavoriten) q = q.Filter("is_favorite", Operator.Equals, "true");
        // Each term adds its own Or group; a term whose fields select no columns produces an empty
        // group and adds no condition.
        foreach (var begriff in begriffe)
        {
            var oderGruppe = OderGruppe(begriff);
            if (oderGruppe.Count > 0) q = q.Or(oderGruppe);
        }
        // Same newest-first order with id as tie-breaker as the list queries, so merged pages from
        // several accounts line up.
        var resp = await q
            .Order("datum", Ordering.Descending)
            .Order("id", Ordering.Descending)
            .Range(skip, skip + take - 1)
            .Get();
        return resp.Models;
    }

    /// <summary>
    /// Builds one ILIKE filter per variant and selected column. A term with two variants and the
    /// subject and sender flags yields 2 × 3 = 6 filters, because the sender checks both name and
    /// address, and the recipient flag likewise checks To and Cc.
    /// </summary>
    private static List<Supabase.Postgrest.Interfaces.IPostgrestQueryFilter> OderGruppe(EmailSuchBegriff begriff)
    {
        var ergebnis = new List<Supabase.Postgrest.Interfaces.IPostgrestQueryFilter>();
        foreach (var variante in begriff.Varianten)
        {
            var muster = EmailSuchMuster.PostgrestEnthaelt(variante);
            if (begriff.Felder.HasFlag(EmailSuchFelder.Betreff))
                ergebnis.Add(new QueryFilter("betreff", Operator.ILike, muster));
            if (begriff.Felder.HasFlag(EmailSuchFelder.Absender))
            {
                ergebnis.Add(new QueryFilter("emailFromName", Operator.ILike, muster));
                ergebnis.Add(new QueryFilter("emailFrom", Operator.ILike, muster));
            }
            if (begriff.Felder.HasFlag(EmailSuchFelder.Empfaenger))
            {
                ergebnis.Add(new QueryFilter("emailTo", Operator.ILike, muster));
                ergebnis.Add(new QueryFilter("emailCc", Operator.ILike, muster));
            }
            if (begriff.Felder.HasFlag(EmailSuchFelder.Text))
                ergebnis.Add(new QueryFilter("bodyText", Operator.ILike, muster));
            // Attachment names are matched in the JSON text with a separate pattern from
            // EmailSuchMuster.PostgrestDateiname instead of the plain contains pattern.
            if (begriff.Felder.HasFlag(EmailSuchFelder.Anhaenge))
                ergebnis.Add(new QueryFilter("attachmentsJson", Operator.ILike,
                    EmailSuchMuster.PostgrestDateiname(variante)));
        }
        return ergebnis;
    }

    private static List<string> InListe(IEnumerable<string> pfade)
    {
        // A null sequence gives an empty list and null paths become empty. Backslashes are doubled
        // before quotes are escaped, because escaping quotes first would add backslashes that then
        // get doubled: a"b\c becomes a\"b\\c. Duplicates are removed after escaping, using ordinal
        // comparison.
        return (pfade ?? Enumerable.Empty<string>())
            .Select(p => (p ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Ortszeit -> UTC-Zeitpunkt für die Abfrage an die Datenbank.
    /// </summary>
    private static string Zeitpunkt(DateTime ortszeit)
    {
        // The input is treated as local time whatever its Kind, so a value already marked UTC
        // would be shifted again; the conversion uses the machine's time zone.
        var quelle = DateTime.SpecifyKind(ortszeit, DateTimeKind.Local);
        var utc = quelle.ToUniversalTime();
        // Invariant culture and a literal Z give a fixed UTC text with fractions of a second
        // dropped: local midnight in a UTC+1 zone becomes 23:00:00Z on the previous day.
        return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gleicht den Cache eines Ordners mit dem Gelesen-Stand des Servers ab.
    /// Mails bis zur höchsten bekannten Server-UID, die der Server nicht mehr
    /// kennt, werden aus dem Cache entfernt.
    /// </summary>
    public async Task ReconcileFolderAsync(int kontoId, string folderPath, long uidValidity, IReadOnlyDictionary<long, bool> seen)
    {
        // A UID validity of 0 or below is rejected with ArgumentOutOfRangeException before any
        // request.
        if (uidValidity <= 0) throw new ArgumentOutOfRangeException(nameof(uidValidity));
        await databaseSupabase.EnsureSessionValidAsync();

        // All header rows of the folder are collected before anything is changed; deleting during
        // paging would shift the offsets and skip rows.
        var rows = new List<EmailReceivedModel>();
        var skip = 0;
        while (true)
        {
            var seite = await GetHeadersAsync(kontoId, folderPath, 500, skip);
            if (seite.Count == 0) break;
            rows.AddRange(seite);
            skip += seite.Count;
        }

        var firmaId = databaseSupabase.FirmenModel.Id;
        foreach (var row in rows)
        {
            // Rows from another UID validity are left untouched.
            if (row.UidValidity != uidValidity) continue;
            var serverHat = row.UidValidity == uidValidity && seen.TryGetValue(row.Uid, out _);
            // The highest UID reported by the server is recomputed for each row, and an empty map
            // gives 0. A row unknown to the server but above that UID is kept. Example with seen =
            // {5: true, 7: false}: UID 9 stays, UID 6 is deleted, UID 7 cached as read is set to
            // unread, and UID 5 cached as read is skipped.
            if (!serverHat && row.Uid > (seen.Keys.DefaultIfEmpty(0).Max())) continue;

            // Gelesen-Stand korrigieren; Mails ohne Gegenstück auf dem Server
            // werden aus dem Cache gelöscht.
            if (serverHat && row.IsSeen == seen[row.Uid]) continue;
            // The write is addressed by row id, still restricted to the company, account and UID
            // validity of the loaded row.
            var abfrage = databaseSupabase.Client.From<EmailReceivedModel>()
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("id", Operator.Equals, row.Id)
                .Filter("uidvalidity", Operator.Equals, row.UidValidity.ToString());
            if (serverHat)
            {
                await abfrage
                    .Set(m => m.IsSeen, seen[row.Uid])
                    .Update();
            }
            else
            {
                // Reached for rows the server no longer knows that lie at or below its highest
                // UID; with an empty map only rows with UID 0 or below get here.
                await abfrage.Delete();
            }
        }
    }
}
