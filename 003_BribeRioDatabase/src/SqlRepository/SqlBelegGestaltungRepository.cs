using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Beleg;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SQL-Anbindung der Beleg-Gestaltung auf <c>dbo.beleg_gestaltung</c>.
    /// Ein Stand je Firma und Bereich
    /// (<see cref="IBelegGestaltungRepository"/>).
    /// <para>
    /// Die Klasse ist reines ADO.NET: SqlCommand, Parameter, Reader.
    /// Kein DataAdapter, kein Fill, kein Supabase. Alle SQL-Zugriffe nehmen
    /// das CancellationToken des Aufrufers an und binden alle Werte ueber
    /// Parameter an.
    /// </para>
    /// <para>
    /// Solange die Tabelle noch nicht angelegt ist, meldet die Datenbank
    /// Fehler 208 "Ungueltiger Objektname": Lese- und Schreibpfad behandeln
    /// genau das als "nicht verfuegbar".
    /// </para>
    /// </summary>
    public sealed class SqlBelegGestaltungRepository : IBelegGestaltungRepository
    {
        /// <summary>Alle Spalten in stabiler Reihenfolge fuer SELECT/OUTPUT.</summary>
        private const string Spalten =
            "bereich, daten_json, version, geaendert_am, geaendert_von";

        /// <summary>
        /// SQL-Fehlernummer fuer "Ungueltiger Objektname" - die Tabelle
        /// <c>dbo.beleg_gestaltung</c> fehlt noch.
        /// </summary>
        private const int UngueltigerObjektname = 208;

        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        public SqlBelegGestaltungRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory
                ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider
                ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider
                ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        public async Task<BelegGestaltungStand> LiesAlleAsync(
            CancellationToken ct = default)
        {
            var firma = _firmaIdProvider();

            try
            {
                await using var con = _connectionFactory();
                await con.OpenAsync(ct);

                var zeilen = await LiesAlleAsync(con, firma, ct);
                // true means the table exists, even when the company has no rows and the list is
                // empty.
                return new BelegGestaltungStand(true, zeilen);
            }
            catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
            {
                // Die Tabelle fehlt noch - die Anwendung zeichnet
                // mit den Standardwerten aus dem Code weiter.
                return BelegGestaltungStand.NichtVerfuegbar;
            }
        }

        public async Task<BelegGestaltungSpeicherErgebnis> SchreibeAsync(
            string bereich,
            string datenJson,
            int erwarteteVersion,
            string wer,
            CancellationToken ct = default)
        {
            // Negative versions are rejected. 0 is reserved for creating a new row.
            if (erwarteteVersion < 0)
                throw new ArgumentOutOfRangeException(nameof(erwarteteVersion));

            // Gueltigkeit VOR jedem Datenbankzugriff pruefen: ein unbekannter
            // Bereich wird nicht gespeichert und die Aufrufstelle muss nicht
            // erst eine Verbindung oeffnen, um das zu erfahren.
            if (!BelegGestaltungBereiche.IstGueltig(bereich, datenJson))
            {
                // This returns without opening a connection.
                return new BelegGestaltungSpeicherErgebnis(
                    BelegGestaltungSpeicherArt.UngueltigerBereich, null);
            }

            var firma = _firmaIdProvider();
            var user = _userIdProvider();

            try
            {
                await using var con = _connectionFactory();
                await con.OpenAsync(ct);

                // This stays null in two cases: an update that matched nothing, or an insert that
                // hit the unique key. Both lead to the reread below.
                BelegGestaltungZeile geschrieben;
                try
                {
                    await using var cmd = con.CreateCommand();
                    // Version 0 means "no row yet". It inserts with version 1. Any other value
                    // updates only if the stored version still matches, then adds one. For
                    // example, expected 3 turns a row at 3 into 4. If another writer has already
                    // made it 4, no row comes back.
                    cmd.CommandText = erwarteteVersion == 0
                        ? @"
INSERT INTO dbo.beleg_gestaltung (firma_id, bereich, daten_json, version, geaendert_von, user_id)
OUTPUT INSERTED.bereich, INSERTED.daten_json, INSERTED.version, INSERTED.geaendert_am, INSERTED.geaendert_von
VALUES (@firma, @bereich, @daten, 1, @wer, @user);"
                        : @"
UPDATE dbo.beleg_gestaltung
   SET daten_json = @daten, geaendert_von = @wer, user_id = @user, geaendert_am = SYSDATETIME(), version = version + 1
OUTPUT INSERTED.bereich, INSERTED.daten_json, INSERTED.version, INSERTED.geaendert_am, INSERTED.geaendert_von
 WHERE firma_id = @firma AND bereich = @bereich AND version = @version;";
                    cmd.Parameters.AddWithValue("@firma", firma);
                    cmd.Parameters.Add(new SqlParameter("@bereich", SqlDbType.NVarChar, 40)
                    {
                        Value = bereich
                    });
                    // Size -1 sends nvarchar(max), so the JSON is passed at any length.
                    cmd.Parameters.Add(new SqlParameter("@daten", SqlDbType.NVarChar, -1)
                    {
                        Value = datenJson
                    });
                    // A null from Kurz is stored as SQL NULL. Lies reads it back as null.
                    cmd.Parameters.AddWithValue(
                        "@wer", (object)BelegGestaltungBereiche.Kurz(wer) ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@user", (object)user ?? DBNull.Value);

                    if (erwarteteVersion != 0)
                        cmd.Parameters.AddWithValue("@version", erwarteteVersion);

                    await using var r = await cmd.ExecuteReaderAsync(ct);
                    // OUTPUT returns exactly the written row. No row means the UPDATE matched
                    // nothing, either because the version differs or because the row does not
                    // exist.
                    geschrieben = await r.ReadAsync(ct) ? Lies(r) : null;
                }
                catch (SqlException ex)
                    when (erwarteteVersion == 0 && DbUniqueViolation.IstSqlNummer(ex.Number))
                {
                    // Anlegen: Eine Firma hat je Bereich genau eine Zeile (UK).
                    // Ist sie schon da, wird die vorhandene Zeile gelesen und
                    // zurueckgegeben - der Aufrufer gleicht ab.
                    geschrieben = null;
                }

                if (geschrieben != null)
                    return new BelegGestaltungSpeicherErgebnis(
                        BelegGestaltungSpeicherArt.Erfolgreich, geschrieben);

                // On a conflict the current row is reread so the caller can compare. It can be
                // null if the row does not exist, for example after an update with a version above
                // 0 for a new area.
                var vorhanden = await LiesEineAsync(con, firma, bereich, ct);
                return new BelegGestaltungSpeicherErgebnis(
                    BelegGestaltungSpeicherArt.VersionPruefen, vorhanden);
            }
            catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
            {
                // The missing-table error is also caught from the reread above. In either case
                // nothing was saved.
                return new BelegGestaltungSpeicherErgebnis(
                    BelegGestaltungSpeicherArt.NichtVerfuegbar, null);
            }
        }

        private static async Task<IReadOnlyList<BelegGestaltungZeile>> LiesAlleAsync(
            SqlConnection con, int firma, CancellationToken ct)
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText =
                $"SELECT {Spalten} FROM dbo.beleg_gestaltung WHERE firma_id = @firma ORDER BY bereich;";
            cmd.Parameters.AddWithValue("@firma", firma);

            var zeilen = new List<BelegGestaltungZeile>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) zeilen.Add(Lies(r));
            return zeilen;
        }

        private static async Task<BelegGestaltungZeile> LiesEineAsync(
            SqlConnection con, int firma, string bereich, CancellationToken ct)
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText =
                $"SELECT {Spalten} FROM dbo.beleg_gestaltung WHERE firma_id = @firma AND bereich = @bereich;";
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.Add(new SqlParameter("@bereich", SqlDbType.NVarChar, 40)
            {
                Value = bereich
            });

            await using var r = await cmd.ExecuteReaderAsync(ct);
            return await r.ReadAsync(ct) ? Lies(r) : null;
        }

        /// <summary>
        /// The column indices follow the order in Spalten and in the OUTPUT lists of SchreibeAsync.
        /// geaendert_von is the only column read as nullable.
        /// </summary>
        private static BelegGestaltungZeile Lies(SqlDataReader r) => new BelegGestaltungZeile(
            r.GetString(0),   // bereich
            r.GetString(1),   // daten_json
            r.GetInt32(2),    // version
            r.GetDateTime(3), // geaendert_am
            r.IsDBNull(4) ? null : r.GetString(4)); // geaendert_von
    }
}
