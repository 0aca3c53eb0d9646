/*
 * Reads and writes LV projects (lv_projekte), their tree of elements (lv_elemente) and text blocks
 * (lv_textbausteine) in SQL Server through plain ADO.NET commands. Every public method takes a new
 * connection from the injected factory, opens it, runs one parameterised statement and disposes
 * connection, command and reader when it returns. Every statement is filtered or stamped with the
 * company id from the provider delegate, which is asked again on each call, so rows of other
 * companies are neither returned nor changed. Rows are turned into models by the static Map
 * helpers, and parameters are filled by the Add*Params helpers or inline, with null sent as
 * DBNull.Value. Most deletes only set ist_aktiv to 0, which hides the row from the active-only
 * reads; DeleteElementeByProjektAsync removes rows outright.
 */
namespace BribeRio.Database.SqlRepository;

using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Lv;

/// <summary>
/// Ado.NET-basiertes Repository für Leistungsverzeichnisse.
/// </summary>
public class SqlLvRepository : ILvRepository
{
    /// <summary>
    /// Called once per public method, and the connection is disposed at the end of that method, so
    /// the factory must hand out a new, not yet opened connection each time; OpenAsync on an
    /// already open SqlConnection throws InvalidOperationException.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Invoked every time FirmaId is read, so one statement can ask it several times; the value is
    /// never cached in this class.
    /// </summary>
    private readonly Func<int>           _firmaIdProvider;
    /// <summary>
    /// May yield null; the UserId property turns that into Guid.Empty before it reaches the
    /// database.
    /// </summary>
    private readonly Func<Guid?>         _userIdProvider;

    /// <summary>
    /// Only stores the three delegates; none of them is invoked or checked for null here, so a bad
    /// delegate surfaces on the first query instead.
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

    /// <summary>
    /// Evaluated on each access; AddProjektParams and AddElementParams read it again when they are
    /// called, so a provider that changes between calls affects only later statements.
    /// </summary>
    private int  FirmaId => _firmaIdProvider();
    /// <summary>
    /// With no current user the provider returns null and Guid.Empty is written into erstellt_von,
    /// because that parameter is always given a Guid value and never DBNull.
    /// </summary>
    private Guid UserId  => _userIdProvider() ?? Guid.Empty;

    // ══════════════════════════════════════════════
    #region Projekte
    // ══════════════════════════════════════════════

    public async Task<List<LvProjekt>> GetAllProjekteAsync(CancellationToken ct = default)
    {
        var list = new List<LvProjekt>();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // Only active projects of the current company, newest erstellt_am first; soft-deleted
        // projects drop out here.
        cmd.CommandText = """
                SELECT id, firma_id, erstellt_von, titel, beschreibung, projektnummer,
                       ort, bauherr, planer, status, waehrung, mwst_satz, gewerk,
                       notizen, erstellt_am, geaendert_am, ist_aktiv
                FROM   dbo.[lv_projekte]
                WHERE  firma_id = @fid AND ist_aktiv = 1
                ORDER  BY erstellt_am DESC;
                """;
        cmd.Parameters.AddWithValue("@fid", FirmaId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(MapProjekt(r));
        return list;
    }

    /// <summary>
    /// Unlike GetAllProjekteAsync there is no ist_aktiv filter, so a soft-deleted project is still
    /// returned. An id that belongs to another company, or that does not exist, gives null.
    /// </summary>
    public async Task<LvProjekt?> GetProjektByIdAsync(int id, CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = """
                SELECT id, firma_id, erstellt_von, titel, beschreibung, projektnummer,
                       ort, bauherr, planer, status, waehrung, mwst_satz, gewerk,
                       notizen, erstellt_am, geaendert_am, ist_aktiv
                FROM   dbo.[lv_projekte]
                WHERE  id = @id AND firma_id = @fid;
                """;
        cmd.Parameters.AddWithValue("@id",  id);
        cmd.Parameters.AddWithValue("@fid", FirmaId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Only the first row is read; with no row the reader returns false and the method yields
        // null instead of throwing.
        return await r.ReadAsync(ct) ? MapProjekt(r) : null;
    }

    /// <summary>
    /// p.Id is not sent; the database assigns the id and it is returned. firma_id and erstellt_von
    /// come from the providers rather than from p, ist_aktiv is fixed to 1, and erstellt_am is
    /// taken from p while geaendert_am is stamped with DateTime.UtcNow.
    /// </summary>
    public async Task<int> InsertProjektAsync(LvProjekt p, CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = """
                INSERT INTO dbo.[lv_projekte]
                    (firma_id, erstellt_von, titel, beschreibung, projektnummer,
                     ort, bauherr, planer, status, waehrung, mwst_satz, gewerk,
                     notizen, erstellt_am, geaendert_am, ist_aktiv)
                OUTPUT INSERTED.id
                VALUES
                    (@fid, @uid, @titel, @beschreibung, @projektnummer,
                     @ort, @bauherr, @planer, @status, @waehrung, @mwst_satz, @gewerk,
                     @notizen, @erstellt_am, @geaendert_am, 1);
                """;
        AddProjektParams(cmd, p);
        // OUTPUT INSERTED.id makes the INSERT return one row with the new id, which
        // ExecuteScalarAsync yields as its first column; the cast to int expects that column to be
        // an int.
        return (int)(await cmd.ExecuteScalarAsync(ct))!;
    }

    /// <summary>
    /// Overwrites every editable column with the values in p, including nulls, and stamps
    /// geaendert_am with the current UTC time; firma_id, erstellt_von, erstellt_am and ist_aktiv
    /// are left as they are.
    /// </summary>
    public async Task UpdateProjektAsync(LvProjekt p, CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = """
                UPDATE dbo.[lv_projekte]
                SET    titel=@titel, beschreibung=@beschreibung, projektnummer=@projektnummer,
                       ort=@ort, bauherr=@bauherr, planer=@planer, status=@status,
                       waehrung=@waehrung, mwst_satz=@mwst_satz, gewerk=@gewerk,
                       notizen=@notizen, geaendert_am=@geaendert_am
                WHERE  id=@id AND firma_id=@fid;
                """;
        // The shared helper also adds @uid and @erstellt_am, which this UPDATE text never
        // mentions, so those two values are sent but do not change the row.
        AddProjektParams(cmd, p);
        // Added after the helper because AddProjektParams does not set @id; the WHERE clause needs
        // both @id and the @fid the helper supplies.
        cmd.Parameters.AddWithValue("@id", p.Id);
        // The affected row count is discarded, so an id that is missing or belongs to another
        // company changes nothing and raises no error.
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Soft delete: the row stays with ist_aktiv=0 and its lv_elemente rows are not touched by this
    /// statement.
    /// </summary>
    public async Task DeleteProjektAsync(int id, CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE dbo.[lv_projekte] SET ist_aktiv=0 WHERE id=@id AND firma_id=@fid;";
        cmd.Parameters.AddWithValue("@id",  id);
        cmd.Parameters.AddWithValue("@fid", FirmaId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    #endregion

    // ══════════════════════════════════════════════
    #region Elemente
    // ══════════════════════════════════════════════

    public async Task<List<LvElement>> GetElementeByProjektAsync(int lvProjektId, CancellationToken ct = default)
    {
        var list = new List<LvElement>();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // Returns the elements of one project as a flat list, parents and children alike; the tree
        // is described only by ParentId. Rows come in sort_order, then oz, then id, so equal
        // sort_order values still have a stable order.
        cmd.CommandText = """
                SELECT id, firma_id, lv_projekt_id, parent_id, element_typ, oz, kurztext,
                       langtext, menge, mengeneinheit, einheitspreis, gesamtbetrag,
                       pos_status, sort_order, ist_aktiv, farbe, notizen,
                       produkt_id, dienstleistung_id,
                       erstellt_am, geaendert_am, erstellt_von
                FROM   dbo.[lv_elemente]
                WHERE  firma_id=@fid AND lv_projekt_id=@pid AND ist_aktiv=1
                ORDER  BY sort_order, oz, id;
                """;
        cmd.Parameters.AddWithValue("@fid", FirmaId);
        cmd.Parameters.AddWithValue("@pid", lvProjektId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(MapElement(r));
        return list;
    }

    /// <summary>
    /// e.Id and e.ErstelltAm are not used: the id comes back from OUTPUT INSERTED.id, and
    /// AddElementParams sets erstellt_am to the current UTC time and erstellt_von to the current
    /// user.
    /// </summary>
    public async Task<int> InsertElementAsync(LvElement e, CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = """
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
                     @erstellt_am, @geaendert_am, @erstellt_von);
                """;
        // The helper supplies every placeholder of this INSERT, including @pid from e.LvProjektId;
        // ist_aktiv is written as the literal 1.
        AddElementParams(cmd, e);
        return (int)(await cmd.ExecuteScalarAsync(ct))!;
    }

    /// <summary>
    /// lv_projekt_id, erstellt_am, erstellt_von and ist_aktiv are not in the SET list, so an
    /// element cannot be moved to another project or reactivated through this method.
    /// </summary>
    public async Task UpdateElementAsync(LvElement e, CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = """
                UPDATE dbo.[lv_elemente]
                SET    parent_id=@parent_id, element_typ=@element_typ, oz=@oz,
                       kurztext=@kurztext, langtext=@langtext, menge=@menge,
                       mengeneinheit=@mengeneinheit, einheitspreis=@einheitspreis,
                       gesamtbetrag=@gesamtbetrag, pos_status=@pos_status,
                       sort_order=@sort_order, farbe=@farbe, notizen=@notizen,
                       produkt_id=@produkt_id, dienstleistung_id=@dienstleistung_id,
                       geaendert_am=@geaendert_am
                WHERE  id=@id AND firma_id=@fid;
                """;
        // AddElementParams also adds @pid, @erstellt_am and @erstellt_von, which this UPDATE does
        // not reference; only @id has to be added separately.
        AddElementParams(cmd, e);
        cmd.Parameters.AddWithValue("@id", e.Id);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// The recursive CTE starts at the given element, checked against the company, then repeatedly
    /// adds every element whose parent_id is an id already collected. Example: deleting 10 where 11
    /// has parent 10 and 12 has parent 11 collects 10, 11 and 12 and sets all three inactive. If
    /// the start id is not found for this company, the anchor is empty and nothing changes. SQL
    /// Server's default recursion limit of 100 levels applies to the CTE.
    /// </summary>
    public async Task DeleteElementAsync(int id, CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = """
                WITH Kinder AS (
                    SELECT id FROM dbo.[lv_elemente] WHERE id=@id AND firma_id=@fid
                    UNION ALL
                    SELECT e.id FROM dbo.[lv_elemente] e
                    INNER JOIN Kinder k ON e.parent_id = k.id AND e.firma_id=@fid
                )
                UPDATE dbo.[lv_elemente] SET ist_aktiv=0 WHERE id IN (SELECT id FROM Kinder);
                """;
        cmd.Parameters.AddWithValue("@id",  id);
        cmd.Parameters.AddWithValue("@fid", FirmaId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Physical DELETE, not a soft delete: every element row of the project for this company is
    /// removed, active or not, without walking parent_id.
    /// </summary>
    public async Task DeleteElementeByProjektAsync(int lvProjektId, CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM dbo.[lv_elemente] WHERE lv_projekt_id=@pid AND firma_id=@fid;";
        cmd.Parameters.AddWithValue("@pid", lvProjektId);
        cmd.Parameters.AddWithValue("@fid", FirmaId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    #endregion

    // ══════════════════════════════════════════════
    #region Textbausteine
    // ══════════════════════════════════════════════

    public async Task<List<LvTextbaustein>> GetTextbausteineAsync(string? gewerk = null, CancellationToken ct = default)
    {
        // A null gewerk returns the active text blocks of every gewerk; a value returns only exact
        // matches. Favourites come first because ist_favorit DESC puts 1 before 0, then rows are
        // ordered by gewerk and kurztext.
        var list = new List<LvTextbaustein>();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = """
                SELECT id, firma_id, kategorie, gewerk, kurztext, langtext,
                       mengeneinheit, einheitspreis, ist_favorit, ist_aktiv, tags,
                       erstellt_am, geaendert_am, erstellt_von
                FROM   dbo.[lv_textbausteine]
                WHERE  firma_id=@fid AND ist_aktiv=1
                  AND  (@gewerk IS NULL OR gewerk=@gewerk)
                ORDER  BY ist_favorit DESC, gewerk, kurztext;
                """;
        cmd.Parameters.AddWithValue("@fid",    FirmaId);
        // Passing DBNull.Value for null makes "@gewerk IS NULL" true in SQL, which switches the
        // gewerk filter off.
        cmd.Parameters.AddWithValue("@gewerk", gewerk is not null ? gewerk : DBNull.Value);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(MapTextbaustein(r));
        return list;
    }

    /// <summary>
    /// Parameters are filled inline instead of through a helper. b.Id, b.ErstelltAm, b.ErstelltVon
    /// and b.IstAktiv are not used: the id is generated, ist_aktiv is 1, both timestamps are the
    /// current UTC time and erstellt_von is the current user.
    /// </summary>
    public async Task<int> InsertTextbausteinAsync(LvTextbaustein b, CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = """
                INSERT INTO dbo.[lv_textbausteine]
                    (firma_id, kategorie, gewerk, kurztext, langtext, mengeneinheit,
                     einheitspreis, ist_favorit, ist_aktiv, tags, erstellt_am, geaendert_am, erstellt_von)
                OUTPUT INSERTED.id
                VALUES
                    (@fid, @kategorie, @gewerk, @kurztext, @langtext, @mengeneinheit,
                     @einheitspreis, @ist_favorit, 1, @tags, @erstellt_am, @geaendert_am, @erstellt_von);
                """;
        cmd.Parameters.AddWithValue("@fid",           FirmaId);
        cmd.Parameters.AddWithValue("@kategorie",     b.Kategorie     is not null ? b.Kategorie     : DBNull.Value);
        cmd.Parameters.AddWithValue("@gewerk",        b.Gewerk        is not null ? b.Gewerk        : DBNull.Value);
        cmd.Parameters.AddWithValue("@kurztext",      b.Kurztext);
        cmd.Parameters.AddWithValue("@langtext",      b.Langtext      is not null ? b.Langtext      : DBNull.Value);
        cmd.Parameters.AddWithValue("@mengeneinheit", b.Mengeneinheit is not null ? b.Mengeneinheit : DBNull.Value);
        // The decimal? operand is widened to object so that ?? can fall back to DBNull.Value;
        // without the cast the two sides would have no common type.
        cmd.Parameters.AddWithValue("@einheitspreis", b.Einheitspreis ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ist_favorit",   b.IstFavorit);
        cmd.Parameters.AddWithValue("@tags",          b.Tags          is not null ? b.Tags          : DBNull.Value);
        cmd.Parameters.AddWithValue("@erstellt_am",   DateTime.UtcNow);
        cmd.Parameters.AddWithValue("@geaendert_am",  DateTime.UtcNow);
        cmd.Parameters.AddWithValue("@erstellt_von",  UserId);
        return (int)(await cmd.ExecuteScalarAsync(ct))!;
    }

    /// <summary>
    /// Writes every editable column of b, nulls included, and stamps geaendert_am; the creation
    /// columns and ist_aktiv are not changed. A non-matching id or foreign company updates zero
    /// rows silently.
    /// </summary>
    public async Task UpdateTextbausteinAsync(LvTextbaustein b, CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = """
                UPDATE dbo.[lv_textbausteine]
                SET    kategorie=@kategorie, gewerk=@gewerk, kurztext=@kurztext,
                       langtext=@langtext, mengeneinheit=@mengeneinheit,
                       einheitspreis=@einheitspreis, ist_favorit=@ist_favorit,
                       tags=@tags, geaendert_am=@geaendert_am
                WHERE  id=@id AND firma_id=@fid;
                """;
        cmd.Parameters.AddWithValue("@id",            b.Id);
        cmd.Parameters.AddWithValue("@fid",           FirmaId);
        cmd.Parameters.AddWithValue("@kategorie",     b.Kategorie     is not null ? b.Kategorie     : DBNull.Value);
        cmd.Parameters.AddWithValue("@gewerk",        b.Gewerk        is not null ? b.Gewerk        : DBNull.Value);
        cmd.Parameters.AddWithValue("@kurztext",      b.Kurztext);
        cmd.Parameters.AddWithValue("@langtext",      b.Langtext      is not null ? b.Langtext      : DBNull.Value);
        cmd.Parameters.AddWithValue("@mengeneinheit", b.Mengeneinheit is not null ? b.Mengeneinheit : DBNull.Value);
        cmd.Parameters.AddWithValue("@einheitspreis", b.Einheitspreis ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ist_favorit",   b.IstFavorit);
        cmd.Parameters.AddWithValue("@tags",          b.Tags          is not null ? b.Tags          : DBNull.Value);
        cmd.Parameters.AddWithValue("@geaendert_am",  DateTime.UtcNow);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Soft delete; the block keeps its row but no longer appears in GetTextbausteineAsync.
    /// </summary>
    public async Task DeleteTextbausteinAsync(int id, CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE dbo.[lv_textbausteine] SET ist_aktiv=0 WHERE id=@id AND firma_id=@fid;";
        cmd.Parameters.AddWithValue("@id",  id);
        cmd.Parameters.AddWithValue("@fid", FirmaId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    #endregion

    // ══════════════════════════════════════════════
    #region Helpers
    // ══════════════════════════════════════════════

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
    /// Maps the current reader row by column name, so column order in the SELECT does not matter.
    /// Columns read without an IsDBNull check (for example kurztext, element_typ, erstellt_von)
    /// must not be NULL, or the typed getter throws. The int casts to LvElementTyp and LvPosStatus
    /// are not range-checked, so an unknown number becomes an enum value without a name.
    /// </summary>
    private static LvElement MapElement(SqlDataReader r) => new()
    {
        Id             = r.GetInt32(r.GetOrdinal("id")),
        FirmaId        = r.GetInt32(r.GetOrdinal("firma_id")),
        LvProjektId    = r.GetInt32(r.GetOrdinal("lv_projekt_id")),
        ParentId       = r.IsDBNull(r.GetOrdinal("parent_id"))       ? null : r.GetInt32(r.GetOrdinal("parent_id")),
        ElementTyp     = (LvElementTyp)r.GetInt32(r.GetOrdinal("element_typ")),
        Oz             = r.IsDBNull(r.GetOrdinal("oz"))              ? null : r.GetString(r.GetOrdinal("oz")),
        Kurztext       = r.GetString(r.GetOrdinal("kurztext")),
        Langtext       = r.IsDBNull(r.GetOrdinal("langtext"))        ? null : r.GetString(r.GetOrdinal("langtext")),
        Menge          = r.IsDBNull(r.GetOrdinal("menge"))           ? null : r.GetDecimal(r.GetOrdinal("menge")),
        Mengeneinheit  = r.IsDBNull(r.GetOrdinal("mengeneinheit"))   ? null : r.GetString(r.GetOrdinal("mengeneinheit")),
        Einheitspreis  = r.IsDBNull(r.GetOrdinal("einheitspreis"))   ? null : r.GetDecimal(r.GetOrdinal("einheitspreis")),
        Gesamtbetrag   = r.IsDBNull(r.GetOrdinal("gesamtbetrag"))    ? null : r.GetDecimal(r.GetOrdinal("gesamtbetrag")),
        PosStatus      = (LvPosStatus)r.GetInt32(r.GetOrdinal("pos_status")),
        SortOrder      = r.GetInt32(r.GetOrdinal("sort_order")),
        IstAktiv       = r.GetBoolean(r.GetOrdinal("ist_aktiv")),
        Farbe          = r.IsDBNull(r.GetOrdinal("farbe"))           ? null : r.GetString(r.GetOrdinal("farbe")),
        Notizen        = r.IsDBNull(r.GetOrdinal("notizen"))         ? null : r.GetString(r.GetOrdinal("notizen")),
        ProduktId      = SafeNullableInt(r, "produkt_id"),
        DienstleistungId = SafeNullableInt(r, "dienstleistung_id"),
        ErstelltAm     = r.GetDateTime(r.GetOrdinal("erstellt_am")),
        GeaendertAm    = r.GetDateTime(r.GetOrdinal("geaendert_am")),
        ErstelltVon    = r.GetGuid(r.GetOrdinal("erstellt_von")),
    };

    /// <summary>
    /// GetOrdinal throws IndexOutOfRangeException when the result set has no column of that name;
    /// that case and a NULL value both give null. Both SELECTs in this class list produkt_id and
    /// dienstleistung_id, so here the result depends on the stored value.
    /// </summary>
    private static int? SafeNullableInt(SqlDataReader r, string col)
    {
        // The ordinal is looked up once and reused for both the NULL check and the read.
        try { var o = r.GetOrdinal(col); return r.IsDBNull(o) ? null : r.GetInt32(o); }
        catch (IndexOutOfRangeException) { return null; }
    }

    /// <summary>
    /// Same name-based mapping as MapElement; kurztext, ist_favorit, ist_aktiv and the timestamps
    /// are read without NULL checks and must have values.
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

    private void AddProjektParams(SqlCommand cmd, LvProjekt p)
    {
        // The company id always comes from the provider, never from p.FirmaId, so a project object
        // cannot be written under another company.
        cmd.Parameters.AddWithValue("@fid",           FirmaId);
        // Only the INSERT uses this value, as erstellt_von; it is Guid.Empty when no user is
        // known.
        cmd.Parameters.AddWithValue("@uid",           UserId);
        cmd.Parameters.AddWithValue("@titel",         p.Titel);
        cmd.Parameters.AddWithValue("@beschreibung",  p.Beschreibung  is not null ? p.Beschreibung  : DBNull.Value);
        cmd.Parameters.AddWithValue("@projektnummer", p.Projektnummer is not null ? p.Projektnummer : DBNull.Value);
        cmd.Parameters.AddWithValue("@ort",           p.Ort           is not null ? p.Ort           : DBNull.Value);
        cmd.Parameters.AddWithValue("@bauherr",       p.Bauherr       is not null ? p.Bauherr       : DBNull.Value);
        cmd.Parameters.AddWithValue("@planer",        p.Planer        is not null ? p.Planer        : DBNull.Value);
        cmd.Parameters.AddWithValue("@status",        p.Status);
        cmd.Parameters.AddWithValue("@waehrung",      p.Waehrung);
        cmd.Parameters.AddWithValue("@mwst_satz",     p.MwstSatz);
        cmd.Parameters.AddWithValue("@gewerk",        p.Gewerk        is not null ? p.Gewerk        : DBNull.Value);
        cmd.Parameters.AddWithValue("@notizen",       p.Notizen       is not null ? p.Notizen       : DBNull.Value);
        // Taken from the model, unlike AddElementParams, which always stamps the current time;
        // only the INSERT reads it.
        cmd.Parameters.AddWithValue("@erstellt_am",   p.ErstelltAm);
        // Every insert or update through this helper marks the row as changed now, in UTC,
        // whatever p.GeaendertAm holds.
        cmd.Parameters.AddWithValue("@geaendert_am",  DateTime.UtcNow);
    }

    private void AddElementParams(SqlCommand cmd, LvElement e)
    {
        cmd.Parameters.AddWithValue("@fid",             FirmaId);
        cmd.Parameters.AddWithValue("@pid",             e.LvProjektId);
        cmd.Parameters.AddWithValue("@parent_id",       e.ParentId       ?? (object)DBNull.Value);
        // Enums are stored as their int values, matching the int reads and casts in MapElement.
        cmd.Parameters.AddWithValue("@element_typ",     (int)e.ElementTyp);
        cmd.Parameters.AddWithValue("@oz",              e.Oz             is not null ? e.Oz             : DBNull.Value);
        cmd.Parameters.AddWithValue("@kurztext",        e.Kurztext);
        cmd.Parameters.AddWithValue("@langtext",        e.Langtext       is not null ? e.Langtext       : DBNull.Value);
        cmd.Parameters.AddWithValue("@menge",           e.Menge          ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@mengeneinheit",   e.Mengeneinheit  is not null ? e.Mengeneinheit  : DBNull.Value);
        cmd.Parameters.AddWithValue("@einheitspreis",   e.Einheitspreis  ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@gesamtbetrag",    e.Gesamtbetrag   ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@pos_status",      (int)e.PosStatus);
        cmd.Parameters.AddWithValue("@sort_order",      e.SortOrder);
        cmd.Parameters.AddWithValue("@farbe",           e.Farbe          is not null ? e.Farbe          : DBNull.Value);
        cmd.Parameters.AddWithValue("@notizen",         e.Notizen        is not null ? e.Notizen        : DBNull.Value);
        cmd.Parameters.AddWithValue("@produkt_id",      e.ProduktId      ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@dienstleistung_id", e.DienstleistungId ?? (object)DBNull.Value);
        // Both timestamps are the current UTC time; the UPDATE ignores @erstellt_am, so only a new
        // row gets this creation time.
        cmd.Parameters.AddWithValue("@erstellt_am",     DateTime.UtcNow);
        cmd.Parameters.AddWithValue("@geaendert_am",    DateTime.UtcNow);
        cmd.Parameters.AddWithValue("@erstellt_von",    UserId);
    }

    #endregion
}
