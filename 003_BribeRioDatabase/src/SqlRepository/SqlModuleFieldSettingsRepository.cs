/*
 * Persists per-user grid column layouts for a module in dbo.module_field_settings, keyed by firma,
 * user and module name. Each method resolves that key through GetCtx when it is called, then opens
 * its own connection. ReplaceModuleAsync swaps a module's whole layout inside one transaction: it
 * deletes every row for the key and inserts the supplied fields, so a failure partway through
 * rolls back to the previous rows. ResetModuleAsync performs only the delete, after which
 * GetByModuleAsync returns an empty list. String columns pass through GetStr and AddNullable, so
 * SQL NULL and C# null map onto each other.
 */
using Microsoft.Data.SqlClient;
using BribeRio.Database.Analyse.Ki;
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
	/// <summary>
	/// SQL-Repository für Benutzereinstellungen pro Ansicht (Grid-Layout).
	/// </summary>
	public sealed class SqlModuleFieldSettingsRepository : IModuleFieldSettingsRepository
	{
		private const string Tbl = "module_field_settings";

		private readonly Func<SqlConnection> _connectionFactory;
		private readonly Func<int> _firmaIdProvider;
		/// <summary>
		/// The user provider may return null; GetCtx turns that into Guid.Empty.
		/// </summary>
		private readonly Func<Guid?> _userIdProvider;

		public SqlModuleFieldSettingsRepository(
			Func<SqlConnection> connectionFactory,
			Func<int> firmaIdProvider,
			Func<Guid?> userIdProvider)
		{
			_connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
			_firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
			_userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
		}

		/// <summary>
		/// A missing user maps to Guid.Empty, so every call made without a user reads and writes
		/// the same set of rows under that key for the firma.
		/// </summary>
		private (int firma, Guid user) GetCtx() => (_firmaIdProvider(), _userIdProvider() ?? Guid.Empty);

		public async Task<List<ModuleFieldSetting>> GetByModuleAsync(string moduleName)
		{
			// Blank or whitespace names are rejected with ArgumentNullException, as well as null.
			if (string.IsNullOrWhiteSpace(moduleName))
				throw new ArgumentNullException(nameof(moduleName));
			var ctx = GetCtx();
			var list = new List<ModuleFieldSetting>();

			await using var con = _connectionFactory();
			await con.OpenAsync();
			await using var cmd = con.CreateCommand();
			// display_index sets the column order, and id breaks ties so that rows with an equal
			// index still come back in a fixed order.
			cmd.CommandText = @"
SELECT
    [id], [firma_id], [user_id], [module_name], [unique_key], [field_name],
    [sort_member_path], [header], [custom_label], [data_type],
    [foreground_color], [background_color],
    [display_index], [is_visible], [is_fixed], [width], [last_modified]
FROM dbo.[module_field_settings]
WHERE [firma_id] = @firma AND [user_id] = @user AND [module_name] = @mod
ORDER BY [display_index] ASC, [id] ASC;";
			cmd.Parameters.AddWithValue("@firma", ctx.firma);
			cmd.Parameters.AddWithValue("@user", ctx.user);
			cmd.Parameters.AddWithValue("@mod", moduleName);

			await using var r = await cmd.ExecuteReaderAsync();
			while (await r.ReadAsync())
			{
				// Columns are looked up by name through GetOrdinal, so this mapping does not
				// depend on the SELECT order. module_name and unique_key fall back to "" when they
				// are NULL.
				list.Add(new ModuleFieldSetting
				{
					Id = r.GetInt32(r.GetOrdinal("id")),
					FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
					UserId = r.GetGuid(r.GetOrdinal("user_id")),
					ModuleName = GetStr(r, "module_name") ?? "",
					UniqueKey = GetStr(r, "unique_key") ?? "",
					FieldName = GetStr(r, "field_name"),
					SortMemberPath = GetStr(r, "sort_member_path"),
					Header = GetStr(r, "header"),
					CustomLabel = GetStr(r, "custom_label"),
					DataType = GetStr(r, "data_type"),
					ForegroundColor = GetStr(r, "foreground_color"),
					BackgroundColor = GetStr(r, "background_color"),
					DisplayIndex = r.GetInt32(r.GetOrdinal("display_index")),
					IsVisible = r.GetBoolean(r.GetOrdinal("is_visible")),
					IsFixed = r.GetBoolean(r.GetOrdinal("is_fixed")),
					Width = r.GetDouble(r.GetOrdinal("width")),
					LastModified = r.GetDateTime(r.GetOrdinal("last_modified"))
				});
			}
			return list;
		}

		public async Task ReplaceModuleAsync(string moduleName, IEnumerable<ModuleFieldSetting> fields)
		{
			if (string.IsNullOrWhiteSpace(moduleName))
				throw new ArgumentNullException(nameof(moduleName));
			if (fields == null)
				throw new ArgumentNullException(nameof(fields));
			var ctx = GetCtx();

			await using var con = _connectionFactory();
			await con.OpenAsync();
			// BeginTransactionAsync returns a DbTransaction, which is cast to SqlTransaction so it
			// can be assigned to SqlCommand.Transaction. Every command below must be enlisted, or
			// SqlClient rejects it while the transaction is pending.
			await using var tx = (SqlTransaction)await con.BeginTransactionAsync();
			try
			{
				await using var del = con.CreateCommand();
				del.Transaction = tx;
				del.CommandText = @"
DELETE FROM dbo.[module_field_settings]
WHERE [firma_id] = @firma AND [user_id] = @user AND [module_name] = @mod;";
				del.Parameters.AddWithValue("@firma", ctx.firma);
				del.Parameters.AddWithValue("@user", ctx.user);
				del.Parameters.AddWithValue("@mod", moduleName);
				// The delete runs first inside the transaction, so an empty fields sequence leaves
				// the module with no saved layout once the transaction commits.
				await del.ExecuteNonQueryAsync();

				int idx = 0;
				foreach (var f in fields)
				{
					// Null entries are skipped without advancing idx, so idx counts only the rows
					// actually inserted.
					if (f == null) continue;
					await using var ins = con.CreateCommand();
					ins.Transaction = tx;
					ins.CommandText = @"
INSERT INTO dbo.[module_field_settings]
([firma_id],[user_id],[module_name],[unique_key],[field_name],[sort_member_path],
 [header],[custom_label],[data_type],[foreground_color],[background_color],
 [display_index],[is_visible],[is_fixed],[width],[last_modified])
VALUES
(@firma,@user,@mod,@uk,@field,@sort,@header,@label,@type,@fg,@bg,
 @idx,@vis,@fix,@w,@lm);";
					ins.Parameters.AddWithValue("@firma", ctx.firma);
					ins.Parameters.AddWithValue("@user", ctx.user);
					ins.Parameters.AddWithValue("@mod", moduleName);
					ins.Parameters.AddWithValue("@uk", f.UniqueKey ?? "");
					AddNullable(ins, "@field", f.FieldName);
					AddNullable(ins, "@sort", f.SortMemberPath);
					AddNullable(ins, "@header", f.Header);
					AddNullable(ins, "@label", f.CustomLabel);
					AddNullable(ins, "@type", f.DataType);
					AddNullable(ins, "@fg", f.ForegroundColor);
					AddNullable(ins, "@bg", f.BackgroundColor);
					// A negative DisplayIndex falls back to the insert position: for DisplayIndex
					// values -1, 5, -1 the stored values are 0, 5, 2.
					ins.Parameters.AddWithValue("@idx", f.DisplayIndex >= 0 ? f.DisplayIndex : idx);
					ins.Parameters.AddWithValue("@vis", f.IsVisible);
					ins.Parameters.AddWithValue("@fix", f.IsFixed);
					ins.Parameters.AddWithValue("@w", f.Width);
					// last_modified is stamped with the UTC time of the insert, not taken from the
					// field object.
					ins.Parameters.AddWithValue("@lm", DateTime.UtcNow);
					await ins.ExecuteNonQueryAsync();
					idx++;
				}
				await tx.CommitAsync();
			}
			catch
			{
				// Errors from the rollback are swallowed so that the original exception is the one
				// rethrown.
				try { await tx.RollbackAsync(); } catch { }
				throw;
			}
		}

		public async Task ResetModuleAsync(string moduleName)
		{
			if (string.IsNullOrWhiteSpace(moduleName))
				throw new ArgumentNullException(nameof(moduleName));
			var ctx = GetCtx();

			await using var con = _connectionFactory();
			await con.OpenAsync();
			await using var cmd = con.CreateCommand();
			cmd.CommandText = @"
DELETE FROM dbo.[module_field_settings]
WHERE [firma_id] = @firma AND [user_id] = @user AND [module_name] = @mod;";
			cmd.Parameters.AddWithValue("@firma", ctx.firma);
			cmd.Parameters.AddWithValue("@user", ctx.user);
			cmd.Parameters.AddWithValue("@mod", moduleName);
			await cmd.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Resolves the column by name on each call and maps SQL NULL to null.
		/// </summary>
		private static string? GetStr(IDataRecord r, string col)
		{
			var i = r.GetOrdinal(col);
			return r.IsDBNull(i) ? null : r.GetString(i);
		}

		/// <summary>
		/// Sends a null string as DBNull.Value, which AddWithValue needs in order to write a SQL
		/// NULL.
		/// </summary>
		private static void AddNullable(SqlCommand cmd, string name, string? value)
			=> cmd.Parameters.AddWithValue(name, (object?)value ?? DBNull.Value);
	}
}
