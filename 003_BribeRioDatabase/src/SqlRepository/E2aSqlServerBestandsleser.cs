/*
 * Reads an existing SQL Server sales database using fixed SELECT queries. LiesSchemaAsync records
 * the tables, the columns of Dokumente and Firmen, the position column and RowVer. LiesFirmenAsync
 * lists companies with their document counts. LiesKandidatenAsync reads one company's documents as
 * raw records, taking the position column name found by the schema check. Each public method opens
 * its own connection from the stored connection string and disposes it on return. E2aPositionsJson
 * decodes the position JSON and converts RowVer bytes to and from "0x" hex text.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Services;

namespace BribeRio.Database.SqlRepository;
/// <summary>
/// Liest das bestehende Verkaufssystem lesend aus. Nur <c>SELECT</c>-Abfragen.
/// </summary>
public sealed class E2aSqlServerBestandsleser
{
    private readonly string _verbindung;

    public E2aSqlServerBestandsleser(string verbindungsstring)
    {
        // A blank string is rejected here, so no method later fails while opening a connection
        // with it.
        if (string.IsNullOrWhiteSpace(verbindungsstring))
            throw new ArgumentException(
                "Ohne Verbindungsstring gibt es nichts zu lesen.", nameof(verbindungsstring));
        _verbindung = verbindungsstring;
    }

    /// <summary>
    /// Prueft die Zielumgebung: vorhandene Tabellen, die Spalten von <c>Dokumente</c> und
    /// <c>Firmen</c>, die Positionsspalte und die Spalte <c>RowVer</c>.
    /// </summary>
    public async Task<E2aSchemaBefund> LiesSchemaAsync(CancellationToken abbruch = default)
    {
        var befund = new E2aSchemaBefund();

        // One connection serves every query in this method, one after another. This works because
        // each reader is disposed before the next command starts; without MARS, SqlClient allows
        // only one open reader per connection.
        await using var verbindung = new SqlConnection(_verbindung);
        await verbindung.OpenAsync(abbruch).ConfigureAwait(false);

        befund.VorhandeneTabellen = await ZeichenkettenAsync(
            verbindung,
            "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES " +
            "WHERE TABLE_SCHEMA = 'dbo' AND TABLE_TYPE = 'BASE TABLE';",
            abbruch).ConfigureAwait(false);

        // Entscheidend sind die Namen.
        befund.DokumenteSpalten = await SpaltenAsync(verbindung, "Dokumente", abbruch).ConfigureAwait(false);
        befund.FirmenSpalten = await SpaltenAsync(verbindung, "Firmen", abbruch).ConfigureAwait(false);

        // PositionenJson wins over Positionen, compared case-insensitively, and the name is kept
        // as the database spells it. For example, columns ID and positionen yield "positionen". If
        // neither column exists, the result is null.
        befund.Positionsspalte = befund.DokumenteSpalten
                .FirstOrDefault(name => string.Equals(name, "PositionenJson", StringComparison.OrdinalIgnoreCase))
            ?? befund.DokumenteSpalten
                .FirstOrDefault(name => string.Equals(name, "Positionen", StringComparison.OrdinalIgnoreCase));

        // This returns the type name and nullability of the RowVer column. Since column names are
        // unique within a table, there is at most one row.
        const string suche = """
            SELECT t.name, c.is_nullable
            FROM sys.columns c JOIN sys.types t ON t.user_type_id = c.user_type_id
            WHERE c.object_id = OBJECT_ID(@tabelle) AND c.name = 'RowVer';
            """;

        await using var befehl = new SqlCommand(suche, verbindung);
        befehl.Parameters.AddWithValue("@tabelle", "dbo.Dokumente");

        await using var leser = await befehl.ExecuteReaderAsync(abbruch).ConfigureAwait(false);
        // If no row comes back, the RowVer fields stay as E2aSchemaBefund initialises them.
        if (await leser.ReadAsync(abbruch).ConfigureAwait(false))
        {
            befund.RowVerVorhanden = true;
            befund.RowVerTyp = leser.GetString(0);
            // is_nullable is inverted: a value of 0 means the column is NOT NULL.
            befund.RowVerNotNull = !leser.GetBoolean(1);
        }

        return befund;
    }

    public async Task<IReadOnlyList<E2aFirmenZeile>> LiesFirmenAsync(
        CancellationToken abbruch = default)
    {
        var firmen = new List<E2aFirmenZeile>();

        // The correlated subquery counts each company's documents. Companies without documents
        // still appear, with count 0, ordered by id.
        const string abfrage = """
            SELECT f.[id], f.[Name], f.[firmen_hash],
                   (SELECT COUNT(*) FROM dbo.[Dokumente] d WHERE d.[firma_id] = f.[id])
            FROM dbo.[Firmen] f
            ORDER BY f.[id];
            """;

        await using var verbindung = new SqlConnection(_verbindung);
        await verbindung.OpenAsync(abbruch).ConfigureAwait(false);

        await using var befehl = new SqlCommand(abfrage, verbindung);
        await using var leser = await befehl.ExecuteReaderAsync(abbruch).ConfigureAwait(false);
        while (await leser.ReadAsync(abbruch).ConfigureAwait(false))
        {
            // COUNT(*) yields int, so GetInt32 on ordinal 3 matches. A NULL name becomes null
            // rather than failing.
            firmen.Add(new E2aFirmenZeile
            {
                FirmaId = leser.GetInt32(0),
                Name = leser.IsDBNull(1) ? null : leser.GetString(1),
                Dokumente = leser.GetInt32(3),
            });
        }

        return firmen;
    }

    /// <summary>
    /// Liest die Dokumente einer Firma als Rohbelege und enthaelt sich jeder Bewertung.
    ///
    /// <para>Die Positionsspalte wird gegen die feste Liste der Schemapruefung gehalten, bevor
    /// sie in den Abfragetext kommt; jeder andere Wert wird abgewiesen.</para>
    /// </summary>
    public async Task<IReadOnlyList<E2aRohbeleg>> LiesKandidatenAsync(
        int firmaId, string positionsspalte, CancellationToken abbruch = default)
    {
        // The column name must go into the SQL text, because identifiers cannot be parameters. So
        // only names from the fixed list pass, in any casing.
        if (!E2aSchemaPreflight.ZulaessigePositionsspalten.Contains(
                positionsspalte, StringComparer.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Unzulässige Positionsspalte \"" + positionsspalte + "\". " +
                "Erlaubt sind nur " +
                string.Join(" und ", E2aSchemaPreflight.ZulaessigePositionsspalten) +
                ". Der Wert stammt aus der Schemaprüfung und wird bewusst nicht frei " +
                "durchgereicht — er landet im Abfragetext.",
                nameof(positionsspalte));
        }

        // Square brackets quote the identifier; the name has already been checked against the list
        // above.
        var spalte = "[" + positionsspalte + "]";

        // LEFT JOIN: ein Beleg ohne Firmenzeile wird trotzdem gelesen.
        var abfrage =
            "SELECT d.[ID], d.[firma_id], f.[firmen_hash], d.[DokumentTyp], d.[Nr], " +
            "       d.[Datum], d.[DokumentStatus], d." + spalte + ", d.[RowVer] " +
            "FROM dbo.[Dokumente] d LEFT JOIN dbo.[Firmen] f ON f.[id] = d.[firma_id] " +
            "WHERE d.[firma_id] = @firmaId " +
            "ORDER BY d.[ID];";

        var belege = new List<E2aRohbeleg>();

        await using var verbindung = new SqlConnection(_verbindung);
        await verbindung.OpenAsync(abbruch).ConfigureAwait(false);

        await using var befehl = new SqlCommand(abfrage, verbindung);
        // The company id goes in as a typed int parameter, unlike the column name.
        befehl.Parameters.Add("@firmaId", SqlDbType.Int).Value = firmaId;

        await using var leser = await befehl.ExecuteReaderAsync(abbruch).ConfigureAwait(false);
        while (await leser.ReadAsync(abbruch).ConfigureAwait(false))
        {
            // The status is compared ordinally, so only exactly "Entwurf" marks a draft. A NULL
            // status or other casing counts as not a draft.
            var status = leser.IsDBNull(6) ? null : leser.GetString(6);
            var roh = leser.IsDBNull(7) ? null : leser.GetString(7);
            // Lies returns null only for unreadable JSON, which sets PositionenUnlesbar. NULL or
            // blank text gives an empty list and is not flagged.
            var positionen = E2aPositionsJson.Lies(roh);

            // Nr is read as int and written as invariant text, so 1042 becomes "1042" regardless
            // of culture. RowVer bytes become hex text; for example, bytes 00 1A give "0x001a".
            belege.Add(new E2aRohbeleg
            {
                DokumentId = leser.GetInt32(0),
                FirmaId = leser.GetInt32(1),
                DokumenttypCode = leser.IsDBNull(3) ? null : leser.GetString(3),

                Belegnummer = leser.IsDBNull(4) ? null : leser.GetInt32(4).ToString(CultureInfo.InvariantCulture),

                Belegdatum = leser.IsDBNull(5) ? null : leser.GetDateTime(5),
                IstEntwurf = string.Equals(status, "Entwurf", StringComparison.Ordinal),

                Positionen = positionen,
                PositionenUnlesbar = positionen is null,

                Nebenlaeufigkeitsmarke = leser.IsDBNull(8)
                    ? null : E2aPositionsJson.AlsMarke((byte[])leser.GetValue(8)),
            });
        }

        return belege;
    }

    /// <summary>
    /// Runs on the caller's open connection and returns names in the order the server delivers
    /// them. A missing table yields an empty list.
    /// </summary>
    private static async Task<List<string>> SpaltenAsync(
        SqlConnection verbindung, string tabelle, CancellationToken abbruch)
    {
        const string abfrage =
            "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS " +
            "WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = @tabelle;";

        await using var befehl = new SqlCommand(abfrage, verbindung);
        befehl.Parameters.AddWithValue("@tabelle", tabelle);

        var namen = new List<string>();
        await using var leser = await befehl.ExecuteReaderAsync(abbruch).ConfigureAwait(false);
        while (await leser.ReadAsync(abbruch).ConfigureAwait(false))
            namen.Add(leser.GetString(0));
        return namen;
    }

    /// <summary>
    /// Takes no parameters, so it suits only fixed query text. Each row contributes the string in
    /// its first column.
    /// </summary>
    private static async Task<List<string>> ZeichenkettenAsync(
        SqlConnection verbindung, string abfrage, CancellationToken abbruch)
    {
        await using var befehl = new SqlCommand(abfrage, verbindung);
        var werte = new List<string>();
        await using var leser = await befehl.ExecuteReaderAsync(abbruch).ConfigureAwait(false);
        while (await leser.ReadAsync(abbruch).ConfigureAwait(false))
            werte.Add(leser.GetString(0));
        return werte;
    }
}

/// <summary>
/// A mutable row filled by LiesFirmenAsync, one per company.
/// </summary>
public sealed class E2aFirmenZeile
{
    public int FirmaId { get; set; }
    public string? Name { get; set; }

    /// <summary>Wieviele Rohbelege die Firma hat.</summary>
    public int Dokumente { get; set; }
}

/// <summary>
/// Liest <c>PositionenJson</c> — gespeichert als Text, dekodiert im Programm.
/// Ein unlesbarer Wert ergibt <c>null</c>, ein leerer eine leere Liste.
/// </summary>
public static class E2aPositionsJson
{
    /// <summary>
    /// Blank input gives an empty list. Text that does not start with '[' after unwrapping, such as
    /// "{}", also gives an empty list rather than null.
    /// </summary>
    public static IReadOnlyList<DokumentPositionSnapshot>? Lies(string? roh)
    {
        if (string.IsNullOrWhiteSpace(roh))
            return Array.Empty<DokumentPositionSnapshot>();

        var text = roh.Trim();

        try
        {
            // Doppelt kodiert: der JSON-Text steht seinerseits in Anfuehrungszeichen.
            if (text.Length > 1 && text[0] == '"')
            {
                // Example: the stored text "\"[{...}]\"" decodes to the string "[{...}]", which is
                // then trimmed and parsed as the list below.
                var innen = System.Text.Json.JsonSerializer.Deserialize<string>(text);
                if (string.IsNullOrWhiteSpace(innen))
                    return Array.Empty<DokumentPositionSnapshot>();

                text = innen.Trim();
            }

            // This check also catches an unwrapped string that was only whitespace inside the
            // quotes, once trimmed.
            if (text.Length == 0 || text[0] != '[')
                return Array.Empty<DokumentPositionSnapshot>();

            IReadOnlyList<DokumentPositionSnapshot>? positionen =
                System.Text.Json.JsonSerializer.Deserialize<List<DokumentPositionSnapshot>>(text);
            return positionen ?? Array.Empty<DokumentPositionSnapshot>();
        }
        catch (System.Text.Json.JsonException)
        {
            // Only JsonException becomes null, marking the value unreadable. Any other exception
            // reaches the caller.
            return null;
        }
    }

    // ----- Die Marke des Dokuments -------------------------------------------

    /// <summary>
    /// Wandelt die Marke (<c>0x</c> + Hex-Ziffern) zurueck in Bytes.
    /// Ein Wert, der sich so nicht lesen laesst, ergibt <c>null</c>.
    /// </summary>
    public static byte[]? AusMarke(string? marke)
    {
        // Example: "0x001A" loses its prefix, leaving "001A", which becomes bytes 00 and 1A.
        // "0x1A2" has odd length and gives null. A bare "0x" gives an empty array, not null.
        if (string.IsNullOrWhiteSpace(marke)) return null;

        var hex = marke.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? marke[2..] : marke;

        if (hex.Length % 2 != 0) return null;

        var bytes = new byte[hex.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            // Any non-hex pair, such as "zz", rejects the whole mark instead of returning a
            // partial array.
            if (!byte.TryParse(hex.Substring(i * 2, 2),
                               System.Globalization.NumberStyles.HexNumber,
                               System.Globalization.CultureInfo.InvariantCulture,
                               out bytes[i]))
            {
                return null;
            }
        }

        return bytes;
    }

    /// <summary>
    /// Die Gegenrichtung: die Marke eines vorhandenen <c>RowVer</c>-Byte-Felds als
    /// <c>0x…</c>-Text.
    /// </summary>
    public static string? AlsMarke(byte[]? rowVer)
    {
        // A null or empty array gives null, so an empty RowVer does not survive a round trip
        // through AusMarke.
        if (rowVer is null || rowVer.Length == 0) return null;
        // The capacity is the prefix plus two digits per byte; an 8-byte RowVer gives 18
        // characters. The digits are lowercase, which AusMarke reads back the same as uppercase.
        var zeichenkette = new System.Text.StringBuilder(2 + rowVer.Length * 2);
        zeichenkette.Append("0x");
        foreach (var zeichen in rowVer)
            zeichenkette.Append(zeichen.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        return zeichenkette.ToString();
    }
}
