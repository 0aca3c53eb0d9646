/*
 * Stores and reads the projects, their element trees and the reusable text blocks of the LV domain
 * in three SQL Server tables. Every method takes a fresh connection from the injected factory,
 * runs one parameterised command and disposes both before it returns, so no connection or
 * transaction spans two calls. The tenant id and user id come from provider delegates at the
 * moment a command is built, and every statement filters or stamps by that tenant id. Deletes only
 * set ist_aktiv to 0, except the per-project element delete, which removes rows. List reads return
 * only active rows, but the single-project lookup does not filter on ist_aktiv.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Lv;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// T-SQL-Implementierung von <see cref="ILvRepository"/>.
/// Alle Queries sind mandantenisoliert (FirmaId-Filter).
/// </summary>
public class SqlLvRepository : ILvRepository
{
    /// <summary>
    /// Called once per method, and each call must give a new, unopened connection, because the
    /// method opens it and disposes it through await using.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Read on every access to FirmaId, so a tenant change takes effect on the next command and not
    /// only at construction.
    /// </summary>
    private readonly Func<int>           _firmaIdProvider;
    /// <summary>
    /// May return null, in which case UserId substitutes Guid.Empty.
    /// </summary>
    private readonly Func<Guid?>         _userIdProvider;

    /// <summary>
    /// Only stores the three delegates, without calling or null-checking them; nothing touches the
    /// database until a method runs.
    /// </summary>
    public SqlLvRepository(
        Func<SqlConnection> connectionFactory,
        Func<int>           firmaIdProvider,
        Func<Guid?>         userIdProvider)
    {
        _connectionFactory = connectionFactory;
        _firmaIdProvider   = firmaIdProvider;
        _userIdProvider    = userIdProvider;
    }

    private int  FirmaId => _firmaIdProvider();
    /// <summary>
    /// A null from the user provider becomes Guid.Empty, so commands that stamp erstellt_von never
    /// send NULL for it.
    /// </summary>
    private Guid UserId  => _userIdProvider() ?? Guid.Empty;

    // ══════════════════════════════════════════════════════
    // Projekt-CRUD
    // ══════════════════════════════════════════════════════

    public async Task<List<LvProjekt>> GetAllProjekteAsync(CancellationToken ct = default)
    {
        // Returns the active projects of the current tenant, newest erstellt_am first, and an
        // empty list rather than null when none match.
        var list = new List<LvProjekt>();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
                SELECT id, firma_id, erstellt_von, titel, beschreibung, projektnummer,
                       ort, bauherr, planer, status, waehrung, mwst_satz, gewerk,
                       notizen, erstellt_am, geaendert_am, ist_aktiv
                FROM   dbo.[lv_projekte]
                WHERE  firma_id = @fid AND ist_aktiv = 1
                ORDER  BY erstellt_am DESC;";
        cmd.Parameters.AddWithValue("@fid", FirmaId);
        // await using disposes in reverse order of declaration, so the reader is closed before the
        // command and the connection.
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(MapProjekt(r));
        return list;
    }

    public async Task<LvProjekt?> GetProjektByIdAsync(int id, CancellationToken ct = default)
    {
        // Looks up one project by id within the current tenant and, unlike the list query, does
        // not filter on ist_aktiv, so a project that was soft-deleted is still returned; an id
        // owned by another tenant gives null, just like a missing id.
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
                SELECT id, firma_id, erstellt_von, titel, beschreibung, projektnummer,
                       ort, bauherr, planer, status, waehrung, mwst_satz, gewerk,
                       notizen, erstellt_am, geaendert_am, ist_aktiv
                FROM   dbo.[lv_projekte]
                WHERE  id = @id AND firma_id = @fid;";
        cmd.Parameters.AddWithValue("@id",  id);
        cmd.Parameters.AddWithValue("@fid", FirmaId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Only the first row is mapped, and no row at all yields null.
        return await r.ReadAsync(ct) ? MapProjekt(r) : null;
    }

    public async Task<int> InsertProjektAsync(LvProjekt p, CancellationToken ct = default)
    {
        // Inserts a new active project stamped with the current tenant and user; p.Id is ignored,
        // erstellt_am is taken from p, and AddProjektParams sets geaendert_am to the current UTC
        // time.
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
                INSERT INTO dbo.[lv_projekte]
                    (firma_id, erstellt_von, titel, beschreibung, projektnummer,
                     ort, bauherr, planer, status, waehrung, mwst_satz, gewerk,
                     notizen, erstellt_am, geaendert_am, ist_aktiv)
                OUTPUT INSERTED.id
                VALUES
                    (@fid, @uid, @titel, @beschreibung, @projektnummer,
                     @ort, @bauherr, @planer, @status, @waehrung, @mwst_satz, @gewerk,
                     @notizen, @erstellt_am, @geaendert_am, 1);";
        AddProjektParams(cmd, p);
        // ExecuteScalarAsync returns the first column of the first row, which here is the id
        // emitted by OUTPUT INSERTED.id for the single inserted record.
        var res = await cmd.ExecuteScalarAsync(ct);
        return (int)res!;
    }

    public async Task UpdateProjektAsync(LvProjekt p, CancellationToken ct = default)
    {
        // Overwrites the editable columns of the project that has this id in the current tenant,
        // leaving firma_id, erstellt_von, erstellt_am and ist_aktiv as they are. If no row
        // matches, nothing changes and no error is raised.
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
                UPDATE dbo.[lv_projekte]
                SET    titel=@titel, beschreibung=@beschreibung, projektnummer=@projektnummer,
                       ort=@ort, bauherr=@bauherr, planer=@planer, status=@status,
                       waehrung=@waehrung, mwst_satz=@mwst_satz, gewerk=@gewerk,
                       notizen=@notizen, geaendert_am=@geaendert_am
                WHERE  id=@id AND firma_id=@fid;";
        AddProjektParams(cmd, p);
        // AddProjektParams does not add @id, so the key for the WHERE clause is appended here.
        cmd.Parameters.AddWithValue("@id", p.Id);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task DeleteProjektAsync(int id, CancellationToken ct = default)
    {
        // Setting ist_aktiv to 0 removes the project from GetAllProjekteAsync, but it can still be
        // reached through GetProjektByIdAsync; its elements are not changed by this call.
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE dbo.[lv_projekte] SET ist_aktiv=0 WHERE id=@id AND firma_id=@fid;";
        cmd.Parameters.AddWithValue("@id",  id);
        cmd.Parameters.AddWithValue("@fid", FirmaId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // ══════════════════════════════════════════════════════
    // Element-CRUD
    // ══════════════════════════════════════════════════════

    public async Task<List<LvElement>> GetElementeByProjektAsync(int lvProjektId, CancellationToken ct = default)
    {
        // Returns the active elements of one project as a flat list in which the tree exists only
        // through ParentId. Ordering by sort_order, then oz, then id keeps the order fixed when
        // rows tie, so two rows with sort_order 0 and the same oz come back in id order.
        var list = new List<LvElement>();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
                SELECT id, firma_id, lv_projekt_id, parent_id, element_typ, oz, kurztext,
                       langtext, menge, mengeneinheit, einheitspreis, gesamtbetrag,
                       pos_status, sort_order, ist_aktiv, farbe, notizen,
                       produkt_id, dienstleistung_id,
                       erstellt_am, geaendert_am, erstellt_von
                FROM   dbo.[lv_elemente]
                WHERE  firma_id=@fid AND lv_projekt_id=@pid AND ist_aktiv=1
                ORDER  BY sort_order, oz, id;";
        cmd.Parameters.AddWithValue("@fid", FirmaId);
        cmd.Parameters.AddWithValue("@pid", lvProjektId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(MapElement(r));
        return list;
    }

    public async Task<int> InsertElementAsync(LvElement e, CancellationToken ct = default)
    {
        // Inserts an active element and returns its generated id. firma_id, erstellt_am,
        // geaendert_am and erstellt_von come from the current tenant, the clock and the user, not
        // from e, and any Id already set on e is ignored.
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
                INSERT INTO dbo.[lv_elemente]
                    (firma_id, lv_projekt_id, parent_id, element_typ, oz, kurztext,
                     langtext, menge, mengeneinheit, einheitspreis, gesamtbetrag,
                     pos_status, sort_order, ist_aktiv, farbe, notizen,
                     produkt_id, dienstleistung_id,
                     erstellt_am, geaendert_am, erstellt_von)
                OUTPUT INSERTED.id
                VALUES
                    (@fid, @pid, @parent_id, @element_typ, @oz, @kurztext,
                     @langtext, @menge, @mengeneinheit, @einheitspreis, @gesamtbetrag,
                     @pos_status, @sort_order, 1, @farbe, @notizen,
                     @produkt_id, @dienstleistung_id,
                     @erstellt_am, @geaendert_am, @erstellt_von);";
        AddElementParams(cmd, e);
        var res = await cmd.ExecuteScalarAsync(ct);
        return (int)res!;
    }

    public async Task UpdateElementAsync(LvElement e, CancellationToken ct = default)
    {
        // Rewrites the content columns, including parent_id, of the element that has this id in
        // the current tenant. lv_projekt_id, erstellt_am, erstellt_von and ist_aktiv are not in
        // the SET list, so this call cannot move an element to another project. When no row
        // matches, nothing changes and no error is raised.
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
                UPDATE dbo.[lv_elemente]
                SET    parent_id=@parent_id, element_typ=@element_typ, oz=@oz,
                       kurztext=@kurztext, langtext=@langtext, menge=@menge,
                       mengeneinheit=@mengeneinheit, einheitspreis=@einheitspreis,
                       gesamtbetrag=@gesamtbetrag, pos_status=@pos_status,
                       sort_order=@sort_order, farbe=@farbe, notizen=@notizen,
                       produkt_id=@produkt_id, dienstleistung_id=@dienstleistung_id,
                       geaendert_am=@geaendert_am
                WHERE  id=@id AND firma_id=@fid;";
        AddElementParams(cmd, e);
        cmd.Parameters.AddWithValue("@id", e.Id);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task DeleteElementAsync(int id, CancellationToken ct = default)
    {
        // The CTE starts from the element itself and keeps adding rows whose parent_id points at a
        // row already collected, staying inside the current tenant and ignoring ist_aktiv. For
        // example, deleting 5, where 7 has parent 5 and 9 has parent 7, collects 5, 7 and 9 and
        // deactivates all three. SQL Server's default recursion limit of 100 levels applies, and
        // an id owned by another tenant leaves the anchor empty, so nothing changes.
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // Eltern-Ebene und alle Kinder (rekursiv) deaktivieren
        cmd.CommandText = @"
                WITH Kinder AS (
                    SELECT id FROM dbo.[lv_elemente] WHERE id=@id AND firma_id=@fid
                    UNION ALL
                    SELECT e.id FROM dbo.[lv_elemente] e
                    INNER JOIN Kinder k ON e.parent_id = k.id AND e.firma_id=@fid
                )
                UPDATE dbo.[lv_elemente] SET ist_aktiv=0 WHERE id IN (SELECT id FROM Kinder);";
        cmd.Parameters.AddWithValue("@id",  id);
        cmd.Parameters.AddWithValue("@fid", FirmaId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task DeleteElementeByProjektAsync(int lvProjektId, CancellationToken ct = default)
    {
        // Unlike the other deletes, this physically removes every element row of the project in
        // the current tenant, active and inactive alike, and leaves the project row as it is.
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM dbo.[lv_elemente] WHERE lv_projekt_id=@pid AND firma_id=@fid;";
        cmd.Parameters.AddWithValue("@pid", lvProjektId);
        cmd.Parameters.AddWithValue("@fid", FirmaId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // ══════════════════════════════════════════════════════
    // Textbaustein-CRUD
    // ══════════════════════════════════════════════════════

    public async Task<List<LvTextbaustein>> GetTextbausteineAsync(string? gewerk = null, CancellationToken ct = default)
    {
        // A null gewerk is sent as DBNull, which makes the "@gewerk IS NULL" branch true and
        // returns every trade; a value limits the list to rows with exactly that gewerk.
        // Favourites come first, followed by order of gewerk and then kurztext.
        var list = new List<LvTextbaustein>();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
                SELECT id, firma_id, kategorie, gewerk, kurztext, langtext,
                       mengeneinheit, einheitspreis, ist_favorit, ist_aktiv, tags,
                       erstellt_am, geaendert_am, erstellt_von
                FROM   dbo.[lv_textbausteine]
                WHERE  firma_id=@fid AND ist_aktiv=1
                  AND  (@gewerk IS NULL OR gewerk=@gewerk)
                ORDER  BY ist_favorit DESC, gewerk, kurztext;";
        cmd.Parameters.AddWithValue("@fid",    FirmaId);
        // Writing (object?)x ?? DBNull.Value is needed because a parameter whose value is C# null
        // counts as not supplied, whereas DBNull.Value sends SQL NULL.
        cmd.Parameters.AddWithValue("@gewerk", (object?)gewerk ?? DBNull.Value);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(MapTextbaustein(r));
        return list;
    }

    public async Task<int> InsertTextbausteinAsync(LvTextbaustein b, CancellationToken ct = default)
    {
        // Builds its parameters inline rather than through a helper. The block is created active
        // and stamped with the current tenant, user and UTC time, and its generated id is returned
        // through OUTPUT INSERTED.id.
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
                INSERT INTO dbo.[lv_textbausteine]
                    (firma_id, kategorie, gewerk, kurztext, langtext, mengeneinheit,
                     einheitspreis, ist_favorit, ist_aktiv, tags, erstellt_am, geaendert_am, erstellt_von)
                OUTPUT INSERTED.id
                VALUES
                    (@fid, @kategorie, @gewerk, @kurztext, @langtext, @mengeneinheit,
                     @einheitspreis, @ist_favorit, 1, @tags, @erstellt_am, @geaendert_am, @erstellt_von);";
        cmd.Parameters.AddWithValue("@fid",          FirmaId);
        cmd.Parameters.AddWithValue("@kategorie",    (object?)b.Kategorie    ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@gewerk",       (object?)b.Gewerk       ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kurztext",     b.Kurztext);
        cmd.Parameters.AddWithValue("@langtext",     (object?)b.Langtext     ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@mengeneinheit",(object?)b.Mengeneinheit ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@einheitspreis", (object?)b.Einheitspreis ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ist_favorit",  b.IstFavorit);
        cmd.Parameters.AddWithValue("@tags",         (object?)b.Tags         ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@erstellt_am",  DateTime.UtcNow);
        cmd.Parameters.AddWithValue("@geaendert_am", DateTime.UtcNow);
        cmd.Parameters.AddWithValue("@erstellt_von", UserId);
        var res = await cmd.ExecuteScalarAsync(ct);
        return (int)res!;
    }

    public async Task UpdateTextbausteinAsync(LvTextbaustein b, CancellationToken ct = default)
    {
        // Uses the same columns as the insert, minus the creation stamps and ist_aktiv. The row is
        // matched by id and current tenant, and a miss changes nothing.
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
                UPDATE dbo.[lv_textbausteine]
                SET    kategorie=@kategorie, gewerk=@gewerk, kurztext=@kurztext,
                       langtext=@langtext, mengeneinheit=@mengeneinheit,
                       einheitspreis=@einheitspreis, ist_favorit=@ist_favorit,
                       tags=@tags, geaendert_am=@geaendert_am
                WHERE  id=@id AND firma_id=@fid;";
        cmd.Parameters.AddWithValue("@id",           b.Id);
        cmd.Parameters.AddWithValue("@fid",          FirmaId);
        cmd.Parameters.AddWithValue("@kategorie",    (object?)b.Kategorie    ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@gewerk",       (object?)b.Gewerk       ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kurztext",     b.Kurztext);
        cmd.Parameters.AddWithValue("@langtext",     (object?)b.Langtext     ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@mengeneinheit",(object?)b.Mengeneinheit ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@einheitspreis", (object?)b.Einheitspreis ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ist_favorit",  b.IstFavorit);
        cmd.Parameters.AddWithValue("@tags",         (object?)b.Tags         ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@geaendert_am", DateTime.UtcNow);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task DeleteTextbausteinAsync(int id, CancellationToken ct = default)
    {
        // Soft delete: the block disappears from GetTextbausteineAsync, because that query keeps
        // only rows with ist_aktiv = 1.
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE dbo.[lv_textbausteine] SET ist_aktiv=0 WHERE id=@id AND firma_id=@fid;";
        cmd.Parameters.AddWithValue("@id",  id);
        cmd.Parameters.AddWithValue("@fid", FirmaId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // ══════════════════════════════════════════════════════
    // Mapper
    // ══════════════════════════════════════════════════════

    private static LvProjekt MapProjekt(SqlDataReader r) => new()
    {
        Id            = r.GetInt32(r.GetOrdinal("id")),
        FirmaId       = r.GetInt32(r.GetOrdinal("firma_id")),
        ErstelltVon   = r.GetGuid(r.GetOrdinal("erstellt_von")),
        Titel         = r.GetString(r.GetOrdinal("titel")),
        Beschreibung  = r.IsDBNull(r.GetOrdinal("beschreibung"))  ? null : r.GetString(r.GetOrdinal("beschreibung")),
        Projektnummer = r.IsDBNull(r.GetOrdinal("projektnummer")) ? null : r.GetString(r.GetOrdinal("projektnummer")),
        Ort           = r.IsDBNull(r.GetOrdinal("ort"))           ? null : r.GetString(r.GetOrdinal("ort")),
        Bauherr       = r.IsDBNull(r.GetOrdinal("bauherr"))       ? null : r.GetString(r.GetOrdinal("bauherr")),
        Planer        = r.IsDBNull(r.GetOrdinal("planer"))        ? null : r.GetString(r.GetOrdinal("planer")),
        Status        = r.GetInt32(r.GetOrdinal("status")),
        Waehrung      = r.GetString(r.GetOrdinal("waehrung")),
        MwstSatz      = r.GetDecimal(r.GetOrdinal("mwst_satz")),
        Gewerk        = r.IsDBNull(r.GetOrdinal("gewerk"))        ? null : r.GetString(r.GetOrdinal("gewerk")),
        Notizen       = r.IsDBNull(r.GetOrdinal("notizen"))       ? null : r.GetString(r.GetOrdinal("notizen")),
        ErstelltAm    = r.GetDateTime(r.GetOrdinal("erstellt_am")),
        GeaendertAm   = r.GetDateTime(r.GetOrdinal("geaendert_am")),
        IstAktiv      = r.GetBoolean(r.GetOrdinal("ist_aktiv")),
    };

    /// <summary>
    /// Finds columns by name through GetOrdinal, so the order of the SELECT list does not matter,
    /// but every name read must be present, except produkt_id and dienstleistung_id, which go
    /// through SafeNullableInt. Integer codes are cast straight to LvElementTyp and LvPosStatus,
    /// and reads without an IsDBNull check, such as kurztext, throw if the database holds NULL.
    /// </summary>
    private static LvElement MapElement(SqlDataReader r) => new()
    {
        Id               = r.GetInt32(r.GetOrdinal("id")),
        FirmaId          = r.GetInt32(r.GetOrdinal("firma_id")),
        LvProjektId      = r.GetInt32(r.GetOrdinal("lv_projekt_id")),
        ParentId         = r.IsDBNull(r.GetOrdinal("parent_id")) ? null : r.GetInt32(r.GetOrdinal("parent_id")),
        ElementTyp       = (LvElementTyp)r.GetInt32(r.GetOrdinal("element_typ")),
        Oz               = r.IsDBNull(r.GetOrdinal("oz"))           ? null : r.GetString(r.GetOrdinal("oz")),
        Kurztext         = r.GetString(r.GetOrdinal("kurztext")),
        Langtext         = r.IsDBNull(r.GetOrdinal("langtext"))     ? null : r.GetString(r.GetOrdinal("langtext")),
        Menge            = r.IsDBNull(r.GetOrdinal("menge"))        ? null : r.GetDecimal(r.GetOrdinal("menge")),
        Mengeneinheit    = r.IsDBNull(r.GetOrdinal("mengeneinheit"))? null : r.GetString(r.GetOrdinal("mengeneinheit")),
        Einheitspreis    = r.IsDBNull(r.GetOrdinal("einheitspreis"))? null : r.GetDecimal(r.GetOrdinal("einheitspreis")),
        Gesamtbetrag     = r.IsDBNull(r.GetOrdinal("gesamtbetrag")) ? null : r.GetDecimal(r.GetOrdinal("gesamtbetrag")),
        PosStatus        = (LvPosStatus)r.GetInt32(r.GetOrdinal("pos_status")),
        SortOrder        = r.GetInt32(r.GetOrdinal("sort_order")),
        IstAktiv         = r.GetBoolean(r.GetOrdinal("ist_aktiv")),
        Farbe            = r.IsDBNull(r.GetOrdinal("farbe"))        ? null : r.GetString(r.GetOrdinal("farbe")),
        Notizen          = r.IsDBNull(r.GetOrdinal("notizen"))      ? null : r.GetString(r.GetOrdinal("notizen")),
        ProduktId        = SafeNullableInt(r, "produkt_id"),
        DienstleistungId = SafeNullableInt(r, "dienstleistung_id"),
        ErstelltAm       = r.GetDateTime(r.GetOrdinal("erstellt_am")),
        GeaendertAm      = r.GetDateTime(r.GetOrdinal("geaendert_am")),
        ErstelltVon      = r.GetGuid(r.GetOrdinal("erstellt_von")),
    };

    /// <summary>Robuster nullable-int-Lookup, falls Spalte im Ergebnis fehlt.</summary>
    private static int? SafeNullableInt(SqlDataReader r, string col)
    {
        // Returns null both when the column holds NULL and when the reader has no column of that
        // name, since GetOrdinal throws IndexOutOfRangeException for an unknown name. For example,
        // a result set without produkt_id gives ProduktId = null instead of failing the whole row.
        try
        {
            var ord = r.GetOrdinal(col);
            return r.IsDBNull(ord) ? null : r.GetInt32(ord);
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps one text-block row by column name, and only the columns wrapped in IsDBNull checks may
    /// be NULL in the database.
    /// </summary>
    private static LvTextbaustein MapTextbaustein(SqlDataReader r) => new()
    {
        Id            = r.GetInt32(r.GetOrdinal("id")),
        FirmaId       = r.GetInt32(r.GetOrdinal("firma_id")),
        Kategorie     = r.IsDBNull(r.GetOrdinal("kategorie"))     ? null : r.GetString(r.GetOrdinal("kategorie")),
        Gewerk        = r.IsDBNull(r.GetOrdinal("gewerk"))        ? null : r.GetString(r.GetOrdinal("gewerk")),
        Kurztext      = r.GetString(r.GetOrdinal("kurztext")),
        Langtext      = r.IsDBNull(r.GetOrdinal("langtext"))      ? null : r.GetString(r.GetOrdinal("langtext")),
        Mengeneinheit = r.IsDBNull(r.GetOrdinal("mengeneinheit")) ? null : r.GetString(r.GetOrdinal("mengeneinheit")),
        Einheitspreis = r.IsDBNull(r.GetOrdinal("einheitspreis")) ? null : r.GetDecimal(r.GetOrdinal("einheitspreis")),
        IstFavorit    = r.GetBoolean(r.GetOrdinal("ist_favorit")),
        IstAktiv      = r.GetBoolean(r.GetOrdinal("ist_aktiv")),
        Tags          = r.IsDBNull(r.GetOrdinal("tags"))          ? null : r.GetString(r.GetOrdinal("tags")),
        ErstelltAm    = r.GetDateTime(r.GetOrdinal("erstellt_am")),
        GeaendertAm   = r.GetDateTime(r.GetOrdinal("geaendert_am")),
        ErstelltVon   = r.GetGuid(r.GetOrdinal("erstellt_von")),
    };

    // ── Parameter-Helfer ──────────────────────────────────

    private void AddProjektParams(SqlCommand cmd, LvProjekt p)
    {
        // Fills the parameter set for both the project insert and the project update, and in the
        // update @fid also serves as the tenant filter in WHERE. geaendert_am is always the
        // current UTC time, while erstellt_am is taken from the model.
        cmd.Parameters.AddWithValue("@fid",          FirmaId);
        cmd.Parameters.AddWithValue("@uid",          UserId);
        cmd.Parameters.AddWithValue("@titel",        p.Titel);
        cmd.Parameters.AddWithValue("@beschreibung", (object?)p.Beschreibung  ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@projektnummer",(object?)p.Projektnummer ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ort",          (object?)p.Ort           ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@bauherr",      (object?)p.Bauherr       ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@planer",       (object?)p.Planer        ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@status",       p.Status);
        cmd.Parameters.AddWithValue("@waehrung",     p.Waehrung);
        cmd.Parameters.AddWithValue("@mwst_satz",    p.MwstSatz);
        cmd.Parameters.AddWithValue("@gewerk",       (object?)p.Gewerk  ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@notizen",      (object?)p.Notizen ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@erstellt_am",  p.ErstelltAm);
        cmd.Parameters.AddWithValue("@geaendert_am", DateTime.UtcNow);
    }

    /// <summary>
    /// Fills the parameter set for the element insert and update. Enums are sent as their int
    /// codes, matching the casts in MapElement, nullable members become DBNull, and the tenant, the
    /// user and both timestamps come from this repository rather than from e.
    /// </summary>
    private void AddElementParams(SqlCommand cmd, LvElement e)
    {
        cmd.Parameters.AddWithValue("@fid",            FirmaId);
        cmd.Parameters.AddWithValue("@pid",            e.LvProjektId);
        cmd.Parameters.AddWithValue("@parent_id",      (object?)e.ParentId      ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@element_typ",    (int)e.ElementTyp);
        cmd.Parameters.AddWithValue("@oz",             (object?)e.Oz            ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kurztext",       e.Kurztext);
        cmd.Parameters.AddWithValue("@langtext",       (object?)e.Langtext      ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@menge",          (object?)e.Menge         ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@mengeneinheit",  (object?)e.Mengeneinheit ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@einheitspreis",  (object?)e.Einheitspreis ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@gesamtbetrag",   (object?)e.Gesamtbetrag  ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@pos_status",     (int)e.PosStatus);
        cmd.Parameters.AddWithValue("@sort_order",     e.SortOrder);
        cmd.Parameters.AddWithValue("@farbe",          (object?)e.Farbe         ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@notizen",        (object?)e.Notizen       ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@produkt_id",         (object?)e.ProduktId        ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@dienstleistung_id",  (object?)e.DienstleistungId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@erstellt_am",    DateTime.UtcNow);
        cmd.Parameters.AddWithValue("@geaendert_am",   DateTime.UtcNow);
        cmd.Parameters.AddWithValue("@erstellt_von",   UserId);
    }
}
