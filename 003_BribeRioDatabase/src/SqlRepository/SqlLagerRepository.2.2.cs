/*
 * Reads and writes stock levels, storage locations and stock movements in SQL Server, with each
 * public method opening its own connection from `_connectionFactory`. `UmbuchenAsync` moves stock
 * between two locations inside one ReadCommitted transaction. It chains the private helpers in a
 * fixed order: ensure both stock rows exist, lock and read the source quantity, apply both deltas,
 * then write an outgoing and an incoming movement row. The helpers take the caller's connection
 * and transaction, so their work commits or rolls back as one unit. Some methods scope by company
 * from `GetCtx()`, while others take the company id as an argument.
 */
using System.Collections.ObjectModel;
using System.Data;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager;

namespace BribeRio.Database.SqlRepository;

public sealed partial class SqlLagerRepository : ILagerRepository
{
	/// <summary>
	/// Returns the movements of one company whose `referenz` matches any of the given references.
	/// Input is normalised first: null, empty and whitespace entries are dropped, the rest are
	/// trimmed, and case-insensitive duplicates are removed, keeping the first spelling seen. For
	/// example, " A " and "a" leave just "A".
	/// </summary>
	public async Task<List<Lagerbewegung>> GetLagerbewegungenByReferenzenAsync(
		int firmaId,
		IReadOnlyCollection<string> referenzen)
	{
		var list = new List<Lagerbewegung>();

		var refs = (referenzen ?? Array.Empty<string>())
			.Where(r => !string.IsNullOrWhiteSpace(r))
			.Select(r => r.Trim())
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();

		// An invalid company id or an empty reference list returns an empty list without opening a
		// connection.
		if (firmaId <= 0 || refs.Count == 0)
			return list;

		await using var con = _connectionFactory();
		await con.OpenAsync();

		// WICHTIG: zu große IN-Listen vermeiden (SQL Server Limit ~2100 Parameter pro Statement)
		const int BatchSize = 200;

		// For example, 450 references run as three queries of 200, 200 and 50. Results are
		// appended batch by batch, so the date/id ordering holds only within each batch.
		foreach (var chunk in refs.Chunk(BatchSize))
		{
			// A new command per batch lets the parameter names @r0, @r1, … restart at zero each
			// time.
			await using var cmd = con.CreateCommand();

			var paramNames = new List<string>(chunk.Length);
			for (var i = 0; i < chunk.Length; i++)
			{
				var pName = "@r" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
				paramNames.Add(pName);
				cmd.Parameters.Add(pName, SqlDbType.NVarChar, 256).Value = chunk[i];
			}

			// Only the generated parameter names and the table name from `TblBewegung` go into the
			// SQL text. The reference values themselves are passed as parameters.
			cmd.CommandText = $@"
SELECT *
FROM dbo.[{TblBewegung}]
WHERE firma_id = @firma_id AND referenz IN ({string.Join(", ", paramNames)})
ORDER BY datum, id;";

			cmd.Parameters.AddWithValue("@firma_id", firmaId);

			await using var r = await cmd.ExecuteReaderAsync();
			while (await r.ReadAsync())
				list.Add(SqlModelMapper.Map<Lagerbewegung>(r));
		}

		return list;
	}

	/// <summary>
	/// Inserts or overwrites the stock row keyed by company, product and location in a single MERGE
	/// statement. The company comes from `GetCtx()` and is also written back onto the passed
	/// object, which is then returned as is.
	/// </summary>
	public async Task<Lagerbestand> AddOrUpdateAsync(Lagerbestand lagerbestand)
	{
		if (lagerbestand is null) throw new ArgumentNullException(nameof(lagerbestand));

		var ctx = GetCtx();
		lagerbestand.FirmaId = ctx.firma_id;

		await using var con = _connectionFactory();
		await con.OpenAsync();

		// simple UPSERT (MERGE)
		await using (var cmd = con.CreateCommand())
		{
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
			// A null optional quantity is stored as SQL NULL rather than 0.
			cmd.Parameters.Add(new SqlParameter("@bestellt_menge", SqlDbType.BigInt) { Value = (object?)lagerbestand.BestelltMenge ?? DBNull.Value });
			cmd.Parameters.Add(new SqlParameter("@mindestbestand", SqlDbType.BigInt) { Value = (object?)lagerbestand.Mindestbestand ?? DBNull.Value });
			cmd.Parameters.Add(new SqlParameter("@maximalbestand", SqlDbType.BigInt) { Value = (object?)lagerbestand.Maximalbestand ?? DBNull.Value });
			cmd.Parameters.Add(new SqlParameter("@meldebestand", SqlDbType.BigInt) { Value = (object?)lagerbestand.Meldebestand ?? DBNull.Value });
			// When `Letztes_Update` is null, the current UTC time is stored in the database, but
			// the returned object keeps its null value.
			cmd.Parameters.Add(new SqlParameter("@letztes_update", SqlDbType.DateTime2) { Value = (object?)lagerbestand.Letztes_Update ?? DateTime.UtcNow });

			await cmd.ExecuteNonQueryAsync();
		}

		return lagerbestand;
	}

	/// <summary>
	/// Loads all stock rows of one product across every location of the given company. The company
	/// id comes from the argument, not from the request context.
	/// </summary>
	public async Task<ObservableCollection<Lagerbestand>> GetLagerbestaendeAsync(int firma_id, int produktId)
	{
		var list = new List<Lagerbestand>();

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
			list.Add(SqlModelMapper.Map<Lagerbestand>(r));

		return new ObservableCollection<Lagerbestand>(list);
	}

	/// <summary>
	/// Loads the company's storage locations sorted by the `Name` column and wraps them in an
	/// observable collection.
	/// </summary>
	public async Task<ObservableCollection<LagerOrt>> GetLagerorteAsync(int firmaId)
	{
		var list = new List<LagerOrt>();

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
			list.Add(SqlModelMapper.Map<LagerOrt>(r));

		return new ObservableCollection<LagerOrt>(list);
	}

	/// <summary>Hat der Artikel Varianten (Kind-Artikel)?</summary>
	public async Task<bool> HatKindArtikelAsync(int produktId)
	{
		// Ids of zero or below return false without querying the database.
		if (produktId <= 0)
			return false;

		await using var con = _connectionFactory();
		await con.OpenAsync();

		await using var cmd = con.CreateCommand();
		cmd.CommandText = "SELECT TOP 1 1 FROM dbo.[Produkte] WHERE VaterProduktId = @pid;";
		cmd.Parameters.AddWithValue("@pid", produktId);

		// `ExecuteScalarAsync` yields null when no child row exists. `TOP 1 1` stops the query at
		// the first match.
		var result = await cmd.ExecuteScalarAsync();
		return result != null && result != DBNull.Value;
	}

	/// <summary>
	/// Guard that raises the shared lock message when the product has variants. It uses its own
	/// connection, outside any transaction.
	/// </summary>
	private async Task ThrowWennVaterArtikelAsync(int produktId)
	{
		if (await HatKindArtikelAsync(produktId))
			throw new InvalidOperationException(LagerVaterArtikelGuard.BuchungGesperrtMeldung());
	}

	/// <summary>
	/// Moves `menge` units of a product from one location to another. This writes two stock deltas
	/// and two movement rows, all committed together or not at all.
	/// </summary>
	public async Task UmbuchenAsync(
		int firmaId,
		int produktId,
		int vonLagerOrtId,
		int nachLagerOrtId,
		int menge,
		string referenz,
		string notiz,
		Guid userId,
		DateTime? buchungsdatum = null)
	{
		if (menge <= 0) throw new ArgumentOutOfRangeException(nameof(menge));
		if (vonLagerOrtId == nachLagerOrtId) throw new InvalidOperationException("Von/Nach darf nicht gleich sein.");

		// Vater-Artikel niemals umbuchbar
		await ThrowWennVaterArtikelAsync(produktId);

		var ctx = GetCtx();
		// A company id of zero or below, or an empty user Guid, is replaced by the value from the
		// request context.
		if (firmaId <= 0) firmaId = ctx.firma_id;
		if (userId == Guid.Empty) userId = ctx.UserId;

		var now = DateTime.UtcNow;
		// The movement date can be back-dated through `buchungsdatum`, but the stock rows'
		// `letztes_update` always gets the real current time.
		var bewegungsDatum = buchungsdatum ?? now;

		await using var con = _connectionFactory();
		await con.OpenAsync();

		await using var tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.ReadCommitted);

		try
		{
			// Both rows must exist before reading and updating them, because
			// `UpdateBestandDeltaAsync` throws when it affects no row. Rows created here are
			// rolled back if a later step fails.
			await EnsureBestandRowExistsAsync(con, tx, firmaId, produktId, vonLagerOrtId, now);
			await EnsureBestandRowExistsAsync(con, tx, firmaId, produktId, nachLagerOrtId, now);

			// This read holds an update lock on the source row until commit. A concurrent transfer
			// from the same location therefore waits here instead of reading the same quantity.
			// For example, with 5 in stock and a request for 7, the method throws "Aktuell: 5" and
			// everything rolls back.
			var vonMenge = await GetBestandMengeAsync(con, tx, firmaId, produktId, vonLagerOrtId);
			if (vonMenge < menge)
				throw new InvalidOperationException($"Nicht genug Bestand im Quell-Lager. Aktuell: {vonMenge}");

			await UpdateBestandDeltaAsync(con, tx, firmaId, produktId, vonLagerOrtId, -menge, now);
			await UpdateBestandDeltaAsync(con, tx, firmaId, produktId, nachLagerOrtId, menge, now);

			// The outgoing row records only the source location and a negative delta. The incoming
			// row below records only the target location and a positive delta.
			var bevOut = new Lagerbewegung
			{
				FirmaId = firmaId,
				ProduktId = produktId,
				LagerOrtVonId = vonLagerOrtId,
				LagerOrtNachId = null,
				MengeDelta = -menge,
				Datum = bewegungsDatum,
				Referenz = referenz,
				Notiz = notiz,
				UserId = userId,
				BewegungTyp = (int)LagerBewegungTyp.Umbuchung
			};

			var bevIn = new Lagerbewegung
			{
				FirmaId = firmaId,
				ProduktId = produktId,
				LagerOrtVonId = null,
				LagerOrtNachId = nachLagerOrtId,
				MengeDelta = +menge,
				Datum = bewegungsDatum,
				Referenz = referenz,
				Notiz = notiz,
				UserId = userId,
				BewegungTyp = (int)LagerBewegungTyp.Umbuchung
			};

			await InsertBewegungAsync(con, tx, bevOut);
			await InsertBewegungAsync(con, tx, bevIn);

			await tx.CommitAsync();
		}
		catch
		{
			// Any failure, including the stock check, undoes every write made in this transaction
			// before the exception is rethrown.
			await tx.RollbackAsync();
			throw;
		}
	}

	// ============================================================
	// Helpers
	// ============================================================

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
		cmd.Parameters.Add(new SqlParameter("@ref", SqlDbType.NVarChar, 200) { Value = bev.Referenz ?? "" });
		// Size -1 maps the note to NVARCHAR(MAX). The reference above is limited to 200
		// characters.
		cmd.Parameters.Add(new SqlParameter("@notiz", SqlDbType.NVarChar, -1) { Value = bev.Notiz ?? "" });
		cmd.Parameters.Add(new SqlParameter("@user", SqlDbType.UniqueIdentifier) { Value = bev.UserId });
		cmd.Parameters.Add(new SqlParameter("@typ", SqlDbType.Int) { Value = bev.BewegungTyp });

		await cmd.ExecuteNonQueryAsync();
	}

	/// <summary>
	/// Turns a scalar result into a long. Both a missing row (null) and a SQL NULL return
	/// `fallback`, which is 0 by default.
	/// </summary>
	private static long SafeToLong(object? v, long fallback = 0)
	{
		if (v == null || v == DBNull.Value) return fallback;
		return Convert.ToInt64(v);
	}

	/// <summary>
	/// Creates an empty stock row for the key if none exists. All quantity columns start at 0 and
	/// `letztes_update` is set to the given time.
	/// </summary>
	private async Task EnsureBestandRowExistsAsync(
		SqlConnection con,
		SqlTransaction tx,
		int firmaId,
		int produktId,
		int lagerOrtId,
		DateTime nowUtc)
	{
		// existiert bereits?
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
			// `ExecuteScalarAsync` returns null only when the SELECT finds no row, so any existing
			// row ends the method here.
			if (exists != null) return;
		}

		// anlegen
		await using (var ins = con.CreateCommand())
		{
			ins.Transaction = tx;
			ins.CommandText = @"
INSERT INTO dbo.[lagerbestaende]
    (firma_id, produkt_id, lagerort_id, bestand_menge, reserviert_menge, bestellt_menge, mindestbestand, maximalbestand, meldebestand, letztes_update)
VALUES
    (@firma, @pid, @loid, 0, 0, 0, 0, 0, 0, @now);";
			ins.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = firmaId });
			ins.Parameters.Add(new SqlParameter("@pid", SqlDbType.Int) { Value = produktId });
			ins.Parameters.Add(new SqlParameter("@loid", SqlDbType.Int) { Value = lagerOrtId });
			ins.Parameters.Add(new SqlParameter("@now", SqlDbType.DateTime2) { Value = nowUtc });

			await ins.ExecuteNonQueryAsync();
		}
	}

	/// <summary>
	/// Reads the current quantity under UPDLOCK and HOLDLOCK within the caller's transaction. The
	/// lock is held until that transaction ends, which covers the read-then-update sequence in
	/// `UmbuchenAsync`.
	/// </summary>
	private async Task<long> GetBestandMengeAsync(
		SqlConnection con,
		SqlTransaction tx,
		int firmaId,
		int produktId,
		int lagerOrtId)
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

		var val = await cmd.ExecuteScalarAsync();
		return SafeToLong(val);
	}

	/// <summary>
	/// Adds `delta` to the stored quantity in one UPDATE, treating a NULL quantity as 0. The result
	/// is not bounded here, so callers that must avoid negative stock check it beforehand.
	/// </summary>
	private async Task UpdateBestandDeltaAsync(
		SqlConnection con,
		SqlTransaction tx,
		int firmaId,
		int produktId,
		int lagerOrtId,
		int delta,
		DateTime nowUtc)
	{
		await using var cmd = con.CreateCommand();
		cmd.Transaction = tx;

		// Kein MIN/MAX hier – reine DB-Logik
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

		var rows = await cmd.ExecuteNonQueryAsync();
		// Zero affected rows means the stock row is missing. The exception makes the caller's
		// transaction roll back.
		if (rows <= 0)
			throw new InvalidOperationException("Bestand konnte nicht aktualisiert werden (Row fehlt).");
	}

	/// <summary>Holt Lagerort anhand von technische_id.
	/// Tenant-scoped: firma_id kommt aus Request-Context, nicht als Parameter.</summary>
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

	/// <summary>Holt Lagerort anhand von QR-Code oder technische_id.
	/// Tenant-scoped: firma_id kommt aus Request-Context, nicht als Parameter.</summary>
	public async Task<LagerOrt?> GetLagerortByQrCodeAsync(string qrCode)
	{
		if (string.IsNullOrWhiteSpace(qrCode)) return null;

		var ctx = GetCtx();

		await using var con = _connectionFactory();
		await con.OpenAsync();

		await using var cmd = con.CreateCommand();
		cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.[lagerorte]
WHERE firma_id = @firma_id AND (qr_code = @qr OR technische_id = @qr);";
		cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
		cmd.Parameters.AddWithValue("@qr", qrCode);

		await using var r = await cmd.ExecuteReaderAsync();
		if (await r.ReadAsync())
			return SqlModelMapper.Map<LagerOrt>(r);
		return null;
	}
}
