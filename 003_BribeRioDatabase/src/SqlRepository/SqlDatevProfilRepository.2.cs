/*
 * Reads and writes the one DATEV profile row of the current firm in datev_profil; the firm id
 * comes from the injected provider on every call, not from the caller. GetByFirmaAsync maps the
 * row to DatevProfil and turns NULL columns into fixed defaults. UpsertAsync updates the row,
 * inserts it if none exists, then reads it back through GetByFirmaAsync. Each method opens and
 * disposes its own connection from the factory.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BribeRio.Database.Interfaces;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.Database.SqlRepository;

public sealed class SqlDatevProfilRepository : IDatevProfilRepository
{
    /// <summary>
    /// The table name is put into the SQL text by interpolation, because a table name cannot be
    /// passed as a SQL parameter.
    /// </summary>
    private const string Tbl = "datev_profil";

    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Its value alone selects the firm's row; UpsertAsync never sends profil.FirmaId, so the
    /// passed profile cannot redirect the write.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;
    /// <summary>
    /// May return null, in which case UpsertAsync records Guid.Empty as the editor.
    /// </summary>
    private readonly Func<Guid?> _userIdProvider;

    public SqlDatevProfilRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider,
        Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    public async Task<DatevProfil> GetByFirmaAsync()
    {
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = $@"SELECT TOP 1
    id, firma_id, berater_nr, mandant_nr, wj_beginn_monat, wj_beginn_tag,
    sachkontonummernlaenge, waehrung, herkunft_kennzeichen, diktatkuerzel,
    festschreibung, datei_encoding, geaendert_am_utc, geaendert_von
FROM dbo.[{Tbl}] WHERE firma_id=@firma_id;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        using var r = await cmd.ExecuteReaderAsync();
        // When the firm has no row the result is null, and UpsertAsync then falls back to its
        // input.
        if (!await r.ReadAsync()) return null;

        // NULL columns become the same defaults UpsertAsync sends for null strings, e.g. a NULL
        // waehrung reads as EUR, a NULL festschreibung as false, and the byte columns as 1, 1 and
        // 4; geaendert_am_utc is marked UTC because UpsertAsync fills it with SYSUTCDATETIME().
        return new DatevProfil
        {
            Id = r.GetInt32(0),
            FirmaId = r.GetInt32(1),
            BeraterNr = r.IsDBNull(2) ? "" : r.GetString(2),
            MandantNr = r.IsDBNull(3) ? "" : r.GetString(3),
            WjBeginnMonat = r.IsDBNull(4) ? (byte)1 : r.GetByte(4),
            WjBeginnTag = r.IsDBNull(5) ? (byte)1 : r.GetByte(5),
            Sachkontonummernlaenge = r.IsDBNull(6) ? (byte)4 : r.GetByte(6),
            Waehrung = r.IsDBNull(7) ? "EUR" : r.GetString(7),
            HerkunftKennzeichen = r.IsDBNull(8) ? "RE" : r.GetString(8),
            Diktatkuerzel = r.IsDBNull(9) ? "" : r.GetString(9),
            Festschreibung = !r.IsDBNull(10) && r.GetBoolean(10),
            DateiEncoding = r.IsDBNull(11) ? "utf-8-bom" : r.GetString(11),
            GeaendertAmUtc = r.IsDBNull(12) ? DateTime.MinValue : DateTime.SpecifyKind(r.GetDateTime(12), DateTimeKind.Utc),
            GeaendertVon = r.IsDBNull(13) ? "" : r.GetString(13),
        };
    }

    public async Task<DatevProfil> UpsertAsync(DatevProfil profil)
    {
        if (profil == null) throw new ArgumentNullException(nameof(profil));
        var firmaId = _firmaIdProvider();
        var userId = _userIdProvider() ?? Guid.Empty;

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // The UPDATE runs first and the INSERT only when @@ROWCOUNT is 0, so one batch covers both
        // the first save and later edits; the change time comes from the server clock.
        cmd.CommandText = $@"UPDATE dbo.[{Tbl}] SET
    berater_nr=@berater_nr, mandant_nr=@mandant_nr,
    wj_beginn_monat=@wj_monat, wj_beginn_tag=@wj_tag,
    sachkontonummernlaenge=@sklen, waehrung=@waehrung,
    herkunft_kennzeichen=@herkunft, diktatkuerzel=@diktat,
    festschreibung=@festschreibung, datei_encoding=@encoding,
    geaendert_am_utc=SYSUTCDATETIME(), geaendert_von=@geaendert_von
WHERE firma_id=@firma_id;
IF @@ROWCOUNT = 0
    INSERT INTO dbo.[{Tbl}]
        (firma_id, berater_nr, mandant_nr, wj_beginn_monat, wj_beginn_tag,
         sachkontonummernlaenge, waehrung, herkunft_kennzeichen, diktatkuerzel,
         festschreibung, datei_encoding, geaendert_am_utc, geaendert_von)
    VALUES
        (@firma_id, @berater_nr, @mandant_nr, @wj_monat, @wj_tag,
         @sklen, @waehrung, @herkunft, @diktat,
         @festschreibung, @encoding, SYSUTCDATETIME(), @geaendert_von);";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        // Null strings are replaced by the values GetByFirmaAsync reports for NULL columns, so
        // reading and writing agree.
        cmd.Parameters.AddWithValue("@berater_nr", profil.BeraterNr ?? "");
        cmd.Parameters.AddWithValue("@mandant_nr", profil.MandantNr ?? "");
        cmd.Parameters.AddWithValue("@wj_monat", profil.WjBeginnMonat);
        cmd.Parameters.AddWithValue("@wj_tag", profil.WjBeginnTag);
        cmd.Parameters.AddWithValue("@sklen", profil.Sachkontonummernlaenge);
        cmd.Parameters.AddWithValue("@waehrung", profil.Waehrung ?? "EUR");
        cmd.Parameters.AddWithValue("@herkunft", profil.HerkunftKennzeichen ?? "RE");
        cmd.Parameters.AddWithValue("@diktat", profil.Diktatkuerzel ?? "");
        cmd.Parameters.AddWithValue("@festschreibung", profil.Festschreibung);
        cmd.Parameters.AddWithValue("@encoding", profil.DateiEncoding ?? "utf-8-bom");
        cmd.Parameters.AddWithValue("@geaendert_von", userId.ToString());
        await cmd.ExecuteNonQueryAsync();
        // The re-read supplies the stored Id, FirmaId and server timestamp; if it finds no row,
        // the input object is returned unchanged.
        return await GetByFirmaAsync() ?? profil;
    }
}
