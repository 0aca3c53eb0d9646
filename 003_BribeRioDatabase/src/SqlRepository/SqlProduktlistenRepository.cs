/*
 * Stores product lists and their run records in two SQL Server tables. Apart from the availability
 * check, each public call goes through MitVerbindungAsync: it reads the company number from the
 * injected provider, opens a fresh connection for that single call, and turns a missing-table
 * error into a dedicated exception. Lists carry a version column. Saving, deleting and claiming
 * only match the row at the version the caller read, and each successful write raises it by one. A
 * run is claimed with BeanspruchenAsync, recorded with LegeLaufAnAsync and SchreibeLaufAsync, and
 * released with FreigebenAsync, which matches on the claimant's name instead of the version.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Cms.Produktlisten;

namespace BribeRio.Database.SqlRepository;

/// <summary>Fasst eine oder viele Produktlisten und ihre Läufe an.</summary>
public sealed class SqlProduktlistenRepository : IProduktlistenRepository
{
    /// <summary>Ungültiger Objektname. Die Listen-Tabellen wurden im Zielmandanten noch nicht angelegt.</summary>
    private const int UngueltigerObjektname = 208;

    /// <summary>Doppelter Schlüssel. Die neue Liste kam hinzu, während sie angelegt wurde.</summary>
    private const int Doppelt = 2627;

    /// <summary>
    /// Shared by the SELECTs and, through Ausgabe, by the OUTPUT clauses. LiesListe looks up each
    /// name here with GetOrdinal, so removing one that it reads makes reading rows throw.
    /// </summary>
    private const string ListenSpalten =
        "id, firma_id, name, einstellungen_json, zeitplan_aktiv, naechster_lauf_utc, " +
        "laeuft_bei, laeuft_seit_utc, letzter_lauf_utc, letzter_status, version, " +
        "erstellt_am, erstellt_von, geaendert_am";

    /// <summary>
    /// Column list for run rows, read by name in LiesLauf, so the order does not matter; only the
    /// presence of every name LiesLauf reads does.
    /// </summary>
    private const string LaufSpalten =
        "id, firma_id, liste_id, art, status, gestartet_am_utc, beendet_am_utc, aussendung_id, " +
        "produkte, empfaenger, gesendet, fehler, dateien, meldung, wer";

    /// <summary>
    /// Called anew for each operation; the connection it returns is opened and disposed within that
    /// one call.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int> _firmaIdProvider;

    public SqlProduktlistenRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
    }

    /// <summary>
    /// Returns true only when the scalar converts to 1, meaning both tables exist. It bypasses
    /// MitVerbindungAsync, so no company is read and missing tables give false instead of
    /// ProduktlistenNichtEingerichtetException.
    /// </summary>
    public async Task<bool> IstVerfuegbarAsync(CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText =
            "SELECT CASE WHEN OBJECT_ID(N'dbo.cms_produktlisten') IS NOT NULL " +
            "AND OBJECT_ID(N'dbo.cms_produktlisten_laeufe') IS NOT NULL THEN 1 ELSE 0 END;";
        var antwort = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(antwort) == 1;
    }

    /// <summary>
    /// Returns the company's lists sorted by name, or an empty list when it has none.
    /// </summary>
    public Task<IReadOnlyList<ProduktlisteZeile>> LiesListenAsync(CancellationToken ct = default)
    {
        return MitVerbindungAsync<IReadOnlyList<ProduktlisteZeile>>(async (con, firma) =>
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $"SELECT {ListenSpalten} FROM dbo.cms_produktlisten WHERE firma_id = @firma ORDER BY name;";
            cmd.Parameters.AddWithValue("@firma", firma);
            var liste = new List<ProduktlisteZeile>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) liste.Add(LiesListe(r));
            return liste;
        }, ct);
    }

    /// <summary>
    /// Null when the id is unknown or belongs to another company, since LiesEineAsync filters on
    /// both.
    /// </summary>
    public Task<ProduktlisteZeile?> LiesListeAsync(Guid id, CancellationToken ct = default)
        => MitVerbindungAsync(async (con, firma) => await LiesEineAsync(con, firma, id, ct), ct);

    /// <summary>
    /// Inserts the list at version 1 unless a row with this id already exists, then reads it back.
    /// A repeated call with the same id therefore returns the stored row instead of creating a
    /// second one.
    /// </summary>
    public Task<ProduktlisteZeile> LegeAnAsync(ProduktlisteZeile neu, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(neu);
        // The id is chosen by the caller and is the key for both the existence check and the
        // read-back, so an empty Guid is refused before any connection opens.
        if (neu.Id == Guid.Empty) throw new ArgumentException("Die Liste braucht eine Id.", nameof(neu));

        return MitVerbindungAsync(async (con, firma) =>
        {
            try
            {
                await using var cmd = con.CreateCommand();
                // The IF NOT EXISTS guard covers the ordinary repeat. Two inserts passing it at
                // the same moment end in the duplicate-key error caught below. Run fields and
                // timestamps are not set by this statement.
                cmd.CommandText =
                    "IF NOT EXISTS (SELECT 1 FROM dbo.cms_produktlisten WHERE id = @id) " +
                    "INSERT INTO dbo.cms_produktlisten (id, firma_id, name, einstellungen_json, zeitplan_aktiv, " +
                    "naechster_lauf_utc, erstellt_von, version) VALUES (@id, @firma, @name, @einst, @aktiv, @naechster, @von, 1);";
                cmd.Parameters.AddWithValue("@id", neu.Id);
                cmd.Parameters.AddWithValue("@firma", firma);
                InhaltParameter(cmd, neu);
                cmd.Parameters.Add(Text("@von", ProduktlistenGrenzen.Kurz(neu.ErstelltVon, 200), 200));
                await cmd.ExecuteNonQueryAsync(ct);
            }
            catch (SqlException x) when (x.Number == Doppelt)
            {
                // Die Liste war nie neu: jemand hat sie in derselben Sekunde angelegt.
            }
            // The read-back filters by company while the existence check above does not. An id
            // already stored for another company therefore inserts nothing and ends in this
            // exception.
            return await LiesEineAsync(con, firma, neu.Id, ct)
                ?? throw new InvalidOperationException("Die Produktliste gehört zu einer anderen Firma.");
        }, ct);
    }

    /// <summary>
    /// Optimistic save. The UPDATE only matches when the stored version equals gelesenerStand, and
    /// OUTPUT returns the new row in the same round trip. Example: a row read at version 4 saves
    /// and comes back as version 5; a second save still passing 4 matches nothing and returns null.
    /// Null also covers an id unknown for this company.
    /// </summary>
    public Task<ProduktlisteZeile?> SpeichereAsync(ProduktlisteZeile stand, int gelesenerStand, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stand);

        return MitVerbindungAsync<ProduktlisteZeile?>(async (con, firma) =>
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText =
                "UPDATE dbo.cms_produktlisten SET name = @name, einstellungen_json = @einst, zeitplan_aktiv = @aktiv, " +
                "naechster_lauf_utc = @naechster, version = version + 1, geaendert_am = SYSUTCDATETIME() " +
                $"OUTPUT {Ausgabe(ListenSpalten)} WHERE firma_id = @firma AND id = @id AND version = @stand;";
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@id", stand.Id);
            cmd.Parameters.AddWithValue("@stand", gelesenerStand);
            InhaltParameter(cmd, stand);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            return await r.ReadAsync(ct) ? LiesListe(r) : null;
        }, ct);
    }

    /// <summary>
    /// Deletes only at the read version within this company. Returns false when the version has
    /// moved on, the row is gone, or it belongs to another company.
    /// </summary>
    public Task<bool> LoescheAsync(Guid id, int gelesenerStand, CancellationToken ct = default)
        => MitVerbindungAsync(async (con, firma) =>
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.cms_produktlisten WHERE firma_id = @firma AND id = @id AND version = @stand;";
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@stand", gelesenerStand);
            return await cmd.ExecuteNonQueryAsync(ct) == 1;
        }, ct);

    /// <summary>
    /// Claims the list for one sender. The row must be at the read version and either unclaimed or
    /// claimed before jetztUtc minus frist; the claim writes wer, the claim time and the next due
    /// time, and raises the version. Null means another writer changed the row or still holds it.
    /// Example: jetztUtc 12:00 and frist 30 minutes give a cutoff of 11:30, so a claim from 11:20
    /// can be taken over but one from 11:45 cannot.
    /// </summary>
    public Task<ProduktlisteZeile?> BeanspruchenAsync(
        Guid id, int gelesenerStand, string wer, DateTime jetztUtc, DateTime? naechsterLaufUtc, TimeSpan frist, CancellationToken ct = default)
    {
        // A blank name is refused because FreigebenAsync later finds the claim by this value.
        if (string.IsNullOrWhiteSpace(wer)) throw new ArgumentException("Wer sendet?", nameof(wer));

        return MitVerbindungAsync<ProduktlisteZeile?>(async (con, firma) =>
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText =
                "UPDATE dbo.cms_produktlisten SET laeuft_bei = @wer, laeuft_seit_utc = @jetzt, naechster_lauf_utc = @naechster, " +
                "version = version + 1 " +
                $"OUTPUT {Ausgabe(ListenSpalten)} " +
                "WHERE firma_id = @firma AND id = @id AND version = @stand " +
                "AND (laeuft_bei IS NULL OR laeuft_seit_utc IS NULL OR laeuft_seit_utc < @grenze);";
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@stand", gelesenerStand);
            cmd.Parameters.Add(Text("@wer", ProduktlistenGrenzen.Kurz(wer, 200), 200));
            cmd.Parameters.Add(Zeit("@jetzt", jetztUtc));
            cmd.Parameters.Add(ZeitOderNull("@naechster", naechsterLaufUtc));
            // The cutoff is computed here rather than in SQL. jetztUtc must be on the same UTC
            // basis as the stored laeuft_seit_utc, and Zeit converts Local values before sending.
            cmd.Parameters.Add(Zeit("@grenze", jetztUtc - frist));
            await using var r = await cmd.ExecuteReaderAsync(ct);
            return await r.ReadAsync(ct) ? LiesListe(r) : null;
        }, ct);
    }

    /// <summary>
    /// Clears the claim and records the result only while the row still names wer as holder. It
    /// ignores the version, so it succeeds even after the row changed during the run, yet it raises
    /// the version so copies read earlier go stale. It returns false when another sender has taken
    /// the claim over.
    /// </summary>
    public Task<bool> FreigebenAsync(Guid id, string wer, DateTime letzterLaufUtc, string letzterStatus, CancellationToken ct = default)
        => MitVerbindungAsync(async (con, firma) =>
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText =
                "UPDATE dbo.cms_produktlisten SET laeuft_bei = NULL, laeuft_seit_utc = NULL, letzter_lauf_utc = @letzter, letzter_status = @status, " +
                "version = version + 1 WHERE firma_id = @firma AND id = @id AND laeuft_bei = @wer;";
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@id", id);
            // Uses the same Kurz call with limit 200 as BeanspruchenAsync, so the comparison with
            // laeuft_bei sees the value that was written there.
            cmd.Parameters.Add(Text("@wer", ProduktlistenGrenzen.Kurz(wer, 200), 200));
            cmd.Parameters.Add(Zeit("@letzter", letzterLaufUtc));
            cmd.Parameters.Add(Text("@status", ProduktlistenGrenzen.Kurz(letzterStatus, 20), 20));
            return await cmd.ExecuteNonQueryAsync(ct) == 1;
        }, ct);

    /// <summary>
    /// Returns runs newest first, either for the whole company or, when listeId is given, for one
    /// list only.
    /// </summary>
    public Task<IReadOnlyList<ProduktlisteLaufZeile>> LiesLaeufeAsync(Guid? listeId, int anzahl, CancellationToken ct = default)
        => MitVerbindungAsync<IReadOnlyList<ProduktlisteLaufZeile>>(async (con, firma) =>
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText =
                $"SELECT TOP (@n) {LaufSpalten} FROM dbo.cms_produktlisten_laeufe WHERE firma_id = @firma " +
                (listeId.HasValue ? "AND liste_id = @liste " : "") +
                "ORDER BY gestartet_am_utc DESC;";
            cmd.Parameters.AddWithValue("@firma", firma);
            // The requested count is clamped. Zero or a negative value still asks for one row, and
            // 5000 asks for at most 1000.
            cmd.Parameters.AddWithValue("@n", Math.Clamp(anzahl, 1, 1000));
            if (listeId.HasValue) cmd.Parameters.AddWithValue("@liste", listeId.Value);

            var liste = new List<ProduktlisteLaufZeile>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) liste.Add(LiesLauf(r));
            return liste;
        }, ct);

    public Task<ProduktlisteLaufZeile> LegeLaufAnAsync(ProduktlisteLaufZeile lauf, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(lauf);

        return MitVerbindungAsync(async (con, firma) =>
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText =
                "INSERT INTO dbo.cms_produktlisten_laeufe (id, firma_id, liste_id, art, status, gestartet_am_utc, beendet_am_utc, " +
                "aussendung_id, produkte, empfaenger, gesendet, fehler, dateien, meldung, wer) " +
                "VALUES (@id, @firma, @liste, @art, @status, @start, @ende, @aussendung, @produkte, @empfaenger, @gesendet, @fehler, @dateien, @meldung, @wer);";
            // An empty id is replaced by a new Guid. The value is read back from this parameter
            // below, so the caller learns which id was stored.
            cmd.Parameters.AddWithValue("@id", lauf.Id == Guid.Empty ? Guid.NewGuid() : lauf.Id);
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@liste", lauf.ListeId);
            cmd.Parameters.Add(Text("@art", lauf.Art, 20));
            // An unset start time is replaced by the current UTC time before insert.
            cmd.Parameters.Add(Zeit("@start", lauf.GestartetAmUtc == default ? DateTime.UtcNow : lauf.GestartetAmUtc));
            cmd.Parameters.Add(Text("@wer", ProduktlistenGrenzen.Kurz(lauf.Wer, 200), 200));
            LaufParameter(cmd, lauf);
            await cmd.ExecuteNonQueryAsync(ct);

            // Id and FirmaId on the returned object are overwritten with the values actually
            // inserted; every other field is whatever Kopie yields.
            var gespeichert = lauf.Kopie();
            gespeichert.Id = (Guid)cmd.Parameters["@id"].Value!;
            gespeichert.FirmaId = firma;
            return gespeichert;
        }, ct);
    }

    /// <summary>
    /// Updates a run's progress and result columns. Id, list, kind, start and sender stay as
    /// inserted. There is no version check, so the last write wins, and false means no run with
    /// this id exists for the company.
    /// </summary>
    public Task<bool> SchreibeLaufAsync(ProduktlisteLaufZeile lauf, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(lauf);

        return MitVerbindungAsync(async (con, firma) =>
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText =
                "UPDATE dbo.cms_produktlisten_laeufe SET status = @status, beendet_am_utc = @ende, aussendung_id = @aussendung, " +
                "produkte = @produkte, empfaenger = @empfaenger, gesendet = @gesendet, fehler = @fehler, dateien = @dateien, meldung = @meldung " +
                "WHERE firma_id = @firma AND id = @id;";
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@id", lauf.Id);
            LaufParameter(cmd, lauf);
            return await cmd.ExecuteNonQueryAsync(ct) == 1;
        }, ct);
    }

    /// <summary>Verbindet, holt die Firma — und übersetzt einen fehlenden Objektnamen in eine verständliche Fehlermeldung.</summary>
    private async Task<T> MitVerbindungAsync<T>(Func<SqlConnection, int, Task<T>> arbeit, CancellationToken ct)
    {
        // Erst die Firma holen — so kann der Aufrufer hier keine offene Verbindung verlieren.
        var firma = _firmaIdProvider();
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            // The catch below also covers errors raised inside arbeit. A missing table reported by
            // any statement becomes ProduktlistenNichtEingerichtetException with the SqlException
            // as inner; other SQL errors pass through unchanged.
            return await arbeit(con, firma);
        }
        catch (SqlException x) when (x.Number == UngueltigerObjektname)
        {
            throw new ProduktlistenNichtEingerichtetException(x);
        }
    }

    /// <summary>
    /// Runs on the caller's already open connection and is shared by LiesListeAsync and
    /// LegeAnAsync.
    /// </summary>
    private static async Task<ProduktlisteZeile?> LiesEineAsync(SqlConnection con, int firma, Guid id, CancellationToken ct)
    {
        await using var cmd = con.CreateCommand();
        cmd.CommandText = $"SELECT {ListenSpalten} FROM dbo.cms_produktlisten WHERE firma_id = @firma AND id = @id;";
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? LiesListe(r) : null;
    }

    // --- Anlegen, Lesen, Parameter ---

    private static void InhaltParameter(SqlCommand cmd, ProduktlisteZeile z)
    {
        // A null name becomes empty before trimming, and the parameter size matches the 120 given
        // to Kurz.
        cmd.Parameters.Add(Text("@name", ProduktlistenGrenzen.Kurz((z.Name ?? "").Trim(), 120), 120));
        // A blank settings text is stored as "{}". Size -1 sends the parameter as nvarchar(max).
        cmd.Parameters.Add(Text("@einst", string.IsNullOrWhiteSpace(z.EinstellungenJson) ? "{}" : z.EinstellungenJson, -1));
        cmd.Parameters.AddWithValue("@aktiv", z.ZeitplanAktiv);
        cmd.Parameters.Add(ZeitOderNull("@naechster", z.NaechsterLaufUtc));
    }

    private static void LaufParameter(SqlCommand cmd, ProduktlisteLaufZeile l)
    {
        cmd.Parameters.Add(Text("@status", l.Status, 20));
        cmd.Parameters.Add(ZeitOderNull("@ende", l.BeendetAmUtc));
        // Typed explicitly as BigInt so that a missing id is sent as a typed NULL rather than left
        // for inference.
        cmd.Parameters.Add(new SqlParameter("@aussendung", SqlDbType.BigInt) { Value = l.AussendungId.HasValue ? l.AussendungId.Value : (object)DBNull.Value });
        cmd.Parameters.AddWithValue("@produkte", l.Produkte);
        cmd.Parameters.AddWithValue("@empfaenger", l.Empfaenger);
        cmd.Parameters.AddWithValue("@gesendet", l.Gesendet);
        cmd.Parameters.AddWithValue("@fehler", l.Fehler);
        cmd.Parameters.Add(Text("@dateien", ProduktlistenGrenzen.Kurz(l.Dateien, 1000), 1000));
        cmd.Parameters.Add(Text("@meldung", ProduktlistenGrenzen.Kurz(l.Meldung, 2000), 2000));
    }

    /// <summary>
    /// Maps one row of ListenSpalten by column name. Nullable columns go through the helpers, but
    /// name, einstellungen_json, zeitplan_aktiv and version are read directly, so a NULL in any of
    /// them throws.
    /// </summary>
    private static ProduktlisteZeile LiesListe(SqlDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
        Name = r.GetString(r.GetOrdinal("name")),
        EinstellungenJson = r.GetString(r.GetOrdinal("einstellungen_json")),
        ZeitplanAktiv = r.GetBoolean(r.GetOrdinal("zeitplan_aktiv")),
        NaechsterLaufUtc = UtcOderNull(r, "naechster_lauf_utc"),
        LaeuftBei = TextOderNull(r, "laeuft_bei"),
        LaeuftSeitUtc = UtcOderNull(r, "laeuft_seit_utc"),
        LetzterLaufUtc = UtcOderNull(r, "letzter_lauf_utc"),
        LetzterStatus = TextOderNull(r, "letzter_status"),
        Version = r.GetInt32(r.GetOrdinal("version")),
        ErstelltAm = UtcOderNull(r, "erstellt_am"),
        ErstelltVon = TextOderNull(r, "erstellt_von"),
        GeaendertAm = UtcOderNull(r, "geaendert_am")
    };

    private static ProduktlisteLaufZeile LiesLauf(SqlDataReader r)
    {
        var aussendung = r.GetOrdinal("aussendung_id");
        return new ProduktlisteLaufZeile
        {
            Id = r.GetGuid(r.GetOrdinal("id")),
            FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
            ListeId = r.GetGuid(r.GetOrdinal("liste_id")),
            Art = r.GetString(r.GetOrdinal("art")),
            Status = r.GetString(r.GetOrdinal("status")),
            GestartetAmUtc = UtcOderNull(r, "gestartet_am_utc") ?? default,
            BeendetAmUtc = UtcOderNull(r, "beendet_am_utc"),
            AussendungId = r.IsDBNull(aussendung) ? null : r.GetInt64(aussendung),
            Produkte = r.GetInt32(r.GetOrdinal("produkte")),
            Empfaenger = r.GetInt32(r.GetOrdinal("empfaenger")),
            Gesendet = r.GetInt32(r.GetOrdinal("gesendet")),
            Fehler = r.GetInt32(r.GetOrdinal("fehler")),
            Dateien = TextOderNull(r, "dateien"),
            Meldung = TextOderNull(r, "meldung"),
            Wer = TextOderNull(r, "wer")
        };
    }

    /// <summary>
    /// Prefixes each column with INSERTED for OUTPUT clauses, for example "id, name" becomes
    /// "INSERTED.id, INSERTED.name". It splits on commas and trims, so the spacing in the column
    /// constants does not matter.
    /// </summary>
    private static string Ausgabe(string spalten) => string.Join(", ", spalten.Split(',').Select(s => "INSERTED." + s.Trim()));

    private static SqlParameter Text(string name, string? wert, int laenge)
        => new(name, SqlDbType.NVarChar, laenge) { Value = (object?)wert ?? DBNull.Value };

    /// <summary>
    /// Scale 3 limits the datetime2 parameter to three fractional digits, which is millisecond
    /// precision.
    /// </summary>
    private static SqlParameter Zeit(string name, DateTime utc)
        => new(name, SqlDbType.DateTime2) { Value = AlsUtc(utc), Scale = 3 };

    /// <summary>
    /// Same as Zeit, except that a missing value is sent as DBNull.
    /// </summary>
    private static SqlParameter ZeitOderNull(string name, DateTime? utc)
        => new(name, SqlDbType.DateTime2) { Value = utc.HasValue ? AlsUtc(utc.Value) : DBNull.Value, Scale = 3 };

    /// <summary>SQL Server kennt keine Zeitzone; Local käme als Server-Ortszeit an, UTC unverändert.</summary>
    private static DateTime AlsUtc(DateTime wert) => wert.Kind == DateTimeKind.Local ? wert.ToUniversalTime() : wert;

    /// <summary>
    /// Returns null for a database NULL instead of letting GetString throw.
    /// </summary>
    private static string? TextOderNull(SqlDataReader r, string spalte)
    {
        var i = r.GetOrdinal(spalte);
        return r.IsDBNull(i) ? null : r.GetString(i);
    }

    /// <summary>
    /// The column carries no DateTimeKind, so values are stamped as UTC on read. This mirrors
    /// AlsUtc, which sends Local values as UTC on write.
    /// </summary>
    private static DateTime? UtcOderNull(SqlDataReader r, string spalte)
    {
        var i = r.GetOrdinal(spalte);
        return r.IsDBNull(i) ? null : DateTime.SpecifyKind(r.GetDateTime(i), DateTimeKind.Utc);
    }
}
