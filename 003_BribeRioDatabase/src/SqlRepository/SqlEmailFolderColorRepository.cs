/*
 * Stores and reads per-folder color keys in dbo.EmailFolderColor, scoped to the firm id that the
 * injected provider returns. GetColorsAsync loads every row for that firm. SetColorAsync deletes
 * the matching row when the color key is null, and otherwise updates it or inserts it. Each method
 * opens its own connection from the factory and disposes it when the method ends.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    public class SqlEmailFolderColorRepository : IEmailFolderColorRepository
    {
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// The provider is called once per method call, so a changed firm id takes effect on the
        /// next read or write.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;

        public SqlEmailFolderColorRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        }

        public async Task<IReadOnlyList<EmailFolderColorModel>> GetColorsAsync()
        {
            var list = new List<EmailFolderColorModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"SELECT id, firma_id, konto_id, folder_path, color_key, updated_at
FROM dbo.EmailFolderColor WHERE firma_id=@firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // A NULL folder_path becomes an empty string and a NULL updated_at becomes
                // DateTime.MinValue, while a NULL color_key stays null.
                list.Add(new EmailFolderColorModel
                {
                    Id = r.GetInt32(0),
                    FirmaId = r.GetInt32(1),
                    KontoId = r.GetInt32(2),
                    FolderPath = r.IsDBNull(3) ? "" : r.GetString(3),
                    ColorKey = r.IsDBNull(4) ? null : r.GetString(4),
                    UpdatedAt = r.IsDBNull(5) ? DateTime.MinValue : r.GetDateTime(5)
                });
            }
            return list;
        }

        public async Task SetColorAsync(int kontoId, string folderPath, string? colorKey)
        {
            var firmaId = _firmaIdProvider();
            using var con = _connectionFactory();
            await con.OpenAsync();
            // A null color key means the color is cleared, so the row is deleted; if no row
            // matches, zero rows are affected and no error is raised here.
            if (colorKey == null)
            {
                using var del = con.CreateCommand();
                del.CommandText = @"DELETE FROM dbo.EmailFolderColor
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path;";
                del.Parameters.AddWithValue("@firma_id", firmaId);
                del.Parameters.AddWithValue("@konto_id", kontoId);
                // A null folder path is matched as an empty string, the same value that reads
                // produce for NULL paths.
                del.Parameters.AddWithValue("@folder_path", folderPath ?? "");
                await del.ExecuteNonQueryAsync();
                return;
            }
            using var cmd = con.CreateCommand();
            // @@ROWCOUNT is 0 when the UPDATE matched no row, for example on a folder's first
            // color, so the INSERT then runs. Both statements stamp updated_at with the server's
            // UTC time.
            cmd.CommandText = @"UPDATE dbo.EmailFolderColor
SET color_key=@color_key, updated_at=SYSUTCDATETIME()
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path;
IF @@ROWCOUNT = 0
    INSERT INTO dbo.EmailFolderColor (firma_id, konto_id, folder_path, color_key, updated_at)
    VALUES (@firma_id, @konto_id, @folder_path, @color_key, SYSUTCDATETIME());";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@color_key", colorKey);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
