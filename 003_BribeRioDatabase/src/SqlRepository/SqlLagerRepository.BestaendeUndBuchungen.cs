/*
 * Reads and writes stock rows, storage locations and stock movements in SQL Server, keyed by
 * company id. Each public method opens its own connection from _connectionFactory, and several
 * take the company (and user) from GetCtx instead of from their arguments. The booking entry
 * points turn their arguments into one BuchenAtomarAsync call with a mode string. Bulk maintenance
 * of stock fields goes to a stored procedure as JSON, and the row is then read again. The private
 * helpers work inside a connection and transaction owned by the caller: ensure the stock row
 * exists, read its quantity under an update lock, apply a delta and insert the movement; the delta
 * update fails unless the row exists first.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using BribeRio.Database.Lager;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager;
using BribeRio.SharedModels.Lager.Inventur;
using BribeRio.SharedModels.Lager.Reservierung;
using System.Collections.ObjectModel;
using System.Data;

namespace BribeRio.Database.SqlRepository
{
    public sealed partial class SqlLagerRepository : ILagerRepository, IInventurRepository, IEbayLagerRepository,
        IInventurMobileZaehlRepository, ILagerBuchungAtomarRepository, ILagerBestandPflegeRepository,
        IInventurKampagnenStartRepository, IBelegLagerRuecknahmeRepository, ILagerRepositoryMitFaehigkeiten
    {
        /// <summary>
        /// Liest alle Lagerbuchungen, deren Referenz in der übergebenen Liste vorkommt (eBay-Retoure etc.).
        /// Bewusst <c>SELECT *</c> + <see cref="SqlModelMapper"/>.
        /// </summary>
        public async Task<List<Lagerbewegung>> GetLagerbewegungenByReferenzenAsync(int firmaId, IReadOnlyCollection<string> referenzen)
        {
            // Matches from every chunk are collected here. ORDER BY sorts only within one chunk,
            // so across chunks the list is in chunk order, not fully sorted by date.
            var result = new List<Lagerbewegung>();
            // A null list counts as empty, and blank entries are dropped. Values are trimmed and
            // deduplicated ignoring case, keeping the first one, so [" A1", "a1", ""] becomes
            // ["A1"].
            var refs = (referenzen ?? Array.Empty<string>())
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => r.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With a non-positive company id or no usable references, the empty list is returned
            // and no connection is opened.
            if (firmaId <= 0 || refs.Count == 0)
                return result;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // Chunking keeps the parameter count per command bounded; 450 references become three
            // commands with 200, 200 and 50 parameters.
            foreach (var part in refs.Chunk(200))
            {
                await using var cmd = con.CreateCommand();
                var paramNames = new List<string>(part.Length);
                for (var i = 0; i < part.Length; i++)
                {
                    // A fresh command is built for each chunk, so names restart at @r0. The
                    // invariant culture keeps the digits plain.
                    var pn = "@r" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    paramNames.Add(pn);
                    cmd.Parameters.Add(pn, SqlDbType.NVarChar, 256).Value = part[i];
                }

                // Only the generated parameter names and the table constant go into the SQL text;
                // the reference values stay parameters.
                cmd.CommandText = $@"
SELECT *
FROM dbo.[{TblBewegung}]
WHERE firma_id = @firma_id AND referenz IN ({string.Join(", ", paramNames)})
ORDER BY datum, id;";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                // The reader is disposed at the end of each iteration, before the next chunk runs
                // a new command on the same connection.
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    result.Add(SqlModelMapper.Map<Lagerbewegung>(r));
            }

            return result;
        }

        /// <summary>
        /// Writes absolute values for one (company, product, location) row, creating it if missing;
        /// this is not a relative booking and writes no movement.
        /// </summary>
        public async Task<Lagerbestand> AddOrUpdateAsync(Lagerbestand lagerbestand)
        {
            if (lagerbestand == null)
                throw new ArgumentNullException(nameof(lagerbestand));

            // The context company overwrites whatever FirmaId the caller set, so the returned
            // instance carries the context value.
            var ctx = GetCtx();
            lagerbestand.FirmaId = ctx.firma_id;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // On a match every quantity field is replaced, including with NULL when the model
            // value is null; only the three key columns decide update versus insert.
            cmd.CommandText = @"
MERGE dbo.[lagerbestaende] AS target
USING (SELECT @firma_id AS firma_id, @produkt_id AS produkt_id, @lagerort_id AS lagerort_id) AS source
ON (target.firma_id = source.firma_id AND target.produkt_id = source.produkt_id AND target.lagerort_id = source.lagerort_id)
WHEN MATCHED THEN
    UPDATE SET
        bestand_menge = @bestand_menge,
        reserviert_menge = @reserviert_menge,
        bestellt_menge = @bestellt_menge,
        mindestbestand = @mindestbestand,
        maximalbestand = @maximalbestand,
        meldebestand = @meldebestand,
        letztes_update = @letztes_update
WHEN NOT MATCHED THEN
    INSERT (firma_id, produkt_id, lagerort_id, bestand_menge, reserviert_menge, bestellt_menge, mindestbestand, maximalbestand, meldebestand, letztes_update)
    VALUES (@firma_id, @produkt_id, @lagerort_id, @bestand_menge, @reserviert_menge, @bestellt_menge, @mindestbestand, @maximalbestand, @meldebestand, @letztes_update);";

            cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
            cmd.Parameters.Add(new SqlParameter("@produkt_id", SqlDbType.Int) { Value = lagerbestand.ProduktId });
            cmd.Parameters.Add(new SqlParameter("@lagerort_id", SqlDbType.Int) { Value = lagerbestand.LagerOrtId });
            cmd.Parameters.Add(new SqlParameter("@bestand_menge", SqlDbType.BigInt) { Value = lagerbestand.BestandMenge });
            cmd.Parameters.Add(new SqlParameter("@reserviert_menge", SqlDbType.BigInt) { Value = lagerbestand.ReserviertMenge });
            cmd.Parameters.Add(new SqlParameter("@bestellt_menge", SqlDbType.BigInt) { Value = (object?)lagerbestand.BestelltMenge ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@mindestbestand", SqlDbType.BigInt) { Value = (object?)lagerbestand.Mindestbestand ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@maximalbestand", SqlDbType.BigInt) { Value = (object?)lagerbestand.Maximalbestand ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@meldebestand", SqlDbType.BigInt) { Value = (object?)lagerbestand.Meldebestand ?? DBNull.Value });
            // A missing timestamp is stored as the current UTC time, but the returned object keeps
            // its null Letztes_Update.
            cmd.Parameters.Add(new SqlParameter("@letztes_update", SqlDbType.DateTime2) { Value = (object?)lagerbestand.Letztes_Update ?? DateTime.UtcNow });

            await cmd.ExecuteNonQueryAsync();
            // The same instance is returned; nothing is read back from the database.
            return lagerbestand;
        }

        /// <summary>
        /// Uses the firma_id argument, not the context, and returns one row per location in no
        /// defined order.
        /// </summary>
        public async Task<ObservableCollection<Lagerbestand>> GetLagerbestaendeAsync(int firma_id, int produktId)
        {
            var result = new List<Lagerbestand>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.[lagerbestaende]
WHERE firma_id=@firma_id AND produkt_id=@produkt_id;";
            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@produkt_id", produktId);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                result.Add(SqlModelMapper.Map<Lagerbestand>(r));

            return new ObservableCollection<Lagerbestand>(result);
        }

        /// <summary>
        /// Locations come back sorted by Name.
        /// </summary>
        public async Task<ObservableCollection<LagerOrt>> GetLagerorteAsync(int firmaId)
        {
            var result = new List<LagerOrt>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.[lagerorte]
WHERE firma_id=@firma_id
ORDER BY Name;";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                result.Add(SqlModelMapper.Map<LagerOrt>(r));

            return new ObservableCollection<LagerOrt>(result);
        }

        /// <summary>
        /// A product counts as a parent when any product row names it as VaterProduktId. This check
        /// has no company filter, and ids of 0 or below return false without a query.
        /// </summary>
        public async Task<bool> HatKindArtikelAsync(int produktId)
        {
            if (produktId <= 0) return false;

            await using var con = _connectionFactory();
            await con.OpenAsync();
            const string sql = "SELECT TOP 1 1 FROM dbo.[Produkte] WHERE VaterProduktId = @pid;";
            await using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@pid", produktId);
            var o = await cmd.ExecuteScalarAsync();
            // ExecuteScalar gives null when no row matches, so this is true only when at least one
            // child exists.
            return o is not null && o != DBNull.Value;
        }

        /// <summary>
        /// Blocks bookings on parent articles by throwing the guard's message, built here with a
        /// null argument.
        /// </summary>
        private async Task ThrowWennVaterArtikelAsync(int produktId)
        {
            if (await HatKindArtikelAsync(produktId))
                throw new InvalidOperationException(LagerVaterArtikelGuard.BuchungGesperrtMeldung(null));
        }

        /// <summary>
        /// Transfer from one location to another; the int result of the atomic booking is
        /// discarded.
        /// </summary>
        public async Task UmbuchenAsync(int firmaId, int produktId, int vonLagerOrtId, int nachLagerOrtId, int menge, string referenz, string notiz, Guid userId, DateTime? buchungsdatum = null)
        {
            _ = await BuchenAtomarAsync(
                firmaId, produktId, "um",
                menge: menge,
                von: vonLagerOrtId,
                nach: nachLagerOrtId,
                referenz: referenz,
                notiz: notiz,
                userId: userId,
                buchungsdatum: buchungsdatum);
        }

        /// <summary>
        /// Goods receipt: no source location, target lagerortId, empty reference and no booking
        /// date passed, so BuchenAtomarAsync's default applies.
        /// </summary>
        public Task<int> EinbuchenAsync(int firmaId, int produktId, int lagerortId, int menge, string notiz, Guid userId)
            => BuchenAtomarAsync(
                firmaId, produktId, "ein",
                menge: menge,
                von: null,
                nach: lagerortId,
                referenz: "",
                notiz: notiz,
                userId: userId);

        /// <summary>
        /// Goods issue, the mirror of EinbuchenAsync: source lagerortId and no target.
        /// </summary>
        public Task<int> AusbuchenAsync(int firmaId, int produktId, int lagerortId, int menge, string notiz, Guid userId)
            => BuchenAtomarAsync(
                firmaId, produktId, "aus",
                menge: menge,
                von: lagerortId,
                nach: null,
                referenz: "",
                notiz: notiz,
                userId: userId);

        /// <summary>
        /// The mode is derived from the movement itself. The quantity is passed as an absolute
        /// value, so a MengeDelta of -5 is sent as 5, and direction comes from the mode and the
        /// von/nach ids.
        /// </summary>
        public Task<int> BucheLagerbewegungAtomarAsync(Lagerbewegung bewegung)
        {
            return BuchenAtomarAsync(
                bewegung.FirmaId, bewegung.ProduktId,
                Lager.LagerBuchungsFormat.Modus(bewegung),
                menge: Math.Abs(bewegung.MengeDelta),
                von: bewegung.LagerOrtVonId,
                nach: bewegung.LagerOrtNachId,
                referenz: bewegung.Referenz,
                notiz: bewegung.Notiz,
                userId: bewegung.UserId,
                buchungsdatum: bewegung.Datum,
                charge: bewegung.Charge,
                seriennummer: bewegung.Seriennummer,
                mhd: bewegung.Mhd,
                bestandVorher: bewegung.BestandVorher,
                bestandNachher: bewegung.BestandNachher);
        }

        /// <summary>
        /// Sends the whole maintenance order as one JSON document, so the stored procedure decides
        /// what is written and how.
        /// </summary>
        public async Task<LagerBestandPflegeergebnis> PflegeBestandsfelderAtomarAsync(LagerBestandPflegeauftrag auftrag)
        {
            ArgumentNullException.ThrowIfNull(auftrag);
            var ctx = GetCtx();
            // Company and user come from the context, not from the order, and the JSON is
            // serialized without indentation.
            var auftragJson = auftrag.Json(ctx.firma_id, ctx.UserId).ToString(Newtonsoft.Json.Formatting.None);

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "dbo.LagerBestandsfelderPflegen";
            cmd.Parameters.Add(new SqlParameter("@auftrag", SqlDbType.NVarChar, -1) { Value = auftragJson });
            int rc;
            try
            {
                // Convert.ToInt32 maps a null scalar to 0, so a procedure that returns no result
                // set yields rc 0.
                rc = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            }
            catch (SqlException ex) when (ex.Number is >= 52550 and <= 52555)
            {
                throw new InvalidOperationException(ex.Message, ex);
            }
            catch (SqlException ex) when (ex.Number == 2812)
            {
                throw new InvalidOperationException(
                    "Für die sichere Bestandsbearbeitung fehlt Datenbankmigration255.", ex);
            }

            // The row is read again by auftrag.Id after the procedure so the result reflects its
            // writes; a missing row passes through as the TryGet result.
            var aktualisiert = await TryGetLagerbestandByIdAsync(auftrag.Id);
            return new LagerBestandPflegeergebnis(rc, aktualisiert);
        }

        /// <summary>
        /// Runs on the caller's connection and transaction, so the movement commits or rolls back
        /// with the stock change. Only these ten columns are stored: charge, serial number, MHD and
        /// the before and after values of Lagerbewegung are not written here.
        /// </summary>
        private async Task InsertBewegungAsync(SqlConnection con, SqlTransaction tx, Lagerbewegung bev)
        {
            await using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO dbo.[lagerbewegungen]
    (firma_id, produkt_id, lagerort_von_id, lagerort_nach_id, menge_delta, datum, referenz, notiz, user_id, bewegung_typ)
VALUES
    (@firma, @pid, @von, @nach, @delta, @datum, @ref, @notiz, @user, @typ);";

            cmd.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = bev.FirmaId });
            cmd.Parameters.Add(new SqlParameter("@pid", SqlDbType.Int) { Value = bev.ProduktId });
            cmd.Parameters.Add(new SqlParameter("@von", SqlDbType.Int) { Value = (object?)bev.LagerOrtVonId ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@nach", SqlDbType.Int) { Value = (object?)bev.LagerOrtNachId ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@delta", SqlDbType.Int) { Value = bev.MengeDelta });
            cmd.Parameters.Add(new SqlParameter("@datum", SqlDbType.DateTime2) { Value = bev.Datum });
            // A null reference or note is stored as an empty string, not NULL.
            cmd.Parameters.Add(new SqlParameter("@ref", SqlDbType.NVarChar, 200) { Value = bev.Referenz ?? "" });
            cmd.Parameters.Add(new SqlParameter("@notiz", SqlDbType.NVarChar, -1) { Value = bev.Notiz ?? "" });
            cmd.Parameters.Add(new SqlParameter("@user", SqlDbType.UniqueIdentifier) { Value = bev.UserId });
            cmd.Parameters.Add(new SqlParameter("@typ", SqlDbType.Int) { Value = bev.BewegungTyp });
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Turns a scalar into long, with null (no row) or DBNull (NULL column) giving the
        /// fallback, 0 by default.
        /// </summary>
        private static long SafeToLong(object v, long fallback = 0)
        {
            if (v == null || v == DBNull.Value) return fallback;
            return Convert.ToInt64(v);
        }

        /// <summary>
        /// Creates a zero row for the key if none exists, so a later UpdateBestandDeltaAsync finds
        /// a row to update. Both statements run in the caller's transaction.
        /// </summary>
        private async Task EnsureBestandRowExistsAsync(SqlConnection con, SqlTransaction tx, int firmaId, int produktId, int lagerOrtId, DateTime nowUtc)
        {
            await using (var check = con.CreateCommand())
            {
                check.Transaction = tx;
                check.CommandText = @"
SELECT TOP 1 1
FROM dbo.[lagerbestaende]
WHERE firma_id=@firma AND produkt_id=@pid AND lagerort_id=@loid;";
                check.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = firmaId });
                check.Parameters.Add(new SqlParameter("@pid", SqlDbType.Int) { Value = produktId });
                check.Parameters.Add(new SqlParameter("@loid", SqlDbType.Int) { Value = lagerOrtId });
                var exists = await check.ExecuteScalarAsync();
                // A non-null scalar means the row is already there, and the insert is skipped.
                if (exists != null) return;
            }

            await using (var check = con.CreateCommand())
            {
                check.Transaction = tx;
                // Default 0 (nicht negativ), damit spätere Buchungen keinen Bestand "aus dem Nichts" erfinden.
                check.CommandText = @"
INSERT INTO dbo.[lagerbestaende]
    (firma_id, produkt_id, lagerort_id, bestand_menge, reserviert_menge, bestellt_menge, mindestbestand, maximalbestand, meldebestand, letztes_update)
VALUES
    (@firma, @pid, @loid, 0, 0, 0, 0, 0, 0, @now);";
                check.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = firmaId });
                check.Parameters.Add(new SqlParameter("@pid", SqlDbType.Int) { Value = produktId });
                check.Parameters.Add(new SqlParameter("@loid", SqlDbType.Int) { Value = lagerOrtId });
                check.Parameters.Add(new SqlParameter("@now", SqlDbType.DateTime2) { Value = nowUtc });
                await check.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// UPDLOCK with HOLDLOCK keeps the row locked until the caller's transaction ends, so
        /// concurrent bookings on the same key wait for each other between read and update. A
        /// missing row or NULL quantity reads as 0.
        /// </summary>
        private async Task<long> GetBestandMengeAsync(SqlConnection con, SqlTransaction tx, int firmaId, int produktId, int lagerOrtId)
        {
            await using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
SELECT TOP 1 bestand_menge
FROM dbo.[lagerbestaende] WITH (UPDLOCK, HOLDLOCK)
WHERE firma_id=@firma AND produkt_id=@pid AND lagerort_id=@loid;";
            cmd.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = firmaId });
            cmd.Parameters.Add(new SqlParameter("@pid", SqlDbType.Int) { Value = produktId });
            cmd.Parameters.Add(new SqlParameter("@loid", SqlDbType.Int) { Value = lagerOrtId });
            return SafeToLong(await cmd.ExecuteScalarAsync());
        }

        /// <summary>
        /// Adds the delta in SQL rather than writing a computed value, so it builds on the locked
        /// current value; bestand 10 with delta -3 becomes 7, and NULL counts as 0. Nothing here
        /// stops the result going negative.
        /// </summary>
        private async Task UpdateBestandDeltaAsync(SqlConnection con, SqlTransaction tx, int firmaId, int produktId, int lagerOrtId, int delta, DateTime nowUtc)
        {
            await using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
UPDATE dbo.[lagerbestaende]
SET
    bestand_menge = ISNULL(bestand_menge, 0) + @delta,
    letztes_update = @now
WHERE firma_id=@firma AND produkt_id=@pid AND lagerort_id=@loid;";
            cmd.Parameters.Add(new SqlParameter("@delta", SqlDbType.Int) { Value = delta });
            cmd.Parameters.Add(new SqlParameter("@now", SqlDbType.DateTime2) { Value = nowUtc });
            cmd.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = firmaId });
            cmd.Parameters.Add(new SqlParameter("@pid", SqlDbType.Int) { Value = produktId });
            cmd.Parameters.Add(new SqlParameter("@loid", SqlDbType.Int) { Value = lagerOrtId });
            var n = await cmd.ExecuteNonQueryAsync();
            // Zero affected rows means no stock row for the key, so the caller's transaction is
            // aborted by this exception.
            if (n <= 0)
                throw new InvalidOperationException("Bestand konnte nicht aktualisiert werden (Row fehlt).");
        }
        /// <summary>
        /// Looks up a location of the context company by its technical id and returns the first
        /// match, or null. A blank id returns null before the context is read or a connection is
        /// opened.
        /// </summary>
        public async Task<LagerOrt?> GetLagerortByTechnischeIdAsync(string technischeId)
        {
            if (string.IsNullOrWhiteSpace(technischeId)) return null;
            var ctx = GetCtx();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.[lagerorte]
WHERE firma_id = @firma_id AND technische_id = @tid;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@tid", technischeId);

            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<LagerOrt>(r);
            return null;
        }
    }
}
