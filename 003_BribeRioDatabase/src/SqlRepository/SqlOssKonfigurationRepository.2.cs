/*
 * Loads and saves a firm's OSS configuration row and its VAT rate rows, each query scoped to the
 * firm from the firm provider. LadeAsync reads the configuration row, and LadeStandAsync joins it
 * with the rate rules through OssKonfigurationsMapper.Entpacke. SpeichereAsync packs a stand into
 * a row, inserts it through a plan from SqlAutoCommandBuilder when the firm has none and otherwise
 * updates the existing row. SpeichereSteuersatzAsync upserts a rate by its business key, and
 * LoescheSteuersatzAsync deletes one by id. The two save methods call Ctx first, so they fail
 * without a logged-in user, while the load and delete methods do not check the user.
 */
using Microsoft.Data.SqlClient;

using BribeRio.SharedModels.Tax;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Realisierung von <see cref="IOssKonfigurationRepository"/> gegen die Tabellen
/// <c>dbo.[oss_konfiguration]</c> und <c>dbo.[oss_steuersaetze]</c>.
///
/// Bewusst KEIN <c>DeleteAsync</c> auf der Konfiguration.
/// </summary>
public sealed class SqlOssKonfigurationRepository : IOssKonfigurationRepository
{
    private const string TblKonf = "oss_konfiguration";
    private const string TblSatz = "oss_steuersaetze";

    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid?> _userIdProvider;
    /// <summary>
    /// One builder instance serves both insert paths; it is given the open connection together with
    /// the table name.
    /// </summary>
    private readonly SqlAutoCommandBuilder _builder = new();

    public SqlOssKonfigurationRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider,
        Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    /// <summary>
    /// Throws before any database work when the user id is null or Guid.Empty, so a save without a
    /// login never reaches SQL; otherwise it bundles the current firm and user.
    /// </summary>
    private SqlAutoCommandBuilder.SqlRepoContext Ctx()
    {
        var uid = _userIdProvider();
        if (uid is null || uid == Guid.Empty)
            throw new InvalidOperationException("Kein UserId im Kontext gesetzt. Nach dem Login muss Db.CurrentBenutzerFirma gesetzt sein.");
        return new SqlAutoCommandBuilder.SqlRepoContext(_firmaIdProvider(), uid.Value);
    }

    // ---------------------------------------------------------------
    // Konfiguration
    // ---------------------------------------------------------------

    public async Task<OssKonfiguration?> LadeAsync()
    {
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = $"SELECT TOP 1 * FROM dbo.[{TblKonf}] WHERE firma_id=@firma_id;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        using var r = await cmd.ExecuteReaderAsync();
        // Returns null when the firm has no configuration row yet, which SpeichereAsync treats as
        // the signal to insert.
        return await r.ReadAsync() ? SqlModelMapper.Map<OssKonfiguration>(r) : null;
    }

    /// <summary>
    /// The configuration and the rates are read on two separate connections; Entpacke receives a
    /// null row when nothing is stored.
    /// </summary>
    public async Task<OssKonfigurationsStand?> LadeStandAsync()
    {
        var satz = await LadeAsync();
        var regeln = await LadeSteuersaetzeAsync();
        return OssKonfigurationsMapper.Entpacke(satz, regeln);
    }

    /// <summary>
    /// A null benutzer is replaced by the user id as a string, and the change timestamp is taken
    /// from DateTime.UtcNow at packing time.
    /// </summary>
    public async Task<OssKonfiguration> SpeichereAsync(OssKonfigurationsStand stand, string? benutzer)
    {
        if (stand is null) throw new ArgumentNullException(nameof(stand));
        var ctx = Ctx();
        var neu = OssKonfigurationsMapper.Packe(stand, ctx.firma_id, benutzer ?? ctx.UserId.ToString(),
            DateTime.UtcNow);
        // The existence check runs through LadeAsync on its own connection before the write
        // connection below is opened.
        var vorhanden = await LadeAsync();

        using var con = _connectionFactory();
        await con.OpenAsync();

        if (vorhanden is null)
        {
            var plan = await _builder.BuildInsertAsync<OssKonfiguration>(con, TblKonf, null);

            using var insert = con.CreateCommand();
            insert.CommandText = plan.Sql;
            plan.FillParams(insert, neu, ctx);
            var ergebnis = await insert.ExecuteScalarAsync();
            // Id is set only when the insert plan yields a scalar; otherwise the returned object
            // keeps the id Packe gave it.
            if (ergebnis is not null && ergebnis is not DBNull) neu.Id = Convert.ToInt64(ergebnis);
            return neu;
        }

        // Copying the stored id makes the UPDATE target the existing row, and the firma_id
        // condition keeps it inside the current firm.
        neu.Id = vorhanden.Id;
        using var cmd = con.CreateCommand();
        cmd.CommandText =
            $"UPDATE dbo.[{TblKonf}] SET\r\n" +
            "    oss_aktiv            = @aktiv,\r\n" +
            "    verfahren            = @verfahren,\r\n" +
            "    registrierungen_json = @registrierungen,\r\n" +
            "    schwellenstand_json  = @schwelle,\r\n" +
            "    niederlassungen_json = @niederlassungen,\r\n" +
            "    schema_version       = @schema_version,\r\n" +
            "    geaendert_am         = @geaendert_am,\r\n" +
            "    geaendert_von        = @geaendert_von\r\n" +
            "WHERE id = @id AND firma_id = @firma_id;";

        cmd.Parameters.AddWithValue("@aktiv", neu.OssAktiv);
        // A null Verfahren is written as "OssUnion".
        cmd.Parameters.AddWithValue("@verfahren", neu.Verfahren ?? "OssUnion");
        cmd.Parameters.AddWithValue("@registrierungen", (object?)neu.RegistrierungenJson ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@schwelle", (object?)neu.SchwellenstandJson ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@niederlassungen", (object?)neu.NiederlassungenJson ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@schema_version", neu.SchemaVersion);
        cmd.Parameters.Add("@geaendert_am", System.Data.SqlDbType.DateTime2).Value = neu.GeaendertAm;
        cmd.Parameters.AddWithValue("@geaendert_von", (object?)neu.GeaendertVon ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", neu.Id);
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        // The affected row count is not checked; neu is returned whether or not a row changed.
        await cmd.ExecuteNonQueryAsync();
        return neu;
    }

    // ---------------------------------------------------------------
    // Steuersaetze
    // ---------------------------------------------------------------

    public async Task<IReadOnlyList<VatRateRule>> LadeSteuersaetzeAsync()
    {
        var liste = new List<VatRateRule>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // Sorting by gueltig_ab DESC within each land and category puts the newest valid-from date
        // first, e.g. a rate from 2024 before one from 2021 for the same country.
        cmd.CommandText =
            $"SELECT * FROM dbo.[{TblSatz}] WHERE firma_id=@firma_id ORDER BY land, vat_kategorie, gueltig_ab DESC;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            liste.Add(SqlModelMapper.Map<OssSteuersatzZeile>(r).ZuRegel());
        return liste;
    }

    /// <summary>Erstellt (Id=0) oder aktualisiert einen Steuersatz. Gibt die gespeicherte Regel zurueck.</summary>
    public async Task<VatRateRule> SpeichereSteuersatzAsync(VatRateRule regel, string? benutzer)
    {
        var ctx = Ctx();
        var zeile = OssSteuersatzZeile.AusRegel(regel, ctx.firma_id);
        // ErstelltVon only reaches the database on the insert path; the UPDATE below does not
        // write it.
        zeile.ErstelltVon = benutzer ?? ctx.UserId.ToString();

        using var con = _connectionFactory();
        await con.OpenAsync();

        // Id ueber den fachlichen Schluessel suchen: bei einer bestehenden Regel
        // (gleicher Land/Kategorie/Satzart/ab) wird aktualisiert, sonst angelegt.
        using (var suche = con.CreateCommand())
        {
            suche.CommandText =
                $"SELECT TOP 1 id FROM dbo.[{TblSatz}] WHERE firma_id=@firma_id AND land=@land" +
                " AND vat_kategorie=@kat AND vat_satzart=@art AND gueltig_ab=@ab;";
            suche.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            suche.Parameters.AddWithValue("@land", zeile.Land);
            suche.Parameters.AddWithValue("@kat", zeile.VatKategorie);
            suche.Parameters.AddWithValue("@art", zeile.VatSatzart);
            // The Date type compares only the calendar day of GueltigAb, so times of day do not
            // create separate keys.
            suche.Parameters.Add("@ab", System.Data.SqlDbType.Date).Value = zeile.GueltigAb;
            var ergebnis = await suche.ExecuteScalarAsync();
            if (ergebnis is not null && ergebnis is not DBNull) zeile.Id = Convert.ToInt64(ergebnis);
        }

        // Id 0 after the lookup means no stored row shares land, category, rate type and
        // valid-from date, so the row is inserted.
        if (zeile.Id == 0)
        {
            var plan = await _builder.BuildInsertAsync<OssSteuersatzZeile>(con, TblSatz, null);
            using var insert = con.CreateCommand();
            insert.CommandText = plan.Sql;
            plan.FillParams(insert, zeile, ctx);
            var ergebnis = await insert.ExecuteScalarAsync();
            if (ergebnis is not null && ergebnis is not DBNull) zeile.Id = Convert.ToInt64(ergebnis);
            return zeile.ZuRegel();
        }

        using (var cmd = con.CreateCommand())
        {
            // Key columns are left untouched because they were what located the row; only the
            // rate, end date, source and review fields change.
            cmd.CommandText =
                $"UPDATE dbo.[{TblSatz}] SET\r\n" +
                "    satz = @satz, gueltig_bis = @bis, quelle = @quelle, quelle_version = @quelle_version,\r\n" +
                "    geprueft_am = @geprueft_am, geprueft_von = @geprueft_von, regel_version = @regel_version\r\n" +
                "WHERE id = @id AND firma_id = @firma_id;";
            // The explicit Decimal type sends the rate as decimal instead of relying on inferred
            // parameter typing.
            cmd.Parameters.Add("@satz", System.Data.SqlDbType.Decimal).Value = zeile.Satz;
            cmd.Parameters.AddWithValue("@bis", (object?)zeile.GueltigBis ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@quelle", zeile.Quelle);
            cmd.Parameters.AddWithValue("@quelle_version", (object?)zeile.QuelleVersion ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@geprueft_am", (object?)zeile.GepruefeAm ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@geprueft_von", (object?)zeile.GepruefeVon ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@regel_version", (object?)zeile.RegelVersion ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@id", zeile.Id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await cmd.ExecuteNonQueryAsync();
        }
        return zeile.ZuRegel();
    }

    public async Task<bool> LoescheSteuersatzAsync(long id)
    {
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = $"DELETE FROM dbo.[{TblSatz}] WHERE id=@id AND firma_id=@firma_id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        // Returns true when at least one row was removed, and false for an unknown id or an id
        // belonging to another firm.
        return await cmd.ExecuteNonQueryAsync() > 0;
    }
}
