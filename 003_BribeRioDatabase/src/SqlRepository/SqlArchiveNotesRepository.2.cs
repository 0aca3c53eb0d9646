/*
 * Stores and reads archive notes in the dbo.ArchiveNotes table through parameterized ADO.NET
 * commands. Each method opens its own connection from the injected factory and disposes it, with
 * its command and reader, when it returns, so no connection or transaction is shared between
 * calls. Every statement except the insert is limited to one firma_id, so a note id paired with
 * another firm's number matches no row. Both read methods map rows the same way, looking each
 * column up by name.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Archive;

namespace BribeRio.Database.SqlRepository
{
    public class SqlArchiveNotesRepository : IArchiveNotesRepository
    {
        /// <summary>
        /// Called once per operation to produce a fresh, unopened connection; the calling method
        /// opens it and owns its disposal.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;

        public SqlArchiveNotesRepository(Func<SqlConnection> connectionFactory)
        {
            _connectionFactory = connectionFactory
                ?? throw new ArgumentNullException(nameof(connectionFactory));
        }

        /// <summary>
        /// The caller supplies the Id and both timestamps, since nothing is generated here, and the
        /// same instance is returned unchanged once the insert succeeds. A duplicate Id or any
        /// database error surfaces as an exception from the execute call.
        /// </summary>
        public async Task<ArchiveNote> AddAsync(ArchiveNote note)
        {
            if (note == null)
                throw new ArgumentNullException(nameof(note));

            // The using declaration disposes the connection when the method returns, including
            // when an exception leaves it.
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
INSERT INTO dbo.ArchiveNotes
(id, firma_id, UserId, DocumentId, Title, [Text], Author, IsPinned, CreatedAt, UpdatedAt)
VALUES
(@Id, @firma_id, @UserId, @DocumentId, @Title, @Text, @Author, @IsPinned, @CreatedAt, @UpdatedAt);";

            cmd.Parameters.AddWithValue("@Id", note.Id);
            cmd.Parameters.AddWithValue("@firma_id", note.FirmaId);
            cmd.Parameters.AddWithValue("@UserId", note.UserId);
            cmd.Parameters.AddWithValue("@DocumentId", note.DocumentId);
            // A null Title is sent as DBNull, because AddWithValue with a plain null leaves the
            // parameter without a value to send.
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
        /// Rewrites only the editable columns, so UserId, DocumentId and CreatedAt keep their
        /// stored values. The result is false when no row has this Id under this firma_id, for
        /// example a note that was already deleted or belongs to another firm.
        /// </summary>
        public async Task<bool> UpdateAsync(ArchiveNote note)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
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

            var rows = await cmd.ExecuteNonQueryAsync();
            return rows > 0;
        }

        /// <summary>
        /// Returns true only when a matching row existed and was removed; a second call for the
        /// same note returns false.
        /// </summary>
        public async Task<bool> DeleteAsync(Guid noteId, int firma_id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.ArchiveNotes WHERE id=@Id AND firma_id=@firma_id;";
            cmd.Parameters.AddWithValue("@id", noteId);
            cmd.Parameters.AddWithValue("@firma_id", firma_id);

            var rows = await cmd.ExecuteNonQueryAsync();
            return rows > 0;
        }

        /// <summary>
        /// Yields null when no row matches this id within this firm.
        /// </summary>
        public async Task<ArchiveNote?> GetByIdAsync(Guid noteId, int firma_id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.ArchiveNotes
WHERE id=@Id AND firma_id=@firma_id;";
            cmd.Parameters.AddWithValue("@Id", noteId);
            cmd.Parameters.AddWithValue("@firma_id", firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;

            // Columns are found by name, so the order of the SELECT * columns does not matter; a
            // NULL Title becomes null, while the other columns are read with typed getters that
            // need a non-NULL value.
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
        /// Returns an empty list when the document has no notes for this firm. Pinned notes come
        /// first and each group is ordered newest UpdatedAt first, so a pinned note edited last
        /// week precedes an unpinned one edited today.
        /// </summary>
        public async Task<List<ArchiveNote>> GetByDocumentAsync(Guid documentId, int firma_id)
        {
            var list = new List<ArchiveNote>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.ArchiveNotes
WHERE firma_id=@firma_id AND DocumentId=@DocumentId
ORDER BY IsPinned DESC, UpdatedAt DESC;";
            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@DocumentId", documentId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Each row is mapped exactly as in GetByIdAsync.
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
