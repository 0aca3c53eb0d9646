/*
 * Reads and writes per-user mention rows in the kommentar_erwaehnungen table, scoped to the
 * company and signed-in user that the provider delegates return at call time. Every public method
 * opens its own connection through OeffnenAsync, which first checks that the table exists. If it
 * is missing, the read methods return NichtEingerichtet and the write methods throw. Query results
 * are turned into objects through LiesAlleAsync and Lies. AbgleichenAsync loads a comment's
 * existing mentions, has Erwaehnungsregeln.Abgleich work out what to delete and add, and then runs
 * one command per row.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Kommentare;

namespace BribeRio.Database.SqlRepository;

/// <summary>SQL-Adapter für die Erwähnungen (siehe Schnittstelle).</summary>
/// <remarks>
/// Die Tabelle ist eine <strong>App-Tabelle</strong>: fehlt sie, liefern die Lesemethoden
/// <see cref="ErwaehnungsStand.NichtEingerichtet"/>, die Schreibmethoden werfen
/// <see cref="ErwaehnungenNichtEingerichtetException"/>.
/// „Für mich“ liest je Firma nur diese eine App-Tabelle und gleicht den noch vorhandenen
/// Kommentar gegen <c>Kommentare</c> ab.
/// </remarks>
public sealed class SqlKommentarErwaehnungenRepository : IKommentarErwaehnungenRepository
{
    /// <summary>
    /// The existence check and most statements build on this name, but the INSERT in
    /// AbgleichenAsync writes the table name out literally, so a rename must change both.
    /// </summary>
    private const string Tabelle = "kommentar_erwaehnungen";
    /// <summary>
    /// Shared by every SELECT through the alias e. Lies looks columns up by name, so the names must
    /// match those read there, while their order does not matter.
    /// </summary>
    private const string Spalten =
        "e.id, e.firma_id, e.kommentar_id, e.modul, e.objektid, e.objekt_titel, e.auszug, " +
        "e.user_id, e.von_user_id, e.created_at, e.erledigt_am";
    /// <summary>
    /// Used three ways: as the TOP limit, as the chunk size for IN lists, and as the maximum title
    /// length. Example: 450 ids are queried in chunks of 200, 200 and 50.
    /// </summary>
    private const int Block = 200;   // Parameter je IN-Liste

    /// <summary>
    /// Every call yields a new connection, which the calling method opens and disposes itself.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// The providers are called on every operation, so a change of company or user applies without
    /// creating a new instance.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid> _userIdProvider;

    /// <summary>Die Verbindungs-, Firmen- und Benutzer-Versorger des Fensterrahmens;
    /// <paramref name="userIdProvider"/> ist „ICH“ (Angemeldeter) — Zeilen sind
    /// je Benutzer getrennt.</summary>
    public SqlKommentarErwaehnungenRepository(Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider, Func<Guid> userIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    /// <summary>
    /// Returns the current user's open mentions, newest first. The EXISTS filter drops rows whose
    /// comment no longer exists.
    /// </summary>
    public async Task<ErwaehnungsStand> OffeneFuerMichAsync(int hoechstens = 50, CancellationToken ct = default)
    {
        // Erwähnungen zu gelöschten Kommentaren werden ausgeblendet.
        Guid ich = _userIdProvider();
        // Without a signed-in user, no connection is opened and no table check runs. The result
        // counts as set up but is empty.
        if (ich == Guid.Empty) return new ErwaehnungsStand { Eingerichtet = true };
        SqlConnection? con = await OeffnenAsync(ct, mussVorhandenSein: false);
        try
        {
            if (con is null) return ErwaehnungsStand.NichtEingerichtet;
            await using SqlCommand cmd = con.CreateCommand();
            // Ordering by id as a second key keeps the TOP cut stable when several rows share the
            // same created_at.
            cmd.CommandText =
                $"SELECT TOP (@n) {Spalten} FROM dbo.[{Tabelle}] e " +
                "WHERE e.firma_id = @firma AND e.user_id = @ich AND e.erledigt_am IS NULL " +
                "  AND EXISTS (SELECT 1 FROM dbo.Kommentare k WHERE k.id = e.kommentar_id) " +
                "ORDER BY e.created_at DESC, e.id DESC;";
            // Example: 0 becomes 1, and 500 becomes 200.
            cmd.Parameters.AddWithValue("@n", Math.Clamp(hoechstens, 1, Block));
            cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@ich", ich);
            return new ErwaehnungsStand { Eingerichtet = true, Zeilen = await LiesAlleAsync(cmd, ct) };
        }
        finally { if (con is not null) await con.DisposeAsync(); }
    }

    public async Task<ErwaehnungsStand> ZuKommentarenAsync(
        IReadOnlyCollection<long> kommentarIds, CancellationToken ct = default)
    {
        // A null list counts as empty. Ids of zero or less are dropped, and duplicates are removed
        // so each comment is queried only once.
        List<long> ids = (kommentarIds ?? Array.Empty<long>()).Where(i => i > 0).Distinct().ToList();
        // With nothing to look up, the database is not touched.
        if (ids.Count == 0) return new ErwaehnungsStand { Eingerichtet = true };
        SqlConnection? con = await OeffnenAsync(ct, mussVorhandenSein: false);
        try
        {
            if (con is null) return ErwaehnungsStand.NichtEingerichtet;   // die Liste soll ohne Tabelle leben
            List<KommentarErwaehnung> zeilen = [];
            foreach (long[] durchgang in ids.Chunk(Block))                // IN (@k0…) blockweise
            {
                await using SqlCommand cmd = con.CreateCommand();
                // Placeholders restart at @k0 for each chunk because each chunk gets its own
                // command. Together with @firma, that gives at most 201 parameters.
                List<string> platzhalter = durchgang.Select((_, i) => $"@k{i}").ToList();
                cmd.CommandText =
                    $"SELECT {Spalten} FROM dbo.[{Tabelle}] e " +
                    $"WHERE e.firma_id = @firma AND e.kommentar_id IN ({string.Join(",", platzhalter)}) " +
                    "ORDER BY e.id;";
                cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
                for (int i = 0; i < durchgang.Length; i++) cmd.Parameters.AddWithValue(platzhalter[i], durchgang[i]);
                // Each chunk is sorted by id, but the combined list is only ordered chunk by
                // chunk, not globally.
                zeilen.AddRange(await LiesAlleAsync(cmd, ct));
            }
            return new ErwaehnungsStand { Eingerichtet = true, Zeilen = zeilen };
        }
        finally { if (con is not null) await con.DisposeAsync(); }
    }

    /// <summary>
    /// Brings a comment's mention rows into line with the given list of users and returns how many
    /// rows were actually inserted.
    /// </summary>
    public async Task<int> AbgleichenAsync(
        long kommentarId, KommentarOrt ort, string kommentarText,
        IReadOnlyCollection<Guid> erwaehnte, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ort);
        if (kommentarId <= 0) throw new ArgumentOutOfRangeException(nameof(kommentarId));
        Guid ich = _userIdProvider();
        if (ich == Guid.Empty) throw new InvalidOperationException("Kein angemeldeter Benutzer.");
        int firma = _firmaIdProvider();
        // With mussVorhandenSein true, OeffnenAsync throws instead of returning null, which is
        // what the null-forgiving operator relies on.
        SqlConnection con = (await OeffnenAsync(ct, mussVorhandenSein: true))!;
        try
        {
            List<KommentarErwaehnung> vorhanden;
            await using (SqlCommand lies = con.CreateCommand())
            {
                lies.CommandText =
                    $"SELECT {Spalten} FROM dbo.[{Tabelle}] e " +
                    "WHERE e.firma_id = @firma AND e.kommentar_id = @k;";
                lies.Parameters.AddWithValue("@firma", firma);
                lies.Parameters.AddWithValue("@k", kommentarId);
                // Loads every mention of the comment within the company, whoever wrote it.
                vorhanden = await LiesAlleAsync(lies, ct);
            }
            // The current user is removed from the list, so no one is recorded as mentioning
            // themselves.
            ErwaehnungsAbgleich abgleich = Erwaehnungsregeln.Abgleich(vorhanden,
                (erwaehnte ?? Array.Empty<Guid>()).Where(g => g != ich));
            foreach (long entfernen in abgleich.Entfernen)
            {   // nur eigene Zeilen, offene; erledigte bleiben als Nachweis.
                await using SqlCommand lies = con.CreateCommand();
                // The conditions limit the delete to rows written by the current user and not yet
                // marked done. An id that does not meet them is left untouched.
                lies.CommandText = $"DELETE FROM dbo.[{Tabelle}] WHERE firma_id = @firma AND id = @id " +
                                   "AND von_user_id = @ich AND erledigt_am IS NULL;";
                lies.Parameters.AddWithValue("@firma", firma);
                lies.Parameters.AddWithValue("@id", entfernen);
                lies.Parameters.AddWithValue("@ich", ich);
                await lies.ExecuteNonQueryAsync(ct);
            }
            int neu = 0;
            foreach (Guid wer in abgleich.Neu)
            {
                await using SqlCommand lies = con.CreateCommand();
                // The IF NOT EXISTS guard keeps one row per comment and mentioned user. If the row
                // already exists, the statement affects 0 rows.
                lies.CommandText =
                    "\r\nIF NOT EXISTS (SELECT 1 FROM dbo.[kommentar_erwaehnungen] WHERE kommentar_id = @k AND user_id = @wer)\r\n" +
                    "INSERT INTO dbo.[kommentar_erwaehnungen] (firma_id, kommentar_id, modul, objektid, objekt_titel, auszug, user_id, von_user_id)\r\n" +
                    "VALUES (@firma, @k, @modul, @objekt, @titel, @auszug, @wer, @ich);";
                lies.Parameters.AddWithValue("@firma", firma);
                lies.Parameters.AddWithValue("@k", kommentarId);
                // Text cuts values to the column length: module 40, title 200, excerpt 300
                // characters.
                lies.Parameters.Add(Text("@modul", ort.Modul ?? "", 40));
                lies.Parameters.AddWithValue("@objekt", ort.ObjektId);
                lies.Parameters.Add(Text("@titel", Erwaehnungsregeln.Titel(ort.Titel), Block));
                lies.Parameters.Add(Text("@auszug", Erwaehnungsregeln.Auszug(kommentarText), 300));
                lies.Parameters.AddWithValue("@wer", wer);
                lies.Parameters.AddWithValue("@ich", ich);
                // SQL Server errors 2601 and 2627 signal a duplicate key. Here such a row counts
                // as not new, and the loop carries on with the next user.
                try { if (await lies.ExecuteNonQueryAsync(ct) > 0) neu++; }   // 0 = schon vorhanden
                catch (SqlException x) when (x.Number is 2601 or 2627) { }    // gleichzeitiger Lauf
            }
            return neu;
        }
        finally { await con.DisposeAsync(); }
    }

    /// <summary>
    /// Sets or clears the done timestamp, but only on a row addressed to the current user. It
    /// returns false when no one is signed in or no row matched.
    /// </summary>
    public async Task<bool> ErledigtSetzenAsync(long id, bool erledigt, CancellationToken ct = default)
    {
        Guid ich = _userIdProvider();
        if (ich == Guid.Empty) return false;
        SqlConnection con = (await OeffnenAsync(ct, mussVorhandenSein: true))!;
        try
        {
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = $"UPDATE dbo.[{Tabelle}] SET erledigt_am = @am WHERE firma_id = @firma AND id = @id " +
                              "AND user_id = @ich;";
            // Passing true stores the current UTC time. Passing false writes NULL, which reopens
            // the mention so OffeneFuerMichAsync lists it again.
            cmd.Parameters.Add(new SqlParameter("@am", SqlDbType.DateTime2) { Value = erledigt ? (object)DateTime.UtcNow : DBNull.Value });
            cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@ich", ich);
            int n = await cmd.ExecuteNonQueryAsync(ct);
            return n > 0;
        }
        finally { await con.DisposeAsync(); }
    }

    /// <summary>Öffnet EINE Verbindung <em>nach</em> Prüfung der Tabelle — ohne die Tabelle ist
    /// das Ergebnis leer (Lesen) bzw. eine Meldung fällig (Schreiben).</summary>
    private async Task<SqlConnection?> OeffnenAsync(CancellationToken ct, bool mussVorhandenSein)
    {
        // The connection is opened before the check. When it is returned, the caller owns it and
        // must dispose it.
        var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using (SqlCommand pruef = con.CreateCommand())
        {
            pruef.CommandText = "SELECT CASE WHEN OBJECT_ID(@t) IS NULL THEN 0 ELSE 1 END;";
            pruef.Parameters.AddWithValue("@t", "dbo." + Tabelle);
            // The CASE yields an int, and only a 1 means the table exists. Any other result counts
            // as missing.
            if (await pruef.ExecuteScalarAsync(ct) is int j && j == 1) return con;
        }
        // The connection is already disposed here, so callers that get null must not dispose it
        // again.
        await con.DisposeAsync();
        if (mussVorhandenSein) throw new ErwaehnungenNichtEingerichtetException(null);
        return null;
    }

    private static async Task<List<KommentarErwaehnung>> LiesAlleAsync(SqlCommand cmd, CancellationToken ct)
    {
        List<KommentarErwaehnung> zeilen = [];
        // The reader is disposed when the method returns, before the caller runs its next command
        // on the same connection.
        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) zeilen.Add(Lies(r));
        return zeilen;
    }

    private static KommentarErwaehnung Lies(SqlDataReader r)
    {
        // Turns NULL into an empty string and converts any other value with Convert.ToString.
        string S(string n) => r.IsDBNull(r.GetOrdinal(n)) ? "" : Convert.ToString(r.GetValue(r.GetOrdinal(n))) ?? "";
        // Marks the stored value as UTC without shifting it, matching the DateTime.UtcNow written
        // by ErledigtSetzenAsync.
        DateTime? Zeit(string n) => r.IsDBNull(r.GetOrdinal(n))
            ? null : DateTime.SpecifyKind(Convert.ToDateTime(r.GetValue(r.GetOrdinal(n))), DateTimeKind.Utc);
        // Turns a NULL user column into Guid.Empty.
        Guid G(string n) => r.IsDBNull(r.GetOrdinal(n)) ? Guid.Empty : r.GetGuid(r.GetOrdinal(n));
        // If created_at is NULL, ErstelltAm falls back to default(DateTime).
        return new KommentarErwaehnung
        {
            Id = Convert.ToInt64(r.GetValue(r.GetOrdinal("id"))),
            FirmaId = Convert.ToInt64(r.GetValue(r.GetOrdinal("firma_id"))),
            KommentarId = Convert.ToInt64(r.GetValue(r.GetOrdinal("kommentar_id"))),
            Modul = S("modul"),
            ObjektId = Convert.ToInt64(r.GetValue(r.GetOrdinal("objektid"))),
            ObjektTitel = S("objekt_titel"),
            Auszug = S("auszug"),
            UserId = G("user_id"),
            VonUserId = G("von_user_id"),
            ErstelltAm = Zeit("created_at") ?? default,
            ErledigtAm = Zeit("erledigt_am"),
        };
    }

    /// <summary>
    /// Builds an NVarChar parameter of fixed length and cuts longer text. Example: a 350-character
    /// excerpt with length 300 keeps its first 300 characters.
    /// </summary>
    private static SqlParameter Text(string name, string wert, int laenge) =>
        new(name, SqlDbType.NVarChar, laenge) { Value = wert.Length <= laenge ? wert : wert[..laenge] };
}
