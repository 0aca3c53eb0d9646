/*
 * Stores and reads saved module views in dbo.modul_ansichten, scoped to the firma and user that
 * the injected providers return when each method runs. Every method opens its own connection from
 * the factory, runs one parameterized command and then disposes it, so calls share no connection
 * or transaction. Reads, updates and deletes all use the same visibility rule: a row is reachable
 * when it belongs to the current firma and is either shared with freigabe N'firma' or owned by the
 * current user. Inserts stamp the current firma and user as owner, whatever the passed object
 * carries.
 */
using Microsoft.Data.SqlClient;
using BribeRio.Database.Analyse.Ki;
using BribeRio.SharedModels.Ansichten;
using System.Data;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Implementierung für Ansichten (modul_ansichten). CRUD + Listing inkl. Freigabe-Logik.
/// </summary>
public sealed class SqlModulAnsichtenRepository : IModulAnsichtenRepository
{
	/// <summary>
	/// The factory yields a new, unopened connection per call, and each method opens and disposes
	/// it itself.
	/// </summary>
	private readonly Func<SqlConnection> _connectionFactory;
	/// <summary>
	/// The firma and user providers are invoked on every operation, not once at construction, so
	/// they pick up context changes between calls.
	/// </summary>
	private readonly Func<int> _firmaIdProvider;
	private readonly Func<Guid> _userIdProvider;

	public SqlModulAnsichtenRepository(
		Func<SqlConnection> connectionFactory,
		Func<int> firmaIdProvider,
		Func<Guid> userIdProvider)
	{
		_connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
		_firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
		_userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
	}

	public async Task<IReadOnlyList<ModulAnsicht>> GetAnsichtenAsync(string modul, CancellationToken ct = default)
	{
		await using var con = _connectionFactory();
		await con.OpenAsync(ct);

		using var cmd = con.CreateCommand();
		// Own views sort before views shared by others (the CASE gives 0 or 1), then by name, so
		// an own view "Zeta" is listed before another user's shared "Alpha".
		cmd.CommandText = @"SELECT id, firma_id, owner_user_id, modul, name, beschreibung, freigabe,
       freigabe_rollen_json, freigabe_benutzer_json, definition_json, erstellt, geaendert
FROM dbo.modul_ansichten
WHERE firma_id = @firma_id AND modul = @modul
  AND (freigabe = N'firma' OR owner_user_id = @user_id)
ORDER BY CASE WHEN owner_user_id = @user_id THEN 0 ELSE 1 END, name;";

		cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
		cmd.Parameters.AddWithValue("@modul", modul);
		cmd.Parameters.AddWithValue("@user_id", _userIdProvider());

		var liste = new List<ModulAnsicht>();
		await using var r = await cmd.ExecuteReaderAsync(ct);
		while (await r.ReadAsync(ct))
		{
			// Columns are read by position, so this mapping must follow the SELECT list order.
			// Only beschreibung is null-checked; the other string columns must hold values, or
			// GetString throws.
			liste.Add(new ModulAnsicht
			{
				Id = r.GetInt64(0),
				FirmaId = r.GetInt32(1),
				OwnerUserId = r.GetGuid(2),
				Modul = r.GetString(3),
				Name = r.GetString(4),
				Beschreibung = r.IsDBNull(5) ? null : r.GetString(5),
				Freigabe = r.GetString(6),
				FreigabeRollenJson = r.GetString(7),
				FreigabeBenutzerJson = r.GetString(8),
				DefinitionJson = r.GetString(9),
				Erstellt = r.GetDateTime(10),
				Geaendert = r.GetDateTime(11)
			});
		}
		return liste;
	}

	/// <summary>
	/// Inserts a new view and returns the same instance, filled with the id and timestamps that the
	/// OUTPUT clause returns from the inserted row.
	/// </summary>
	public async Task<ModulAnsicht> AddAsync(ModulAnsicht a, CancellationToken ct = default)
	{
		await using var con = _connectionFactory();
		await con.OpenAsync(ct);

		using var cmd = con.CreateCommand();
		cmd.CommandText = @"INSERT INTO dbo.modul_ansichten
    (firma_id, owner_user_id, modul, name, beschreibung, freigabe,
     freigabe_rollen_json, freigabe_benutzer_json, definition_json)
OUTPUT INSERTED.id, INSERTED.erstellt, INSERTED.geaendert
VALUES (@firma_id, @owner, @modul, @name, @beschreibung, @freigabe, @rollen, @benutzer, @definition);";

		cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
		cmd.Parameters.AddWithValue("@owner", _userIdProvider());
		cmd.Parameters.AddWithValue("@modul", a.Modul);
		cmd.Parameters.AddWithValue("@name", a.Name);
		// A null description is sent as DBNull.Value, because AddWithValue cannot send a CLR null
		// as a SQL NULL.
		cmd.Parameters.AddWithValue("@beschreibung", (object?)a.Beschreibung ?? DBNull.Value);
		cmd.Parameters.AddWithValue("@freigabe", a.Freigabe);
		cmd.Parameters.AddWithValue("@rollen", a.FreigabeRollenJson);
		cmd.Parameters.AddWithValue("@benutzer", a.FreigabeBenutzerJson);
		cmd.Parameters.AddWithValue("@definition", a.DefinitionJson);

		await using var r = await cmd.ExecuteReaderAsync(ct);
		await r.ReadAsync(ct);
		a.Id = r.GetInt64(0);
		a.Erstellt = r.GetDateTime(1);
		a.Geaendert = r.GetDateTime(2);
		// Firma and owner are set from the providers again, not from the caller's input.
		a.FirmaId = _firmaIdProvider();
		a.OwnerUserId = _userIdProvider();
		return a;
	}

	public async Task UpdateAsync(ModulAnsicht a, CancellationToken ct = default)
	{
		await using var con = _connectionFactory();
		await con.OpenAsync(ct);

		using var cmd = con.CreateCommand();
		// Only name, description, sharing settings and definition change. Owner, modul and firma
		// stay fixed, and geaendert is set by the server.
		cmd.CommandText = @"UPDATE dbo.modul_ansichten
SET name = @name, beschreibung = @beschreibung, freigabe = @freigabe,
    freigabe_rollen_json = @rollen, freigabe_benutzer_json = @benutzer,
    definition_json = @definition, geaendert = SYSDATETIME()
WHERE id = @id AND firma_id = @firma_id
  AND (freigabe = N'firma' OR owner_user_id = @user_id);";

		cmd.Parameters.AddWithValue("@id", a.Id);
		cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
		cmd.Parameters.AddWithValue("@user_id", _userIdProvider());
		cmd.Parameters.AddWithValue("@name", a.Name);
		cmd.Parameters.AddWithValue("@beschreibung", (object?)a.Beschreibung ?? DBNull.Value);
		cmd.Parameters.AddWithValue("@freigabe", a.Freigabe);
		cmd.Parameters.AddWithValue("@rollen", a.FreigabeRollenJson);
		cmd.Parameters.AddWithValue("@benutzer", a.FreigabeBenutzerJson);
		cmd.Parameters.AddWithValue("@definition", a.DefinitionJson);

		// The affected row count is discarded, so an id outside the visibility filter leaves the
		// table unchanged without raising an error.
		await cmd.ExecuteNonQueryAsync(ct);
	}

	public async Task DeleteAsync(long id, CancellationToken ct = default)
	{
		await using var con = _connectionFactory();
		await con.OpenAsync(ct);

		using var cmd = con.CreateCommand();
		// This uses the same visibility filter as the listing: any user of the firma can delete a
		// firma-shared view, but only the owner can delete a private one.
		cmd.CommandText = "DELETE FROM dbo.modul_ansichten WHERE id = @id AND firma_id = @firma_id AND (freigabe = N'firma' OR owner_user_id = @user_id);";
		cmd.Parameters.AddWithValue("@id", id);
		cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
		cmd.Parameters.AddWithValue("@user_id", _userIdProvider());
		await cmd.ExecuteNonQueryAsync(ct);
	}
}
