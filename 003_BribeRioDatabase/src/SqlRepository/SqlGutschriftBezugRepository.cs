/*
 * Stores and reads the links between a credit note and the invoices it refers to, in one SQL
 * table, always filtered by the company id from the provider. Both read paths build a WHERE
 * fragment and go through LadenAsync, which checks that the table exists first and returns the
 * NichtEingerichtet state if it does not. ErsetzenAsync swaps out all links of one credit note
 * inside a single transaction and writes the generated keys back into the passed rows.
 * KandidatenAsync looks up matching invoices in the document table by normalized invoice number.
 * Each call opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Beleg;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SoT-Bezüge einer Gutschrift auf `dbo.[eingangbuch_gutschrift_bezuege]`. Belegt die tatsächlich
    /// gesetzten Verknüpfungen einer fertig zugeordneten Gutschrift. `firma_id` ist Pflichtfilter.
    /// Fehlt die Tabelle (Migration nicht gelaufen), ist der Stand “nicht eingerichtet”.
    /// </summary>
    public sealed class SqlGutschriftBezugRepository : IGutschriftBezugRepository
    {
        /// <summary>
        /// Table names are interpolated into SQL text rather than bound as parameters. The column
        /// order in Spalten must match the ordinal indices used in Lies.
        /// </summary>
        private const string Tabelle = "eingangbuch_gutschrift_bezuege";
        private const string TabelleBeleg = "eingangbuch";
        private const string Spalten = "id, firma_id, gutschrift_id, rechnung_id, rechnungsnr, betrag, quelle, erstellt_am, erstellt_von";

        /// <summary>
        /// The providers are invoked on every call rather than cached, so the company and user are
        /// taken fresh per operation.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid> _userIdProvider;

        public SqlGutschriftBezugRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        public Task<GutschriftBezugStand> FuerGutschriftAsync(int gutschriftId, CancellationToken ct = default)
            => LadenAsync("gutschrift_id = @g", cmd => cmd.Parameters.AddWithValue("@g", gutschriftId), ct);

        public Task<GutschriftBezugStand> FuerRechnungAsync(int rechnungId, string rechnungsnr, CancellationToken ct = default)
        {
            var nr = GutschriftBezugErkennung.Norm(rechnungsnr);
            return LadenAsync(
                "(rechnung_id = @r OR (rechnung_id IS NULL AND @nr <> N'' AND rechnungsnr = @nr))",
                cmd =>
                {
                    cmd.Parameters.AddWithValue("@r", rechnungId);
                    cmd.Parameters.AddWithValue("@nr", nr);
                },
                ct);
        }

        public async Task ErsetzenAsync(int gutschriftId, IReadOnlyList<GutschriftBezugZeile> zeilen, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(zeilen);
            var firma = _firmaIdProvider();
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            // Unlike the read methods, a missing table makes a write throw instead of returning a
            // state.
            if (!await TabelleVorhandenAsync(con, ct))
                throw new GutschriftBezugNichtEingerichtetException();

            // The delete and all inserts share one transaction, so if an insert fails, disposing
            // the uncommitted transaction rolls back and the old links remain.
            await using var tx = (SqlTransaction)await con.BeginTransactionAsync(ct);
            await using (var del = con.CreateCommand())
            {
                del.Transaction = tx;
                del.CommandText = $"DELETE FROM dbo.[{Tabelle}] WHERE firma_id = @firma AND gutschrift_id = @g;";
                del.Parameters.AddWithValue("@firma", firma);
                del.Parameters.AddWithValue("@g", gutschriftId);
                await del.ExecuteNonQueryAsync(ct);
            }

            // The user is read once for all rows, and Guid.Empty is stored as NULL.
            var benutzer = _userIdProvider();
            // Each entry becomes its own row, with no de-duplication in this code. An empty list
            // just removes all links of the credit note.
            foreach (var z in zeilen)
            {
                await using var ins = con.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = $@"
INSERT INTO dbo.[{Tabelle}] (firma_id, gutschrift_id, rechnung_id, rechnungsnr, betrag, quelle, erstellt_von)
OUTPUT INSERTED.id
VALUES (@firma, @g, @r, @nr, @betrag, @quelle, @benutzer);";
                ins.Parameters.AddWithValue("@firma", firma);
                ins.Parameters.AddWithValue("@g", gutschriftId);
                ins.Parameters.AddWithValue("@r", (object?)z.RechnungId ?? DBNull.Value);
                ins.Parameters.AddWithValue("@nr", GutschriftBezugErkennung.Norm(z.Rechnungsnr));
                ins.Parameters.AddWithValue("@betrag", (object?)z.Betrag ?? DBNull.Value);
                // A blank source is stored as "text", the same default that Lies applies to NULL.
                ins.Parameters.AddWithValue("@quelle", string.IsNullOrWhiteSpace(z.Quelle) ? "text" : z.Quelle);
                ins.Parameters.AddWithValue("@benutzer", benutzer == Guid.Empty ? DBNull.Value : benutzer);
                // The caller's row objects are changed in place, receiving the new id from OUTPUT
                // INSERTED.id together with the company and credit-note ids.
                z.Id = Convert.ToInt32(await ins.ExecuteScalarAsync(ct));
                z.FirmaId = firma;
                z.GutschriftId = gutschriftId;
            }

            await tx.CommitAsync(ct);
        }

        public async Task<IReadOnlyList<GutschriftBezugKandidat>> KandidatenAsync(IReadOnlyCollection<string> rechnungsnummern, CancellationToken ct = default)
        {
            // A null collection counts as empty, and numbers that normalize to empty are dropped.
            // Only the first 100 distinct numbers are queried, so with 150 inputs the last 50 are
            // never matched.
            var nummern = (rechnungsnummern ?? Array.Empty<string>())
                .Select(GutschriftBezugErkennung.Norm)
                .Where(n => n.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .Take(100)   // hält das IN (...) klein
                .ToList();
            if (nummern.Count == 0)
                return Array.Empty<GutschriftBezugKandidat>();

            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            await using var cmd = con.CreateCommand();
            // Only the placeholder names @n0 to @nN are placed in the SQL text, and each number is
            // bound as its own parameter. The SQL side strips spaces and uppercases the stored
            // number, so a match needs Norm to produce that same form.
            var platzhalter = nummern.Select((_, i) => "@n" + i).ToList();
            cmd.CommandText = $@"
SELECT id, externeRechnungsNr, zahlungsempfaengerName, rechnungsdatum, brutto
FROM dbo.[{TabelleBeleg}]
WHERE firma_id = @firma AND UPPER(REPLACE(externeRechnungsNr, N' ', N'')) IN ({string.Join(", ", platzhalter)});";
            cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
            for (var i = 0; i < nummern.Count; i++)
                cmd.Parameters.AddWithValue(platzhalter[i], nummern[i]);

            var liste = new List<GutschriftBezugKandidat>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // A NULL date becomes default(DateTime), and a NULL gross amount becomes 0.
                liste.Add(new GutschriftBezugKandidat(
                    Convert.ToInt32(r.GetValue(0)),
                    r.IsDBNull(1) ? null : Convert.ToString(r.GetValue(1)),
                    r.IsDBNull(2) ? null : Convert.ToString(r.GetValue(2)),
                    r.IsDBNull(3) ? default : Convert.ToDateTime(r.GetValue(3)),
                    r.IsDBNull(4) ? 0m : Convert.ToDecimal(r.GetValue(4))));
            }
            return liste;
        }

        /// <summary>
        /// The bedingung text is joined to the company filter with AND, so an OR condition must be
        /// wrapped in parentheses, as FuerRechnungAsync does. The parameter callback must add every
        /// parameter that bedingung references.
        /// </summary>
        private async Task<GutschriftBezugStand> LadenAsync(string bedingung, Action<SqlCommand> parameter, CancellationToken ct)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            if (!await TabelleVorhandenAsync(con, ct))
                return GutschriftBezugStand.NichtEingerichtet;

            await using var cmd = con.CreateCommand();
            cmd.CommandText = $"SELECT {Spalten} FROM dbo.[{Tabelle}] WHERE firma_id = @firma AND {bedingung} ORDER BY id;";
            cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
            parameter(cmd);

            var zeilen = new List<GutschriftBezugZeile>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                zeilen.Add(Lies(r));
            return new GutschriftBezugStand { Eingerichtet = true, Zeilen = zeilen };
        }

        /// <summary>
        /// The reader is read by position in the order of Spalten. A NULL invoice number falls back
        /// to an empty string and a NULL source to "text". GetGuid expects the creator column to be
        /// a uniqueidentifier.
        /// </summary>
        private static GutschriftBezugZeile Lies(SqlDataReader r) => new()
        {
            Id = Convert.ToInt32(r.GetValue(0)),
            FirmaId = Convert.ToInt32(r.GetValue(1)),
            GutschriftId = Convert.ToInt32(r.GetValue(2)),
            RechnungId = r.IsDBNull(3) ? null : Convert.ToInt32(r.GetValue(3)),
            Rechnungsnr = Convert.ToString(r.GetValue(4)) ?? "",
            Betrag = r.IsDBNull(5) ? null : Convert.ToDecimal(r.GetValue(5)),
            Quelle = r.IsDBNull(6) ? "text" : Convert.ToString(r.GetValue(6)) ?? "text",
            ErstelltAm = r.IsDBNull(7) ? default : Convert.ToDateTime(r.GetValue(7)),
            ErstelltVon = r.IsDBNull(8) ? null : r.GetGuid(8),
        };

        /// <summary>
        /// OBJECT_ID returns NULL when the table does not exist. Because this check runs on every
        /// call, the state changes as soon as the migration has run.
        /// </summary>
        private static async Task<bool> TabelleVorhandenAsync(SqlConnection con, CancellationToken ct)
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(@t) IS NULL THEN 0 ELSE 1 END;";
            cmd.Parameters.AddWithValue("@t", "dbo." + Tabelle);
            // Any result other than the integer 1 counts as the table being absent.
            return await cmd.ExecuteScalarAsync(ct) is int i && i == 1;
        }
    }
}
