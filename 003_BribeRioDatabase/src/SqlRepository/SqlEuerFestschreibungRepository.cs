/*
 * Stores a header row and its detail rows in two SQL Server tables, and reads them back, always
 * scoped to the company id returned by the provider delegate. AnlegenAsync inserts the header,
 * takes its new id from OUTPUT INSERTED.id, then inserts each detail row against that id within
 * one transaction, so a failure leaves neither behind. The read methods filter by company and map
 * columns by ordinal through LiesKopf and LiesZeile. Every public method opens its own connection
 * and first checks through TabelleVorhandenAsync that the tables exist. When they don't, it
 * returns an error result, an empty list or NichtPruefbar instead of throwing.
 * NurEinfuegenGesichertAsync inspects sys.triggers to report whether both tables carry an enabled
 * INSTEAD OF trigger.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Tax.Euer;
using System.Data;
using System.Data.Common;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Die EÜR-Festschreibung gegen SQL.
///
/// Mandantenpflicht nach Migration 231: <c>dbo.euer_festschreibung</c> und die
/// Zeilentabelle tragen eine nicht-null-Spalte <c>firma_id</c>; jede Stelle, die
/// hier liest oder schreibt, arbeitet mit der aktiven Firma.
/// </summary>
public sealed class SqlEuerFestschreibungRepository : IEuerFestschreibungRepository
{
    /// <summary>
    /// Used only for the existence checks; the SQL statements below spell the table names out
    /// themselves, so renaming a table means changing both places.
    /// </summary>
    private const string TblKopf = "euer_festschreibung";
    private const string TblZeile = "euer_festschreibung_zeile";
    /// <summary>
    /// The column order is a contract with LiesKopf, which reads ordinals 0 to 14 in exactly this
    /// sequence; inserting or reordering a column shifts every mapping after it.
    /// </summary>
    private const string SpaltenKopf = @"
    id, firma_id, wirtschaftsjahr, zeitraum_von, zeitraum_bis,
    wj_beginn_monat, wj_beginn_herkunft,
    umsatzsteuerstatus_id, wirtschaftsjahr_id,
    regel_version, regelstand_fingerabdruck,
    anlass, ersetzt_festschreibung_id, erstellt_am, erstellt_von";
    /// <summary>
    /// Ordinals 0 to 5 here must match the positions LiesZeile reads.
    /// </summary>
    private const string SpaltenZeile = @"
    id, firma_id, festschreibung_id, traeger, traeger_id, inhalt_fingerabdruck";

    /// <summary>Liefert eine neue Verbindung auf die Firmendatenbank.</summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>Liefert die aktive Firma; kein unterstellter Wert.</summary>
    private readonly Func<int> _firmaIdProvider;

    /// <summary>
    /// The delegates are invoked on every call, not stored as values, so each operation uses
    /// whatever company is active at that moment.
    /// </summary>
    public SqlEuerFestschreibungRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
    }

    public async Task<EuerFestschreibungSchreibErgebnis> AnlegenAsync(EuerFestschreibung kopf,
        IEnumerable<EuerFestschreibungZeile> zeilen)
    {
        if (kopf == null)
        {
            return new EuerFestschreibungSchreibErgebnis { Fehler = "Kein Kopf uebergeben." };
        }

        // A null sequence counts as no rows and null entries are dropped; the count of this list
        // is the expected row count checked after the loop.
        var liste = (zeilen ?? Enumerable.Empty<EuerFestschreibungZeile>()).Where(z => z != null).ToList();

        using var con = _connectionFactory();
        // The existence check runs before any transaction is opened, so a missing table returns an
        // error result without starting any write.
        await con.OpenAsync().ConfigureAwait(false);

        // Die Tabellen m\u00fcssen da sein; ohne die Migration tr\u00e4gt der INSERT nicht.
        if (!await TabelleVorhandenAsync(con, TblKopf).ConfigureAwait(false) ||
            !await TabelleVorhandenAsync(con, TblZeile).ConfigureAwait(false))
        {
            return new EuerFestschreibungSchreibErgebnis
            {
                Fehler = "Migration 231 ist auf dieser Datenbank noch nicht gelaufen."
            };
        }

        // BeginTransactionAsync returns a DbTransaction; the cast is needed because
        // SqlCommand.Transaction requires a SqlTransaction.
        using var tx = (SqlTransaction)await con.BeginTransactionAsync().ConfigureAwait(false);
        try
        {
            // Kopf und Zeilen werden unter der aktiven Firma geschrieben.
            var firmaId = _firmaIdProvider();

            // The company id above is read once, so the header and every row carry the same
            // firma_id even if the provider's answer changes during the call.
            int neueId;
            using (var cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
INSERT INTO dbo.[euer_festschreibung]
    (firma_id, wirtschaftsjahr, zeitraum_von, zeitraum_bis,
     wj_beginn_monat, wj_beginn_herkunft,
     umsatzsteuerstatus_id, wirtschaftsjahr_id,
     regel_version, regelstand_fingerabdruck,
     anlass, ersetzt_festschreibung_id, erstellt_von)
OUTPUT INSERTED.id
VALUES
    (@firma_id, @wirtschaftsjahr, @von, @bis,
     @wj_monat, @wj_herkunft,
     @ust_id, @wj_id,
     @regel_version, @fingerabdruck,
     @anlass, @ersetzt, @erstellt_von);";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                cmd.Parameters.AddWithValue("@wirtschaftsjahr", kopf.Wirtschaftsjahr);
                // Only the date part is stored; a time of day on ZeitraumVon or ZeitraumBis is
                // dropped.
                cmd.Parameters.AddWithValue("@von", kopf.ZeitraumVon.Date);
                cmd.Parameters.AddWithValue("@bis", kopf.ZeitraumBis.Date);
                cmd.Parameters.AddWithValue("@wj_monat", kopf.WjBeginnMonat);
                // A null origin is written as "fest_verdrahtet", the same default LiesKopf
                // substitutes when reading a NULL back.
                cmd.Parameters.AddWithValue("@wj_herkunft", kopf.WjBeginnHerkunft ?? "fest_verdrahtet");
                cmd.Parameters.AddWithValue("@ust_id",
                    kopf.UmsatzsteuerstatusId.HasValue ? (object)kopf.UmsatzsteuerstatusId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@wj_id",
                    kopf.WirtschaftsjahrId.HasValue ? (object)kopf.WirtschaftsjahrId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@regel_version", kopf.RegelVersion ?? string.Empty);
                cmd.Parameters.AddWithValue("@fingerabdruck", kopf.RegelstandFingerabdruck ?? string.Empty);
                // Unlike RegelVersion and the fingerprint, which become empty strings, a null
                // Anlass is stored as SQL NULL and LiesKopf returns it as null.
                cmd.Parameters.AddWithValue("@anlass", kopf.Anlass ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@ersetzt",
                    kopf.ErsetztFestschreibungId.HasValue
                        ? (object)kopf.ErsetztFestschreibungId.Value
                        : DBNull.Value);
                cmd.Parameters.AddWithValue("@erstellt_von", kopf.ErstelltVon ?? string.Empty);

                var n = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                // A null or DBNull scalar becomes 0, which the check below treats as a failed
                // insert and rolls back.
                neueId = (n == null || n == DBNull.Value) ? 0 : Convert.ToInt32(n);
            }

            if (neueId <= 0)
            {
                await tx.RollbackAsync().ConfigureAwait(false);
                return new EuerFestschreibungSchreibErgebnis
                {
                    Fehler = "Der Kopf der Feststellung konnte nicht angelegt werden."
                };
            }

            // Zeilen in derselben Transaktion, mit der Fremdschl\u00fcsselbindung am Kopf.
            int geschrieben = 0;
            // With an empty list the header alone is committed and the result reports
            // GeschriebeneZeilen 0 with ZeilenUnvollstaendig false.
            foreach (var zeile in liste)
            {
                using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"
INSERT INTO dbo.[euer_festschreibung_zeile]
    (firma_id, festschreibung_id, traeger, traeger_id, inhalt_fingerabdruck)
VALUES
    (@firma_id, @kopf, @traeger, @traeger_id, @abdruck);";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                cmd.Parameters.AddWithValue("@kopf", neueId);
                cmd.Parameters.AddWithValue("@traeger", zeile.Traeger ?? string.Empty);
                cmd.Parameters.AddWithValue("@traeger_id", zeile.TraegerId);
                cmd.Parameters.AddWithValue("@abdruck", zeile.InhaltFingerabdruck ?? string.Empty);
                // Rows-affected counts are summed; if the sum differs from the number of rows
                // passed in, the transaction still commits but the result flags
                // ZeilenUnvollstaendig.
                geschrieben += await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            await tx.CommitAsync().ConfigureAwait(false);

            return new EuerFestschreibungSchreibErgebnis
            {
                Id = neueId,
                GeschriebeneZeilen = geschrieben,
                ZeilenUnvollstaendig = geschrieben != liste.Count
            };
        }
        catch (Exception ex)
        {
            // Rollback can itself throw when the transaction is already finished; that is
            // swallowed so the original exception message is what gets returned.
            try { await tx.RollbackAsync().ConfigureAwait(false); } catch { /* schon zur\u00fcckgerollt */ }
            // Exceptions are not rethrown; callers must inspect Fehler, because Id stays at its
            // default on failure.
            return new EuerFestschreibungSchreibErgebnis { Fehler = ex.Message };
        }
    }

    /// <summary>
    /// Returns every header for the year in ascending id order, or an empty list when the header
    /// table is missing.
    /// </summary>
    public async Task<List<EuerFestschreibung>> GetFuerJahrAsync(int wirtschaftsjahr)
    {
        var ergebnis = new List<EuerFestschreibung>();
        using var con = _connectionFactory();
        await con.OpenAsync().ConfigureAwait(false);
        if (!await TabelleVorhandenAsync(con, TblKopf).ConfigureAwait(false))
        {
            return ergebnis;
        }

        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT " + SpaltenKopf + @"
FROM dbo.[euer_festschreibung]
WHERE firma_id = @firma_id AND wirtschaftsjahr = @jahr
ORDER BY id;";
        // Gesucht nur im aktiven Mandanten, keine feste 1.
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@jahr", wirtschaftsjahr);
        using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await r.ReadAsync().ConfigureAwait(false))
        {
            ergebnis.Add(LiesKopf(r));
        }
        return ergebnis;
    }

    /// <summary>
    /// Loads all of the year's headers and takes the last one, which is the highest id; returns
    /// null when none exist. For example, with ids 4, 9 and 12 for the year, id 12 is returned.
    /// </summary>
    public async Task<EuerFestschreibung?> GetGeltendeAsync(int wirtschaftsjahr)
    {
        // Die jeweils neueste Feststellung gilt; \u00e4ltere bleiben nachweisbar stehen.
        return (await GetFuerJahrAsync(wirtschaftsjahr).ConfigureAwait(false)).LastOrDefault();
    }

    /// <summary>
    /// Filtering by firma_id as well as the header id means an id belonging to another company
    /// yields an empty list rather than its rows.
    /// </summary>
    public async Task<List<EuerFestschreibungZeile>> GetZeilenAsync(int festschreibungId)
    {
        var ergebnis = new List<EuerFestschreibungZeile>();
        using var con = _connectionFactory();
        await con.OpenAsync().ConfigureAwait(false);
        if (!await TabelleVorhandenAsync(con, TblZeile).ConfigureAwait(false))
        {
            return ergebnis;
        }

        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT " + SpaltenZeile + @"
FROM dbo.[euer_festschreibung_zeile]
WHERE firma_id = @firma_id AND festschreibung_id = @kopf
ORDER BY id;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@kopf", festschreibungId);
        using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await r.ReadAsync().ConfigureAwait(false))
        {
            ergebnis.Add(LiesZeile(r));
        }
        return ergebnis;
    }

    /// <summary>
    /// Reports four outcomes: NichtPruefbar when a table is missing, Gesichert or NichtGesichert
    /// from the trigger count, and PruefungFehlgeschlagen on any exception.
    /// </summary>
    public async Task<EuerNurEinfuegenBefund> NurEinfuegenGesichertAsync()
    {
        try
        {
            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);
            if (!await TabelleVorhandenAsync(con, TblKopf).ConfigureAwait(false) ||
                !await TabelleVorhandenAsync(con, TblZeile).ConfigureAwait(false))
            {
                return EuerNurEinfuegenBefund.NichtPruefbar;
            }

            // Gez\u00e4hlt werden aktive INSTEAD-OF-Trigger auf den beiden Tabellen.
            // Ohne sie w\u00e4re die Festschreibung nur eine \u00c4nderungsbitte.
            using var cmd = con.CreateCommand();
            // COUNT(DISTINCT parent_id) counts tables, not triggers: two enabled INSTEAD OF
            // triggers on the header table alone yield 1 and the result is NichtGesichert.
            cmd.CommandText = @"
SELECT COUNT(DISTINCT parent_id) FROM sys.triggers
WHERE parent_id IN (OBJECT_ID(N'dbo.euer_festschreibung'), OBJECT_ID(N'dbo.euer_festschreibung_zeile'))
  AND is_instead_of_trigger = 1
  AND is_disabled = 0;";
            var n = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            var anzahl = (n == null || n == DBNull.Value) ? 0 : Convert.ToInt32(n);

            // Je mindestens ein aktiver Trigger auf Kopf und auf Zeile gilt als gesichert.
            return anzahl >= 2
                ? EuerNurEinfuegenBefund.Gesichert
                : EuerNurEinfuegenBefund.NichtGesichert;
        }
        catch
        {
            // Connection failures and missing permissions on sys.triggers both land here, separate
            // from a definite NichtGesichert.
            return EuerNurEinfuegenBefund.PruefungFehlgeschlagen;
        }
    }

    /// <summary>
    /// NULL columns map to defaults rather than failing: 0 for ids and year, DateTime default for
    /// dates, month 1 and "fest_verdrahtet" for the fiscal-year start. The fingerprint is trimmed
    /// so surrounding whitespace in the stored value doesn't affect comparisons.
    /// </summary>
    private static EuerFestschreibung LiesKopf(IDataRecord r) => new()
    {
        Id = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0)),
        FirmaId = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)),
        Wirtschaftsjahr = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2)),
        ZeitraumVon = r.IsDBNull(3) ? default : Convert.ToDateTime(r.GetValue(3)),
        ZeitraumBis = r.IsDBNull(4) ? default : Convert.ToDateTime(r.GetValue(4)),
        WjBeginnMonat = r.IsDBNull(5) ? 1 : Convert.ToInt32(r.GetValue(5)),
        WjBeginnHerkunft = r.IsDBNull(6) ? "fest_verdrahtet" : Convert.ToString(r.GetValue(6)) ?? "fest_verdrahtet",
        UmsatzsteuerstatusId = r.IsDBNull(7) ? null : (int?)Convert.ToInt32(r.GetValue(7)),
        WirtschaftsjahrId = r.IsDBNull(8) ? null : (int?)Convert.ToInt32(r.GetValue(8)),
        RegelVersion = r.IsDBNull(9) ? string.Empty : Convert.ToString(r.GetValue(9)) ?? string.Empty,
        RegelstandFingerabdruck = r.IsDBNull(10) ? string.Empty : (Convert.ToString(r.GetValue(10)) ?? string.Empty).Trim(),
        Anlass = r.IsDBNull(11) ? null : Convert.ToString(r.GetValue(11)),
        ErsetztFestschreibungId = r.IsDBNull(12) ? null : (int?)Convert.ToInt32(r.GetValue(12)),
        ErstelltAm = r.IsDBNull(13) ? default : Convert.ToDateTime(r.GetValue(13)),
        ErstelltVon = r.IsDBNull(14) ? string.Empty : Convert.ToString(r.GetValue(14)) ?? string.Empty
    };

    /// <summary>
    /// The row id is read as a 64-bit value while the company and header ids are 32-bit; the
    /// fingerprint is trimmed as in LiesKopf.
    /// </summary>
    private static EuerFestschreibungZeile LiesZeile(IDataRecord r) => new()
    {
        Id = r.IsDBNull(0) ? 0L : Convert.ToInt64(r.GetValue(0)),
        FirmaId = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)),
        FestschreibungId = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2)),
        Traeger = r.IsDBNull(3) ? string.Empty : Convert.ToString(r.GetValue(3)) ?? string.Empty,
        TraegerId = r.IsDBNull(4) ? 0 : Convert.ToInt32(r.GetValue(4)),
        InhaltFingerabdruck = r.IsDBNull(5) ? string.Empty : (Convert.ToString(r.GetValue(5)) ?? string.Empty).Trim()
    };

    private static async Task<bool> TabelleVorhandenAsync(SqlConnection con, string name)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(@n) IS NULL THEN 0 ELSE 1 END;";
        cmd.Parameters.AddWithValue("@n", "dbo." + name);
        var v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
        // OBJECT_ID resolves the name within the connection's current database; the CASE yields an
        // int, so any other scalar type counts as absent.
        return v is int i && i == 1;
    }
}
