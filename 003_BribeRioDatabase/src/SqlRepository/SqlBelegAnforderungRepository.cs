/*
 * Stores the payment-receipt requests in the SQL Server table beleg_anforderungen, each tied to a
 * transaction id, and moves them through their life: insert, mark as sent, schedule, claim and
 * release a follow-up reminder, record a reply, close, and purge unsent rows older than a cutoff.
 * Every statement is limited to the tenant id the firma provider returns at call time. The user
 * provider supplies the author, which is stored as NULL when it is Guid.Empty. Reads go through
 * LadenAsync and writes through AendernAsync, and both open their connection via OeffnenAsync,
 * which first checks that the table exists; when it is missing, reads give back null or an empty
 * result and writes throw. Two further queries read other tables: incoming mails that may be
 * replies, and which transactions are still unreconciled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Beleg;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// MSSQL-Ablage der BelegAnforderung.
/// </summary>
public sealed class SqlBelegAnforderungRepository : IBelegAnforderungRepository
{
    /// <summary>
    /// Used only by the SELECT in LadenAsync and by the existence check; the INSERT, UPDATE and
    /// DELETE statements spell the table name out literally, so a rename has to touch them as well.
    /// </summary>
    private const string Tabelle = "beleg_anforderungen";
    /// <summary>
    /// Column list for LadenAsync. Lies finds each column by name through GetOrdinal, so every
    /// column Lies reads must appear here, or reading throws IndexOutOfRangeException.
    /// </summary>
    private const string Spalten = "id, firma_id, umsatz_id, entwurf_schluessel, konto_id, empfaenger, empfaenger_name, lieferant_id, betreff, sprache, message_id, gesendet_am, gesendet_von, zahlung_datum, zahlung_betrag, zahlung_zweck, gegenname, nachfassen_tage, nachfassen_am, nachgefasst_am, nachfass_message_id, nachfass_versuche, nachfass_fehler, signatur_html, beantwortet_am, antwort_email_id, antwort_von, antwort_betreff, erledigt_am, erledigt_grund, erstellt_am, erstellt_von";
    /// <summary>
    /// Largest number of ids placed in one IN list, which keeps each command well under SQL
    /// Server's limit of 2100 parameters; for example, 450 ids run as three commands of 200, 200
    /// and 50.
    /// </summary>
    private const int Block = 200;

    /// <summary>
    /// Called once per operation; each method creates its own connection and disposes it before
    /// returning.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Read on every call rather than once in the constructor, so each statement uses the tenant
    /// that is current at that moment.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid> _userIdProvider;

    public SqlBelegAnforderungRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid> userIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    public async Task<BelegAnforderungStand> GesendeteSeitAsync(DateTime ab, CancellationToken ct = default)
    {
        var zeilen = await LadenAsync("gesendet_am IS NOT NULL AND gesendet_am >= @ab", "gesendet_am DESC, id DESC",
            cmd => cmd.Parameters.Add(new SqlParameter("@ab", SqlDbType.DateTime2) { Value = Utc(ab) }), ct);

        // A null list means the table does not exist, which is reported as NichtEingerichtet; an
        // existing but empty table gives Eingerichtet with no rows.
        return zeilen is null
            ? BelegAnforderungStand.NichtEingerichtet
            : new BelegAnforderungStand { Eingerichtet = true, Zeilen = zeilen };
    }

    public async Task<BelegAnforderung?> ZumEntwurfAsync(string entwurfSchluessel, CancellationToken ct = default)
    {
        // A blank key returns null without opening a connection.
        if (string.IsNullOrWhiteSpace(entwurfSchluessel)) return null;

        // The key is trimmed and cut to 64 characters. If several rows share it, the ordering by
        // id DESC makes FirstOrDefault return the newest one.
        var zeilen = await LadenAsync("entwurf_schluessel = @k", "id DESC",
            cmd => cmd.Parameters.Add(Text("@k", entwurfSchluessel.Trim(), 64)), ct);
        return zeilen?.FirstOrDefault();
    }

    public async Task<long> AnlegenAsync(BelegAnforderung neu, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(neu);
        var firma = _firmaIdProvider();

        // With mussVorhandenSein the helper throws instead of returning null, which is why con!
        // below is non-null.
        await using var con = await OeffnenAsync(ct, mussVorhandenSein: true);
        await using var cmd = con!.CreateCommand();
        // OUTPUT INSERTED.id returns the identity value of the new row. Sending, reply and closing
        // columns are not set here; the later update methods fill them in.
        cmd.CommandText = @"
INSERT INTO dbo.[beleg_anforderungen] (firma_id, umsatz_id, entwurf_schluessel, konto_id, empfaenger, empfaenger_name, lieferant_id, betreff, sprache,
    zahlung_datum, zahlung_betrag, zahlung_zweck, gegenname, nachfassen_tage, nachfassen_am, erstellt_von)
OUTPUT INSERTED.id
VALUES (@firma, @umsatz, @k, @konto, @an, @name, @lieferant, @betreff, @sprache, @datum, @betrag, @zweck, @gegen, @tage, @nachfassen, @von);";

        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@umsatz", neu.UmsatzId);
        cmd.Parameters.Add(Text("@k", neu.EntwurfSchluessel ?? "", 64));
        cmd.Parameters.AddWithValue("@konto", (object?)neu.KontoId ?? DBNull.Value);
        cmd.Parameters.Add(Text("@an", neu.Empfaenger ?? "", 320));
        cmd.Parameters.Add(Text("@name", neu.EmpfaengerName ?? "", 200));
        cmd.Parameters.AddWithValue("@lieferant", (object?)neu.LieferantId ?? DBNull.Value);
        cmd.Parameters.Add(Text("@betreff", neu.Betreff ?? "", 400));
        // A blank language is stored as "de", matching Lies, which also maps an empty value to
        // "de".
        cmd.Parameters.Add(Text("@sprache", string.IsNullOrWhiteSpace(neu.Sprache) ? "de" : neu.Sprache, 5));
        cmd.Parameters.Add(new SqlParameter("@datum", SqlDbType.Date) { Value = neu.ZahlungDatum.Date });
        // Sent as decimal(18,2), so amounts are rounded to two decimal places.
        cmd.Parameters.Add(new SqlParameter("@betrag", SqlDbType.Decimal) { Value = neu.ZahlungBetrag, Precision = 18, Scale = 2 });
        cmd.Parameters.Add(Text("@zweck", neu.ZahlungZweck ?? "", 1000));
        cmd.Parameters.Add(Text("@gegen", neu.Gegenname ?? "", 200));
        cmd.Parameters.AddWithValue("@tage", neu.NachfassenTage);
        cmd.Parameters.Add(new SqlParameter("@nachfassen", SqlDbType.Date) { Value = (object?)neu.NachfassenAm?.Date ?? DBNull.Value });
        var user = _userIdProvider();
        // Guid.Empty stands for "no user" and is written as NULL.
        cmd.Parameters.AddWithValue("@von", user == Guid.Empty ? DBNull.Value : user);

        // The new id and the tenant are written back onto the passed object, so the caller can go
        // on using it.
        var id = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
        neu.Id = id;
        neu.FirmaId = firma;
        return id;
    }

    public Task<bool> GesendetAsync(long id, BelegAnforderungVersand versand, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(versand);
        // Mit IS NULL geschützt: ein zweiter Aufruf für dieselbe Anforderung lässt
        // Empfänger und Zeitpunkt in Ruhe.
        return AendernAsync(@"
UPDATE dbo.[beleg_anforderungen] SET message_id = @mid, konto_id = @konto, empfaenger = @an, betreff = @betreff, signatur_html = @sig,
    gesendet_am = @am, gesendet_von = @von, nachfassen_tage = @tage, nachfassen_am = @nachfassen
WHERE firma_id = @firma AND id = @id AND gesendet_am IS NULL;", id, cmd =>
        {
            // The message id is stored without angle brackets, the same form AntwortenAsync
            // produces before comparing against in_reply_to, so both sides match.
            cmd.Parameters.Add(Text("@mid", OhneKlammern(versand.MessageId), 400));
            cmd.Parameters.AddWithValue("@konto", (object?)versand.KontoId ?? DBNull.Value);
            cmd.Parameters.Add(Text("@an", versand.Empfaenger ?? "", 320));
            cmd.Parameters.Add(Text("@betreff", versand.Betreff ?? "", 400));
            // Size -1 means nvarchar(max), so the signature HTML is not cut short.
            cmd.Parameters.Add(new SqlParameter("@sig", SqlDbType.NVarChar, -1) { Value = (object?)versand.SignaturHtml ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@am", SqlDbType.DateTime2) { Value = Utc(versand.GesendetAm) });
            var user = _userIdProvider();
            cmd.Parameters.AddWithValue("@von", user == Guid.Empty ? DBNull.Value : user);
            cmd.Parameters.AddWithValue("@tage", versand.NachfassenTage);
            cmd.Parameters.Add(new SqlParameter("@nachfassen", SqlDbType.Date) { Value = (object?)versand.NachfassenAm?.Date ?? DBNull.Value });
        }, ct);
    }

    /// <summary>
    /// Reschedules only while no reminder has been claimed (nachgefasst_am IS NULL) and returns
    /// false otherwise. A null date clears the scheduled day.
    /// </summary>
    public Task<bool> NachfassenSetzenAsync(long id, int tage, DateTime? am, CancellationToken ct = default)
        => AendernAsync(@"
UPDATE dbo.[beleg_anforderungen] SET nachfassen_tage = @tage, nachfassen_am = @am
WHERE firma_id = @firma AND id = @id AND nachgefasst_am IS NULL;", id, cmd =>
        {
            cmd.Parameters.AddWithValue("@tage", tage);
            cmd.Parameters.Add(new SqlParameter("@am", SqlDbType.Date) { Value = (object?)am?.Date ?? DBNull.Value });
        }, ct);

    public async Task<IReadOnlyList<BelegAnforderung>> FaelligAsync(DateTime bisTag, CancellationToken ct = default)
    {
        // Bewusst keine Tageszeit-Grenze: auch bereits überfällige Erinnerungen
        // werden mitgeliefert.
        IReadOnlyList<BelegAnforderung>? zeilen = await LadenAsync(
            "gesendet_am IS NOT NULL AND beantwortet_am IS NULL AND erledigt_am IS NULL AND nachgefasst_am IS NULL " +
            "AND nachfassen_am IS NOT NULL AND nachfassen_am <= @bis",
            "nachfassen_am, id",
            cmd => cmd.Parameters.Add(new SqlParameter("@bis", SqlDbType.Date) { Value = bisTag.Date }), ct);
        // When the table is missing, an empty list is returned instead of null. The rows are
        // ordered by due date, earliest first.
        return zeilen ?? Array.Empty<BelegAnforderung>();
    }

    /// <summary>
    /// Claims the reminder: the row is updated only while it is still unanswered, open, unclaimed
    /// and scheduled with a positive day count. Two callers racing on the same row both run the
    /// UPDATE, but only one changes it and gets true, so only that one should send.
    /// </summary>
    public Task<bool> ErinnerungBeanspruchenAsync(long id, string? messageId, DateTime jetzt, CancellationToken ct = default)
        => AendernAsync(@"
UPDATE dbo.[beleg_anforderungen] SET nachgefasst_am = @am, nachfass_message_id = @mid
WHERE firma_id = @firma AND id = @id AND nachgefasst_am IS NULL AND beantwortet_am IS NULL AND erledigt_am IS NULL
  AND nachfassen_tage > 0 AND nachfassen_am IS NOT NULL;", id, cmd =>
        {
            cmd.Parameters.Add(new SqlParameter("@am", SqlDbType.DateTime2) { Value = Utc(jetzt) });
            cmd.Parameters.Add(Text("@mid", OhneKlammern(messageId), 400));
        }, ct);

    /// <summary>
    /// Undoes a claim so the reminder becomes due again, counts the attempt and keeps the error
    /// text cut to 1000 characters. It has no state condition, and its bool result is discarded.
    /// </summary>
    public Task ErinnerungFreigebenAsync(long id, string? fehler, CancellationToken ct = default)
        => AendernAsync(@"
UPDATE dbo.[beleg_anforderungen] SET nachgefasst_am = NULL, nachfass_message_id = NULL, nachfass_versuche = nachfass_versuche + 1,
    nachfass_fehler = @fehler
WHERE firma_id = @firma AND id = @id;", id, cmd => cmd.Parameters.Add(Text("@fehler", Kuerze(fehler, 1000), 1000)), ct);

    public Task<bool> BeantwortetAsync(long id, BelegAnforderungAntwort antwort, CancellationToken ct = default)
    {
        // Sender and subject are cut to 320 and 400 characters. A null EmailId is stored as NULL.
        ArgumentNullException.ThrowIfNull(antwort);
        // Nach beantwortet_am IS NULL geschützt — eine zweite Antwort überschreibt die
        // erste nicht.
        return AendernAsync(@"
UPDATE dbo.[beleg_anforderungen] SET beantwortet_am = @am, antwort_email_id = @mail, antwort_von = @von, antwort_betreff = @betreff
WHERE firma_id = @firma AND id = @id AND beantwortet_am IS NULL;", id, cmd =>
        {
            cmd.Parameters.Add(new SqlParameter("@am", SqlDbType.DateTime2) { Value = Utc(antwort.Datum) });
            cmd.Parameters.AddWithValue("@mail", (object?)antwort.EmailId ?? DBNull.Value);
            cmd.Parameters.Add(Text("@von", Kuerze(antwort.Absender, 320), 320));
            cmd.Parameters.Add(Text("@betreff", Kuerze(antwort.Betreff, 400), 400));
        }, ct);
    }

    /// <summary>
    /// The reason is cut to 40 characters. Only the first closing is kept; later calls return
    /// false.
    /// </summary>
    public Task<bool> ErledigtAsync(long id, string grund, DateTime am, CancellationToken ct = default)
        => AendernAsync(@"
UPDATE dbo.[beleg_anforderungen] SET erledigt_am = @am, erledigt_grund = @grund
WHERE firma_id = @firma AND id = @id AND erledigt_am IS NULL;", id, cmd =>
        {
            cmd.Parameters.Add(new SqlParameter("@am", SqlDbType.DateTime2) { Value = Utc(am) });
            cmd.Parameters.Add(Text("@grund", Kuerze(grund, 40), 40));
        }, ct);

    /// <summary>
    /// Collects possible replies from EmailReceived for one account since ab. A mail counts if its
    /// in_reply_to matches one of the sent message ids, or if it has attachments and its sender
    /// contains one of the given addresses.
    /// </summary>
    public async Task<IReadOnlyList<BelegAnforderungAntwort>> AntwortenAsync(int kontoId, IReadOnlyCollection<string>? messageIds,
        IReadOnlyCollection<string>? absender, DateTime ab, CancellationToken ct = default)
    {
        // Ids are normalized like the stored message ids, empty ones are dropped, and duplicates
        // that differ only in case are removed.
        var ids = (messageIds ?? Array.Empty<string>()).Select(OhneKlammern).Where(m => m.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Only entries containing '@' are kept as addresses.
        var adressen = (absender ?? Array.Empty<string>()).Select(a => (a ?? "").Trim()).Where(a => a.Contains('@')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With nothing to match, no connection is opened.
        if (ids.Count == 0 && adressen.Count == 0) return Array.Empty<BelegAnforderungAntwort>();

        await using var con = _connectionFactory();
        await con.OpenAsync(ct);

        // Keyed by mail id, so a mail found by both the id and the address search appears only
        // once.
        var gefunden = new Dictionary<long, BelegAnforderungAntwort>();

        // Every call shares the single open connection but builds its own command. The fixed
        // parameters are added first, then the callback adds the block-specific ones.
        async Task SammelnAsync(string bedingung, Action<SqlCommand> parameter)
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT id, konto_id, emailFrom, betreff, datum, in_reply_to, message_id, has_attachments
  FROM dbo.EmailReceived
 WHERE firma_id = @firma AND konto_id = @konto AND datum >= @ab
   AND (folder_role IS NULL OR folder_role NOT IN (N'Sent', N'Drafts')) AND (" + bedingung + ");";
            cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto", kontoId);
            cmd.Parameters.Add(new SqlParameter("@ab", SqlDbType.DateTime2) { Value = ab });
            parameter(cmd);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var id = Convert.ToInt64(r.GetValue(0));
                gefunden[id] = new BelegAnforderungAntwort(
                    id,
                    r.IsDBNull(1) ? null : Convert.ToInt32(r.GetValue(1)),
                    r.IsDBNull(2) ? "" : Convert.ToString(r.GetValue(2)) ?? "",
                    r.IsDBNull(3) ? "" : Convert.ToString(r.GetValue(3)) ?? "",
                    r.IsDBNull(4) ? DateTime.MinValue : DateTime.SpecifyKind(Convert.ToDateTime(r.GetValue(4)), DateTimeKind.Utc),
                    r.IsDBNull(5) ? null : Convert.ToString(r.GetValue(5)),
                    r.IsDBNull(6) ? null : Convert.ToString(r.GetValue(6)),
                    !r.IsDBNull(7) && Convert.ToBoolean(r.GetValue(7)));
            }
        }

        for (var start = 0; start < ids.Count; start += Block)
        {
            var block = ids.Skip(start).Take(Block).ToList();
            // Parameter names restart at @m0 in every block; this is allowed because each block
            // runs as its own command.
            var namen = block.Select((_, i) => "@m" + i).ToList();
            await SammelnAsync($"in_reply_to IN ({string.Join(", ", namen)})", cmd =>
            {
                for (var i = 0; i < block.Count; i++) cmd.Parameters.Add(Text(namen[i], block[i], 1000));
            });
        }

        // `emailFrom` kann neben der Adresse auch den Namen enthalten, daher LIKE.
        // Die LIKE-Platzhalter ([, %, _) der Adresse werden als Zeichenklasse maskiert:
        // die genaue Adresse muss irgendwo im Absender stehen.
        if (adressen.Count > 0)
        {
            // The '[' is replaced first so the brackets added for '%' and '_' are not escaped
            // again. For example, "a_b%c" becomes "%a[_]b[%]c%".
            var muster = adressen.Select(a => "%" + a.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%").ToList();
            // Addresses are handled in blocks of 20, each combined into one OR chain of LIKE
            // tests.
            for (var start = 0; start < muster.Count; start += 20)
            {
                var block = muster.Skip(start).Take(20).ToList();
                await SammelnAsync("has_attachments = 1 AND (" + string.Join(" OR ", block.Select((_, i) => "emailFrom LIKE @a" + i)) + ")", cmd =>
                {
                    for (var i = 0; i < block.Count; i++) cmd.Parameters.Add(Text("@a" + i, block[i], 400));
                });
            }
        }

        // Datum ALT→NEU, Id als Tiebreak: gleiche Sekunde nicht zufällig umordnen.
        return gefunden.Values.OrderBy(a => a.Datum).ThenBy(a => a.EmailId).ToList();
    }

    /// <summary>
    /// Returns the given transaction ids that are still unreconciled for the current tenant. Ids of
    /// zero or below and duplicates are dropped, and ids with no matching row are simply absent. It
    /// does not check that beleg_anforderungen exists.
    /// </summary>
    public async Task<IReadOnlySet<int>> OffeneUmsaetzeAsync(IReadOnlyCollection<int> umsatzIds, CancellationToken ct = default)
    {
        var ids = (umsatzIds ?? Array.Empty<int>()).Where(i => i > 0).Distinct().ToList();
        var offen = new HashSet<int>();
        // An empty input returns an empty set without opening a connection.
        if (ids.Count == 0) return offen;

        await using var con = _connectionFactory();
        await con.OpenAsync(ct);

        for (var start = 0; start < ids.Count; start += Block)
        {
            var block = ids.Skip(start).Take(Block).ToList();
            await using var cmd = con.CreateCommand();
            var namen = block.Select((_, i) => "@u" + i).ToList();
            // abgeglichen NULL oder 0 = noch offen.
            cmd.CommandText = @"
SELECT id FROM dbo.bank_transaktionen
 WHERE firma_id = @firma AND id IN (" + string.Join(", ", namen) + ") AND (abgeglichen = 0 OR abgeglichen IS NULL);";
            cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
            for (var i = 0; i < block.Count; i++) cmd.Parameters.AddWithValue(namen[i], block[i]);

            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) offen.Add(Convert.ToInt32(r.GetValue(0)));
        }
        return offen;
    }

    /// <summary>
    /// Deletes rows that were never sent and were created before the cutoff, and returns how many
    /// were removed. A missing table gives 0.
    /// </summary>
    public async Task<int> AlteEntwuerfeLoeschenAsync(DateTime vor, CancellationToken ct = default)
    {
        await using var con = await OeffnenAsync(ct, mussVorhandenSein: false);
        if (con is null) return 0;
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"DELETE FROM dbo.[beleg_anforderungen] WHERE firma_id = @firma AND gesendet_am IS NULL AND erstellt_am < @vor;";
        cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
        cmd.Parameters.Add(new SqlParameter("@vor", SqlDbType.DateTime2) { Value = Utc(vor) });
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    // ── intern ───────────────────────────────────────────────

    private async Task<List<BelegAnforderung>?> LadenAsync(string bedingung, string ordnung, Action<SqlCommand> parameter, CancellationToken ct)
    {
        // Returns null when the table is missing, so callers can tell that apart from no matches.
        // The condition and ordering are put directly into the SQL text; callers in this class
        // pass constant fragments and supply all values through the parameter callback.
        await using var con = await OeffnenAsync(ct, mussVorhandenSein: false);
        if (con is null) return null;

        await using var cmd = con.CreateCommand();
        // The tenant filter is always placed in front of the caller's condition.
        cmd.CommandText = $"SELECT {Spalten} FROM dbo.[{Tabelle}] WHERE firma_id = @firma AND {bedingung} ORDER BY {ordnung};";
        cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
        parameter(cmd);

        var zeilen = new List<BelegAnforderung>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) zeilen.Add(Lies(r));
        return zeilen;
    }

    /// <summary>
    /// Returns true when at least one row changed. False means no row with that id exists for the
    /// tenant, or the statement's state condition excluded it. A missing table throws.
    /// </summary>
    private async Task<bool> AendernAsync(string sql, long id, Action<SqlCommand> parameter, CancellationToken ct)
    {
        await using var con = await OeffnenAsync(ct, mussVorhandenSein: true);
        await using var cmd = con!.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@id", id);
        parameter(cmd);
        return await cmd.ExecuteNonQueryAsync(ct) > 0;
    }

    /// <summary>
    /// Öffnet die Verbindung und liefert sie — oder null, wenn die Tabelle fehlt
    /// (bei <paramref name="mussVorhandenSein"/> wird stattdessen eine Ausnahme geworfen).
    /// </summary>
    private async Task<SqlConnection?> OeffnenAsync(CancellationToken ct, bool mussVorhandenSein)
    {
        // On success the caller owns the returned open connection and must dispose it. On failure
        // this method disposes it itself before throwing or returning null.
        var con = _connectionFactory();
        await con.OpenAsync(ct);

        await using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(@t) IS NULL THEN 0 ELSE 1 END;";
            cmd.Parameters.AddWithValue("@t", $"dbo.{Tabelle}");
            // OBJECT_ID yields NULL for an unknown name, and the CASE turns that into 0 or 1 as an
            // int.
            if (await cmd.ExecuteScalarAsync(ct) is int v && v == 1) return con;
        }

        await con.DisposeAsync();
        if (mussVorhandenSein) throw new BelegAnforderungNichtEingerichtetException(null);
        return null;
    }

    /// <summary>
    /// Maps the current reader row. String columns come back as "" when NULL through LiesString, or
    /// as null through LiesText, which keeps "never set" apart from "empty". A NULL nachfassen_tage
    /// or nachfass_versuche reads as 0.
    /// </summary>
    private static BelegAnforderung Lies(SqlDataReader r)
    {
        return new BelegAnforderung
        {
            Id = Convert.ToInt64(r.GetValue(r.GetOrdinal("id"))),
            FirmaId = Convert.ToInt32(r.GetValue(r.GetOrdinal("firma_id"))),
            UmsatzId = Convert.ToInt32(r.GetValue(r.GetOrdinal("umsatz_id"))),
            EntwurfSchluessel = LiesString("entwurf_schluessel"),
            KontoId = Lies2("konto_id"),
            Empfaenger = LiesString("empfaenger"),
            EmpfaengerName = LiesString("empfaenger_name"),
            LieferantId = Lies2("lieferant_id"),
            Betreff = LiesString("betreff"),
            Sprache = string.IsNullOrEmpty(LiesString("sprache")) ? "de" : LiesString("sprache"),
            MessageId = LiesText("message_id"),
            GesendetAm = LiesUtc("gesendet_am"),
            GesendetVon = LiesGuid("gesendet_von"),
            ZahlungDatum = LiesDatum("zahlung_datum") ?? default,
            ZahlungBetrag = Convert.ToDecimal(r.GetValue(r.GetOrdinal("zahlung_betrag"))),
            ZahlungZweck = LiesString("zahlung_zweck"),
            Gegenname = LiesString("gegenname"),
            NachfassenTage = Lies2("nachfassen_tage") ?? 0,
            NachfassenAm = LiesDatum("nachfassen_am"),
            NachgefasstAm = LiesUtc("nachgefasst_am"),
            NachfassMessageId = LiesText("nachfass_message_id"),
            NachfassVersuche = Lies2("nachfass_versuche") ?? 0,
            NachfassFehler = LiesText("nachfass_fehler"),
            SignaturHtml = LiesText("signatur_html"),
            BeantwortetAm = LiesUtc("beantwortet_am"),
            AntwortEmailId = r.IsDBNull(r.GetOrdinal("antwort_email_id")) ? null : Convert.ToInt64(r.GetValue(r.GetOrdinal("antwort_email_id"))),
            AntwortVon = LiesText("antwort_von"),
            AntwortBetreff = LiesText("antwort_betreff"),
            ErledigtAm = LiesUtc("erledigt_am"),
            ErledigtGrund = LiesText("erledigt_grund"),
            ErstelltAm = LiesUtc("erstellt_am") ?? default,
            ErstelltVon = LiesGuid("erstellt_von"),
        };

        string LiesString(string n) => r.IsDBNull(r.GetOrdinal(n)) ? "" : Convert.ToString(r.GetValue(r.GetOrdinal(n))) ?? "";
        string? LiesText(string n) => r.IsDBNull(r.GetOrdinal(n)) ? null : Convert.ToString(r.GetValue(r.GetOrdinal(n)));
        int?    Lies2(string n) => r.IsDBNull(r.GetOrdinal(n)) ? null : Convert.ToInt32(r.GetValue(r.GetOrdinal(n)));
        // Die SQL-Spalten sind datetime2 ohne Zeitzone: der Treiber liest sie als
        // DateTimeKind.Unspecified, gespeichert ist aber UTC.
        DateTime? LiesUtc(string n) => r.IsDBNull(r.GetOrdinal(n)) ? null : DateTime.SpecifyKind(Convert.ToDateTime(r.GetValue(r.GetOrdinal(n))), DateTimeKind.Utc);
        // Datums-Spalten: immer die Tagesgrenze, egal welcher Kind der Treiber liefert.
        DateTime? LiesDatum(string n) => r.IsDBNull(r.GetOrdinal(n)) ? null : Convert.ToDateTime(r.GetValue(r.GetOrdinal(n))).Date;
        // Reads the GUID directly; this expects the column to be uniqueidentifier.
        Guid?   LiesGuid(string n) => r.IsDBNull(r.GetOrdinal(n)) ? null : r.GetGuid(r.GetOrdinal(n));
    }

    /// <summary>
    /// The value is cut to laenge characters before it is sent; for example, a 70-character key is
    /// stored as its first 64.
    /// </summary>
    private static SqlParameter Text(string name, string wert, int laenge)
        => new(name, SqlDbType.NVarChar, laenge) { Value = Kuerze(wert, laenge) };

    /// <summary>
    /// Null becomes "". Text that is not too long is returned unchanged.
    /// </summary>
    private static string Kuerze(string? wert, int laenge)
    {
        var text = wert ?? "";
        return text.Length > laenge ? text[..laenge] : text;
    }

    /// <summary>
    /// Trims whitespace, then every leading and trailing angle bracket, then inner whitespace; "
    /// &lt; abc &gt;  " becomes "abc".
    /// </summary>
    private static string OhneKlammern(string? messageId)
        => (messageId ?? "").Trim().Trim('<', '>').Trim();

    /// <summary>
    /// Local times are converted to UTC. Unspecified values are only relabelled as UTC, so their
    /// clock value stays the same.
    /// </summary>
    private static DateTime Utc(DateTime wert) => wert.Kind switch
    {
        DateTimeKind.Utc => wert,
        DateTimeKind.Local => wert.ToUniversalTime(),
        _ => DateTime.SpecifyKind(wert, DateTimeKind.Utc),
    };
}
