/*
 * Reads and writes picture rows of the ProduktBilder table for SQL Server, always limited to the
 * firm returned by the injected provider. Every public method except SaveOrderAsync with a null
 * list first calls GetCtx, which throws when no user is set; only the two read methods catch that
 * and return an empty list. Each call opens its own connection from the factory and disposes it at
 * the end. AddOrUpdateRangeAsync ties the pieces together: it stamps the incoming pictures, reads
 * the stored ones through GetByArtikelIdAsync, asks ProduktBildImportAbgleich for a plan, then
 * updates or inserts inside one transaction.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;            // ProduktBild, ProduktBildImportAbgleich
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;

namespace BribeRio.Database.SqlRepository
{
    public class SqlProduktBilderRepository : IProduktBilderRepositry
    {

        /// <summary>
        /// Invoked anew on every call rather than captured once, so a firm or user changed after
        /// login applies to the next query.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        /// <summary>
        /// All three delegates are required; a null one fails here instead of on first use.
        /// </summary>
        public SqlProduktBilderRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Returns the current firm and user. Only the user is validated: a missing or Guid.Empty
        /// user throws, while any firm id, including 0, is accepted as is.
        /// </summary>
        private (int firmaId, Guid userId) GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var userId = _userIdProvider();

            if (!userId.HasValue || userId.Value == Guid.Empty)
                throw new InvalidOperationException(
                    "Kein UserId im Local-Context gesetzt. Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");

            return (firmaId, userId.Value);
        }

        /// <summary>
        /// Returns the article's pictures in ascending SortNr order. Any exception, including a
        /// missing user from GetCtx or a failed connection, is swallowed and yields an empty
        /// collection, so callers cannot tell "no pictures" from "read failed".
        /// </summary>
        public async Task<ObservableCollection<ProduktBild>> GetByArtikelIdAsync(int artikelId)
        {
            try
            {
                var list = new List<ProduktBild>();
                var (firmaId, _) = GetCtx();

                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT
    Id        AS Id,
    created_at AS CreatedAt,
    firma_id   AS firma_id,
    user_id   AS User_Id,
    Artikel_Id AS ArtikelId,
    BildName  AS BildName,
    SortNr    AS SortNr,
    QuellBildName AS QuellBildName
FROM dbo.ProduktBilder
WHERE firma_id = @firma_id AND Artikel_Id = @artikelId
ORDER BY SortNr ASC;";

                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                cmd.Parameters.AddWithValue("@artikelId", artikelId);

                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // Columns are read by position, so the indices 0 to 7 must stay in step with
                    // the SELECT list. Id is read without a null check; the other columns fall
                    // back to MinValue, 0, null or "" when NULL.
                    list.Add(new ProduktBild
                    {
                        Id = r.GetInt32(0),
                        CreatedAt = r.IsDBNull(1) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(1)),
                        FirmaId = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2)),
                        User_Id = r.IsDBNull(3) ? null : r.GetGuid(3),
                        ArtikelId = r.IsDBNull(4) ? 0 : Convert.ToInt32(r.GetValue(4)),
                        BildName = r.IsDBNull(5) ? "" : Convert.ToString(r.GetValue(5)) ?? "",
                        SortNr = r.IsDBNull(6) ? 0 : Convert.ToInt32(r.GetValue(6)),
                        QuellBildName = r.IsDBNull(7) ? "" : Convert.ToString(r.GetValue(7)) ?? ""
                    });
                }

                return new ObservableCollection<ProduktBild>(list);
            }
            catch (Exception)
            {
                return new ObservableCollection<ProduktBild>();
            }
        }

        /// <summary>
        /// Lists every picture of the current firm, newest first by created_at, with the same
        /// positional mapping and the same swallow-all error handling as GetByArtikelIdAsync.
        /// </summary>
        public async Task<ObservableCollection<ProduktBild>> GetAllAsync()
        {
            try
            {
                var list = new List<ProduktBild>();
                var (firmaId, _) = GetCtx();

                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT
    Id,
    created_at,
    firma_id,
    user_id,
    Artikel_Id,
    BildName,
    SortNr,
    QuellBildName
FROM dbo.ProduktBilder
WHERE firma_id = @firma_id
ORDER BY created_at DESC;";

                cmd.Parameters.AddWithValue("@firma_id", firmaId);

                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(new ProduktBild
                    {
                        Id = r.GetInt32(0),
                        CreatedAt = r.IsDBNull(1) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(1)),
                        FirmaId = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2)),
                        User_Id = r.IsDBNull(3) ? null : r.GetGuid(3),
                        ArtikelId = r.IsDBNull(4) ? 0 : Convert.ToInt32(r.GetValue(4)),
                        BildName = r.IsDBNull(5) ? "" : Convert.ToString(r.GetValue(5)) ?? "",
                        SortNr = r.IsDBNull(6) ? 0 : Convert.ToInt32(r.GetValue(6)),
                        QuellBildName = r.IsDBNull(7) ? "" : Convert.ToString(r.GetValue(7)) ?? ""
                    });
                }

                return new ObservableCollection<ProduktBild>(list);
            }
            catch (Exception)
            {
                return new ObservableCollection<ProduktBild>();
            }
        }

        /// <summary>
        /// Inserts one picture and returns the same instance with its new Id. FirmaId is always
        /// overwritten with the context firm, User_Id is only filled when null, and CreatedAt only
        /// when it still holds the default value.
        /// </summary>
        public async Task<ProduktBild> AddAsync(ProduktBild item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));

            var (firmaId, userId) = GetCtx();

            item.FirmaId = firmaId;
            item.User_Id ??= userId;
            if (item.CreatedAt == default) item.CreatedAt = DateTime.UtcNow;

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
INSERT INTO dbo.ProduktBilder
(created_at, firma_id, user_id, Artikel_Id, BildName, SortNr, QuellBildName)
OUTPUT INSERTED.Id
VALUES
(@created_at, @firma_id, @user_id, @artikelId, @bildName, @sortNr, @quellBildName);";

            cmd.Parameters.AddWithValue("@created_at", item.CreatedAt);
            cmd.Parameters.AddWithValue("@firma_id", item.FirmaId);
            cmd.Parameters.AddWithValue("@user_id", (object?)item.User_Id ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@artikelId", item.ArtikelId);
            cmd.Parameters.AddWithValue("@bildName", item.BildName ?? "");
            cmd.Parameters.AddWithValue("@sortNr", item.SortNr);
            cmd.Parameters.AddWithValue("@quellBildName", item.QuellBildName ?? "");

            // OUTPUT INSERTED.Id makes the INSERT return the generated key as a one-row result,
            // which ExecuteScalarAsync reads.
            var newId = await cmd.ExecuteScalarAsync();
            item.Id = Convert.ToInt32(newId);

            return item;
        }

        /// <summary>
        /// Updates the editable columns of one row; created_at and firma_id are not changed.
        /// Returns false when no row with this Id exists in the current firm. Unlike the range
        /// import, an empty QuellBildName is written here as "".
        /// </summary>
        public async Task<bool> UpdateAsync(ProduktBild item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));

            var (firmaId, _) = GetCtx();
            item.FirmaId = firmaId;

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
UPDATE dbo.ProduktBilder
SET
    Artikel_Id = @artikelId,
    BildName   = @bildName,
    SortNr     = @sortNr,
    user_id    = @user_id,
    QuellBildName = @quellBildName
WHERE Id = @id AND firma_id = @firma_id;";

            cmd.Parameters.AddWithValue("@id", item.Id);
            cmd.Parameters.AddWithValue("@firma_id", item.FirmaId);
            cmd.Parameters.AddWithValue("@artikelId", item.ArtikelId);
            cmd.Parameters.AddWithValue("@bildName", item.BildName ?? "");
            cmd.Parameters.AddWithValue("@sortNr", item.SortNr);
            cmd.Parameters.AddWithValue("@user_id", (object?)item.User_Id ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@quellBildName", item.QuellBildName ?? "");

            var rows = await cmd.ExecuteNonQueryAsync();
            return rows > 0;
        }

        /// <summary>
        /// Only the item's Id is used; the firm comes from the context, not from item.FirmaId, so a
        /// row of another firm is never matched and the result is false.
        /// </summary>
        public async Task<bool> DeleteAsync(ProduktBild item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));

            var (firmaId, _) = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.ProduktBilder WHERE Id=@id AND firma_id=@firma_id;";
            cmd.Parameters.AddWithValue("@id", item.Id);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            var rows = await cmd.ExecuteNonQueryAsync();
            return rows > 0;
        }

        /// <summary>
        /// Removes all pictures of the article in the current firm. The result is true whenever the
        /// command completes, also when nothing was deleted.
        /// </summary>
        public async Task<bool> DeleteByArtikelIdAsync(int artikelId)
        {
            var (firmaId, _) = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.ProduktBilder WHERE firma_id=@firma_id AND Artikel_Id=@artikelId;";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@artikelId", artikelId);

            var rows = await cmd.ExecuteNonQueryAsync();
            return rows >= 0; 
        }

        /// <summary>
        /// Renumbers SortNr from the order of the given list inside one transaction. For three
        /// pictures the values become 0, 1 and 2. A picture whose Id does not belong to this
        /// article and firm updates nothing but still uses up its number, so gaps can appear.
        /// </summary>
        public async Task<bool> SaveOrderAsync(int artikelId, ObservableCollection<ProduktBild> ordered)
        {
            if (ordered == null) return false;

            var (firmaId, _) = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // All updates share this transaction; each command must have it assigned, because
            // SqlClient rejects commands on a connection with a pending local transaction that
            // lack it.
            using var tx = (SqlTransaction)await con.BeginTransactionAsync();

            try
            {
                long i = 0;
                foreach (var bild in ordered)
                {
                    using var cmd = con.CreateCommand();
                    cmd.Transaction = tx;

                    cmd.CommandText = @"
UPDATE dbo.ProduktBilder
SET SortNr=@sort
WHERE Id=@id AND firma_id=@firma_id AND Artikel_Id=@artikelId;";

                    cmd.Parameters.AddWithValue("@sort", i++);
                    cmd.Parameters.AddWithValue("@id", bild.Id);
                    cmd.Parameters.AddWithValue("@firma_id", firmaId);
                    cmd.Parameters.AddWithValue("@artikelId", artikelId);

                    await cmd.ExecuteNonQueryAsync();
                }

                await tx.CommitAsync();
                return true;
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Saves the incoming pictures of one article as a whole list and returns the same
        /// collection with Ids filled. It issues no DELETE, so stored rows missing from the
        /// incoming list stay in the table.
        /// </summary>
        public async Task<ObservableCollection<ProduktBild>> AddOrUpdateRangeAsync(
            ObservableCollection<ProduktBild> produktBilder,
            int produktID)
        {
            if (produktBilder == null)
                return new ObservableCollection<ProduktBild>();

            var (firmaId, userId) = GetCtx();

            int i = 0;
            // Stamps each picture before planning: firm and article from the arguments, user only
            // when null, and SortNr from its position, so the first picture gets 0 and the fourth
            // gets 3.
            foreach (var b in produktBilder)
            {
                b.FirmaId = firmaId;
                b.ArtikelId = produktID;
                b.User_Id ??= userId;
                if (b.CreatedAt == default) b.CreatedAt = DateTime.UtcNow;
                b.SortNr = i++;
            }

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The stored pictures are read through GetByArtikelIdAsync on its own connection,
            // outside the transaction below. If that read fails, the plan is built against an
            // empty list.
            var plan = BribeRio.SharedModels.ProduktBildImportAbgleich.Plane(
                await GetByArtikelIdAsync(produktID),
                produktBilder);
            // Keyed by the incoming picture objects, so each item in the loop below can look up
            // its own plan entry; a picture without an entry takes the plain Id-based path.
            var artNachBild = new Dictionary<ProduktBild, ProduktBildAbgleichPosten>();
            foreach (var posten in plan.Posten)
            {
                artNachBild[posten.Eingehend] = posten;
            }

            await using var tx = (SqlTransaction)await con.BeginTransactionAsync();

            try
            {
                foreach (var img in produktBilder)
                {
                    if (artNachBild.TryGetValue(img, out var art))
                    {
                        // Unchanged pictures get no database write. They take the Id and file name
                        // of the stored row they stand for; SortNr and the other in-memory fields
                        // have still been set by the loop above.
                        if (art.Art == BribeRio.SharedModels.ProduktBildAbgleichArt.Ueberspringen)
                        {
                            if (art.Vorhanden is { } behalten)
                            {
                                img.Id = behalten.Id;
                                img.BildName = behalten.BildName;
                            }
                            continue;
                        }
                        // A picture planned as new that still points at a stored row reuses that
                        // row's Id, so the row is updated instead of duplicated. Its source name
                        // is taken over only when the incoming one is blank.
                        if (art.Art == BribeRio.SharedModels.ProduktBildAbgleichArt.Neu &&
                            art.Vorhanden is { } alt && alt.Id > 0)
                        {
                            img.Id = alt.Id;
                            if (string.IsNullOrWhiteSpace(img.QuellBildName))
                            {
                                img.QuellBildName = alt.QuellBildName ?? "";
                            }
                        }
                    }

                    // A positive Id means an update is attempted first; Ids of 0 or below skip
                    // straight past this block.
                    if (img.Id > 0)
                    {
                        await using var cmd = con.CreateCommand();
                        cmd.Transaction = tx;

                        cmd.CommandText = @"
UPDATE dbo.ProduktBilder
SET
    Artikel_Id = @artikelId,
    BildName   = @bildName,
    SortNr     = @sortNr,
    user_id    = @user_id,
    -- Die Herkunftsmarke gehoert der Zeile. Ein Import kennt sie nicht und darf sie
    -- nicht leeren: ohne sie erkennt der naechste Lauf das freigestellte Bild nicht.
    QuellBildName = COALESCE(NULLIF(@quellBildName, ''), QuellBildName)
WHERE Id=@id AND firma_id=@firma_id;";

                        cmd.Parameters.AddWithValue("@id", img.Id);
                        cmd.Parameters.AddWithValue("@firma_id", firmaId);
                        cmd.Parameters.AddWithValue("@artikelId", img.ArtikelId);
                        cmd.Parameters.AddWithValue("@bildName", img.BildName ?? "");
                        cmd.Parameters.AddWithValue("@sortNr", img.SortNr);
                        cmd.Parameters.AddWithValue("@user_id", (object?)img.User_Id ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@quellBildName", img.QuellBildName ?? "");

                        var rows = await cmd.ExecuteNonQueryAsync();
                        // No matching row, for example an Id of 42 that was deleted or belongs to
                        // another firm, resets the Id to 0 so the insert below adds the picture as
                        // a new row.
                        if (rows == 0)
                            img.Id = 0; 
                    }

                    // Reached for pictures that never had an Id and for those whose update found
                    // no row; the second case is why this is a separate if and not an else.
                    if (img.Id == 0)
                    {
                        await using var cmd = con.CreateCommand();
                        cmd.Transaction = tx;

                        cmd.CommandText = @"
INSERT INTO dbo.ProduktBilder
(created_at, firma_id, user_id, Artikel_Id, BildName, SortNr, QuellBildName)
OUTPUT INSERTED.Id
VALUES
(@created_at, @firma_id, @user_id, @artikelId, @bildName, @sortNr, @quellBildName);";

                        // created_at is written only on insert, using the value stamped in the
                        // first loop, so updates keep the original creation time.
                        cmd.Parameters.AddWithValue("@created_at", img.CreatedAt);
                        cmd.Parameters.AddWithValue("@firma_id", firmaId);
                        cmd.Parameters.AddWithValue("@user_id", (object?)img.User_Id ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@artikelId", img.ArtikelId);
                        cmd.Parameters.AddWithValue("@bildName", img.BildName ?? "");
                        cmd.Parameters.AddWithValue("@sortNr", img.SortNr);
                        cmd.Parameters.AddWithValue("@quellBildName", img.QuellBildName ?? "");

                        var newId = await cmd.ExecuteScalarAsync();
                        img.Id = Convert.ToInt32(newId);
                    }
                }

                // Committed only after every picture is written; one failure rolls back all
                // writes. The Ids already assigned to the in-memory pictures before the failure
                // are not reset by the rollback.
                await tx.CommitAsync();
                return produktBilder;
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }
        }
    }
}
