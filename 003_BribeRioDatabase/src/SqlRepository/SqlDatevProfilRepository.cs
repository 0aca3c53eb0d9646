/*
 * Reads and writes one DATEV profile row per firm in a SQL Server table, always scoped to the firm
 * id that the provider delegate returns at call time. GetByFirmaAsync maps the row to a
 * DatevProfil and replaces NULL columns with fixed defaults, or returns null when no row exists.
 * UpsertAsync sends an UPDATE-then-INSERT batch and then calls GetByFirmaAsync, so the caller gets
 * the stored values, including the server-set change timestamp.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL Repository für DATEV-Profil.
/// PK: (firma_id).
/// </summary>
public sealed class SqlDatevProfilRepository : IDatevProfilRepository
{
    /// <summary>
    /// The table name is interpolated into both SQL texts as a bracketed identifier, because
    /// identifiers cannot be passed as command parameters.
    /// </summary>
    private const string Tbl = "datev_profil";

    /// <summary>
    /// The three delegates are invoked on every call, so each operation uses a new connection and
    /// the firm and user that are current at that moment.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid?> _userIdProvider;

    public SqlDatevProfilRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider,
        Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider   = firmaIdProvider   ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider    = userIdProvider    ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    public async Task<DatevProfil?> GetByFirmaAsync()
    {
        // The connection is opened per call and disposed when the method returns.
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = $"""
            SELECT TOP 1
                id, firma_id, berater_nr, mandant_nr, wj_beginn_monat, wj_beginn_tag,
                sachkontonummernlaenge, waehrung, herkunft_kennzeichen, diktatkuerzel,
                festschreibung, datei_encoding, geaendert_am_utc, geaendert_von
            FROM dbo.[{Tbl}] WHERE firma_id=@firma_id;
            """;
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        using var r = await cmd.ExecuteReaderAsync();
        // An empty result means the firm has no profile yet, which is reported as null rather than
        // as a default object.
        if (!await r.ReadAsync()) return null;
        // NULL columns fall back to the same defaults that UpsertAsync uses for null strings; for
        // example, a NULL wj_beginn_monat reads as 1 and a NULL festschreibung reads as false.
        return new DatevProfil
        {
            Id                    = r.GetInt32(0),
            FirmaId               = r.GetInt32(1),
            BeraterNr             = r.IsDBNull(2)  ? ""    : r.GetString(2),
            MandantNr             = r.IsDBNull(3)  ? ""    : r.GetString(3),
            WjBeginnMonat         = r.IsDBNull(4)  ? (byte)1 : r.GetByte(4),
            WjBeginnTag           = r.IsDBNull(5)  ? (byte)1 : r.GetByte(5),
            Sachkontonummernlaenge= r.IsDBNull(6)  ? (byte)4 : r.GetByte(6),
            Waehrung              = r.IsDBNull(7)  ? "EUR" : r.GetString(7),
            HerkunftKennzeichen   = r.IsDBNull(8)  ? "RE"  : r.GetString(8),
            Diktatkuerzel         = r.IsDBNull(9)  ? ""    : r.GetString(9),
            Festschreibung        = !r.IsDBNull(10) && r.GetBoolean(10),
            DateiEncoding         = r.IsDBNull(11) ? "utf-8-bom" : r.GetString(11),
            GeaendertAmUtc        = r.IsDBNull(12) ? DateTime.MinValue : DateTime.SpecifyKind(r.GetDateTime(12), DateTimeKind.Utc),
            GeaendertVon          = r.IsDBNull(13) ? ""    : r.GetString(13),
        };
    }

    /// <summary>
    /// Creates or updates the current firm's profile; the Id and FirmaId on the passed object are
    /// ignored in favor of the provider's firm id.
    /// </summary>
    public async Task<DatevProfil> UpsertAsync(DatevProfil profil)
    {
        ArgumentNullException.ThrowIfNull(profil);
        var firmaId = _firmaIdProvider();
        // When no user is known, Guid.Empty is used and stored in its string form.
        var userId  = _userIdProvider() ?? Guid.Empty;

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // @@ROWCOUNT reflects the UPDATE just before it, so the INSERT runs only when no row
        // matched the firm; both statements are sent as one batch.
        cmd.CommandText = $"""
            UPDATE dbo.[{Tbl}] SET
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
                     @festschreibung, @encoding, SYSUTCDATETIME(), @geaendert_von);
            """;
        cmd.Parameters.AddWithValue("@firma_id",          firmaId);
        // Null strings are replaced before binding, because AddWithValue with a null value would
        // not bind as SQL NULL.
        cmd.Parameters.AddWithValue("@berater_nr",        profil.BeraterNr ?? "");
        cmd.Parameters.AddWithValue("@mandant_nr",        profil.MandantNr ?? "");
        cmd.Parameters.AddWithValue("@wj_monat",          profil.WjBeginnMonat);
        cmd.Parameters.AddWithValue("@wj_tag",            profil.WjBeginnTag);
        cmd.Parameters.AddWithValue("@sklen",             profil.Sachkontonummernlaenge);
        cmd.Parameters.AddWithValue("@waehrung",          profil.Waehrung ?? "EUR");
        cmd.Parameters.AddWithValue("@herkunft",          profil.HerkunftKennzeichen ?? "RE");
        cmd.Parameters.AddWithValue("@diktat",            profil.Diktatkuerzel ?? "");
        cmd.Parameters.AddWithValue("@festschreibung",    profil.Festschreibung);
        cmd.Parameters.AddWithValue("@encoding",          profil.DateiEncoding ?? "utf-8-bom");
        cmd.Parameters.AddWithValue("@geaendert_von",     userId.ToString());
        await cmd.ExecuteNonQueryAsync();
        // Re-reading returns the timestamp set by SYSUTCDATETIME() and the row's Id; the input
        // object is returned only if that read finds no row.
        return await GetByFirmaAsync() ?? profil;
    }
}
