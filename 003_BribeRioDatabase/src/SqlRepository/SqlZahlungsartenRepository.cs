/*
 * Keeps the list of payment methods for the current company in a SQL Server table and reads how
 * those names are used elsewhere. Every public method opens and disposes its own connection from
 * the factory, and every query is filtered by the company id the provider returns at that moment.
 * Loading, creating, changing and deleting first check that the table exists: loading then reports
 * a not-set-up state, and the others throw. Changes and deletes use an optimistic version check,
 * so a stale version read by the caller ends in a conflict exception. The remaining methods query
 * the customer and incoming-payment tables to list recent names, count uses by exact match and
 * rename customer entries.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Zahlungsarten;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Pflegt die Zahlungsarten.
    /// </summary>
    public sealed class SqlZahlungsartenRepository : IZahlungsartenQuelle
    {
        /// <summary>
        /// Spliced into the SQL text rather than passed as a parameter, so it has to stay a fixed
        /// constant.
        /// </summary>
        private const string Tabelle = "zahlungsarten";
        /// <summary>
        /// Order matters: Lies reads these columns by position 0 to 7, and the INSERT builds its
        /// OUTPUT list from this text by replacing ", " with ", INSERTED.", so "id, firma_id"
        /// becomes "INSERTED.id, INSERTED.firma_id".
        /// </summary>
        private const string Spalten =
            "id, firma_id, name, eigen, ausgeblendet, version, erstelldatum, aenderungsdatum";
        /// <summary>
        /// Appended directly after an equality test, it makes that one comparison binary, so case
        /// and accents must match exactly.
        /// </summary>
        private const string Genau =
            "COLLATE Latin1_General_100_BIN2"; // „Pfad" ≠ „pfad", wie es die Pflege will

        // Altbestände wachsen ohne Grenze, die Liste nicht mit ihnen.
        private const int HoechstAnzahl = 1000;

        /// <summary>
        /// Called once per operation; the method that calls it owns and disposes the connection.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read anew for every command instead of being cached, so each call uses whichever company
        /// is current at that moment.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;

        public SqlZahlungsartenRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider)
        {
            _connectionFactory =
                connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider =
                firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        }

        public async Task<ZahlungsartenStand> LadeAsync(CancellationToken ct = default)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            // A missing table is a normal state for reading, so it is returned as a value instead
            // of being thrown.
            if (!await TabelleVorhandenAsync(con, ct))
                return ZahlungsartenStand.NichtEingerichtet;

            await using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT " + Spalten + " FROM dbo.[" + Tabelle + "]" +
                              " WHERE firma_id = @firma ORDER BY name;";
            cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());

            var zeilen = new List<ZahlungsartZeile>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) zeilen.Add(Lies(r));

            // Rows are already filtered by company and sorted by name in SQL.
            return new ZahlungsartenStand
            {
                Eingerichtet = true,
                Zeilen = zeilen,
            };
        }

        /// <summary>
        /// Legt eine Zahlungsart der aktuellen Firma an; die Firma kommt nie vom Aufrufer, der Stand
        /// beginnt bei 1.
        /// </summary>
        public async Task<ZahlungsartZeile> AnlegenAsync(ZahlungsartZeile zeile, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(zeile);
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            if (!await TabelleVorhandenAsync(con, ct))
                throw new ZahlungsartenNichtEingerichtetException();

            await using var cmd = con.CreateCommand();
            // The id comes from the caller, but the version starts at 1 and both timestamps are
            // set by the server in UTC. OUTPUT returns the stored row, so the caller gets these
            // server values back without a second query.
            cmd.CommandText =
                $"INSERT INTO dbo.[{Tabelle}] (id, firma_id, name, eigen, ausgeblendet, version, erstelldatum, aenderungsdatum) " +
                "OUTPUT INSERTED." + Spalten.Replace(", ", ", INSERTED.") + " " +
                "VALUES (@id, @firma, @name, @eigen, @aus, 1, SYSUTCDATETIME(), SYSUTCDATETIME());";
            cmd.Parameters.AddWithValue("@id", zeile.Id);
            cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
            // A null name is stored as an empty string, and surrounding whitespace is removed
            // before the unique check runs.
            cmd.Parameters.AddWithValue("@name", (zeile.Name ?? "").Trim());
            cmd.Parameters.AddWithValue("@eigen", zeile.Eigen);
            cmd.Parameters.AddWithValue("@aus", zeile.Ausgeblendet);

            try
            {
                await using var r = await cmd.ExecuteReaderAsync(ct);
                // A successful insert yields exactly one OUTPUT row, so the result of ReadAsync is
                // not checked.
                await r.ReadAsync(ct);
                return Lies(r);
            }
            catch (SqlException ex) when (DbUniqueViolation.IstSqlNummer(ex.Number))
            {
                // A unique-key violation, recognised by its SQL error number, becomes the
                // duplicate exception, which is given the original SqlException.
                throw new ZahlungsartDoppeltException(ex);
            }
        }

        public async Task AendernAsync(
            Guid id, int gelesenerStand, string? neuerName, bool? ausgeblendet, CancellationToken ct = default)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            if (!await TabelleVorhandenAsync(con, ct))
                throw new ZahlungsartenNichtEingerichtetException();

            // Nur was sich ändert: wer nur umbenennt, kippt damit nicht „eigen“.
            var saetze = new List<string>
            {
                "version = version + 1",
                "aenderungsdatum = SYSUTCDATETIME()",
            };

            await using var cmd = con.CreateCommand();
            // Null means leave unchanged. If both values are null, only the version and change
            // date are updated, and the stale-version check still applies.
            if (neuerName is not null)
            {
                saetze.Add("name = @name");
                cmd.Parameters.AddWithValue("@name", neuerName.Trim());
            }
            if (ausgeblendet.HasValue)
            {
                saetze.Add("ausgeblendet = @aus");
                cmd.Parameters.AddWithValue("@aus", ausgeblendet.Value);
            }

            // With only a new name, the SET list reads "version = version + 1, aenderungsdatum =
            // SYSUTCDATETIME(), name = @name".
            cmd.CommandText =
                $"UPDATE dbo.[{Tabelle}] SET {string.Join(", ", saetze)} " +
                "WHERE id = @id AND firma_id = @firma AND version = @stand;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@stand", gelesenerStand);

            try
            {
                // Zero rows covers three cases that are not told apart: the id does not exist, it
                // belongs to another company, or its version has moved on since it was read.
                if (await cmd.ExecuteNonQueryAsync(ct) == 0)
                    throw new ZahlungsartKonfliktException();
            }
            catch (SqlException ex) when (DbUniqueViolation.IstSqlNummer(ex.Number))
            {
                // A rename to a name that already exists breaks the unique key and is reported the
                // same way as when creating.
                throw new ZahlungsartDoppeltException(ex);
            }
        }

        public async Task LoeschenAsync(Guid id, int gelesenerStand, CancellationToken ct = default)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            if (!await TabelleVorhandenAsync(con, ct))
                throw new ZahlungsartenNichtEingerichtetException();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.[" + Tabelle + "]" +
                              " WHERE id = @id AND firma_id = @firma AND version = @stand;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@stand", gelesenerStand);

            // Deleting has the same version condition as changing, so a row edited since it was
            // read is not removed.
            if (await cmd.ExecuteNonQueryAsync(ct) == 0)
                throw new ZahlungsartKonfliktException();
        }

        public async Task<IReadOnlyList<string>> ZuletztVerwendetAsync(
            ZahlungsartKontext kontext, int anzahl, CancellationToken ct = default)
        {
            // Keeps the TOP value in range: 0 becomes 1 and 5000 becomes 1000.
            var n = Math.Clamp(anzahl, 1, HoechstAnzahl);

            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            await using var cmd = con.CreateCommand();
            // Kunde takes the newest customers by id with a non-blank method. The other two read
            // incoming payments that have no external key or one starting with MASSE:, and differ
            // only in requiring dokument_id or eingangbuch_id above zero. Values are not
            // deduplicated.
            cmd.CommandText = kontext switch
            {
                // Die Kundenmaske.
                ZahlungsartKontext.Kunde =>
                    "SELECT TOP (@n) Zahlungsart FROM dbo.Kunden WHERE firma_id = @firma " +
                    "AND Zahlungsart IS NOT NULL AND LTRIM(RTRIM(Zahlungsart)) <> N'' ORDER BY id DESC;",
                ZahlungsartKontext.Vorgang =>
                    "SELECT TOP (@n) zahlungsart FROM dbo.eingangbuch_Zahlungseingaenge " +
                    "WHERE firma_id = @firma AND dokument_id > 0 " +
                    "AND (external_reference_key IS NULL OR external_reference_key LIKE N'MASSE:%') " +
                    "ORDER BY id DESC;",
                _ => // Offener Posten
                    "SELECT TOP (@n) zahlungsart FROM dbo.eingangbuch_Zahlungseingaenge " +
                    "WHERE firma_id = @firma AND eingangbuch_id > 0 " +
                    "AND (external_reference_key IS NULL OR external_reference_key LIKE N'MASSE:%') " +
                    "ORDER BY id DESC;",
            };

            cmd.Parameters.AddWithValue("@n", n);
            cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());

            var werte = new List<string?>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                werte.Add(r.IsDBNull(0) ? null : Convert.ToString(r.GetValue(0), CultureInfo.InvariantCulture));
            return werte!;
        }

        public async Task<ZahlungsartVerwendung> VerwendungAsync(string name, CancellationToken ct = default)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            await using var cmd = con.CreateCommand();
            // Returns one row with two counts, customers first and payments second, both using the
            // binary collation, so "Bar" and "bar" are counted apart. A null name is searched as
            // an empty string.
            cmd.CommandText =
                "\r\nSELECT (SELECT COUNT(*) FROM dbo.Kunden WHERE firma_id = @firma " +
                        "AND Zahlungsart = @name " + Genau + "),\r\n" +
                "       (SELECT COUNT(*) FROM dbo.eingangbuch_Zahlungseingaenge WHERE firma_id = @firma " +
                        "AND zahlungsart = @name " + Genau + ");";
            cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@name", name ?? "");

            await using var r = await cmd.ExecuteReaderAsync(ct);
            await r.ReadAsync(ct);
            return new ZahlungsartVerwendung(
                Convert.ToInt32(r.GetValue(0)),
                Convert.ToInt32(r.GetValue(1)));
        }

        /// <summary>
        /// Returns the number of customer rows changed. There is no table check, and payment
        /// entries keep the old name.
        /// </summary>
        public async Task<int> KundenUmbenennenAsync(string alt, string neu, CancellationToken ct = default)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            await using var cmd = con.CreateCommand();
            cmd.CommandText =
                "UPDATE dbo.Kunden SET Zahlungsart = @neu, Aenderungsdatum = @jetzt " +
                "WHERE firma_id = @firma AND Zahlungsart = @alt " + Genau + ";";
            cmd.Parameters.AddWithValue("@neu", neu);
            // The change date is written as local time in text form, for example "05.03.2024
            // 14:07:09", not as a server timestamp.
            cmd.Parameters.AddWithValue("@jetzt",
                DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@alt", alt);

            return await cmd.ExecuteNonQueryAsync(ct);
        }

        /// <summary>
        /// Looks up one row by id within the given company and returns null when no row matches.
        /// </summary>
        private static async Task<ZahlungsartZeile?> NachIdAsync(
            SqlConnection con, Guid id, int firma, CancellationToken ct)
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT " + Spalten + " FROM dbo.[" + Tabelle + "]" +
                              " WHERE id = @id AND firma_id = @firma;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma", firma);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            return await r.ReadAsync(ct) ? Lies(r) : null;
        }

        /// <summary>
        /// Relies on the column order of Spalten; only the two dates may be NULL, and they become
        /// null values.
        /// </summary>
        private static ZahlungsartZeile Lies(SqlDataReader r) => new()
        {
            Id = r.GetGuid(0),
            FirmaId = Convert.ToInt32(r.GetValue(1)),
            Name = Convert.ToString(r.GetValue(2)) ?? "",
            Eigen = Convert.ToBoolean(r.GetValue(3)),
            Ausgeblendet = Convert.ToBoolean(r.GetValue(4)),
            Version = Convert.ToInt32(r.GetValue(5)),
            Erstelldatum = r.IsDBNull(6) ? null : Convert.ToDateTime(r.GetValue(6)),
            Aenderungsdatum = r.IsDBNull(7) ? null : Convert.ToDateTime(r.GetValue(7)),
        };

        /// <summary>
        /// OBJECT_ID returns NULL for a missing object, so the scalar is 1 or 0. Any other result
        /// type also counts as missing.
        /// </summary>
        private static async Task<bool> TabelleVorhandenAsync(SqlConnection con, CancellationToken ct)
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(@t) IS NULL THEN 0 ELSE 1 END;";
            cmd.Parameters.AddWithValue("@t", "dbo." + Tabelle);
            return await cmd.ExecuteScalarAsync(ct) is int wert && wert == 1;
        }
    }
}
