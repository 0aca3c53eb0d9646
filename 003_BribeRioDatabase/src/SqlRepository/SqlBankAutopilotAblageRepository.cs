using System.Data;
using Microsoft.Data.SqlClient;

namespace BribeRio.Database.SqlRepository;

/// <summary>SQL-Umsetzung von <see cref="IBankAutopilotAblageRepository"/>
/// (Tabelle <c>bank_autopilot_ablage</c>, nach Firma und Benutzer gekapselt).</summary>
/// <remarks>
/// Firma und Benutzer werden je Aufruf gegen die Anmeldung geprueft
/// (<c>firmaIdProvider</c> und <c>userIdProvider</c>). Passen sie nicht, wird
/// weder gelesen noch geschrieben.
/// <see cref="SpeichernAsync"/> schreibt nur gegen den <b>ausdruecklich erwarteten</b>
/// Versionsstand (<c>UPDATE … WHERE version = @erwartet</c> bzw. das Anlegen bei 0).
/// Trifft der Stand nicht zu – eine andere Anmeldung hat inzwischen geschrieben –
/// kommt null zurueck, und der Satz bleibt <b>unveraendert</b>.
/// </remarks>
public sealed class SqlBankAutopilotAblageRepository : IBankAutopilotAblageRepository
{
    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid?> _userIdProvider;

    public SqlBankAutopilotAblageRepository(
        Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    public async Task<bool> IstBereitAsync(CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(N'dbo.bank_autopilot_ablage', N'U') IS NOT NULL THEN 1 ELSE 0 END;";
        var ergebnis = await cmd.ExecuteScalarAsync(ct);
        // This reports only whether the table exists and returns false instead of throwing when it
        // is missing. Any value other than 1 counts as not ready.
        return ergebnis != null && ergebnis != DBNull.Value && Convert.ToInt32(ergebnis) == 1;
    }

    public async Task<BankAutopilotAblageDokument?> LadenAsync(
        int firmaId, Guid benutzerId, string art, CancellationToken ct = default)
    {
        // The login check runs before a connection is opened, so a mismatch throws without any
        // database access.
        PruefeAnmeldung(firmaId, benutzerId, art);
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT inhalt, version, geaendert_am, geaendert_von
FROM dbo.bank_autopilot_ablage
WHERE firma_id = @firma AND benutzer_id = @benutzer AND art = @art;";
        Schluessel(cmd, firmaId, benutzerId, art);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct))
            return null;
        // SpecifyKind only labels the stored value as UTC and does not convert it. This matches
        // the SYSUTCDATETIME written on update.
        return new BankAutopilotAblageDokument(
            Inhalt: r.GetString(0),
            Version: r.GetInt64(1),
            GeaendertAm: DateTime.SpecifyKind(r.GetDateTime(2), DateTimeKind.Utc),
            GeaendertVon: r.IsDBNull(3) ? null : r.GetString(3));
    }

    public async Task<long?> SpeichernAsync(
        int firmaId, Guid benutzerId, string art, string inhalt,
        long erwarteteVersion, string? von, CancellationToken ct = default)
    {
        // Both checks throw before a connection exists, so a rejected call never writes anything.
        PruefeAnmeldung(firmaId, benutzerId, art);
        // Inhalt und erwartete Version werden VOR dem Schreiben geprueft.
        BankAutopilotAblageRegeln.PruefeSchreiben(inhalt, erwarteteVersion);

        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // The key and value parameters are bound before the statement is chosen, so the insert
        // path and the update path both use the same set.
        Schluessel(cmd, firmaId, benutzerId, art);
        cmd.Parameters.Add("@inhalt", SqlDbType.NVarChar, -1).Value = inhalt;
        // @von is limited to 120 characters, and a null result from Von is stored as SQL NULL.
        cmd.Parameters.Add("@von", SqlDbType.NVarChar, 120).Value = (object?)BankAutopilotAblageRegeln.Von(von) ?? DBNull.Value;

        if (erwarteteVersion == 0)
        {
            // Anlegen: nur wenn noch kein Satz fuer diese Firma, diesen Benutzer und
            // diese Art besteht. Ein bestehender Satz wird hier NIE ueberschrieben.
            // UPDLOCK/HOLDLOCK auf dem Vorhandensein des Schluessels, damit von zwei
            // gleichzeitigen Neuanlagen nur eine schreibt.
            //
            // Legt ein anderer Aufruf denselben Schluessel zwischen Pruefung und
            // INSERT an, wird die Eindeutigkeitsverletzung in "nicht geschrieben"
            // (null) uebersetzt - wie ein regulaerer Versions-Miss.
            cmd.CommandText = @"
INSERT INTO dbo.bank_autopilot_ablage (firma_id, benutzer_id, art, inhalt, version, geaendert_von)
SELECT @firma, @benutzer, @art, @inhalt, 1, @von
WHERE NOT EXISTS (SELECT 1 FROM dbo.bank_autopilot_ablage WITH (UPDLOCK, HOLDLOCK)
                  WHERE firma_id = @firma AND benutzer_id = @benutzer AND art = @art);";
            try
            {
                // The NOT EXISTS insert touches one row when it writes and none when the key
                // already exists, so the result is either version 1 or null. No other first
                // version is possible, which is why an expected version of 0 means "no record
                // yet".
                return await cmd.ExecuteNonQueryAsync(ct) == 1 ? 1L : null;
            }
            catch (SqlException ex) when (DbUniqueViolation.IstSqlNummer(ex.Number))
            {
                // Derselbe Satz wurde inzwischen anderweitig angelegt.
                return null;
            }
        }

        // Ersetzen nur gegen den erwarteten Stand - ein anderer Stand ergibt null.
        cmd.CommandText = @"
UPDATE dbo.bank_autopilot_ablage
SET inhalt = @inhalt, version = version + 1, geaendert_am = SYSUTCDATETIME(), geaendert_von = @von
OUTPUT inserted.version
WHERE firma_id = @firma AND benutzer_id = @benutzer AND art = @art AND version = @erwartet;";
        // @erwartet is added only here because the insert statement does not reference it.
        cmd.Parameters.Add("@erwartet", SqlDbType.BigInt).Value = erwarteteVersion;
        var neu = await cmd.ExecuteScalarAsync(ct);
        // OUTPUT returns no row when the version does not match, and ExecuteScalar then yields
        // null. On a match it returns the incremented value, for example expected 3 gives 4.
        return neu is null || neu == DBNull.Value ? null : Convert.ToInt64(neu);
    }

    /// <summary>
    /// Prueft, dass Firma und Benutzer des Aufrufs zur Anmeldung passen, bevor etwas
    /// gelesen oder geschrieben wird. Passt eines nicht, wird eine
    /// <see cref="UnauthorizedAccessException"/> geworfen.
    /// </summary>
    private void PruefeAnmeldung(int firmaId, Guid benutzerId, string art)
    {
        // Bei Guid.Empty entfaellt die Pruefung des Benutzers.
        BankAutopilotAblageRegeln.Pruefe(firmaId, art);
        // The providers are called on every check, so a change of login applies to the next call.
        if (_firmaIdProvider() != firmaId)
            throw new UnauthorizedAccessException("Die Ablage gehoert zu einer anderen Firma als der angemeldeten.");
        if (benutzerId != Guid.Empty && _userIdProvider() != benutzerId)
            throw new UnauthorizedAccessException("Die Ablage gehoert zu einem anderen Benutzer als dem angemeldeten.");
    }

    /// <summary>Haengt Firma, Benutzer und Art als Parameter an den Befehl.</summary>
    private static void Schluessel(SqlCommand cmd, int firmaId, Guid benutzerId, string art)
    {
        cmd.Parameters.Add("@firma", SqlDbType.Int).Value = firmaId;
        cmd.Parameters.Add("@benutzer", SqlDbType.UniqueIdentifier).Value = benutzerId;
        cmd.Parameters.Add("@art", SqlDbType.NVarChar, 64).Value = art;
    }
}
