/*
 * Reads and writes stock-taking data against SQL Server. Every statement filters on the current
 * firm's `firma_id`, taken from `GetCtx()`. The bulk reads and the bulk assignment split their ID
 * lists into blocks of 1000 on one open connection, because each block's `IN` list becomes its own
 * command parameters. The campaign person and placement methods run inside
 * `ZustaendigkeitsTabellen`, and the valuation read runs inside `BewertungsSpalten`; these turn
 * specific missing-table or missing-column server errors into domain exceptions. Each public
 * method opens and disposes its own connection, so no connection state is shared between calls.
 */
using Microsoft.Data.SqlClient;
using BribeRio.Database.SqlApi;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using BribeRio.SharedModels.Lager.Inventur.Positionen;
using BribeRio.SharedModels.Lager.Inventur.Rueckgaengig;
using BribeRio.SharedModels.Lager.WareneingangLagerbuchung;
using BribeRio.SharedModels.Haendler;
using System.Data;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Lagerwirtschaft + Inventur: Inventurpositionen, Zuständigkeitskampagnen und Bewertungen —
/// SQL-Nativ via <see cref="Schnittstellen.ILagerRepository"/>. Gelesen und gebucht wird immer gegen den
/// eingeloggten Mandanten (<c>firma_id</c> aus der Sitzung) — nie gegen eine gesendete ID.
/// </summary>
public sealed partial class SqlLagerRepository : ILagerRepository
{
    /// <summary>
    /// Positionen zu mehreren Inventuren in EINEM Durchgang. Eine <c>OR</c>-Kette mit Inventuren-ID-Parameter je
    /// ID scheitert ab ~2100 Parametern (SQL Server kennt 2100 Parameter pro Befehl) — das trifft die Haupt- wie
    /// auch die Posten-Inventur über die Gesamtzahl der Produkte. Akzeptiert <paramref name="inventurIds"/> daher
    /// beliebig lang und schickt die ID-Parameter in <c>IN (@i0, @i1, …)</c>-Blöcken à 1000 an den Server.
    /// </summary>
    public async Task<List<InventurPosition>> GetInventurPositionenFuerInventurenAsync(IEnumerable<int> inventurIds)
    {
        // Null input counts as empty, and duplicates are removed before chunking, so each ID is
        // queried only once. For example, [5, 5, 7] becomes [5, 7].
        List<int> ids = inventurIds?.Distinct().ToList() ?? [];
        var ergebnis = new List<InventurPosition>();
        // An empty list returns at once, without reading the context or opening a connection.
        if (ids.Count == 0)
        {
            return ergebnis;
        }

        SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
        await using SqlConnection con = _connectionFactory();
        await con.OpenAsync();
        // For 2500 IDs, the blocks hold 1000, 1000 and 500 IDs. Each command then carries at most
        // 1000 `@iN` parameters plus `@firma_id`, which stays under the 2100-parameter limit.
        foreach (int[] chunk in ids.Chunk(1000))
        {
            // Each block gets a fresh command, so it carries only the placeholders `InListe` adds
            // for that block.
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = $"""
                SELECT * FROM dbo.[{TblInventurPos}]
                WHERE firma_id = @firma_id AND inventur_id IN ({InListe(cmd, chunk, "i")})
                ORDER BY inventur_id, produkt_id;
                """;
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            // The reader is disposed at the end of each iteration, before the next block's command
            // runs on the same connection.
            await using SqlDataReader r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                ergebnis.Add(SqlModelMapper.Map<InventurPosition>(r));
            }
        }

        // The SQL `ORDER BY` sorts only within one block. Because blocks follow the input order of
        // IDs, rows of inventory 3 in the second block would otherwise come after inventory 9 from
        // the first block.
        return ergebnis.OrderBy(p => p.InventurId).ThenBy(p => p.ProduktId).ToList();
    }

    /// <summary>
    /// Tabellen der Zuständigkeitskampagne sind eine Aufsatzschicht der Lagerwirtschaft: Fehlen sie, übersetzt
    /// diese Methode den Fehler 208/207 in die fachliche <see cref="InventurZustaendigkeitenNichtVerfuegbarException"/>
    /// bzw. <see cref="InventurKampagnenNichtVerfuegbarException"/> — den „noch nicht eingerichtet“-Zustand
    /// erkennt der Aufrufer so am Ausnahmetyp, nicht anhand des rohen Servertextes.
    /// </summary>
    private static async Task<T> ZustaendigkeitsTabellen<T>(Func<Task<T>> aufruf)
    {
        // The `aufruf` lambdas are async, so errors inside them, including argument checks,
        // surface here through the awaited task.
        try
        {
            return await aufruf();
        }
        catch (SqlException ex) when (
            (ex.Number == 208 || ex.Number == 207)
            && InventurZustaendigkeitenNichtVerfuegbarException.IstFehlend(ex.Message))
        {
            throw new InventurZustaendigkeitenNichtVerfuegbarException(ex);
        }
        catch (SqlException ex) when (ex.Number == 208 && ex.Message.Contains("inventur_kampagne", StringComparison.OrdinalIgnoreCase))
        {
            throw new InventurKampagnenNichtVerfuegbarException(ex);
        }
    }

    /// <summary>Personen einer Zuständigkeitskampagne (<c>inventur_kampagne_personen</c>).</summary>
    public Task<List<InventurKampagnePerson>> GetInventurKampagnePersonenAsync(int kampagneId) =>
    ZustaendigkeitsTabellen(async () =>
    {
        SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
        var liste = new List<InventurKampagnePerson>();
        await using SqlConnection con = _connectionFactory();
        await con.OpenAsync();
        await using SqlCommand cmd = con.CreateCommand();
        // Rows are ordered by `id`, so persons come back in insertion order of their identity
        // values.
        cmd.CommandText = $"""
            SELECT id, firma_id, kampagne_id, name, benutzer_id, angelegt_am
            FROM dbo.[{TblKampagnePerson}]
            WHERE firma_id = @firma_id AND kampagne_id = @kampagne
            ORDER BY id;
            """;
        cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
        cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = kampagneId });
        await using SqlDataReader r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            liste.Add(SqlModelMapper.Map<InventurKampagnePerson>(r));
        }

        return liste;
    });

    /// <summary>Legt eine Person einer Kampagne an und gibt sie mit ihrer neuen ID zurück.</summary>
    public Task<InventurKampagnePerson> InsertInventurKampagnePersonAsync(InventurKampagnePerson person) =>
        ZustaendigkeitsTabellen(async () =>
        {
            // `ArgumentNullException` is not a `SqlException`, so it passes through the wrapper
            // untouched.
            ArgumentNullException.ThrowIfNull(person);
            SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
            // The caller's `FirmaId` is overwritten, so the returned object matches the stored
            // row.
            person.FirmaId = ctx.firma_id;
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = $"""
                INSERT INTO dbo.[{TblKampagnePerson}] (firma_id, kampagne_id, name, benutzer_id, angelegt_am)
                OUTPUT INSERTED.id
                VALUES (@firma_id, @kampagne, @name, @benutzer, @am);
                """;
            cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
            cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = person.KampagneId });
            // A null name is stored as an empty string.
            cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 40) { Value = person.Name ?? "" });
            // The cast to `object` lets `DBNull.Value` share a type with the Guid. With the cast,
            // a null `BenutzerId` is written as SQL NULL.
            cmd.Parameters.Add(new SqlParameter("@benutzer", SqlDbType.UniqueIdentifier) { Value = person.BenutzerId ?? (object)DBNull.Value });
            // An unset timestamp (`default`, i.e. 0001-01-01) is replaced by the current UTC time.
            cmd.Parameters.Add(new SqlParameter("@am", SqlDbType.DateTime2) { Value = person.AngelegtAm == default ? DateTime.UtcNow : person.AngelegtAm });
            // `OUTPUT INSERTED.id` returns one single-column row, which `ExecuteScalarAsync` reads
            // as the new identity.
            person.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            return person;
        });

    /// <summary>Benennt eine Person einer Kampagne um — nur ihren Namen, nicht die Kampagne.</summary>
    public Task<bool> UpdateInventurKampagnePersonNameAsync(int kampagneId, int personId, string name) =>
        ZustaendigkeitsTabellen(async () =>
        {
            SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            await using SqlCommand cmd = con.CreateCommand();
            // The `kampagne_id` condition keeps a correct person ID from renaming a person in a
            // different campaign. No match yields `false`.
            cmd.CommandText = $"""
                UPDATE dbo.[{TblKampagnePerson}] SET name = @name
                WHERE id = @id AND firma_id = @firma_id AND kampagne_id = @kampagne;
                """;
            cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 40) { Value = name ?? "" });
            cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = personId });
            cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
            cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = kampagneId });
            return await cmd.ExecuteNonQueryAsync() > 0;
        });

    /// <summary>
    /// Löscht eine Person NUR wenn ihr kein Platz zugewiesen ist.
    /// Gibt <c>false</c>, wenn sie genutzt wird oder nicht gefunden wurde.
    /// </summary>
    public Task<bool> DeleteInventurKampagnePersonAsync(int kampagneId, int personId) =>
        ZustaendigkeitsTabellen(async () =>
        {
            SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            await using SqlCommand cmd = con.CreateCommand();
            // `NOT EXISTS` checks placements of this firm in any campaign for this person. The
            // return value does not tell "still assigned" apart from "not found".
            cmd.CommandText = $"""
                DELETE FROM dbo.[{TblKampagnePerson}]
                WHERE id = @id AND firma_id = @firma_id AND kampagne_id = @kampagne
                  AND NOT EXISTS (SELECT 1 FROM dbo.[{TblKampagnePlatz}] WHERE firma_id = @firma_id AND person_id = @id);
                """;
            cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = personId });
            cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
            cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = kampagneId });
            return await cmd.ExecuteNonQueryAsync() > 0;
        });

    /// <summary>Eine Zeile je bei der Kampagne erfassten Lagerort einschließlich seiner Zuweisung (person_id NULL = frei).</summary>
    public Task<List<InventurKampagnePlatzZuweisung>> GetInventurKampagneZuweisungenAsync(int kampagneId) =>
        ZustaendigkeitsTabellen(async () =>
        {
            SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
            var liste = new List<InventurKampagnePlatzZuweisung>();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = $"""
                SELECT id, firma_id, kampagne_id, lagerort_id, person_id
                FROM dbo.[{TblKampagnePlatz}]
                WHERE firma_id = @firma_id AND kampagne_id = @kampagne
                ORDER BY lagerort_id;
                """;
            cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
            cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = kampagneId });
            await using SqlDataReader r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                liste.Add(SqlModelMapper.Map<InventurKampagnePlatzZuweisung>(r));
            }

            return liste;
        });

    /// <summary>
    /// Weist Plätze einer Person zu bzw. gibt sie frei (<paramref name="personId"/> null). NUR person_id
    /// ändert sich — ein Zählstand in <c>inventur_positionen</c> wird hier nicht berührt.
    /// </summary>
    public Task<int> UpdateInventurKampagneZuweisungAsync(int kampagneId, IEnumerable<int> lagerortIds, int? personId) =>
        ZustaendigkeitsTabellen(async () =>
        {
            // An empty list returns 0 before any connection or transaction is opened.
            List<int> ids = lagerortIds?.Distinct().ToList() ?? [];
            if (ids.Count == 0)
            {
                return 0;
            }

            SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();

            // Eine Transaktion über alle 1000er-Blöcke: ein einzelner UPDATE wäre
            // bei > 2100 Lagerort-Parametern nicht parametrisierbar.
            int geschrieben = 0;
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            // `BeginTransactionAsync` returns a `DbTransaction`, and the cast is needed to assign
            // it to `SqlCommand.Transaction`.
            await using SqlTransaction tx = (SqlTransaction)await con.BeginTransactionAsync();
            try
            {
                foreach (int[] chunk in ids.Chunk(1000))
                {
                    await using SqlCommand cmd = con.CreateCommand();
                    // While a local transaction is pending, ADO.NET refuses to run a command on
                    // the connection unless the command is enlisted in it.
                    cmd.Transaction = tx;
                    // A person who is not in this firm and campaign makes `EXISTS` false. Nothing
                    // is updated and the method returns 0 rather than throwing. Location IDs not
                    // registered for the campaign simply do not count.
                    cmd.CommandText = $"""
                        UPDATE dbo.[{TblKampagnePlatz}] SET person_id = @person
                        WHERE firma_id = @firma_id AND kampagne_id = @kampagne AND lagerort_id IN ({InListe(cmd, chunk, "o")})
                          AND (@person IS NULL OR EXISTS (SELECT 1 FROM dbo.[{TblKampagnePerson}]
                                                           WHERE id = @person AND firma_id = @firma_id AND kampagne_id = @kampagne));
                        """;

                    // Person muss zum Mandanten + zur Kampagne gehören (per EXISTS oben).
                    cmd.Parameters.Add(new SqlParameter("@person", SqlDbType.Int) { Value = personId ?? (object)DBNull.Value });
                    cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
                    cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = kampagneId });
                    // The count adds up the rows each block's UPDATE reports as affected. A place
                    // already assigned to the same person is still counted.
                    geschrieben += await cmd.ExecuteNonQueryAsync();
                }

                // Commit happens only after every block has succeeded, so a failure in a later
                // block also undoes the earlier blocks.
                await tx.CommitAsync();
            }
            catch
            {
                try
                {
                    // A failing rollback is ignored, so that `throw;` rethrows the original
                    // exception with its stack trace.
                    await tx.RollbackAsync();
                }
                catch
                {
                }

                throw;
            }

            return geschrieben;
        });

    /// <summary>Setzt den Verantwortlichen einer Kampagne, solange sie in Vorbereitung oder laufend ist.</summary>
    public Task<bool> UpdateInventurKampagneVerantwortlichAsync(int kampagneId, Guid verantwortlichVon, string verantwortlichVonName) =>
        KampagnenTabellen(async () =>
        {
            SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            await using SqlCommand cmd = con.CreateCommand();
            // Only campaigns whose status is preparation or running are updated. For any other
            // status, or an unknown ID or firm, the method returns `false`.
            cmd.CommandText = """
                UPDATE dbo.[inventur_kampagnen]
                SET verantwortlich_von = @von, verantwortlich_von_name = @name
                WHERE id = @id AND firma_id = @firma AND status IN (@vorbereitung, @laufend);
                """;
            cmd.Parameters.Add(new SqlParameter("@von", SqlDbType.UniqueIdentifier) { Value = verantwortlichVon });
            // A null name is stored as an empty string.
            cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 200) { Value = verantwortlichVonName ?? "" });
            cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = kampagneId });
            cmd.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = ctx.firma_id });
            cmd.Parameters.Add(new SqlParameter("@vorbereitung", SqlDbType.Int) { Value = (int)InventurKampagneStatus.Vorbereitung });
            cmd.Parameters.Add(new SqlParameter("@laufend", SqlDbType.Int) { Value = (int)InventurKampagneStatus.Laufend });
            return await cmd.ExecuteNonQueryAsync() > 0;
        });

    /// <summary>
    /// Zeitpunkt der letzten Zählung je Inventur (Blatt-, Haupt- oder Posten-Inventur — alle Zeilen liegen in
    /// <c>inventur_positionen</c>). Gibt nur Inventuren mit mindestens einer Zählung zurück; Inventuren ohne
    /// Ergebnis bleiben schlicht nicht im Dictionary.
    /// </summary>
    public async Task<Dictionary<int, DateTime>> GetLetzteZaehlungJeInventurAsync(IEnumerable<int> inventurIds)
    {
        List<int> ids = inventurIds?.Distinct().ToList() ?? [];
        var ergebnis = new Dictionary<int, DateTime>();
        if (ids.Count == 0)
        {
            return ergebnis;
        }

        SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
        await using SqlConnection con = _connectionFactory();
        await con.OpenAsync();
        foreach (int[] chunk in ids.Chunk(1000))
        {
            await using SqlCommand cmd = con.CreateCommand();
            // `gezaehlt_am IS NOT NULL` leaves out uncounted rows before `MAX`. An inventory with
            // only uncounted rows therefore produces no group and no dictionary entry.
            cmd.CommandText = $"""
                SELECT inventur_id, MAX(gezaehlt_am) AS letzte
                FROM dbo.[{TblInventurPos}]
                WHERE firma_id = @firma_id AND gezaehlt_am IS NOT NULL AND inventur_id IN ({InListe(cmd, chunk, "i")})
                GROUP BY inventur_id;
                """;
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await using SqlDataReader r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // After `Distinct`, each inventory ID falls into exactly one block and one group,
                // so this assignment never overwrites an earlier value.
                ergebnis[Convert.ToInt32(r.GetValue(0))] = SqlModelMapper.NormalizeSqlDateTime(r.GetDateTime(1));
            }
        }

        return ergebnis;
    }

    /// <summary>Übersetzt eine fehlende Bewertungsspalte (Fehler 207) in <see cref="InventurBewertungNichtVerfuegbarException"/>.</summary>
    private static async Task<T> BewertungsSpalten<T>(Func<Task<T>> aufruf)
    {
        try
        {
            return await aufruf();
        }
        catch (SqlException ex) when (ex.Number == 207 && ex.Message.Contains("ek_netto_gebucht", StringComparison.OrdinalIgnoreCase))
        {
            throw new InventurBewertungNichtVerfuegbarException(ex);
        }
    }

    /// <summary>Der gebuchte Nettowert je gezählter Position über <paramref name="inventurIds"/> (Inventur + Blätter +
    /// Posten, Grid <c>inventur_positionen</c>) — nur Zeilen MIT hinterlegtem Betrag. Je Inventur ID-genau:
    /// <c>IN (@i0, @i1, …)</c>-Blöcke à 1000 (dieselbe Technik wie <see cref="GetInventurPositionenFuerInventurenAsync"/>).</summary>
    public Task<List<InventurPositionBewertung>> GetInventurPositionBewertungenAsync(IEnumerable<int> inventurIds) =>
        BewertungsSpalten(async () =>
        {
            // Null input counts as empty and duplicates are removed, as in the position read, so
            // no row is returned twice.
            List<int> ids = inventurIds?.Distinct().ToList() ?? [];
            var ergebnis = new List<InventurPositionBewertung>();
            if (ids.Count == 0)
            {
                return ergebnis;
            }

            SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            foreach (int[] chunk in ids.Chunk(1000))
            {
                await using SqlCommand cmd = con.CreateCommand();
                // Rows without a booked net amount are filtered out in SQL.
                cmd.CommandText = $"""
                    SELECT id, firma_id, inventur_id, produkt_id, ek_netto_gebucht
                    FROM dbo.[{TblInventurPos}]
                    WHERE firma_id = @firma_id AND inventur_id IN ({InListe(cmd, chunk, "i")}) AND ek_netto_gebucht IS NOT NULL
                    ORDER BY inventur_id, id;
                    """;
                cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
                await using SqlDataReader r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    ergebnis.Add(SqlModelMapper.Map<InventurPositionBewertung>(r));
                }
            }

            // Re-sorting across blocks gives one overall order by inventory, then row ID, matching
            // the per-block SQL order.
            return ergebnis.OrderBy(b => b.InventurId).ThenBy(b => b.Id).ToList();
        });
}
