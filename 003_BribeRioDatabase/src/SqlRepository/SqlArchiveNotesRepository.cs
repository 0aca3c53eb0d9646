/*
 * Inserts, updates, deletes and reads rows of dbo.ArchiveNotes through parameterized SQL. Each
 * method takes a new connection from the injected factory, opens it, runs one statement and
 * disposes the connection and command on return, so calls share nothing but the factory. Update,
 * delete and single reads match on both id and firma_id, so a note is reachable only together with
 * the firma_id it was stored under. Both read methods build ArchiveNote from the row in the same
 * way, looking up columns by name.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Archive;

namespace BribeRio.Database.SqlRepository
{
    public class SqlArchiveNotesRepository : IArchiveNotesRepository
    {
        /// <summary>
        /// Must hand out a connection that is not yet open, because every method calls OpenAsync on
        /// it and disposes it afterwards.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;

        public SqlArchiveNotesRepository(Func<SqlConnection> connectionFactory)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        }

        /// <summary>
        /// Writes the Id and both timestamps exactly as the caller set them; nothing is generated
        /// here, so the caller supplies a unique Id. Returns the same instance it received and
        /// never null; a failing insert throws from ExecuteNonQueryAsync instead.
        /// </summary>
        public async Task<ArchiveNote?> AddAsync(ArchiveNote note)
        {
            if (note is null) throw new ArgumentNullException(nameof(note));

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
INSERT INTO dbo.ArchiveNotes
(id, firma_id, UserId, DocumentId, Title, [Text], Author, IsPinned, CreatedAt, UpdatedAt)
VALUES
(@Id, @firma_id, @UserId, @DocumentId, @Title, @Text, @Author, @IsPinned, @CreatedAt, @UpdatedAt);";

            cmd.Parameters.AddWithValue("@Id", note.Id);
            cmd.Parameters.AddWithValue("@firma_id", note.FirmaId);
            cmd.Parameters.AddWithValue("@UserId", note.UserId);
            cmd.Parameters.AddWithValue("@DocumentId", note.DocumentId);
            // A null Title is sent as DBNull.Value because a parameter whose value is plain null
            // counts as not supplied and the command fails; Title is the only column handled this
            // way.
            cmd.Parameters.AddWithValue("@Title", (object?)note.Title ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Text", note.Text);
            cmd.Parameters.AddWithValue("@Author", note.Author);
            cmd.Parameters.AddWithValue("@IsPinned", note.IsPinned);
            cmd.Parameters.AddWithValue("@CreatedAt", note.CreatedAt);
            cmd.Parameters.AddWithValue("@UpdatedAt", note.UpdatedAt);

            await cmd.ExecuteNonQueryAsync();
            return note;
        }

        /// <summary>
        /// Only the editable columns change; UserId, DocumentId and CreatedAt keep their inserted
        /// values, and UpdatedAt is stored as the caller set it. Returns false when no row matches
        /// both Id and FirmaId, for example a note stored under another firma_id.
        /// </summary>
        public async Task<bool> UpdateAsync(ArchiveNote note)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
UPDATE dbo.ArchiveNotes
SET Title=@Title, [Text]=@Text, Author=@Author, IsPinned=@IsPinned, UpdatedAt=@UpdatedAt
WHERE id=@Id AND firma_id=@firma_id;";

            cmd.Parameters.AddWithValue("@Id", note.Id);
            cmd.Parameters.AddWithValue("@firma_id", note.FirmaId);
            cmd.Parameters.AddWithValue("@Title", (object?)note.Title ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Text", note.Text);
            cmd.Parameters.AddWithValue("@Author", note.Author);
            cmd.Parameters.AddWithValue("@IsPinned", note.IsPinned);
            cmd.Parameters.AddWithValue("@UpdatedAt", note.UpdatedAt);

            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Returns true only when a row was removed, so a second call for the same note returns
        /// false.
        /// </summary>
        public async Task<bool> DeleteAsync(Guid noteId, int firma_id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.ArchiveNotes WHERE id=@Id AND firma_id=@firma_id;";
            cmd.Parameters.AddWithValue("@id", noteId);
            cmd.Parameters.AddWithValue("@firma_id", firma_id);

            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Returns null when no row matches. Columns are found by name, so their order in SELECT *
        /// does not matter. Only Title is checked for DBNull; a NULL in any other column makes its
        /// typed getter throw.
        /// </summary>
        public async Task<ArchiveNote?> GetByIdAsync(Guid noteId, int firma_id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.ArchiveNotes
WHERE id=@Id AND firma_id=@firma_id;";

            cmd.Parameters.AddWithValue("@Id", noteId);
            cmd.Parameters.AddWithValue("@firma_id", firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;

            return new ArchiveNote
            {
                Id = r.GetGuid(r.GetOrdinal("id")),
                FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
                UserId = r.GetGuid(r.GetOrdinal("UserId")),
                DocumentId = r.GetGuid(r.GetOrdinal("DocumentId")),
                Title = r.IsDBNull(r.GetOrdinal("Title")) ? null : r.GetString(r.GetOrdinal("Title")),
                Text = r.GetString(r.GetOrdinal("Text")),
                Author = r.GetString(r.GetOrdinal("Author")),
                IsPinned = r.GetBoolean(r.GetOrdinal("IsPinned")),
                CreatedAt = r.GetDateTime(r.GetOrdinal("CreatedAt")),
                UpdatedAt = r.GetDateTime(r.GetOrdinal("UpdatedAt"))
            };
        }

        /// <summary>
        /// Returns an empty list, never null, when the document has no notes. Pinned notes come
        /// first, newest UpdatedAt first within each group, so an older pinned note still precedes
        /// a newer unpinned one.
        /// </summary>
        public async Task<List<ArchiveNote>> GetByDocumentAsync(Guid documentId, int firma_id)
        {
            var list = new List<ArchiveNote>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.ArchiveNotes
WHERE firma_id=@firma_id AND DocumentId=@DocumentId
ORDER BY IsPinned DESC, UpdatedAt DESC;";

            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@DocumentId", documentId);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // The mapping repeats the one in GetByIdAsync, so a column change has to be made
                // in both.
                list.Add(new ArchiveNote
                {
                    Id = r.GetGuid(r.GetOrdinal("id")),
                    FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
                    UserId = r.GetGuid(r.GetOrdinal("UserId")),
                    DocumentId = r.GetGuid(r.GetOrdinal("DocumentId")),
                    Title = r.IsDBNull(r.GetOrdinal("Title")) ? null : r.GetString(r.GetOrdinal("Title")),
                    Text = r.GetString(r.GetOrdinal("Text")),
                    Author = r.GetString(r.GetOrdinal("Author")),
                    IsPinned = r.GetBoolean(r.GetOrdinal("IsPinned")),
                    CreatedAt = r.GetDateTime(r.GetOrdinal("CreatedAt")),
                    UpdatedAt = r.GetDateTime(r.GetOrdinal("UpdatedAt"))
                });
            }

            return list;
        }
    }
}
