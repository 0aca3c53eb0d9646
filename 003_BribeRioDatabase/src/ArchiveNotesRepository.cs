/*
 * Stores notes attached to archive documents. Every query is scoped by a note or document id
 * together with firma_id, and each one first runs a session check on the shared DatabaseSupabase.
 * AddAsync and UpdateAsync throw ArgumentNullException for a null note before any request reaches
 * the server. GetByIdAsync returns null when nothing matches.
 */
using BribeRio.SharedModels.Archive;
using Supabase.Postgrest;

namespace BribeRio.Database
{
    public class ArchiveNotesRepository : IArchiveNotesRepository
    {
        private readonly DatabaseSupabase _db;

        public ArchiveNotesRepository(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        public async Task<ArchiveNote> AddAsync(ArchiveNote note)
        {
            if (note == null)
                throw new ArgumentNullException(nameof(note));

            await _db.EnsureSessionValidAsync();

            // Insert in Supabase
            var response = await _db.Client
                .From<ArchiveNote>()
                .Insert(note);

            // Rückgabe: entweder direkt aus Response oder das lokale Objekt
            return response.Models?.FirstOrDefault() ?? note;
        }

        public async Task<bool> UpdateAsync(ArchiveNote note)
        {
            if (note == null)
                throw new ArgumentNullException(nameof(note));

            await _db.EnsureSessionValidAsync();

            // Filtering on Id and FirmaId keeps the update inside the note's own company.
            var response = await _db.Client
                .From<ArchiveNote>()
                .Where(x => x.Id == note.Id && x.FirmaId == note.FirmaId)
                .Update(note);

            // The result reflects the HTTP status of the response, not a count of changed rows.
            return response.ResponseMessage.IsSuccessStatusCode;
        }

        /// <summary>
        /// The filter uses both noteId and firma_id. The result is always
        /// true, and failures surface as exceptions instead.
        /// </summary>
        public async Task<bool> DeleteAsync(Guid noteId, int firma_id)
        {
            await _db.EnsureSessionValidAsync();

            await _db.Client
                .From<ArchiveNote>()
                .Where(x => x.Id == noteId && x.FirmaId == firma_id)
                .Delete();

            return true;
        }

        public async Task<ArchiveNote> GetByIdAsync(Guid noteId, int firma_id)
        {
            await _db.EnsureSessionValidAsync();

            var result = await _db.Client
                .From<ArchiveNote>()
                .Where(x => x.Id == noteId && x.FirmaId == firma_id)
                .Limit(1)
                .Get();

            // FirstOrDefault yields null when no note has this id within the given company.
            return result.Models.FirstOrDefault();
        }

        public async Task<List<ArchiveNote>> GetByDocumentAsync(Guid documentId, int firma_id)
        {
            await _db.EnsureSessionValidAsync();

            // Pinned notes are listed first, and within each group the most recently updated note
            // comes first.
            var result = await _db.Client
                .From<ArchiveNote>()
                .Where(x => x.DocumentId == documentId && x.FirmaId == firma_id)
                .Order("is_pinned", Constants.Ordering.Descending)
                .Order("updated_at", Constants.Ordering.Descending)
                .Get();

            return result.Models;
        }
    }
}
