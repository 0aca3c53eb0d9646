/*
 * Maintains the per-company table of personal accounts, which gives customers debtor numbers and
 * suppliers creditor numbers. ErgaenzenAsync fills in missing numbers inside one transaction held
 * under an application lock, with number ranges derived from the company's ledger account length.
 * PersonenSeiteAsync pages through the accounts, optionally filtered by type, text or digit search
 * and a per-year "posted" flag; its count query and page query share the same CTE text from
 * BasisSql and the same parameters from Parameter. BebuchtAsync collects the four-digit ledger
 * accounts used in one year's incoming invoices. Every public method first checks that the table
 * exists and throws KontenplanNichtEingerichtetException if it does not.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Kontenplan;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>Lesendes und ergänzendes Gegenstück zur Finanzbuchhaltung des Desktops.</summary>
    public sealed class SqlKontenplanRepository : IKontenplanRepository
    {
        /// <summary>
        /// Interpolated into the SQL built in VergebenAsync and passed to VorhandenAsync for the
        /// existence checks.
        /// </summary>
        internal const string Tabelle = "kontenplan_personenkonten";

        /// <summary>Nur die Rechnungsarten selbst: Auftragsbestätigungen,
        /// Angebote und Proformarechnungen sind keine Buchung.</summary>
        internal const string Rechnungsarten =
            "N'Rechnung',N'Abschlagsrechnung',N'Schlussrechnung',N'Gutschrift',"
            + "N'Rechnungskorrektur',N'Stornorechnung'";

        /// <summary>
        /// Called once per public method; each connection is opened and disposed within that
        /// method, so no connection state is shared between calls.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read once at the start of each public method, so all statements in one call use the same
        /// company id.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;

        /// <summary>
        /// Both delegates are required, and a null argument throws ArgumentNullException.
        /// </summary>
        public SqlKontenplanRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider)
        {
            _connectionFactory = connectionFactory
                ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        }

        /// <summary>
        /// Returns how many debtor and creditor rows were inserted, plus a flag that is true when
        /// some customer or supplier still has no number after the inserts.
        /// </summary>
        public async Task<KontenplanErgaenzung> ErgaenzenAsync(CancellationToken ct = default)
        {
            int firma = _firmaIdProvider();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);

            // Ohne diese Tabelle ist der Kontenplan nicht eingerichtet.
            if (!await VorhandenAsync(con, Tabelle, ct))
                throw new KontenplanNichtEingerichtetException();

            // basis is 10 to the power of the length. With length 4, basis is 10000, so debtors
            // get 10000–69999 and creditors get 70000–99999. With the maximum length of 8, 10 *
            // basis is 10^9, which still fits in a long.
            int laenge = await SachkontenlaengeAsync(con, firma, ct);
            long basis = 1;
            for (int i = 0; i < laenge; i++) basis *= 10;

            // The numbering, the exhaustion check and the lock all share this transaction. If an
            // exception occurs before CommitAsync, disposal rolls back every insert.
            await using DbTransaction transaction = await con.BeginTransactionAsync(ct);
            var tx = (SqlTransaction)transaction;

            // Nummern zählen pro Art: ohne Sperre vergäben zwei gleichzeitige
            // Ergänzungen dieselbe Zahl, und eine von beiden Zeilen fiele
            // durch den eindeutigen Index — ein Fehler statt einer Nummer.
            await using (SqlCommand sperre = con.CreateCommand())
            {
                sperre.Transaction = tx;
                // With LockOwner 'Transaction', the lock is released at commit or rollback. The
                // 15000 ms timeout bounds the wait, and sp_getapplock returns a negative code on
                // timeout, deadlock or error.
                sperre.CommandText =
                    "DECLARE @r INT; EXEC @r = sp_getapplock @Resource = @res, @LockMode = 'Exclusive', "
                    + "@LockOwner = 'Transaction', @LockTimeout = 15000; SELECT @r;";
                // The resource name contains the company id, so additions for different companies
                // do not block each other.
                sperre.Parameters.AddWithValue("@res", $"kontenplan:{firma}");
                // Negativ heißt: die Sperre wurde nicht erlangt. Ohne diese
                // Prüfung liefe man ungeschützt weiter und fiele am eindeutigen
                // Index.
                if (Convert.ToInt32(await sperre.ExecuteScalarAsync(ct)) < 0)
                    throw new TimeoutException(
                        "Der Kontenplan wird gerade an einem anderen Arbeitsplatz ergänzt.");
            }

            // Debtor range: basis through 7 * basis - 1, for example 10000–69999.
            int debitoren = await VergebenAsync(
                con, tx, firma, "debitor", "dbo.Kunden", "kunde_id", basis, 7 * basis - 1, ct);
            // Creditor range: 7 * basis through 10 * basis - 1, for example 70000–99999.
            int kreditoren = await VergebenAsync(
                con, tx, firma, "kreditor", "dbo.Lieferanten", "lieferant_id",
                7 * basis, 10 * basis - 1, ct);

            // Bleiben Kunden oder Lieferanten ohne Nummer, ist der jeweilige
            // Nummernbereich ausgeschöpft.
            bool voll;
            // This runs after both inserts. Any remaining unnumbered customer or supplier can only
            // be one that VergebenAsync cut off at the upper bound of its range.
            await using (SqlCommand pruefen = con.CreateCommand())
            {
                pruefen.Transaction = tx;
                pruefen.CommandText =
                    "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.Kunden k WHERE k.firma_id = @f\r\n" +
                    "        AND NOT EXISTS (SELECT 1 FROM dbo.[kontenplan_personenkonten] p "
                    + "WHERE p.firma_id = @f AND p.kunde_id = k.Id))\r\n" +
                    "    OR EXISTS (SELECT 1 FROM dbo.Lieferanten l WHERE l.firma_id = @f\r\n" +
                    "        AND NOT EXISTS (SELECT 1 FROM dbo.[kontenplan_personenkonten] p "
                    + "WHERE p.firma_id = @f AND p.lieferant_id = l.Id)) THEN 1 ELSE 0 END;";
                pruefen.Parameters.AddWithValue("@f", firma);
                object ausschoepfung = await pruefen.ExecuteScalarAsync(ct);
                voll = Convert.ToInt32(ausschoepfung) == 1;
            }

            // Committing releases the application lock.
            await transaction.CommitAsync(ct);
            return new KontenplanErgaenzung(debitoren, kreditoren, voll);
        }

        /// <summary>
        /// Finds the highest number already used for this art inside von..bis, or von - 1 if there
        /// is none. It then numbers the source rows that have no account yet, in Id order, counting
        /// up from there, and drops rows whose number would pass bis. Example: von 10000, existing
        /// maximum 10004, new customers with Id 7, 9 and 12 get 10005, 10006 and 10007. Gaps below
        /// the maximum are not reused. quelle and spalte are interpolated into the SQL and here
        /// come only from the literals in ErgaenzenAsync.
        /// </summary>
        private static async Task<int> VergebenAsync(
            SqlConnection con, SqlTransaction tx, int firma, string art, string quelle,
            string spalte, long von, long bis, CancellationToken ct)
        {
            await using SqlCommand cmd = con.CreateCommand();
            cmd.Transaction = tx;

            cmd.CommandText = $@"DECLARE @max BIGINT = (SELECT ISNULL(MAX(nummer), @von - 1) FROM dbo.[{Tabelle}]
    WHERE firma_id = @f AND art = @art AND nummer BETWEEN @von AND @bis);
INSERT INTO dbo.[{Tabelle}] (firma_id, art, nummer, {spalte})
SELECT @f, @art, n.nr, n.id FROM (
    SELECT q.Id AS id, @max + ROW_NUMBER() OVER (ORDER BY q.Id) AS nr FROM {quelle} q
    WHERE q.firma_id = @f AND NOT EXISTS (SELECT 1 FROM dbo.[{Tabelle}] p WHERE p.firma_id = @f AND p.{spalte} = q.Id)) n
WHERE n.nr <= @bis;
SELECT @@ROWCOUNT;";
            cmd.Parameters.AddWithValue("@f", firma);
            cmd.Parameters.AddWithValue("@art", art);
            cmd.Parameters.AddWithValue("@von", von);
            cmd.Parameters.AddWithValue("@bis", bis);
            // DECLARE and INSERT produce no result set, so the scalar is the trailing @@ROWCOUNT,
            // which is the number of rows just inserted.
            object anzahl = await cmd.ExecuteScalarAsync(ct);
            return Convert.ToInt32(anzahl);
        }

        /// <summary>
        /// Returns the total number of matching rows plus one page of them ordered by account
        /// number.
        /// </summary>
        public async Task<KontenplanPersonenSeite> PersonenSeiteAsync(
            KontenplanKontoart? art, string? suche, int? jahr, bool nurBebucht,
            int offset, int limit, CancellationToken ct = default)
        {
            // A null jahr passes the range test, because the relational pattern does not match
            // null. Every failure reports the parameter name limit, whichever argument was wrong.
            if (offset < 0 || limit < 1 || limit > 200 || jahr is < 1901 or > 9998
                || (suche?.Length ?? 0) > 100)
                throw new ArgumentOutOfRangeException(nameof(limit), "Ungültiger Abruf des Kontenplans.");
            int firma = _firmaIdProvider();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            if (!await VorhandenAsync(con, Tabelle, ct))
                throw new KontenplanNichtEingerichtetException();

            // A blank or whitespace-only search becomes null, which turns off both the text filter
            // and the digit filter in the SQL.
            string? text = string.IsNullOrWhiteSpace(suche) ? null : suche.Trim();
            string basis = BasisSql();

            long gesamt;
            // The count runs over the same gefiltert CTE as the page query, so gesamt is the
            // filtered total, not the size of the whole table.
            await using (SqlCommand zaehlen = con.CreateCommand())
            {
                zaehlen.CommandText = basis + " SELECT COUNT(*) FROM gefiltert;";
                Parameter(zaehlen, firma, art, text, jahr, nurBebucht);
                gesamt = Convert.ToInt64(await zaehlen.ExecuteScalarAsync(ct));
            }

            var zeilen = new List<KontenplanPersonenzeile>();
            await using (SqlCommand seite = con.CreateCommand())
            {
                // OFFSET/FETCH needs an ORDER BY. Ordering by the account number gives pages a
                // stable order.
                seite.CommandText = basis +
                    " SELECT nummer, art, kontakt_id, name, kontakt_nr, ort, bebucht FROM gefiltert " +
                    "ORDER BY nummer OFFSET @offset ROWS FETCH NEXT @limit ROWS ONLY;";
                Parameter(seite, firma, art, text, jahr, nurBebucht);
                seite.Parameters.AddWithValue("@offset", offset);
                seite.Parameters.AddWithValue("@limit", limit);

                await using SqlDataReader reader = await seite.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    // Any value other than "debitor" maps to Kreditor.
                    string artText = reader.GetString(1);
                    // kontakt_nr and ort may be NULL and become null. bebucht comes back as 0 or 1
                    // from the CASE expression.
                    zeilen.Add(new KontenplanPersonenzeile(
                        Convert.ToInt64(reader.GetValue(0)),
                        artText == "debitor"
                            ? KontenplanKontoart.Debitor : KontenplanKontoart.Kreditor,
                        Convert.ToInt64(reader.GetValue(2)),
                        reader.GetString(3),
                        reader.IsDBNull(4) ? null : reader.GetString(4),
                        reader.IsDBNull(5) ? null : reader.GetString(5),
                        Convert.ToInt32(reader.GetValue(6)) == 1));
                }
            }
            return new KontenplanPersonenSeite(gesamt, zeilen);
        }

        internal static string BasisSql()
        {
            return
                "WITH kunden_bebucht AS (\r\n" +
                "    SELECT DISTINCT d.KundeId AS id FROM dbo.Dokumente d\r\n" +
                "    WHERE @jahr IS NOT NULL AND d.firma_id = @f AND d.DokumentTyp IN (" + Rechnungsarten + ")\r\n" +
                "      AND ISNULL(d.Storniert, 0) = 0 AND ISNULL(d.DokumentStatus, N'') <> N'Entwurf' AND d.Datum >= @von AND d.Datum < @bis1\r\n" +
                "), empfaenger AS (\r\n" +
                "    SELECT DISTINCT LOWER(LTRIM(RTRIM(e.zahlungsempfaengerName))) AS name FROM dbo.eingangbuch e\r\n" +
                "    WHERE @jahr IS NOT NULL AND e.firma_id = @f AND ISNULL(e.IstStorniert, 0) = 0 " +
                "AND e.rechnungsdatum >= @von AND e.rechnungsdatum < @bis1\r\n" +
                "      AND NULLIF(LTRIM(RTRIM(e.zahlungsempfaengerName)), N'') IS NOT NULL\r\n" +
                "), basis AS (\r\n" +
                "    SELECT p.nummer, p.art, COALESCE(p.kunde_id, p.lieferant_id) AS kontakt_id,\r\n" +
                "        CASE WHEN p.art = N'debitor'\r\n" +
                "             THEN COALESCE(NULLIF(LTRIM(RTRIM(CONCAT_WS(N' ', NULLIF(LTRIM(RTRIM(k.Vorname)), N''), " +
                "NULLIF(LTRIM(RTRIM(k.Nachname)), N'')))), N''),\r\n" +
                "                           NULLIF(LTRIM(RTRIM(k.FirmaNameZusatz)), N''), CONCAT(N'Kunde ', k.Id))\r\n" +
                "             ELSE COALESCE(NULLIF(LTRIM(RTRIM(l.Firmaname)), N''), NULLIF(LTRIM(RTRIM(l.Name)), N''), " +
                "CONCAT(N'Lieferant ', l.Id)) END AS name,\r\n" +
                "        CASE WHEN p.art = N'debitor' THEN k.KundenNr ELSE l.LieferantenNr END AS kontakt_nr,\r\n" +
                "        CASE WHEN p.art = N'debitor' THEN k.Ort ELSE l.Ort END AS ort,\r\n" +
                "        CASE WHEN @jahr IS NULL THEN 0\r\n" +
                "             WHEN p.art = N'debitor' THEN CASE WHEN EXISTS (SELECT 1 FROM kunden_bebucht b WHERE b.id = p.kunde_id) THEN 1 ELSE 0 END\r\n" +
                "             ELSE CASE WHEN EXISTS (SELECT 1 FROM empfaenger e WHERE e.name IN " +
                "(LOWER(LTRIM(RTRIM(l.Firmaname))), LOWER(LTRIM(RTRIM(l.Name))))) THEN 1 ELSE 0 END\r\n" +
                "        END AS bebucht\r\n" +
                "    FROM dbo.[kontenplan_personenkonten] p\r\n" +
                "    LEFT JOIN dbo.Kunden k ON p.art = N'debitor' AND k.Id = p.kunde_id AND k.firma_id = @f\r\n" +
                "    LEFT JOIN dbo.Lieferanten l ON p.art = N'kreditor' AND l.Id = p.lieferant_id AND l.firma_id = @f\r\n" +
                "    WHERE p.firma_id = @f AND (@art IS NULL OR p.art = @art) AND (k.Id IS NOT NULL OR l.Id IS NOT NULL)\r\n" +
                "), gefiltert AS (\r\n" +
                "    SELECT * FROM basis b\r\n" +
                "    WHERE (@nur = 0 OR b.bebucht = 1)\r\n" +
                "      AND (@muster IS NULL OR b.name LIKE @muster ESCAPE N'\\' OR ISNULL(b.kontakt_nr, N'') LIKE @muster " +
                "ESCAPE N'\\'\r\n" +
                "           OR (@ziffern IS NOT NULL AND CAST(b.nummer AS NVARCHAR(20)) LIKE @ziffern + N'%'))\r\n)";
        }

        /// <summary>
        /// Binds the same parameter set for the count command and the page command. Each command
        /// needs its own parameters.
        /// </summary>
        private static void Parameter(SqlCommand cmd, int firma, KontenplanKontoart? art, string? suche,
            int? jahr, bool nurBebucht)
        {
            cmd.Parameters.AddWithValue("@f", firma);
            cmd.Parameters.AddWithValue("@art", art switch
            {
                KontenplanKontoart.Debitor => "debitor",
                KontenplanKontoart.Kreditor => "kreditor",
                _ => DBNull.Value,
            });
            // Backslash is escaped first, so the escapes added afterwards are not doubled.
            // Example: 10_% becomes %10\_\%%, which matches the literal text anywhere in the name
            // or contact number.
            cmd.Parameters.AddWithValue("@muster", suche is null ? DBNull.Value
                : "%" + suche.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[") + "%");
            // Set only for digit-only search text, and matched as a prefix of the account number.
            // For example, 700 finds 70012 and 7001, but 70a sets nothing here.
            cmd.Parameters.AddWithValue("@ziffern", suche is not null && IstZiffern(suche) ? suche : DBNull.Value);
            cmd.Parameters.AddWithValue("@jahr", jahr is int j ? j : DBNull.Value);
            // The interval runs from January 1 of jahr up to, but not including, January 1 of the
            // next year. Because jahr is at most 9998, jahr + 1 always forms a valid DateTime.
            cmd.Parameters.AddWithValue("@von", jahr is int a ? new DateTime(a, 1, 1) : DBNull.Value);
            cmd.Parameters.AddWithValue("@bis1", jahr is int b ? new DateTime(b + 1, 1, 1) : DBNull.Value);
            // Forced to 0 when there is no year, because bebucht is then always 0 and the filter
            // would remove every row.
            cmd.Parameters.AddWithValue("@nur", nurBebucht && jahr is not null ? 1 : 0);
        }

        /// <summary>
        /// Draws four-digit account numbers from non-cancelled incoming invoices dated within jahr.
        /// </summary>
        public async Task<IReadOnlySet<string>> BebuchtAsync(int jahr, CancellationToken ct = default)
        {
            if (jahr is < 1901 or > 9998) throw new ArgumentOutOfRangeException(nameof(jahr));
            int firma = _firmaIdProvider();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            if (!await VorhandenAsync(con, Tabelle, ct))
                throw new KontenplanNichtEingerichtetException();
            // Buchungszeilen, seit es die Tabelle gibt.
            bool zeilen = await VorhandenAsync(con, "eingangbuch_line_kontierung", ct);

            // The line-level kontierung table is joined in only when it exists, so the query still
            // runs on databases without it.
            await using SqlCommand cmd = con.CreateCommand();
            // From kategorie, only the leading four digits are taken, and only when they are
            // followed by the end of the text or a non-digit. For example, "4930 Bürobedarf"
            // yields 4930, while "49301" yields nothing. sachkonto and confirmed line accounts
            // count only when they are exactly four digits after trimming.
            cmd.CommandText =
                "WITH belege AS (\r\n" +
                "    SELECT e.id, LTRIM(e.kategorie) AS kategorie, LTRIM(RTRIM(e.sachkonto)) AS sachkonto FROM dbo.eingangbuch e\r\n" +
                "    WHERE e.firma_id = @f AND ISNULL(e.IstStorniert, 0) = 0 AND e.rechnungsdatum >= @von AND e.rechnungsdatum < @bis1\r\n" +
                ")\r\n" +
                "SELECT DISTINCT nr FROM (\r\n" +
                "    SELECT LEFT(b.kategorie, 4) AS nr FROM belege b\r\n" +
                "     WHERE b.kategorie LIKE N'[0-9][0-9][0-9][0-9]' OR b.kategorie LIKE N'[0-9][0-9][0-9][0-9][^0-9]%'\r\n" +
                "    UNION SELECT b.sachkonto FROM belege b WHERE b.sachkonto LIKE N'[0-9][0-9][0-9][0-9]'\r\n" +
                "    " +
                (zeilen
                    ? "UNION SELECT LTRIM(RTRIM(k.sachkonto)) FROM dbo.eingangbuch_line_kontierung k JOIN belege b ON b.id = k.beleg_id\r\n" +
                      "     WHERE k.firma_id = @f AND k.ist_bestaetigt = 1 AND LTRIM(RTRIM(k.sachkonto)) LIKE N'[0-9][0-9][0-9][0-9]'"
                    : "") +
                "\r\n) x WHERE nr IS NOT NULL;";
            cmd.Parameters.AddWithValue("@f", firma);
            cmd.Parameters.AddWithValue("@von", new DateTime(jahr, 1, 1));
            cmd.Parameters.AddWithValue("@bis1", new DateTime(jahr + 1, 1, 1));
            // UNION and DISTINCT already remove duplicates, so this set holds each number once
            // with exact ordinal comparison.
            var menge = new HashSet<string>(StringComparer.Ordinal);
            await using SqlDataReader reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) menge.Add(reader.GetString(0));
            return menge;
        }

        // ---- Sachkontenlänge ------------------------------------------------

        /// <summary>Die Sachkontenlänge aus dem DATEV-Exportprofil der Firma.
        /// Vier bleibt der Vorgabewert für Firmen ohne Profil.</summary>
        private static async Task<int> SachkontenlaengeAsync(SqlConnection con, int firma,
            CancellationToken ct)
        {
            // Without the profile table, length 4 is used.
            if (!await VorhandenAsync(con, "datev_profil", ct)) return 4;
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = "SELECT TOP 1 sachkontonummernlaenge FROM dbo.datev_profil "
                            + "WHERE firma_id = @f ORDER BY id;";
            cmd.Parameters.AddWithValue("@f", firma);
            object? wert = await cmd.ExecuteScalarAsync(ct);
            // A missing row or NULL gives 4. Values outside 4–8 also fall back to 4: for example,
            // 10 becomes 4, while 6 stays 6.
            if (wert is null or DBNull) return 4;
            int laenge = Convert.ToInt32(wert);
            return laenge is < 4 or > 8 ? 4 : laenge;
        }

        // ---- Tabellenname ---------------------------------------------------

        private static async Task<bool> VorhandenAsync(SqlConnection con, string tabelle, CancellationToken ct)
        {
            // OBJECT_ID with type N'U' looks for a user table in the dbo schema, so a view of the
            // same name does not count.
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END;";
            cmd.Parameters.AddWithValue("@t", "dbo." + tabelle);
            object vorhanden = await cmd.ExecuteScalarAsync(ct);
            return Convert.ToInt32(vorhanden) == 1;
        }

        /// <summary>
        /// Accepts only ASCII digits 0–9. Empty text returns false.
        /// </summary>
        private static bool IstZiffern(string text)
        {
            foreach (char z in text) if (z is < '0' or > '9') return false;
            return text.Length > 0;
        }
    }
}
