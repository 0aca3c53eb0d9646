/*
 * Persists two per-tenant settings lists, Skonto presets and Rabatt staffeln, in SQL Server tables
 * keyed by firma_id taken from the current context. Each save method replaces the tenant's whole
 * set inside one transaction: it deletes every existing row for the firma, then inserts the
 * supplied list row by row, and rolls back on any error so the old set survives. The read method
 * returns the tenant's Rabatt staffeln sorted by name and substitutes defaults for NULL columns,
 * and the save method writes the same defaults back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Versand;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// IVersandRepository-Implementierung fuer SQL Server.
///
/// Tenant-Filter auf allen Methoden via firma_id.
/// </summary>
public sealed partial class SqlVersandRepository : IVersandRepository, IVersandKernRepository
{

    internal static readonly string[] RetourLabelSpalten278 =
    {
        "label_zpl", "qr_code_png", "qr_link", "qr_gueltig_bis", "internationale_sendungsnummer"
    };

    /// <summary>
    /// Converts a C# null into DBNull.Value so a parameter binds as SQL NULL; other values pass
    /// through unchanged.
    /// </summary>
    internal static object Db(object wert) => wert ?? DBNull.Value;

    // SkontoPresets
    public async Task SaveSkontoPresetsAsync(List<SkontoPresetEntity> presets)
    {
        var ctx = GetCtx();
        // A null list is handled like an empty one, so the save still runs and removes all presets
        // of the firma.
        presets ??= new List<SkontoPresetEntity>();
     
        // Sicherstellen: mindestens ein Default
        if (presets.Count > 0)
        {
            var defaults = presets.Where(p => p.IsDefault).ToList();
            // Picks the first preset flagged IsDefault, or the first preset if none is flagged.
            // Example: [A false, B true, C true] gives B as primary, so A and C end up false.
            var primary = defaults.Count == 0 ? presets[0] : defaults[0];
            // Leaves exactly one default by reference; a second entry sharing the primary's
            // non-empty Id is also marked default.
            foreach (var p in presets)
                p.IsDefault = ReferenceEquals(p, primary) || (p.Id != Guid.Empty && p.Id == primary.Id);
        }

        using var con = _connectionFactory();
        await con.OpenAsync();
        // Delete and inserts share this transaction, so readers never see a half-written set once
        // it commits.
        using var tx = (SqlTransaction)await con.BeginTransactionAsync();

        try
        {
            // 1) Alle der Firma loeschen — atomic re-write
            //    cmd is blockscoped disposable in a loop (ER-DOTNET019).
            {
                // Clears the firma's rows first because the list is a full replacement; presets
                // missing from the list are removed for good.
                using var del = con.CreateCommand();
                del.Transaction = tx;
                del.CommandText = "DELETE FROM dbo.[SkontoPresets] WHERE firma_id = @firma_id;";
                del.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                await del.ExecuteNonQueryAsync();
            }

            // 2) Re-insert
            foreach (var p in presets)
            {
                using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"
INSERT INTO dbo.[SkontoPresets]
    (Id, firma_id, Name, [Percent], Days, IsDefault, Erstelldatum, Aenderungsdatum)
VALUES
    (@Id, @firma_id, @Name, @Percent, @Days, @IsDefault, @Erstelldatum, @Aenderungsdatum);";

                // Writes new Ids, the firma and timestamps back into the caller's objects, so
                // after saving they match the stored rows.
                if (p.Id == Guid.Empty) p.Id = Guid.NewGuid();
                p.FirmaId          = ctx.firma_id;
                // Keeps an existing creation date and sets it only for new entries; the change
                // date is refreshed on every save.
                p.Erstelldatum   ??= DateTime.UtcNow;
                p.Aenderungsdatum = DateTime.UtcNow;
                // Sanitize: Percent/Days nicht negativ
                if (p.Percent < 0)    p.Percent    = 0;
                if (p.Days < 0)       p.Days       = 0;

                cmd.Parameters.AddWithValue("@Id",                p.Id);
                cmd.Parameters.AddWithValue("@firma_id",            ctx.firma_id);
                cmd.Parameters.AddWithValue("@Name",              p.Name ?? "");
                cmd.Parameters.AddWithValue("@Percent",           p.Percent);
                cmd.Parameters.AddWithValue("@Days",              p.Days);
                cmd.Parameters.AddWithValue("@IsDefault",         p.IsDefault);
                cmd.Parameters.AddWithValue("@Erstelldatum",    p.Erstelldatum ?? DateTime.UtcNow);
                cmd.Parameters.AddWithValue("@Aenderungsdatum", p.Aenderungsdatum ?? (object)DBNull.Value);

                await cmd.ExecuteNonQueryAsync();
            }

            await tx.CommitAsync();
        }
        catch
        {
            // Undoes the delete as well as any inserts already done, then rethrows so the caller
            // sees the original exception.
            await tx.RollbackAsync();
            throw;
        }
    }

    // RabattStaffeln
    public async Task<List<RabattStaffelEntity>> GetRabattStaffelnAsync()
    {
        var ctx = GetCtx();
        var list = new List<RabattStaffelEntity>();

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // Only rows of the current firma are read, ordered by Name for a stable list.
        cmd.CommandText = @"
SELECT Id, firma_id, Name, Einheit, StufenJson, IstAktiv, Erstelldatum, Aenderungsdatum
FROM dbo.[RabattStaffeln]
WHERE firma_id = @firma_id
ORDER BY Name;";
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // NULL columns become defaults: empty Name and Einheit, "[]" for StufenJson, IstAktiv
            // false, and null dates. A row with NULL StufenJson and NULL IstAktiv therefore reads
            // as an inactive staffel with no steps.
            list.Add(new RabattStaffelEntity
            {
                Id              = r.GetGuid(0),
                FirmaId           = r.GetInt32(1),
                Name            = r.IsDBNull(2) ? "" : r.GetString(2),
                Einheit         = r.IsDBNull(3) ? "" : r.GetString(3),
                StufenJson      = r.IsDBNull(4) ? "[]" : r.GetString(4),
                IstAktiv        = !r.IsDBNull(5) && r.GetBoolean(5),
                Erstelldatum    = r.IsDBNull(6) ? (DateTime?)null : r.GetDateTime(6),
                Aenderungsdatum = r.IsDBNull(7) ? (DateTime?)null : r.GetDateTime(7),
            });
        }
        return list;
    }

    public async Task SaveRabattStaffelnAsync(List<RabattStaffelEntity> staffeln)
    {
        var ctx = GetCtx();
        // As with presets, a null list clears every Rabatt staffel of the firma.
        staffeln ??= new List<RabattStaffelEntity>();

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var tx = (SqlTransaction)await con.BeginTransactionAsync();

        try
        {
            // cmd is blockscoped disposable in a loop (ER-DOTNET019).
            {
                using var del = con.CreateCommand();
                del.Transaction = tx;
                // Removes all staffeln of the firma before re-inserting, which makes this save a
                // replace-all operation.
                del.CommandText = "DELETE FROM dbo.[RabattStaffeln] WHERE firma_id = @firma_id;";
                del.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                await del.ExecuteNonQueryAsync();
            }

            foreach (var s in staffeln)
            {
                using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"
INSERT INTO dbo.[RabattStaffeln]
    (Id, firma_id, Name, Einheit, StufenJson, IstAktiv, Erstelldatum, Aenderungsdatum)
VALUES
    (@Id, @firma_id, @Name, @Einheit, @StufenJson, @IstAktiv, @Erstelldatum, @Aenderungsdatum);";

                // Entries without an Id get a new Guid, so every inserted row has a key; duplicate
                // Ids in the list would make the insert fail and roll back everything.
                if (s.Id == Guid.Empty) s.Id = Guid.NewGuid();
                s.FirmaId           = ctx.firma_id;
                s.Erstelldatum   ??= DateTime.UtcNow;
                s.Aenderungsdatum = DateTime.UtcNow;

                cmd.Parameters.AddWithValue("@Id",                s.Id);
                cmd.Parameters.AddWithValue("@firma_id",            ctx.firma_id);
                cmd.Parameters.AddWithValue("@Name",              s.Name ?? "");
                cmd.Parameters.AddWithValue("@Einheit",           s.Einheit ?? "");
                // Null texts are stored as the same defaults the read method applies, so a save
                // followed by a read gives the same values.
                cmd.Parameters.AddWithValue("@StufenJson",        s.StufenJson ?? "[]");
                cmd.Parameters.AddWithValue("@IstAktiv",          s.IstAktiv);
                cmd.Parameters.AddWithValue("@Erstelldatum",    s.Erstelldatum ?? DateTime.UtcNow);
                cmd.Parameters.AddWithValue("@Aenderungsdatum", s.Aenderungsdatum ?? (object)DBNull.Value);

                await cmd.ExecuteNonQueryAsync();
            }

            // Commits only after every insert has succeeded.
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }
}
