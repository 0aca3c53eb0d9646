/*
 * Stores and reads mass-mailing data in SQL Server: mailing headers with their content snapshot,
 * the recipient rows of each mailing, an unsubscribe list, and replies found in dbo.EmailReceived.
 * Every public method except the availability check runs through MitVerbindungAsync, which reads
 * the company id once, opens a fresh connection for that call and turns SQL error 208 into
 * MassenversandNichtVerfuegbarException. Every statement filters on firma_id or writes it with
 * that id. Concurrent writers are kept apart in the WHERE clauses: the version column guards
 * edits, laeuft_bei and lebenszeichen_am form a lease for the sending worker, and recipient rows
 * change only from an expected status.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Email.Massenversand;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Server-Ablage fuer den Massenversand: Aussendungen, Empfaengerzeilen
/// und Abmeldeliste, jeweils auf die aktuelle Firma beschraenkt.
/// </summary>
public sealed class SqlEmailMassenversandRepository : IEmailMassenversandRepository
{
    /// <summary>Ungueltiger Objektname — die Tabelle gibt es im Mandanten noch nicht.</summary>
    private const int UngueltigerObjektname = 208;

    /// <summary>
    /// Empfaenger werden blockweise angelegt, nicht einzeln. 100 Zeilen je
    /// Block (9 Parameter je Zeile) liegen unter den 2.100 Parametern, die
    /// SQL Server je Abfrage zulaesst.
    /// </summary>
    private const int ZeilenJeBlock = 100;

    /// <summary>Kopf einer Aussendung ohne die grossen Blobs (Body, Anlagen, Empfaengerliste).</summary>
    private const string KopfSpalten = "id, firma_id, name, status, betreff, einstellungen_json, anzahl_empfaenger, anzahl_gesendet, anzahl_fehler, anzahl_unklar, anzahl_ausgeschlossen, anzahl_offen, version, erstellt_am, erstellt_von, user_id, geaendert_am, gestartet_am, beendet_am, laeuft_bei, lebenszeichen_am";

    /// <summary>Ganze Aussendung mit Body, Anlagen und Empfaengerliste.</summary>
    private const string GanzSpalten = "id, firma_id, name, status, betreff, einstellungen_json, anzahl_empfaenger, anzahl_gesendet, anzahl_fehler, anzahl_unklar, anzahl_ausgeschlossen, anzahl_offen, version, erstellt_am, erstellt_von, user_id, geaendert_am, gestartet_am, beendet_am, laeuft_bei, lebenszeichen_am, html, anlagen_json, empfaenger_json";

    /// <summary>
    /// Column list for recipient rows; LiesEmpfaenger looks up every one of these by name, so a
    /// column removed here makes that reader throw.
    /// </summary>
    private const string EmpfaengerSpalten = "id, aussendung_id, firma_id, kunde_id, name, adresse, adress_quelle, status, grund, fehler_text, persoenlich, reihenfolge, versuche, gesendet_am, send_log_id, message_id, geaendert_am";

    /// <summary>
    /// Column list for the unsubscribe list, used both for the SELECTs and, through Ausgabe, for
    /// the OUTPUT clause of the insert, so LiesAbmeldung can read either result.
    /// </summary>
    private const string AbmeldungSpalten = "id, firma_id, adresse, kunde_id, grund, erstellt_am, erstellt_von, user_id";

    /// <summary>
    /// Snapshot und Empfaengerliste sind nur vor dem Start beschreibbar —
    /// Aenderung, die danach noetig wird, ist ein neuer Lauf.
    /// </summary>
    private const string InhaltFrei = "anzahl_gesendet = 0 AND anzahl_unklar = 0 AND anzahl_fehler = 0 AND laeuft_bei IS NULL";

    /// <summary>
    /// Called once per operation, so each call gets its own connection, which MitVerbindungAsync
    /// and IstVerfuegbarAsync dispose when the work ends.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;

    private readonly Func<int> _firmaIdProvider;

    /// <summary>
    /// Asked on every insert of a mailing or unsubscribe entry; a null result is stored as SQL NULL
    /// in user_id.
    /// </summary>
    private readonly Func<Guid?> _userIdProvider;

    /// <summary>
    /// All three delegates are mandatory; a null one fails at construction instead of on the first
    /// database call.
    /// </summary>
    public SqlEmailMassenversandRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    /// <summary>
    /// Reports whether the three mass-mailing tables exist, so callers can check before using the
    /// other methods. It opens its own connection directly and needs no company id.
    /// </summary>
    public async Task<bool> IstVerfuegbarAsync(CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // OBJECT_ID yields NULL for a missing object, so the CASE returns 1 only when all three
        // tables are present and 0 if any one is absent.
        cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(N'dbo.email_aussendung') IS NOT NULL\r\n                                             AND OBJECT_ID(N'dbo.email_aussendung_empfaenger') IS NOT NULL\r\n                                             AND OBJECT_ID(N'dbo.email_abmeldung') IS NOT NULL THEN 1 ELSE 0 END;";
        var ergebnis = await cmd.ExecuteScalarAsync(ct);
        // Convert.ToInt32 unboxes the scalar; any value other than 1 counts as unavailable.
        return Convert.ToInt32(ergebnis) == 1;
    }

    #region Aussendung

    /// <summary>
    /// Lists all mailings of the current company, newest first; id DESC breaks ties between rows
    /// created at the same instant.
    /// </summary>
    public Task<IReadOnlyList<EmailAussendung>> LiesAussendungenAsync(CancellationToken ct = default)
    {
        return MitVerbindungAsync<IReadOnlyList<EmailAussendung>>(async (con, firma) =>
        {
            await using var cmd = con.CreateCommand();
            // Only the header columns are selected, which is why LiesAussendung is called with
            // ganz = false and leaves Html, AnlagenJson and EmpfaengerJson null.
            cmd.CommandText = $"SELECT {KopfSpalten} FROM dbo.email_aussendung WHERE firma_id = @firma ORDER BY erstellt_am DESC, id DESC;";
            cmd.Parameters.AddWithValue("@firma", firma);
            var liste = new List<EmailAussendung>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                liste.Add(LiesAussendung(r, false));
            }

            return liste;
        }, ct);
    }

    /// <summary>
    /// Loads one mailing with all content columns; returns null when the id does not exist or
    /// belongs to another company, because both filters sit in the same WHERE.
    /// </summary>
    public Task<EmailAussendung?> LiesAussendungAsync(long id, CancellationToken ct = default)
    {
        return MitVerbindungAsync((con, firma) => LiesGanzAsync(con, firma, id, ct), ct);
    }

    /// <summary>
    /// Inserts a new mailing as a draft and returns the stored row, including its generated id,
    /// version and timestamps, from the OUTPUT clause in the same round trip.
    /// </summary>
    public Task<EmailAussendung> LegeAnAsync(EmailAussendung neu, CancellationToken ct = default)
    {
        if (neu is null)
        {
            throw new ArgumentNullException(nameof(neu));
        }

        return MitVerbindungAsync(async (con, firma) =>
        {
            // One timestamp serves both erstellt_am and geaendert_am, so a freshly created mailing
            // has identical values in both.
            var jetzt = DateTime.UtcNow;
            await using var cmd = con.CreateCommand();
            // Fixed values here: status entwurf, version 1 and zero sent, error and unclear
            // counters; only the recipient, excluded and open counts come from the caller's
            // Zaehler through InhaltParameter. OUTPUT INSERTED returns the full row, blobs
            // included.
            cmd.CommandText = $"\r\nINSERT INTO dbo.email_aussendung\r\n       (firma_id, name, status, betreff, html, anlagen_json, einstellungen_json, empfaenger_json,\r\n        anzahl_empfaenger, anzahl_gesendet, anzahl_fehler, anzahl_unklar, anzahl_ausgeschlossen, anzahl_offen,\r\n        version, erstellt_am, erstellt_von, user_id, geaendert_am)\r\nOUTPUT {Ausgabe(GanzSpalten)}\r\nVALUES (@firma, @name, N'entwurf', @betreff, @html, @anlagen, @einstellungen, @empfaenger,\r\n        @anz_empf, 0, 0, 0, @anz_aus, @anz_off, 1, @jetzt, @von, @user, @jetzt);";
            cmd.Parameters.AddWithValue("@firma", firma);
            InhaltParameter(cmd, neu);
            // ErstelltVon goes through Kurz with the same 120 that sizes the parameter.
            cmd.Parameters.Add(Text("@von", MassenversandGrenzen.Kurz(neu.ErstelltVon, 120), 120));
            cmd.Parameters.AddWithValue("@user", (object?)_userIdProvider() ?? DBNull.Value);
            cmd.Parameters.Add(Zeit("@jetzt", jetzt));
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // An INSERT with OUTPUT yields one row on success, so an empty result is raised as an
            // error instead of being returned as null.
            if (!await r.ReadAsync(ct))
            {
                throw new InvalidOperationException("Die Aussendung wurde angelegt, aber die Antwort enthielt keine Zeile.");
            }

            return LiesAussendung(r, true);
        }, ct);
    }

    /// <summary>
    /// Saves edits under optimistic concurrency: the update matches only when the stored version
    /// equals stand.Version, and it raises version by one. Outcomes are Gespeichert with the
    /// written row, Veraendert with the current server row (null if the row is gone), or
    /// NichtVerfuegbar when the tables are missing. Example: the client holds version 3, another
    /// save already made it 4, so no row matches and the caller receives the version-4 row.
    /// </summary>
    public async Task<MassenversandSpeicherErgebnis> SpeichereAsync(EmailAussendung stand, CancellationToken ct = default)
    {
        if (stand is null)
        {
            throw new ArgumentNullException(nameof(stand));
        }

        try
        {
            return await MitVerbindungAsync(async (con, firma) =>
            {
                EmailAussendung? geschrieben;
                // Command and reader are scoped to this block so both are disposed before
                // LiesGanzAsync runs a second command on the same connection, which without MARS
                // allows only one open reader.
                await using (var cmd = con.CreateCommand())
                {
                    // With locked content only the name changes; otherwise the full content is
                    // written, but only while InhaltFrei holds, so a mailing that has sent, failed
                    // or been claimed rejects content changes even with a matching version. The
                    // content parameters from InhaltParameter are added in both cases.
                    cmd.CommandText = stand.InhaltGesperrt
                        ? $"\r\nUPDATE dbo.email_aussendung SET name = @name, version = version + 1, geaendert_am = @jetzt\r\nOUTPUT {Ausgabe(GanzSpalten)}\r\n WHERE firma_id = @firma AND id = @id AND version = @version;"
                        : $"\r\nUPDATE dbo.email_aussendung\r\n   SET name = @name, betreff = @betreff, html = @html, anlagen_json = @anlagen, einstellungen_json = @einstellungen,\r\n       empfaenger_json = @empfaenger, anzahl_empfaenger = @anz_empf, anzahl_ausgeschlossen = @anz_aus, anzahl_offen = @anz_off,\r\n       version = version + 1, geaendert_am = @jetzt\r\nOUTPUT {Ausgabe(GanzSpalten)}\r\n WHERE firma_id = @firma AND id = @id AND version = @version AND {InhaltFrei};";
                    cmd.Parameters.AddWithValue("@firma", firma);
                    cmd.Parameters.AddWithValue("@id", stand.Id);
                    cmd.Parameters.AddWithValue("@version", stand.Version);
                    cmd.Parameters.Add(Zeit("@jetzt", DateTime.UtcNow));
                    InhaltParameter(cmd, stand);
                    await using var r = await cmd.ExecuteReaderAsync(ct);
                    geschrieben = await r.ReadAsync(ct) ? LiesAussendung(r, true) : null;
                }

                if (geschrieben is not null)
                {
                    return new MassenversandSpeicherErgebnis(MassenversandSpeicherArt.Gespeichert, geschrieben);
                }

                // No written row can mean a stale version, content no longer free under
                // InhaltFrei, or a deleted row; the server state is returned in each case and may
                // be null.
                var serverstand = await LiesGanzAsync(con, firma, stand.Id, ct);
                return new MassenversandSpeicherErgebnis(MassenversandSpeicherArt.Veraendert, serverstand);
            }, ct);
        }
        catch (MassenversandNichtVerfuegbarException)
        {
            // Only this method turns the missing-tables case into a result value; the other public
            // methods let MassenversandNichtVerfuegbarException propagate.
            return new MassenversandSpeicherErgebnis(MassenversandSpeicherArt.NichtVerfuegbar, null);
        }
    }

    /// <summary>
    /// Deletes a mailing only while it is still a draft and nothing has been sent, failed or
    /// claimed; returns false when any condition fails or the id is unknown for this company.
    /// </summary>
    public Task<bool> LoescheEntwurfAsync(long id, CancellationToken ct = default)
    {
        return ZeilenAsync($"DELETE FROM dbo.email_aussendung\r\n WHERE firma_id = @firma AND id = @id AND status = N'entwurf' AND {InhaltFrei};", cmd => cmd.Parameters.AddWithValue("@id", id), ct);
    }

    /// <summary>
    /// Claims the sending lease for worker wer. Returns null when the claim took effect, otherwise
    /// the current owner read back; an empty string stands for a NULL owner at read time. Throws
    /// InvalidOperationException when the mailing does not exist for this company.
    /// </summary>
    public Task<string?> BeanspruchenAsync(long id, string wer, DateTime jetztUtc, TimeSpan frist, CancellationToken ct = default)
    {
        // A blank worker name is rejected because laeuft_bei = @wer is the ownership test in the
        // heartbeat and release updates.
        if (string.IsNullOrWhiteSpace(wer))
        {
            throw new ArgumentException("Wer sendet, fehlt.", nameof(wer));
        }

        return MitVerbindungAsync<string?>(async (con, firma) =>
        {
            await using (var cmd = con.CreateCommand())
            {
                // The claim succeeds if nobody holds the lease, wer already holds it, there is no
                // heartbeat, or the last heartbeat is older than jetztUtc minus frist. Example:
                // frist 5 minutes, jetztUtc 12:00, heartbeat 11:54 lies before 11:55, so the lease
                // is taken over. COALESCE keeps the first start time across re-claims; beendet_am
                // is cleared because the mailing runs again.
                cmd.CommandText = "\r\nUPDATE dbo.email_aussendung\r\n   SET laeuft_bei = @wer, lebenszeichen_am = @jetzt, status = N'laeuft',\r\n       gestartet_am = COALESCE(gestartet_am, @jetzt), beendet_am = NULL\r\n WHERE firma_id = @firma AND id = @id\r\n   AND (laeuft_bei IS NULL OR laeuft_bei = @wer OR lebenszeichen_am IS NULL OR lebenszeichen_am < @grenze);";
                cmd.Parameters.AddWithValue("@firma", firma);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.Add(Text("@wer", MassenversandGrenzen.Kurz(wer, 200), 200));
                cmd.Parameters.Add(Zeit("@jetzt", jetztUtc));
                // The cutoff is computed in .NET, so both jetztUtc and frist come from the
                // caller's clock, not the database server's.
                cmd.Parameters.Add(Zeit("@grenze", jetztUtc - frist));
                // Exactly one affected row means the claim took effect; zero means another live
                // owner or a missing row, which the read below tells apart.
                if (await cmd.ExecuteNonQueryAsync(ct) == 1)
                {
                    // Beansprucht: es gibt keinen anderen Besitzer.
                    return null;
                }
            }

            await using var lies = con.CreateCommand();
            lies.CommandText = "SELECT laeuft_bei FROM dbo.email_aussendung WHERE firma_id = @firma AND id = @id;";
            lies.Parameters.AddWithValue("@firma", firma);
            lies.Parameters.AddWithValue("@id", id);
            // ExecuteScalar yields null when no row matched and DBNull when the row exists with
            // laeuft_bei NULL.
            var besitzer = await lies.ExecuteScalarAsync(ct);
            if (besitzer is null)
            {
                throw new InvalidOperationException("Die Aussendung gibt es nicht (mehr).");
            }

            return besitzer is DBNull ? string.Empty : (string)besitzer;
        }, ct);
    }

    /// <summary>
    /// Heartbeat of the lease owner: refreshes lebenszeichen_am and writes the current counters.
    /// Returns false when wer no longer owns the mailing, for example after another worker took
    /// over a lease whose heartbeat had fallen behind the claim window.
    /// </summary>
    public Task<bool> LebenszeichenAsync(long id, string wer, DateTime jetztUtc, AussendungZaehler zaehler, CancellationToken ct = default)
    {
        return ZeilenAsync(
            "\r\nUPDATE dbo.email_aussendung\r\n   SET lebenszeichen_am = @jetzt, anzahl_empfaenger = @z_empf, anzahl_gesendet = @z_ges, anzahl_fehler = @z_feh,\r\n       anzahl_unklar = @z_unk, anzahl_ausgeschlossen = @z_aus, anzahl_offen = @z_off\r\n WHERE firma_id = @firma AND id = @id AND laeuft_bei = @wer;",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.Add(Text("@wer", MassenversandGrenzen.Kurz(wer, 200), 200));
                cmd.Parameters.Add(Zeit("@jetzt", jetztUtc));
                ZaehlerParameter(cmd, zaehler);
            }, ct);
    }

    /// <summary>
    /// Ends the lease held by wer, setting owner to NULL and writing final status, counters and end
    /// time in one statement. A null beendetAmUtc writes NULL. Returns false if wer is not the
    /// owner.
    /// </summary>
    public Task<bool> FreigebenAsync(long id, string wer, string status, AussendungZaehler zaehler, DateTime? beendetAmUtc, CancellationToken ct = default)
    {
        // The status is checked before any connection opens, so an unknown status throws
        // ArgumentOutOfRangeException without touching the database.
        PruefeStatus(status);
        return ZeilenAsync(
            "\r\nUPDATE dbo.email_aussendung\r\n   SET laeuft_bei = NULL, status = @status, beendet_am = @beendet, anzahl_empfaenger = @z_empf, anzahl_gesendet = @z_ges,\r\n       anzahl_fehler = @z_feh, anzahl_unklar = @z_unk, anzahl_ausgeschlossen = @z_aus, anzahl_offen = @z_off\r\n WHERE firma_id = @firma AND id = @id AND laeuft_bei = @wer;",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.Add(Text("@wer", MassenversandGrenzen.Kurz(wer, 200), 200));
                cmd.Parameters.Add(Text("@status", status, 20));
                cmd.Parameters.Add(ZeitOderNull("@beendet", beendetAmUtc));
                ZaehlerParameter(cmd, zaehler);
            }, ct);
    }

    /// <summary>
    /// Writes status and counters only while no worker holds the lease, so it cannot overwrite
    /// counters a running worker keeps current through LebenszeichenAsync.
    /// </summary>
    public Task<bool> SchreibeZaehlerAsync(long id, string status, AussendungZaehler zaehler, CancellationToken ct = default)
    {
        PruefeStatus(status);
        return ZeilenAsync(
            "\r\nUPDATE dbo.email_aussendung\r\n   SET status = @status, anzahl_empfaenger = @z_empf, anzahl_gesendet = @z_ges, anzahl_fehler = @z_feh,\r\n       anzahl_unklar = @z_unk, anzahl_ausgeschlossen = @z_aus, anzahl_offen = @z_off\r\n WHERE firma_id = @firma AND id = @id AND laeuft_bei IS NULL;",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.Add(Text("@status", status, 20));
                ZaehlerParameter(cmd, zaehler);
            }, ct);
    }

    #endregion

    #region Empfaenger

    /// <summary>
    /// Reads the recipient rows of one mailing in send order, with id breaking ties between equal
    /// reihenfolge values; another company's mailing yields an empty list.
    /// </summary>
    public Task<IReadOnlyList<EmailAussendungEmpfaenger>> LiesEmpfaengerAsync(long aussendungId, CancellationToken ct = default)
    {
        return MitVerbindungAsync<IReadOnlyList<EmailAussendungEmpfaenger>>(async (con, firma) =>
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $"SELECT {EmpfaengerSpalten} FROM dbo.email_aussendung_empfaenger\r\n WHERE firma_id = @firma AND aussendung_id = @aussendung ORDER BY reihenfolge, id;";
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@aussendung", aussendungId);
            var liste = new List<EmailAussendungEmpfaenger>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                liste.Add(LiesEmpfaenger(r));
            }

            return liste;
        }, ct);
    }

    /// <summary>
    /// Inserts recipient rows in blocks of ZeilenJeBlock inside one transaction. A null or empty
    /// list returns a completed task without opening a connection. Every inserted row starts with
    /// zero attempts.
    /// </summary>
    public Task FuegeEmpfaengerHinzuAsync(long aussendungId, IReadOnlyList<EmailAussendungEmpfaenger> zeilen, CancellationToken ct = default)
    {
        if (zeilen is null || zeilen.Count == 0)
        {
            return Task.CompletedTask;
        }

        return MitVerbindungAsync<object?>(async (con, firma) =>
        {
            // One timestamp for all blocks, so every row of one call gets the same geaendert_am.
            var jetzt = DateTime.UtcNow;

            // Alle Bloecke werden gemeinsam angelegt oder keiner.
            await using var tx = (SqlTransaction)await con.BeginTransactionAsync(ct);
            // Example: 250 rows give three blocks starting at 0, 100 and 200, holding 100, 100 and
            // 50 rows; parameter names restart at index 0 because each block has its own command.
            for (var start = 0; start < zeilen.Count; start += ZeilenJeBlock)
            {
                var block = zeilen.Skip(start).Take(ZeilenJeBlock).ToList();
                await using var cmd = con.CreateCommand();
                // SqlClient refuses to run a command on a connection with an open transaction
                // unless the command is enlisted in it.
                cmd.Transaction = tx;
                var werte = new StringBuilder();
                for (var i = 0; i < block.Count; i++)
                {
                    var z = block[i];
                    if (i > 0)
                    {
                        werte.Append(',');
                    }

                    // Each row contributes one VALUES tuple and nine parameters suffixed with its
                    // index, for example @k0 to @r0 for the first row of the block.
                    werte.Append($"(@k{i}, @n{i}, @a{i}, @q{i}, @s{i}, @g{i}, @f{i}, @p{i}, @r{i})");
                    // A null KundeId is sent as SQL NULL.
                    cmd.Parameters.AddWithValue($"@k{i}", (object?)z.KundeId ?? DBNull.Value);
                    cmd.Parameters.Add(Text($"@n{i}", MassenversandGrenzen.Kurz(z.Name ?? string.Empty, 300), 300));
                    cmd.Parameters.Add(Text($"@a{i}", MassenversandGrenzen.Kurz(z.Adresse, 320), 320));
                    cmd.Parameters.Add(Text($"@q{i}", MassenversandGrenzen.Kurz(z.AdressQuelle, 200), 200));
                    // PruefeZeilenStatus throws for an unknown status before the block is sent;
                    // the transaction is then disposed without commit.
                    cmd.Parameters.Add(Text($"@s{i}", PruefeZeilenStatus(z.Status), 20));
                    cmd.Parameters.Add(Text($"@g{i}", MassenversandGrenzen.Kurz(z.Grund, 40), 40));
                    cmd.Parameters.Add(Text($"@f{i}", MassenversandGrenzen.Kurz(z.FehlerText, 2000), 2000));
                    cmd.Parameters.Add(Text($"@p{i}", MassenversandGrenzen.Kurz(z.Persoenlich, 1000), 1000));
                    cmd.Parameters.AddWithValue($"@r{i}", z.Reihenfolge);
                }

                // The WHERE EXISTS lets the insert add no rows at all when the mailing is not
                // found for this company, which the row count below detects.
                cmd.CommandText = $"\r\nINSERT INTO dbo.email_aussendung_empfaenger\r\n       (aussendung_id, firma_id, kunde_id, name, adresse, adress_quelle, status, grund, fehler_text, persoenlich, reihenfolge, versuche, geaendert_am)\r\nSELECT @aussendung, @firma, v.k, v.n, v.a, v.q, v.s, v.g, v.f, v.p, v.r, 0, @jetzt\r\n  FROM (VALUES {werte}) AS v (k, n, a, q, s, g, f, p, r)\r\n WHERE EXISTS (SELECT 1 FROM dbo.email_aussendung WHERE id = @aussendung AND firma_id = @firma);";
                cmd.Parameters.AddWithValue("@aussendung", aussendungId);
                cmd.Parameters.AddWithValue("@firma", firma);
                cmd.Parameters.Add(Zeit("@jetzt", jetzt));
                // ExecuteNonQuery returns the number of inserted rows, compared below with the
                // block size.
                var angelegt = await cmd.ExecuteNonQueryAsync(ct);

                // Legt WHERE EXISTS keine Zeilen an, gibt es die Aussendung
                // fuer diese Firma nicht.
                if (angelegt != block.Count)
                {
                    // Throwing leaves the transaction uncommitted, and disposing an uncommitted
                    // SqlTransaction rolls back the blocks this call already inserted.
                    throw new InvalidOperationException("Die Aussendung gibt es für diese Firma nicht.");
                }
            }

            // Reached only when every block inserted all of its rows.
            await tx.CommitAsync(ct);
            // MitVerbindungAsync needs a result type; this null is dropped because the caller
            // receives a plain Task.
            return null;
        }, ct);
    }

    /// <summary>
    /// Updates a recipient row only if its stored status equals erwarteterStatus, so two workers
    /// cannot both move the same row out of the same state. Returns false when the status changed
    /// meanwhile, the id is unknown, or the row belongs to another company. Name, customer and
    /// order are left as they are.
    /// </summary>
    public Task<bool> AendereEmpfaengerAsync(EmailAussendungEmpfaenger zeile, string erwarteterStatus, CancellationToken ct = default)
    {
        if (zeile is null)
        {
            throw new ArgumentNullException(nameof(zeile));
        }

        // Both statuses are validated: the new one here before any connection opens, the expected
        // one while the parameters are built.
        PruefeZeilenStatus(zeile.Status);
        return ZeilenAsync(
            "\r\nUPDATE dbo.email_aussendung_empfaenger\r\n   SET status = @status, grund = @grund, fehler_text = @fehler, adresse = @adresse, adress_quelle = @quelle,\r\n       persoenlich = @persoenlich, versuche = @versuche, gesendet_am = @gesendet, send_log_id = @log, message_id = @mid,\r\n       geaendert_am = @jetzt\r\n WHERE firma_id = @firma AND id = @id AND status = @erwartet;",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@id", zeile.Id);
                cmd.Parameters.Add(Text("@status", zeile.Status, 20));
                cmd.Parameters.Add(Text("@erwartet", PruefeZeilenStatus(erwarteterStatus), 20));
                cmd.Parameters.Add(Text("@grund", MassenversandGrenzen.Kurz(zeile.Grund, 40), 40));
                cmd.Parameters.Add(Text("@fehler", MassenversandGrenzen.Kurz(zeile.FehlerText, 2000), 2000));
                cmd.Parameters.Add(Text("@adresse", MassenversandGrenzen.Kurz(zeile.Adresse, 320), 320));
                cmd.Parameters.Add(Text("@quelle", MassenversandGrenzen.Kurz(zeile.AdressQuelle, 200), 200));
                cmd.Parameters.Add(Text("@persoenlich", MassenversandGrenzen.Kurz(zeile.Persoenlich, 1000), 1000));
                cmd.Parameters.AddWithValue("@versuche", zeile.Versuche);
                // A null send time is written as NULL, not left unchanged.
                cmd.Parameters.Add(ZeitOderNull("@gesendet", zeile.GesendetAmUtc));
                cmd.Parameters.AddWithValue("@log", (object?)zeile.SendLogId ?? DBNull.Value);
                cmd.Parameters.Add(Text("@mid", MassenversandGrenzen.Kurz(zeile.MessageId, 400), 400));
                cmd.Parameters.Add(Zeit("@jetzt", DateTime.UtcNow));
            }, ct);
    }

    #endregion

    #region Abmeldungen

    /// <summary>
    /// Lists the company's unsubscribe entries newest first, with id breaking ties.
    /// </summary>
    public Task<IReadOnlyList<EmailAbmeldung>> LiesAbmeldungenAsync(CancellationToken ct = default)
    {
        return MitVerbindungAsync<IReadOnlyList<EmailAbmeldung>>(async (con, firma) =>
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $"SELECT {AbmeldungSpalten} FROM dbo.email_abmeldung WHERE firma_id = @firma ORDER BY erstellt_am DESC, id DESC;";
            cmd.Parameters.AddWithValue("@firma", firma);
            var liste = new List<EmailAbmeldung>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                liste.Add(LiesAbmeldung(r));
            }

            return liste;
        }, ct);
    }

    /// <summary>
    /// Adds an address to the unsubscribe list and returns the stored entry. If the insert fails
    /// with a duplicate-key error and the lookup finds the row, that existing entry is returned
    /// instead of an error.
    /// </summary>
    public Task<EmailAbmeldung> TrageAbmeldungEinAsync(EmailAbmeldung abmeldung, CancellationToken ct = default)
    {
        if (abmeldung is null)
        {
            throw new ArgumentNullException(nameof(abmeldung));
        }

        // The address is trimmed and lower-cased before both insert and lookup, so values
        // differing only in case or surrounding spaces are stored and matched as one.
        var adresse = (abmeldung.Adresse ?? string.Empty).Trim().ToLowerInvariant();
        // Empty after trimming or longer than 320 characters is rejected before any database work;
        // 320 also sizes the parameter.
        if (adresse.Length == 0 || adresse.Length > 320)
        {
            throw new ArgumentException("Ungültige Adresse für die Abmeldeliste.", nameof(abmeldung));
        }

        return MitVerbindungAsync(async (con, firma) =>
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $"\r\nINSERT INTO dbo.email_abmeldung (firma_id, adresse, kunde_id, grund, erstellt_am, erstellt_von, user_id)\r\nOUTPUT {Ausgabe(AbmeldungSpalten)}\r\nVALUES (@firma, @adresse, @kunde, @grund, @jetzt, @von, @user);";
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.Add(Text("@adresse", adresse, 320));
            cmd.Parameters.AddWithValue("@kunde", (object?)abmeldung.KundeId ?? DBNull.Value);
            cmd.Parameters.Add(Text("@grund", MassenversandGrenzen.Kurz(abmeldung.Grund, 200), 200));
            cmd.Parameters.Add(Zeit("@jetzt", DateTime.UtcNow));
            cmd.Parameters.Add(Text("@von", MassenversandGrenzen.Kurz(abmeldung.ErstelltVon, 120), 120));
            cmd.Parameters.AddWithValue("@user", (object?)_userIdProvider() ?? DBNull.Value);
            // The try covers only the insert, so the duplicate handling below runs on the same
            // open connection.
            try
            {
                await using var r = await cmd.ExecuteReaderAsync(ct);
                if (!await r.ReadAsync(ct))
                {
                    throw new InvalidOperationException("Die Abmeldung wurde eingetragen, aber die Antwort enthielt keine Zeile.");
                }

                return LiesAbmeldung(r);
            }
            catch (SqlException ex) when (ex.Number == 2627 || ex.Number == 2601)
            {
                // Adresse steht schon auf der Liste: den vorhandenen Eintrag zurueckgeben.
                await using var suche = con.CreateCommand();
                // SQL Server raises 2627 for unique constraints and 2601 for unique indexes; the
                // existing row is looked up with the same normalized address.
                suche.CommandText = $"SELECT {AbmeldungSpalten} FROM dbo.email_abmeldung WHERE firma_id = @firma AND adresse = @adresse;";
                suche.Parameters.AddWithValue("@firma", firma);
                suche.Parameters.Add(Text("@adresse", adresse, 320));
                await using var r = await suche.ExecuteReaderAsync(ct);
                if (!await r.ReadAsync(ct))
                {
                    // If no matching row is found after all, the original SqlException is
                    // rethrown.
                    throw;
                }

                return LiesAbmeldung(r);
            }
        }, ct);
    }

    /// <summary>
    /// Removes one unsubscribe entry; false if the id does not exist for this company.
    /// </summary>
    public Task<bool> EntferneAbmeldungAsync(long id, CancellationToken ct = default)
    {
        return ZeilenAsync("DELETE FROM dbo.email_abmeldung WHERE firma_id = @firma AND id = @id;", cmd => cmd.Parameters.AddWithValue("@id", id), ct);
    }

    #endregion

    #region Antworten

    /// <summary>
    /// Counts replies per sent message id by matching dbo.EmailReceived.in_reply_to. Ids are
    /// cleaned and deduplicated first; if none remain, an empty dictionary is returned without a
    /// database call.
    /// </summary>
    public Task<IReadOnlyDictionary<string, int>> ZaehleAntwortenAsync(IReadOnlyCollection<string> messageIds, CancellationToken ct = default)
    {
        // Example: " <x1> " becomes "x1", and a later "X1" is dropped as a duplicate because the
        // comparison ignores case.
        var ids = (messageIds ?? Array.Empty<string>()).Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m.Trim().Trim('<', '>')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (ids.Count == 0)
        {
            return Task.FromResult<IReadOnlyDictionary<string, int>>(new Dictionary<string, int>());
        }

        return MitVerbindungAsync<IReadOnlyDictionary<string, int>>(async (con, firma) =>
        {
            // Case-insensitive keys let callers look up counts regardless of the case stored in
            // in_reply_to. Ids without replies get no entry at all rather than zero.
            var ergebnis = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Bloecke zu 200 Message-IDs bleiben unter der Parametergrenze von
            // SQL Server; COUNT(DISTINCT ...) zaehlt doppelt eingegangene
            // Antworten nur einmal.
            for (var start = 0; start < ids.Count; start += 200)
            {
                var block = ids.Skip(start).Take(200).ToList();
                await using var cmd = con.CreateCommand();
                var namen = block.Select((_, i) => "@m" + i).ToList();
                // The IN list holds one named parameter per id, never the ids as text. COALESCE
                // falls back to the row id as text when a reply has no message_id, so each such
                // row still counts once.
                cmd.CommandText = "\r\nSELECT in_reply_to, COUNT(DISTINCT COALESCE(message_id, CAST(Id AS NVARCHAR(40))))\r\n  FROM dbo.EmailReceived\r\n WHERE firma_id = @firma AND in_reply_to IN (" + string.Join(", ", namen) + ")\r\n GROUP BY in_reply_to;";
                cmd.Parameters.AddWithValue("@firma", firma);
                for (var i = 0; i < block.Count; i++)
                {
                    cmd.Parameters.Add(Text(namen[i], block[i], 1000));
                }

                await using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                {
                    // A NULL group key cannot serve as a dictionary key and is skipped.
                    if (!r.IsDBNull(0))
                    {
                        ergebnis[r.GetString(0)] = r.GetInt32(1);
                    }
                }
            }

            return ergebnis;
        }, ct);
    }

    /// <summary>
    /// Collects received mails that may be unsubscribe requests: replies to the given message ids
    /// and mails whose subject contains any given word, both from ab onward. Ids and words are
    /// cleaned and deduplicated as in ZaehleAntwortenAsync; if both lists end up empty, no query
    /// runs.
    /// </summary>
    public Task<IReadOnlyList<EmpfangeneMailKurz>> LiesAbmeldeKandidatenAsync(IReadOnlyCollection<string> messageIds, IReadOnlyCollection<string> betreffWoerter, DateTime ab, CancellationToken ct = default)
    {
        var ids = (messageIds ?? Array.Empty<string>()).Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m.Trim().Trim('<', '>')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var woerter = (betreffWoerter ?? Array.Empty<string>()).Where(w => !string.IsNullOrWhiteSpace(w)).Select(w => w.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (ids.Count == 0 && woerter.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<EmpfangeneMailKurz>>(Array.Empty<EmpfangeneMailKurz>());
        }

        return MitVerbindungAsync<IReadOnlyList<EmpfangeneMailKurz>>(async (con, firma) =>
        {
            // Keyed by mail id, so a mail found both as a reply and by subject appears once.
            var gefunden = new Dictionary<long, EmpfangeneMailKurz>();
            for (var start = 0; start < ids.Count; start += 200)
            {
                var block = ids.Skip(start).Take(200).ToList();
                var namen = block.Select((_, i) => "@m" + i).ToList();
                // Ids go in blocks of 200, each block as its own query through the local
                // LiesAsync.
                await LiesAsync("in_reply_to IN (" + string.Join(", ", namen) + ")", block.Select((m, i) => Text(namen[i], m, 1000)).ToList());
            }

            if (woerter.Count > 0)
            {
                // LIKE-Platzhalter in den Suchwoertern werden maskiert, damit
                // sie woertlich gesucht werden.
                var muster = woerter.Select(w => "%" + w.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%").ToList();
                // Example: the word 50%_off becomes the pattern %50[%][_]off%. The [ is replaced
                // first, since replacing it later would escape the brackets just added for % and
                // _. All words share one query joined with OR, so they are not split into blocks.
                await LiesAsync(string.Join(" OR ", muster.Select((_, i) => "betreff LIKE @w" + i)), muster.Select((m, i) => Text("@w" + i, m, 400)).ToList());
            }

            // Results are sorted by date, then id, regardless of which query found them; mails
            // without a date carry DateTime.MinValue and come first.
            return gefunden.Values.OrderBy(m => m.Datum).ThenBy(m => m.Id).ToList();

            // Local function sharing con, firma, ab, ct and gefunden with the enclosing lambda; C#
            // allows its declaration after the return statement. Each call runs one query with the
            // given condition and parameters.
            async Task LiesAsync(string bedingung, IReadOnlyList<SqlParameter> parameter)
            {
                await using var cmd = con.CreateCommand();
                // The caller's condition is wrapped in parentheses so its ORs stay inside the AND
                // with the company and date filters.
                cmd.CommandText = "\r\nSELECT id, emailFrom, betreff, previewSnippet, datum, in_reply_to\r\n  FROM dbo.EmailReceived\r\n WHERE firma_id = @firma AND datum >= @ab AND (" + bedingung + ");";
                cmd.Parameters.AddWithValue("@firma", firma);
                // ab is bound directly as datetime2 rather than through Zeit.
                cmd.Parameters.Add(new SqlParameter("@ab", SqlDbType.DateTime2) { Value = ab });
                foreach (var p in parameter)
                {
                    cmd.Parameters.Add(p);
                }

                await using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                {
                    // Convert.ToInt64 accepts the id whether the column is int or bigint.
                    var id = Convert.ToInt64(r.GetValue(0), CultureInfo.InvariantCulture);
                    // A later hit for the same id replaces the earlier entry with the same row's
                    // data.
                    gefunden[id] = new EmpfangeneMailKurz(
                        id,
                        r.IsDBNull(1) ? string.Empty : r.GetString(1),
                        r.IsDBNull(2) ? string.Empty : r.GetString(2),
                        r.IsDBNull(3) ? string.Empty : r.GetString(3),
                        r.IsDBNull(4) ? DateTime.MinValue : r.GetDateTime(4),
                        r.IsDBNull(5) ? null : r.GetString(5));
                }
            }
        }, ct);
    }

    #endregion

    /// <summary>
    /// Reads the company id, opens a fresh connection, runs the work and disposes the connection
    /// afterwards. SQL error 208, an invalid object name, raised anywhere inside the work becomes
    /// MassenversandNichtVerfuegbarException; other errors pass through unchanged.
    /// </summary>
    private async Task<T> MitVerbindungAsync<T>(Func<SqlConnection, int, Task<T>> arbeit, CancellationToken ct)
    {
        // Read before the try, so an exception from the provider opens no connection and is not
        // subject to the 208 translation.
        var firma = _firmaIdProvider();
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            return await arbeit(con, firma);
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            throw new MassenversandNichtVerfuegbarException(ex);
        }
    }

    private Task<bool> ZeilenAsync(string sql, Action<SqlCommand> parameter, CancellationToken ct)
    {
        return MitVerbindungAsync(async (con, firma) =>
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@firma", firma);
            parameter(cmd);
            var betroffen = await cmd.ExecuteNonQueryAsync(ct);
            return betroffen == 1;
        }, ct);
    }

    /// <summary>
    /// Takes an open connection so SpeichereAsync can reuse it after its update; reads all columns
    /// including the blobs.
    /// </summary>
    private static async Task<EmailAussendung?> LiesGanzAsync(SqlConnection con, int firma, long id, CancellationToken ct)
    {
        await using var cmd = con.CreateCommand();
        cmd.CommandText = $"SELECT {GanzSpalten} FROM dbo.email_aussendung WHERE firma_id = @firma AND id = @id;";
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? LiesAussendung(r, true) : null;
    }

    /// <summary>
    /// Prefixes each column with INSERTED. for an OUTPUT clause, for example "id, name" becomes
    /// "INSERTED.id, INSERTED.name". In an UPDATE, INSERTED holds the values after the change, so
    /// SpeichereAsync gets the raised version.
    /// </summary>
    private static string Ausgabe(string spalten)
    {
        return string.Join(", ", spalten.Split(',').Select(s => "INSERTED." + s.Trim()));
    }

    /// <summary>
    /// Adds the content parameters shared by LegeAnAsync and SpeichereAsync. Html and the JSON
    /// values go as nvarchar(max) via -1, a blank settings value is stored as "{}", and a missing
    /// Zaehler gives zero counts.
    /// </summary>
    private static void InhaltParameter(SqlCommand cmd, EmailAussendung a)
    {
        cmd.Parameters.Add(Text("@name", MassenversandGrenzen.Kurz(a.Name ?? string.Empty, 200), 200));
        cmd.Parameters.Add(Text("@betreff", MassenversandGrenzen.Kurz(a.Betreff ?? string.Empty, 998), 998));
        cmd.Parameters.Add(Text("@html", a.Html ?? string.Empty, -1));
        // AnlagenJson and EmpfaengerJson may be null and then become SQL NULL through Text, while
        // a null Html becomes an empty string.
        cmd.Parameters.Add(Text("@anlagen", a.AnlagenJson, -1));
        cmd.Parameters.Add(Text("@einstellungen", string.IsNullOrWhiteSpace(a.EinstellungenJson) ? "{}" : a.EinstellungenJson!, -1));
        cmd.Parameters.Add(Text("@empfaenger", a.EmpfaengerJson, -1));
        cmd.Parameters.AddWithValue("@anz_empf", a.Zaehler?.Empfaenger ?? 0);
        cmd.Parameters.AddWithValue("@anz_aus", a.Zaehler?.Ausgeschlossen ?? 0);
        cmd.Parameters.AddWithValue("@anz_off", a.Zaehler?.Offen ?? 0);
    }

    /// <summary>
    /// A null counter set writes zeros for all six counters.
    /// </summary>
    private static void ZaehlerParameter(SqlCommand cmd, AussendungZaehler? z)
    {
        z ??= new AussendungZaehler();
        cmd.Parameters.AddWithValue("@z_empf", z.Empfaenger);
        cmd.Parameters.AddWithValue("@z_ges", z.Gesendet);
        cmd.Parameters.AddWithValue("@z_feh", z.Fehler);
        cmd.Parameters.AddWithValue("@z_unk", z.Unklar);
        cmd.Parameters.AddWithValue("@z_aus", z.Ausgeschlossen);
        cmd.Parameters.AddWithValue("@z_off", z.Offen);
    }

    /// <summary>
    /// Typed nvarchar parameter of fixed size, -1 meaning nvarchar(max); a null value becomes
    /// DBNull.
    /// </summary>
    private static SqlParameter Text(string name, string? wert, int laenge)
    {
        return new SqlParameter(name, SqlDbType.NVarChar, laenge) { Value = (object?)wert ?? DBNull.Value };
    }

    /// <summary>
    /// datetime2 with three fractional digits, i.e. millisecond precision; local times are
    /// converted to UTC first.
    /// </summary>
    private static SqlParameter Zeit(string name, DateTime utc)
    {
        return new SqlParameter(name, SqlDbType.DateTime2) { Value = AlsUtc(utc), Scale = 3 };
    }

    private static SqlParameter ZeitOderNull(string name, DateTime? utc)
    {
        return new SqlParameter(name, SqlDbType.DateTime2) { Value = utc.HasValue ? AlsUtc(utc.Value) : DBNull.Value, Scale = 3 };
    }

    /// <summary>
    /// Local values are converted; Utc and Unspecified values pass unchanged, so an Unspecified
    /// value is stored as if it were UTC.
    /// </summary>
    private static DateTime AlsUtc(DateTime wert)
    {
        return wert.Kind == DateTimeKind.Local ? wert.ToUniversalTime() : wert;
    }

    private static void PruefeStatus(string status)
    {
        if (!AussendungStatus.Alle.Contains(status))
        {
            throw new ArgumentOutOfRangeException(nameof(status), status, "Unbekannter Status.");
        }
    }

    /// <summary>
    /// Returns the validated status so callers can use it inline as a parameter value.
    /// </summary>
    private static string PruefeZeilenStatus(string status)
    {
        if (!EmpfaengerStatus.Alle.Contains(status))
        {
            throw new ArgumentOutOfRangeException(nameof(status), status, "Unbekannter Zeilenstatus.");
        }

        return status;
    }

    /// <summary>
    /// Marks stored values as UTC, matching how Zeit writes them; GetDateTime throws on NULL, so
    /// this suits only NOT NULL columns.
    /// </summary>
    private static DateTime Utc(SqlDataReader r, string spalte)
    {
        return DateTime.SpecifyKind(r.GetDateTime(r.GetOrdinal(spalte)), DateTimeKind.Utc);
    }

    private static DateTime? UtcOderNull(SqlDataReader r, string spalte)
    {
        var i = r.GetOrdinal(spalte);
        return r.IsDBNull(i) ? null : DateTime.SpecifyKind(r.GetDateTime(i), DateTimeKind.Utc);
    }

    private static string? TextOderNull(SqlDataReader r, string spalte)
    {
        var i = r.GetOrdinal(spalte);
        return r.IsDBNull(i) ? null : r.GetString(i);
    }

    private static int? ZahlOderNull(SqlDataReader r, string spalte)
    {
        var i = r.GetOrdinal(spalte);
        return r.IsDBNull(i) ? null : r.GetInt32(i);
    }

    /// <summary>
    /// ganz must match the query: with false the blob columns are not read, with true they must be
    /// in the result or GetOrdinal throws. html is read with GetString, so a full read needs it
    /// non-NULL.
    /// </summary>
    private static EmailAussendung LiesAussendung(SqlDataReader r, bool ganz)
    {
        return new EmailAussendung
        {
            Id = r.GetInt64(r.GetOrdinal("id")),
            FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
            Name = r.GetString(r.GetOrdinal("name")),
            Status = r.GetString(r.GetOrdinal("status")),
            Betreff = r.GetString(r.GetOrdinal("betreff")),
            EinstellungenJson = r.GetString(r.GetOrdinal("einstellungen_json")),
            Zaehler = new AussendungZaehler
            {
                Empfaenger = r.GetInt32(r.GetOrdinal("anzahl_empfaenger")),
                Gesendet = r.GetInt32(r.GetOrdinal("anzahl_gesendet")),
                Fehler = r.GetInt32(r.GetOrdinal("anzahl_fehler")),
                Unklar = r.GetInt32(r.GetOrdinal("anzahl_unklar")),
                Ausgeschlossen = r.GetInt32(r.GetOrdinal("anzahl_ausgeschlossen")),
                Offen = r.GetInt32(r.GetOrdinal("anzahl_offen"))
            },
            Version = r.GetInt32(r.GetOrdinal("version")),
            ErstelltAmUtc = Utc(r, "erstellt_am"),
            ErstelltVon = TextOderNull(r, "erstellt_von"),
            UserId = r.IsDBNull(r.GetOrdinal("user_id")) ? null : r.GetGuid(r.GetOrdinal("user_id")),
            GeaendertAmUtc = Utc(r, "geaendert_am"),
            GestartetAmUtc = UtcOderNull(r, "gestartet_am"),
            BeendetAmUtc = UtcOderNull(r, "beendet_am"),
            LaeuftBei = TextOderNull(r, "laeuft_bei"),
            LebenszeichenAmUtc = UtcOderNull(r, "lebenszeichen_am"),
            Html = ganz ? r.GetString(r.GetOrdinal("html")) : null,
            AnlagenJson = ganz ? TextOderNull(r, "anlagen_json") : null,
            EmpfaengerJson = ganz ? TextOderNull(r, "empfaenger_json") : null
        };
    }

    /// <summary>
    /// Maps one row of EmpfaengerSpalten; nullable columns go through the OderNull helpers, while
    /// name, status, order, attempts and geaendert_am are read as required values.
    /// </summary>
    private static EmailAussendungEmpfaenger LiesEmpfaenger(SqlDataReader r)
    {
        return new EmailAussendungEmpfaenger
        {
            Id = r.GetInt64(r.GetOrdinal("id")),
            AussendungId = r.GetInt64(r.GetOrdinal("aussendung_id")),
            FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
            KundeId = ZahlOderNull(r, "kunde_id"),
            Name = r.GetString(r.GetOrdinal("name")),
            Adresse = TextOderNull(r, "adresse"),
            AdressQuelle = TextOderNull(r, "adress_quelle"),
            Status = r.GetString(r.GetOrdinal("status")),
            Grund = TextOderNull(r, "grund"),
            FehlerText = TextOderNull(r, "fehler_text"),
            Persoenlich = TextOderNull(r, "persoenlich"),
            Reihenfolge = r.GetInt32(r.GetOrdinal("reihenfolge")),
            Versuche = r.GetInt32(r.GetOrdinal("versuche")),
            GesendetAmUtc = UtcOderNull(r, "gesendet_am"),
            SendLogId = ZahlOderNull(r, "send_log_id"),
            MessageId = TextOderNull(r, "message_id"),
            GeaendertAmUtc = Utc(r, "geaendert_am")
        };
    }

    /// <summary>
    /// Maps one row of AbmeldungSpalten, whether it came from a SELECT or from the insert's OUTPUT
    /// clause.
    /// </summary>
    private static EmailAbmeldung LiesAbmeldung(SqlDataReader r)
    {
        return new EmailAbmeldung
        {
            Id = r.GetInt64(r.GetOrdinal("id")),
            FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
            Adresse = r.GetString(r.GetOrdinal("adresse")),
            KundeId = ZahlOderNull(r, "kunde_id"),
            Grund = TextOderNull(r, "grund"),
            ErstelltAmUtc = Utc(r, "erstellt_am"),
            ErstelltVon = TextOderNull(r, "erstellt_von"),
            UserId = r.IsDBNull(r.GetOrdinal("user_id")) ? null : r.GetGuid(r.GetOrdinal("user_id"))
        };
    }
}
