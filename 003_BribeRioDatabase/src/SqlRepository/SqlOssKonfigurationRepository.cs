/*
 * Keeps one OSS configuration row per firm and that firm's VAT rate rules in SQL Server, opening a
 * fresh connection from the factory for each operation. The firm id is read from its provider on
 * every call, and every select, update and delete filters on it. Writes also go through Ctx, which
 * needs a user id that doubles as the audit name when no user name is passed. Saving the
 * configuration loads any existing row first, then inserts it through the auto-built plan or
 * updates it by id, and finally writes the four-eyes flag with its own statement. Rate rules are
 * upserted by a four-part key and can be deleted either by id or by that same key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Tax;

namespace BribeRio.Database.SqlRepository;

public sealed class SqlOssKonfigurationRepository : IOssKonfigurationRepository
{
    /// <summary>
    /// Table names are put into the SQL text inside brackets, while all values travel as
    /// parameters.
    /// </summary>
    private const string TblKonf = "oss_konfiguration";
    private const string TblSatz = "oss_steuersaetze";
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Called anew on every operation rather than cached, so the firm in effect at call time
    /// decides which rows are read or changed.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid?> _userIdProvider;
    /// <summary>
    /// One builder instance serves both the insert plans and the column lookup for the four-eyes
    /// flag.
    /// </summary>
    private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

    public SqlOssKonfigurationRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider,
        Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    /// <summary>
    /// Builds the context for writes from the current firm and user; a null or empty user id
    /// throws, so no write proceeds without a user.
    /// </summary>
    private SqlAutoCommandBuilder.SqlRepoContext Ctx()
    {
        var uid = _userIdProvider();
        if (uid is null || uid.Value == Guid.Empty)
        {
            throw new InvalidOperationException(
                "Kein UserId im Kontext gesetzt. Nach dem Login muss Db.CurrentBenutzerFirma gesetzt sein.");
        }
        return new SqlAutoCommandBuilder.SqlRepoContext(_firmaIdProvider(), uid.Value);
    }

    public async Task<OssKonfiguration> LadeAsync()
    {
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Returns null when the firm has no row; SpeichereAsync relies on that null to choose
        // between insert and update.
        cmd.CommandText = $"SELECT TOP 1 * FROM dbo.[{TblKonf}] WHERE firma_id=@firma_id;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? SqlModelMapper.Map<OssKonfiguration>(r) : null;
    }

    // Die Konfiguration zusammen mit den zugehoerigen VatRateRules.
    public async Task<OssKonfigurationsStand> LadeStandAsync()
    {
        // The two loads use separate connections; konfiguration may be null when nothing is stored
        // yet and is handed to Entpacke as is.
        var konfiguration = await LadeAsync();
        var regeln = await LadeSteuersaetzeAsync();
        return OssKonfigurationsMapper.Entpacke(konfiguration, regeln);
    }

    public async Task<OssKonfiguration> SpeichereAsync(OssKonfigurationsStand stand, string benutzer)
    {
        if (stand is null) throw new ArgumentNullException(nameof(stand));

        // Ctx runs before any database access, so a missing user fails early; without a benutzer
        // the user id string is used as author, stamped with UTC time.
        var ctx = Ctx();
        var neu = OssKonfigurationsMapper.Packe(stand, ctx.firma_id, benutzer ?? ctx.UserId.ToString(), DateTime.UtcNow);
        // Loaded on its own connection before this one opens; the result decides insert versus
        // update and supplies the previous four-eyes value.
        var vorhanden = await LadeAsync();

        await using var con = _connectionFactory();
        await con.OpenAsync();

        if (vorhanden is null)
        {
            var plan = await _builder.BuildInsertAsync<OssKonfiguration>(con, TblKonf);
            await using (var insert = con.CreateCommand())
            {
                insert.CommandText = plan.Sql;
                plan.FillParams(insert, neu, ctx);
                // The plan's SQL is expected to yield the new id as first column; a null or DBNull
                // result leaves the id from Packe unchanged.
                var idErgebnis = await insert.ExecuteScalarAsync();
                if (idErgebnis is not null and not DBNull)
                {
                    neu.Id = Convert.ToInt64(idErgebnis);
                }
                // A new row passes false as the previous value, so the flag is only written when
                // it is switched on.
                await SetzeVierAugenPflichtAsync(con, neu.Id, ctx.firma_id, stand.VierAugenPflicht, false);
                return neu;
            }
        }

        neu.Id = vorhanden.Id; // diese eine Zeile je Firma aktualisieren, nie eine zweite anlegen
        await using var cmd = con.CreateCommand();
        cmd.CommandText = $@"UPDATE dbo.[{TblKonf}] SET
    oss_aktiv            = @aktiv,
    verfahren            = @verfahren,
    registrierungen_json = @registrierungen,
    schwellenstand_json  = @schwelle,
    niederlassungen_json = @niederlassungen,
    schema_version       = @schema_version,
    geaendert_am         = @geaendert_am,
    geaendert_von        = @geaendert_von
WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@aktiv", neu.OssAktiv);
        // A null Verfahren becomes "OssUnion"; nullable JSON values are sent as DBNull because a
        // plain null parameter value is not sent as SQL NULL.
        cmd.Parameters.AddWithValue("@verfahren", neu.Verfahren ?? "OssUnion");
        cmd.Parameters.AddWithValue("@registrierungen", neu.RegistrierungenJson ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@schwelle", neu.SchwellenstandJson ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@niederlassungen", neu.NiederlassungenJson ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@schema_version", neu.SchemaVersion);
        // DateTime2 is set explicitly because AddWithValue would infer the shorter-precision
        // DateTime type for a DateTime value.
        cmd.Parameters.Add("@geaendert_am", SqlDbType.DateTime2).Value = neu.GeaendertAm;
        cmd.Parameters.AddWithValue("@geaendert_von", neu.GeaendertVon ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@id", neu.Id);
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        await cmd.ExecuteNonQueryAsync();
        // Passing the stored flag means an unchanged value causes no extra UPDATE.
        await SetzeVierAugenPflichtAsync(con, neu.Id, ctx.firma_id, stand.VierAugenPflicht, vorhanden.VierAugenPflicht);
        return neu;
    }

    // Vier-Augen-Prinzip: die Pflicht wird nicht ueber den Auto-Spalten-Builder gespeichert, sondern mit einem eigenen UPDATE.
    // Fehlt die Spalte (Migration 281), scheitert nur das Aktivieren der Pflicht; sonst wird nichts gespeichert.
    private async Task SetzeVierAugenPflichtAsync(SqlConnection con, long id, int firmaId, bool an, bool bisher)
    {
        // Traced: column present, an=true, bisher=false writes 1; an=false, bisher=false writes
        // nothing; column missing, an=false returns silently.
        var spalten = await _builder.SpaltenAsync(con, TblKonf);
        if (!spalten.Contains("vier_augen_pflicht"))
        {
            if (an)
                throw new InvalidOperationException(
                    "Das Vier-Augen-Prinzip konnte nicht gespeichert werden: der Datenbank fehlt die Spalte " +
                    "oss_konfiguration.vier_augen_pflicht (Migration 281). Bitte BribeRio neu starten, damit die Migration laeuft.");
            return;
        }
        if (an == bisher)
            return;
        await using var cmd = con.CreateCommand();
        cmd.CommandText = $"UPDATE dbo.[{TblKonf}] SET vier_augen_pflicht = @an WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.Add("@an", SqlDbType.Bit).Value = an;
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<IReadOnlyList<VatRateRule>> LadeSteuersaetzeAsync()
    {
        var liste = new List<VatRateRule>();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Within each country and category the rule with the latest validity start comes first;
        // each row is mapped to OssSteuersatzZeile and converted back into a rule.
        cmd.CommandText = $@"SELECT * FROM dbo.[{TblSatz}] WHERE firma_id=@firma_id ORDER BY land, vat_kategorie, gueltig_ab DESC;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            liste.Add(SqlModelMapper.Map<OssSteuersatzZeile>(r).ZuRegel());
        return liste;
    }

    public async Task<VatRateRule> SpeichereSteuersatzAsync(VatRateRule regel, string benutzer)
    {
        var ctx = Ctx();
        // The row is built from the rule for the current firm, then its creator is set from
        // benutzer or the user id.
        var zeile = OssSteuersatzZeile.AusRegel(regel, ctx.firma_id);
        zeile.ErstelltVon = benutzer ?? ctx.UserId.ToString();

        await using var con = _connectionFactory();
        await con.OpenAsync();

        // Ein Steuersatz ist eindeutig nach Land, Kategorie, Satzart und Gueltigkeitsbeginn; das ist der Upsert-Schluessel.
        await using (var suche = con.CreateCommand())
        {
            suche.CommandText = @"SELECT TOP 1 id FROM dbo.[oss_steuersaetze]
WHERE firma_id=@firma_id AND land=@land AND vat_kategorie=@kat AND vat_satzart=@art AND gueltig_ab=@ab;";
            suche.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            suche.Parameters.AddWithValue("@land", zeile.Land);
            suche.Parameters.AddWithValue("@kat", zeile.VatKategorie);
            suche.Parameters.AddWithValue("@art", zeile.VatSatzart);
            // The Date type makes the comparison match on the calendar day only.
            suche.Parameters.Add("@ab", SqlDbType.Date).Value = zeile.GueltigAb;
            var gefunden = await suche.ExecuteScalarAsync();
            if (gefunden is not null and not DBNull) zeile.Id = Convert.ToInt64(gefunden);
        }

        // A zeile.Id of 0 at this point takes the insert path; any other value updates the row
        // that was found.
        if (zeile.Id == 0)
        {
            var plan = await _builder.BuildInsertAsync<OssSteuersatzZeile>(con, TblSatz);
            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, zeile, ctx);
            var idErgebnis = await cmd.ExecuteScalarAsync();
            if (idErgebnis is not null and not DBNull) zeile.Id = Convert.ToInt64(idErgebnis);
            return zeile.ZuRegel();
        }

        await using var upd = con.CreateCommand();
        // Only rate, end date, source, check and version fields change; the four key columns and
        // the creator keep their stored values.
        upd.CommandText = $@"UPDATE dbo.[{TblSatz}] SET
    satz = @satz, gueltig_bis = @bis, quelle = @quelle, quelle_version = @quelle_version,
    geprueft_am = @geprueft_am, geprueft_von = @geprueft_von, regel_version = @regel_version
WHERE id = @id AND firma_id = @firma_id;";
        upd.Parameters.Add("@satz", SqlDbType.Decimal).Value = zeile.Satz;
        // The casts to object let the null-coalescing pick DBNull for empty nullable values.
        upd.Parameters.AddWithValue("@bis", (object)zeile.GueltigBis ?? DBNull.Value);
        upd.Parameters.AddWithValue("@quelle", zeile.Quelle);
        upd.Parameters.AddWithValue("@quelle_version", zeile.QuelleVersion ?? (object)DBNull.Value);
        upd.Parameters.AddWithValue("@geprueft_am", (object)zeile.GepruefeAm ?? DBNull.Value);
        upd.Parameters.AddWithValue("@geprueft_von", zeile.GepruefeVon ?? (object)DBNull.Value);
        upd.Parameters.AddWithValue("@regel_version", zeile.RegelVersion ?? (object)DBNull.Value);
        upd.Parameters.AddWithValue("@id", zeile.Id);
        upd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        await upd.ExecuteNonQueryAsync();
        return zeile.ZuRegel();
    }

    public async Task<bool> LoescheSteuersatzAsync(long id)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = $"DELETE FROM dbo.[{TblSatz}] WHERE id=@id AND firma_id=@firma_id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        // True when at least one row was deleted; an id belonging to another firm matches nothing
        // and yields false.
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    public async Task<bool> EntferneSteuersatzAsync(VatRateRule regel)
    {
        if (regel is null) throw new ArgumentNullException(nameof(regel));

        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = $@"DELETE FROM dbo.[{TblSatz}]
WHERE firma_id=@firma_id AND land=@land AND vat_kategorie=@kat AND vat_satzart=@art AND gueltig_ab=@ab;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        // The key is taken straight from the rule: country upper-cased with null as empty string,
        // the enums by name and only the date part of EffectiveFrom.
        cmd.Parameters.AddWithValue("@land", (regel.Country ?? string.Empty).ToUpperInvariant());
        cmd.Parameters.AddWithValue("@kat", regel.VatCategory.ToString());
        cmd.Parameters.AddWithValue("@art", regel.RateType.ToString());
        cmd.Parameters.Add("@ab", SqlDbType.Date).Value = regel.EffectiveFrom.Date;
        return await cmd.ExecuteNonQueryAsync() > 0;
    }
}
