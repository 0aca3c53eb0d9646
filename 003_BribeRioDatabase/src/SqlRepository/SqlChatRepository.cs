/*
 * Stores and reads one-to-one chat messages and their attachments in SQL Server, always limited to
 * the current company and user, which the provider delegates deliver afresh on each call. Every
 * public method first checks the user id, then opens a connection through OeffnenAsync, which also
 * confirms that both chat tables exist. Reads pass the command to LiesAlleAsync, which maps each
 * row with Lies into a ChatStand; when the tables are missing, reads return
 * ChatStand.NichtEingerichtet, 0 or null, while sending and deleting throw
 * ChatNichtEingerichtetException. SendenAsync checks that the recipient is an active member of the
 * company, then writes the message and any attachment in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.TeamChat;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Chat-Nachrichten eines eigenen SQL Server (Tabellen chat_nachrichten, chat_anhaenge).
/// Jede Zeile hat die FirmaId; lesen, zählen und löschen greifen nur auf die Zeilen der eigenen
/// Firma, ein Anhang nur auf Zeilen, an denen der angemeldete Benutzer als Absender oder
/// Empfänger steht. Sätze einer anderen Firma sind hier nicht erreichbar, auch nicht über
/// geratene IDs.
/// </summary>
public sealed class SqlChatRepository : IChatRepository
{
    /// <summary>
    /// Table name used both in the SELECT statements and in the existence check in OeffnenAsync.
    /// </summary>
    private const string Tabelle = "chat_nachrichten";
    /// <summary>
    /// Every query that uses this list must alias chat_nachrichten as n. Lies looks each column up
    /// by name, so the order here does not matter, but each name must stay present.
    /// </summary>
    private const string Spalten =
        "n.id, n.firma_id, n.von_user_id, n.an_user_id, n.[text], " +
        "n.verweis_modul, n.verweis_id, n.verweis_titel, n.anhang_name, n.anhang_groesse, " +
        "n.created_at, n.gelesen_am";

    /// <summary>
    /// Called once per connection; the caller owns what it returns, and each method disposes it
    /// through await using.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// The company id is read on every call rather than stored in the constructor, so each query is
    /// filtered by whichever company is current at that moment.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;
    /// <summary>
    /// Guid.Empty counts as "no user": the methods return an empty or negative result without
    /// opening a connection.
    /// </summary>
    private readonly Func<Guid> _userIdProvider;

    /// <summary>
    /// All three delegates are required; a null throws at construction, not at the first query.
    /// </summary>
    public SqlChatRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider,
                             Func<Guid> userIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    // ---------- Abfragen ------------------------------------------------------

    public async Task<ChatStand> UnterhaltungAsync(Guid mit, int hoechstens = 100, CancellationToken ct = default)
    {
        // Reads the user id before any database work, so the guard below can answer without a
        // connection.
        var ich = _userIdProvider();
        // A conversation with an empty id or with oneself has no rows, so an empty result marked
        // as set up is returned directly.
        if (ich == Guid.Empty || mit == Guid.Empty || mit == ich) return new ChatStand { Eingerichtet = true };

        // Passing false means missing tables yield null instead of an exception.
        await using var con = await OeffnenAsync(ct, false);
        if (con is null) return ChatStand.NichtEingerichtet;
        {
            var cmd = con.CreateCommand();
            try
            {
                // Matches both directions of the pair, so messages sent by either side are
                // returned together, newest first by id.
                cmd.CommandText = "\r\nSELECT TOP (@n) " + Spalten + " FROM dbo.[" + Tabelle + "] n\r\n" +
                    "WHERE n.firma_id = @firma\r\n" +
                    "  AND ((n.von_user_id = @ich AND n.an_user_id = @mit) OR (n.von_user_id = @mit AND n.an_user_id = @ich))\r\n" +
                    "ORDER BY n.id DESC;";
                // The limit is kept between 1 and 500: for example 0 becomes 1, 2000 becomes 500
                // and 100 stays 100.
                cmd.Parameters.AddWithValue("@n", Math.Clamp(hoechstens, 1, 500));
                cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@ich", ich);
                cmd.Parameters.AddWithValue("@mit", mit);
                return new ChatStand { Eingerichtet = true, Zeilen = await LiesAlleAsync(cmd, ct) };
            }
            finally { await cmd.DisposeAsync(); }
        }
    }

    /// <summary>
    /// Returns the latest messages the user sent or received, across all conversation partners, as
    /// one list ordered newest first.
    /// </summary>
    public async Task<ChatStand> ZuletztAsync(int hoechstens = 300, CancellationToken ct = default)
    {
        var ich = _userIdProvider();
        if (ich == Guid.Empty) return new ChatStand { Eingerichtet = true };

        await using var con = await OeffnenAsync(ct, false);
        if (con is null) return ChatStand.NichtEingerichtet;
        {
            var cmd = con.CreateCommand();
            try
            {
                cmd.CommandText = "\r\nSELECT TOP (@n) " + Spalten + " FROM dbo.[" + Tabelle + "] n\r\n" +
                    "WHERE n.firma_id = @firma AND (n.von_user_id = @ich OR n.an_user_id = @ich)\r\n" +
                    "ORDER BY n.id DESC;";
                // The limit here is kept between 1 and 1000, so the default of 300 passes
                // unchanged.
                cmd.Parameters.AddWithValue("@n", Math.Clamp(hoechstens, 1, 1000));
                cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@ich", ich);
                return new ChatStand { Eingerichtet = true, Zeilen = await LiesAlleAsync(cmd, ct) };
            }
            finally { await cmd.DisposeAsync(); }
        }
    }

    /// <summary>
    /// Returns only messages addressed to the user whose gelesen_am is still NULL; GelesenAsync is
    /// what fills that column.
    /// </summary>
    public async Task<ChatStand> UngelesenAsync(int hoechstens = 500, CancellationToken ct = default)
    {
        var ich = _userIdProvider();
        if (ich == Guid.Empty) return new ChatStand { Eingerichtet = true };

        await using var con = await OeffnenAsync(ct, false);
        if (con is null) return ChatStand.NichtEingerichtet;
        {
            var cmd = con.CreateCommand();
            try
            {
                cmd.CommandText = "\r\nSELECT TOP (@n) " + Spalten + " FROM dbo.[" + Tabelle + "] n\r\n" +
                    "WHERE n.firma_id = @firma AND n.an_user_id = @ich AND n.gelesen_am IS NULL\r\n" +
                    "ORDER BY n.id DESC;";
                cmd.Parameters.AddWithValue("@n", Math.Clamp(hoechstens, 1, 1000));
                cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@ich", ich);
                return new ChatStand { Eingerichtet = true, Zeilen = await LiesAlleAsync(cmd, ct) };
            }
            finally { await cmd.DisposeAsync(); }
        }
    }

    // ---------- 4.3 Befehle ---------------------------------------------------

    public async Task<ChatNachricht> SendenAsync(Guid an, string? text, ChatVerweis? verweis,
                                                 ChatAnhangDaten? anhang, CancellationToken ct = default)
    {
        var ich = _userIdProvider();
        // From here on the recipient, text, reference and attachment are taken from auftrag, not
        // from the raw parameters.
        var auftrag = ChatAuftrag.Aus(ich, an, text, verweis, anhang);
        var firma = _firmaIdProvider();

        // With mussVorhandenSein set, missing tables throw instead of returning null, which is why
        // con is used with ! below.
        await using var con = await OeffnenAsync(ct, mussVorhandenSein: true);
        {
            // Der Empfänger muss ein aktives Mitglied dieser Firma sein. Einen Satz an eine
            // schlichte GUID zu senden, die unter einer anderen Firma gilt, ist Mandanten-
            // übergreifende Postfahrt und bleibt unmöglich.
            {
                // The membership check runs on the connection before the transaction begins, as a
                // separate query.
                var pruef = con!.CreateCommand();
                try
                {
                    pruef.CommandText = "SELECT COUNT(*) FROM dbo.[Firmen_Benutzer] " +
                        "WHERE [firma_id] = @firma AND [user_id] = @an AND ISNULL([aktiv], 0) = 1;";
                    pruef.Parameters.AddWithValue("@firma", firma);
                    pruef.Parameters.AddWithValue("@an", auftrag.An);
                    // A count of 0 throws before anything is inserted, so no message row is
                    // written for an unknown or inactive recipient.
                    if (Convert.ToInt32(await pruef.ExecuteScalarAsync(ct)) == 0)
                        throw new InvalidOperationException("Der Empfänger ist kein aktives Mitglied dieser Firma.");
                }
                finally { await pruef.DisposeAsync(); }
            }

            // Nachricht und Anhang gehören zusammen: ein Anhang ohne Nachricht gibt es nicht,
            // ebensowenig wie eine Nachricht ohne den Anhang, den sie ankündigt.
            await using var transaktion = await con!.BeginTransactionAsync(ct);
            {
                {
                    {
                        {
                            // Both values come from the OUTPUT clause and end up in the returned
                            // message.
                            long id;
                            DateTime erstelltAm;

                            var cmd = con!.CreateCommand();
                            try
                            {
                                // BeginTransactionAsync returns a DbTransaction;
                                // SqlCommand.Transaction needs the SqlTransaction, and SqlClient
                                // rejects a command that does not join the pending local
                                // transaction of its connection.
                                cmd.Transaction = (SqlTransaction)transaktion;
                                // OUTPUT returns the id and created_at that the server generated,
                                // so the caller gets the stored values without a second query.
                                cmd.CommandText = "\r\nINSERT INTO dbo.[chat_nachrichten] (firma_id, von_user_id, an_user_id, [text], " +
                                    "verweis_modul, verweis_id, verweis_titel, anhang_name, anhang_groesse)\r\n" +
                                    "OUTPUT INSERTED.id, INSERTED.created_at\r\n" +
                                    "VALUES (@firma, @ich, @an, @text, @vmodul, @vid, @vtitel, @aname, @agroesse);";
                                cmd.Parameters.AddWithValue("@firma", firma);
                                cmd.Parameters.AddWithValue("@ich", ich);
                                cmd.Parameters.AddWithValue("@an", auftrag.An);
                                // The text is cut to 4000 characters by the Text helper; a
                                // 5000-character text is stored and returned as its first 4000.
                                cmd.Parameters.Add(Text("@text", auftrag.Text, 4000));
                                cmd.Parameters.Add(new SqlParameter("@vmodul", SqlDbType.NVarChar, 40) { Value = (object?)auftrag.Verweis?.Modul ?? DBNull.Value });
                                cmd.Parameters.Add(new SqlParameter("@vid", SqlDbType.BigInt) { Value = (object?)auftrag.Verweis?.Id ?? DBNull.Value });
                                cmd.Parameters.Add(new SqlParameter("@vtitel", SqlDbType.NVarChar, 200) { Value = (object?)auftrag.Verweis?.Titel ?? DBNull.Value });
                                cmd.Parameters.Add(new SqlParameter("@aname", SqlDbType.NVarChar, 260) { Value = (object?)auftrag.AnhangName ?? DBNull.Value });
                                // The size column holds the byte length of the attachment data,
                                // e.g. 2048 for a 2048-byte array, or NULL when there is none.
                                cmd.Parameters.Add(new SqlParameter("@agroesse", SqlDbType.BigInt) { Value = auftrag.AnhangDaten is null ? DBNull.Value : (object)(long)auftrag.AnhangDaten.Length });

                                // The reader is closed at the end of this block, before the
                                // attachment insert runs on the same connection.
                                await using var r = await cmd.ExecuteReaderAsync(ct);
                                {
                                    if (!await r.ReadAsync(ct)) throw new InvalidOperationException("Nachricht nicht gespeichert.");
                                    id = Convert.ToInt64(r.GetValue(0));
                                    // SpecifyKind only marks the value as UTC; it does not shift
                                    // the time.
                                    erstelltAm = DateTime.SpecifyKind(Convert.ToDateTime(r.GetValue(1)), DateTimeKind.Utc);
                                }
                            }
                            finally { await cmd.DisposeAsync(); }

                            // An attachment row is written only when data is present, inside the
                            // same transaction as the message.
                            if (auftrag.AnhangDaten is not null)
                            {
                                var anhangCmd = con!.CreateCommand();
                                try
                                {
                                    anhangCmd.Transaction = (SqlTransaction)transaktion;
                                    anhangCmd.CommandText = "INSERT INTO dbo.[chat_anhaenge] (nachricht_id, firma_id, daten) VALUES (@id, @firma, @daten);";
                                    anhangCmd.Parameters.AddWithValue("@id", (int)id);
                                    anhangCmd.Parameters.AddWithValue("@firma", firma);
                                    anhangCmd.Parameters.Add(new SqlParameter("@daten", SqlDbType.VarBinary, -1) { Value = auftrag.AnhangDaten });
                                    await anhangCmd.ExecuteNonQueryAsync(ct);
                                }
                                finally { await anhangCmd.DisposeAsync(); }
                            }

                            // Commit comes after both inserts; if either throws first, the
                            // transaction is disposed without a commit and both rows roll back.
                            await transaktion.CommitAsync(ct);

                            // The result is assembled from the local values and the OUTPUT values
                            // instead of being read back; GelesenAm stays unset.
                            return new ChatNachricht
                            {
                                Id = id,
                                FirmaId = firma,
                                VonUserId = ich,
                                AnUserId = auftrag.An,
                                Text = auftrag.Text,
                                VerweisModul = auftrag.Verweis?.Modul,
                                VerweisId = auftrag.Verweis?.Id,
                                VerweisTitel = auftrag.Verweis?.Titel,
                                AnhangName = auftrag.AnhangName,
                                AnhangGroesse = auftrag.AnhangDaten?.Length,
                                ErstelltAm = erstelltAm,
                            };
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Marks every unread message from von to the current user as read and returns how many rows
    /// changed; a repeated call returns 0 because read rows no longer match.
    /// </summary>
    public async Task<int> GelesenAsync(Guid von, CancellationToken ct = default)
    {
        var ich = _userIdProvider();
        if (ich == Guid.Empty || von == Guid.Empty) return 0;

        await using var con = await OeffnenAsync(ct, false);
        // Missing tables count as nothing to mark, so 0 is returned.
        if (con is null) return 0;
        {
            var cmd = con!.CreateCommand();
            try
            {
                cmd.CommandText =
                    "UPDATE dbo.[chat_nachrichten] SET gelesen_am = SYSUTCDATETIME() " +
                    "WHERE firma_id = @firma AND an_user_id = @ich AND von_user_id = @von AND gelesen_am IS NULL;";
                cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@ich", ich);
                cmd.Parameters.AddWithValue("@von", von);
                return await cmd.ExecuteNonQueryAsync(ct);
            }
            finally { await cmd.DisposeAsync(); }
        }
    }

    /// <summary>
    /// Returns the attachment bytes only to the sender or recipient of the message in the current
    /// company.
    /// </summary>
    public async Task<byte[]?> AnhangAsync(long nachrichtId, CancellationToken ct = default)
    {
        var ich = _userIdProvider();
        // Ids outside 1 to int.MaxValue return null without a query; for example 3000000000 never
        // reaches the int cast below.
        if (ich == Guid.Empty || nachrichtId is <= 0 or > int.MaxValue) return null;

        await using var con = await OeffnenAsync(ct, false);
        if (con is null) return null;
        {
            var cmd = con!.CreateCommand();
            try
            {
                // Der Anhang ist nur für Absender und Empfänger erreichbar, nicht für die
                // gesamte Firma.
                cmd.CommandText = "\r\nSELECT a.daten FROM dbo.[chat_anhaenge] a\r\n" +
                    "JOIN dbo.[chat_nachrichten] n ON n.id = a.nachricht_id AND n.firma_id = a.firma_id\r\n" +
                    "WHERE a.nachricht_id = @id AND n.firma_id = @firma AND (n.von_user_id = @ich OR n.an_user_id = @ich);";
                // The guard above keeps this cast within range.
                cmd.Parameters.AddWithValue("@id", (int)nachrichtId);
                cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@ich", ich);

                // ExecuteScalar gives null when no row matches and DBNull for a NULL column; the
                // as cast turns both into null, so null covers not found, not permitted and no
                // attachment alike.
                var wert = await cmd.ExecuteScalarAsync(ct);
                return wert as byte[];
            }
            finally { await cmd.DisposeAsync(); }
        }
    }

    /// <summary>
    /// Deletes a message only when the current user sent it; true means exactly that a row was
    /// removed.
    /// </summary>
    public async Task<bool> LoeschenAsync(long nachrichtId, CancellationToken ct = default)
    {
        var ich = _userIdProvider();
        // Same id range guard as AnhangAsync, returning false instead of null.
        if (ich == Guid.Empty || nachrichtId is <= 0 or > int.MaxValue) return false;

        // Unlike the reads, a delete without the tables throws ChatNichtEingerichtetException.
        await using var con = await OeffnenAsync(ct, mussVorhandenSein: true);
        {
            var cmd = con!.CreateCommand();
            try
            {
                // Nur der Absender und nur in der eigenen Firma; der Anhang folgt über ON DELETE CASCADE.
                cmd.CommandText = "DELETE FROM dbo.[chat_nachrichten] WHERE firma_id = @firma AND id = @id AND von_user_id = @ich;";
                cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@id", (int)nachrichtId);
                cmd.Parameters.AddWithValue("@ich", ich);
                // A message of another sender or another company matches no row, so n is 0 and the
                // result is false.
                var n = await cmd.ExecuteNonQueryAsync(ct);
                return n > 0;
            }
            finally { await cmd.DisposeAsync(); }
        }
    }

    // ---------- Verbindung ----------------------------------------------------

    /// <summary>
    /// Öffnet die Verbindung und prüft, ob beide Chat-Tabellen vorhanden sind. Fehlt eine,
    /// wird die Verbindung wieder geschlossen; mit <paramref name="mussVorhandenSein"/> folgt
    /// eine <see cref="ChatNichtEingerichtetException"/>, sonst endet der Aufruf mit null.
    /// </summary>
    private async Task<SqlConnection?> OeffnenAsync(CancellationToken ct, bool mussVorhandenSein)
    {
        // The connection is opened before the check, since the existence query needs it.
        var con = _connectionFactory();
        await con.OpenAsync(ct);

        var pruef = con.CreateCommand();
        try
        {
            // OBJECT_ID returns NULL for a name that does not exist; the CASE yields an int 1 only
            // when both tables are found.
            pruef.CommandText = "SELECT CASE WHEN OBJECT_ID(@t) IS NULL OR OBJECT_ID(@a) IS NULL THEN 0 ELSE 1 END;";
            pruef.Parameters.AddWithValue("@t", "dbo." + Tabelle);
            pruef.Parameters.AddWithValue("@a", "dbo.chat_anhaenge");
            var quer = await pruef.ExecuteScalarAsync(ct);
            // Only this path hands back the open connection; every other outcome falls through to
            // the dispose below.
            if (quer is int vorhanden && vorhanden == 1) return con;
        }
        finally { await pruef.DisposeAsync(); }
        // The connection is closed before the caller learns that the tables are missing.
        await con.DisposeAsync();

        if (mussVorhandenSein) throw new ChatNichtEingerichtetException();
        return null;
    }

    // ---------- Lesen ---------------------------------------------------------

    private static async Task<List<ChatNachricht>> LiesAlleAsync(SqlCommand cmd, CancellationToken ct)
    {
        // Rows are added in the order the query returns them, so the ORDER BY of the caller
        // decides the list order.
        var zeilen = new List<ChatNachricht>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) zeilen.Add(Lies(r));
        return zeilen;
    }

    /// <summary>
    /// Maps one row by column name. A NULL text becomes an empty string, and a NULL created_at
    /// becomes default(DateTime).
    /// </summary>
    private static ChatNachricht Lies(SqlDataReader r) => new()
    {
        Id = Convert.ToInt64(r.GetValue(r.GetOrdinal("id"))),
        FirmaId = Convert.ToInt64(r.GetValue(r.GetOrdinal("firma_id"))),
        VonUserId = LiesGuid(r, "von_user_id"),
        AnUserId = LiesGuid(r, "an_user_id"),
        Text = Text(r, "text") ?? "",
        VerweisModul = Text(r, "verweis_modul"),
        VerweisId = Lue<long>(r, "verweis_id"),
        VerweisTitel = Text(r, "verweis_titel"),
        AnhangName = Text(r, "anhang_name"),
        AnhangGroesse = Lue<long>(r, "anhang_groesse"),
        ErstelltAm = Zeit(r, "created_at") ?? default,
        GelesenAm = Zeit(r, "gelesen_am"),
    };

    /// <summary>Ein Parameter begrenzt auf die Länge der Tabellenspalte; überlange Eingaben werden gekürzt.</summary>
    private static SqlParameter Text(string name, string wert, int laenge) => new(name, SqlDbType.NVarChar, laenge)
    {
        Value = wert.Length <= laenge ? wert : wert[..laenge],
    };

    /// <summary>
    /// Reading counterpart of the Text parameter helper: NULL gives null, any other value is turned
    /// into a string.
    /// </summary>
    private static string? Text(SqlDataReader r, string spalte) =>
        r.IsDBNull(r.GetOrdinal(spalte)) ? null : Convert.ToString(r.GetValue(r.GetOrdinal(spalte)));

    /// <summary>
    /// NULL gives null, any other value is converted to long.
    /// </summary>
    private static long? Lue<T>(SqlDataReader r, string spalte) =>
        r.IsDBNull(r.GetOrdinal(spalte)) ? null : Convert.ToInt64(r.GetValue(r.GetOrdinal(spalte)));

    /// <summary>
    /// NULL gives null; any other value is marked as UTC in the same way as created_at in
    /// SendenAsync.
    /// </summary>
    private static DateTime? Zeit(SqlDataReader r, string spalte) =>
        r.IsDBNull(r.GetOrdinal(spalte)) ? null : DateTime.SpecifyKind(Convert.ToDateTime(r.GetValue(r.GetOrdinal(spalte))), DateTimeKind.Utc);

    /// <summary>Liest eine Guid-Spalte; NULL ergibt Guid.Empty.</summary>
    private static Guid LiesGuid(SqlDataReader r, string spalte) =>
        r.IsDBNull(r.GetOrdinal(spalte)) ? System.Guid.Empty : r.GetGuid(r.GetOrdinal(spalte));

}
