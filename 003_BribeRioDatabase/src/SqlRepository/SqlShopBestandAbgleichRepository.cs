/*
 * Reads and stores the state of a stock reconciliation between the local inventory and a web shop
 * channel in SQL Server, scoped to one company. Each public method opens its own connection
 * through OeffneAsync and builds its commands with Befehl, which binds the current company id as
 * @f. Company-level state and per-article states are upserted with MERGE under HOLDLOCK. Both are
 * kept apart for a shadow and a live channel through the schatten flag. WebshopJournalAsync reads
 * stock movements in an id window, parses an invoice number from each reference and keeps only
 * movements whose invoice is proven to be a web shop invoice, recording new proofs as it goes.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using BribeRio.Database.ShopBestand;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Implementierung des Bestandsabgleichs (<see cref="IShopBestandAbgleichSpeicher"/>).
///
/// Jeder Aufruf öffnet und schließt seine Verbindung.
/// </summary>
public sealed class SqlShopBestandAbgleichRepository : IShopBestandAbgleichSpeicher
{
    /// <summary>Rechnungsnummer aus dem Herkunftsvermerk einer Buchung.</summary>
    private static readonly Regex RechnungsNummer = new(
        @"^(?:Rechnung|Storno zu Rechnung|Löschung zu Rechnung|Rückgabe zu Rechnung)\s+(\d+)\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Factory for a new, unopened connection; OeffneAsync calls it once per public method call.
    /// </summary>
    private readonly Func<SqlConnection> _verbindung;
    /// <summary>
    /// Called each time Befehl creates a command, so the company id is read fresh for every command
    /// rather than fixed at construction.
    /// </summary>
    private readonly Func<int> _firma;

    /// <summary>
    /// Both delegates are required; a null fails here instead of at the first database call.
    /// </summary>
    public SqlShopBestandAbgleichRepository(Func<SqlConnection> verbindung, Func<int> firma)
    {
        _verbindung = verbindung ?? throw new ArgumentNullException(nameof(verbindung));
        _firma = firma ?? throw new ArgumentNullException(nameof(firma));
    }

    // --- Firmenstand ---

    public async Task<ShopBestandFirma> FirmaAsync()
    {
        await using var con = await OeffneAsync();
        await using var cmd = Befehl(
            con,
            """
            SELECT modus, journal_grenze, journal_grenze_schatten, letzte_runde_utc,
                   letzter_fehler_utc, meldung
            FROM dbo.shop_bestand_abgleich WHERE firma_id = @f
            """);
        await using var r = await cmd.ExecuteReaderAsync();

        // A company without a row yet gets ShopBestandFirma.Neu instead of null.
        if (!await r.ReadAsync())
        {
            return ShopBestandFirma.Neu;
        }

        // Values are read by ordinal position in the SELECT. Timestamps are marked as UTC because
        // the reader returns them with unspecified kind. Unknown mode text becomes Aus through
        // ModusAus.
        return new ShopBestandFirma(
            ModusAus(r.GetString(0)),
            r.IsDBNull(1) ? null : r.GetInt64(1),
            r.IsDBNull(2) ? null : r.GetInt64(2),
            r.IsDBNull(3) ? null : DateTime.SpecifyKind(r.GetDateTime(3), DateTimeKind.Utc),
            r.IsDBNull(4) ? null : DateTime.SpecifyKind(r.GetDateTime(4), DateTimeKind.Utc),
            r.IsDBNull(5) ? null : r.GetString(5));
    }

    /// <summary>
    /// Upserts only the mode and who changed it; other columns of an existing row keep their
    /// values. HOLDLOCK keeps two concurrent calls for the same company from both taking the INSERT
    /// branch.
    /// </summary>
    public async Task SetzeModusAsync(ShopBestandModus modus, string? von)
    {
        await using var con = await OeffneAsync();
        await using var cmd = Befehl(
            con,
            """
            MERGE dbo.shop_bestand_abgleich WITH (HOLDLOCK) AS z USING (SELECT @f AS firma_id) AS q
              ON z.firma_id = q.firma_id
            WHEN MATCHED THEN UPDATE SET modus = @m, geaendert_von = @v,
                                         geaendert_am_utc = SYSUTCDATETIME()
            WHEN NOT MATCHED THEN INSERT (firma_id, modus, geaendert_von, geaendert_am_utc)
                                  VALUES (@f, @m, @v, SYSUTCDATETIME());
            """);
        cmd.Parameters.Add("@m", SqlDbType.NVarChar, 20).Value = ModusText(modus);
        // von is cut to the 200-character parameter size; null is stored as NULL.
        cmd.Parameters.Add("@v", SqlDbType.NVarChar, 200).Value = (object?)Kuerze(von, 200) ?? DBNull.Value;
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task SpeichereRundeAsync(
        bool schatten,
        long? journalGrenze,
        DateTime? letzteRundeUtc,
        DateTime? letzterFehlerUtc,
        string? meldung)
    {
        // Nur die Grenze des aktiven Kanals.
        var grenzeSpalte = schatten ? "journal_grenze_schatten" : "journal_grenze";

        // The interpolated column name can only be one of the two literals chosen above, never
        // caller text.
        await using var con = await OeffneAsync();
        await using var cmd = Befehl(
            con,
            $"""
            MERGE dbo.shop_bestand_abgleich WITH (HOLDLOCK) AS z USING (SELECT @f AS firma_id) AS q
              ON z.firma_id = q.firma_id
            WHEN MATCHED THEN UPDATE SET {grenzeSpalte} = COALESCE(@g, z.{grenzeSpalte}),
                                         letzte_runde_utc = COALESCE(@r, z.letzte_runde_utc),
                                         letzter_fehler_utc = COALESCE(@e, z.letzter_fehler_utc),
                                         meldung = @t
            WHEN NOT MATCHED THEN INSERT (firma_id, {grenzeSpalte}, letzte_runde_utc, letzter_fehler_utc, meldung)
                                  VALUES (@f, @g, @r, @e, @t);
            """);
        // COALESCE keeps the stored value when a parameter is null, so null leaves the boundary
        // and timestamps untouched. meldung has no COALESCE, so null clears it. Example: a failed
        // round passing only letzterFehlerUtc keeps the old journal_grenze and letzte_runde_utc
        // but replaces the message.
        cmd.Parameters.Add("@g", SqlDbType.BigInt).Value = (object?)journalGrenze ?? DBNull.Value;
        cmd.Parameters.Add("@r", SqlDbType.DateTime2).Value = (object?)letzteRundeUtc ?? DBNull.Value;
        cmd.Parameters.Add("@e", SqlDbType.DateTime2).Value = (object?)letzterFehlerUtc ?? DBNull.Value;
        // The message is cut to 1000 characters; null stays NULL.
        cmd.Parameters.Add("@t", SqlDbType.NVarChar, 1000).Value = (object?)Kuerze(meldung, 1000) ?? DBNull.Value;
        await cmd.ExecuteNonQueryAsync();
    }

    // --- Artikelstände ---

    public async Task<Dictionary<int, ShopBestandArtikelStand>> StaendeAsync(bool schatten)
    {
        // Keyed by product id so callers can look up an article's stored state directly.
        var ergebnis = new Dictionary<int, ShopBestandArtikelStand>();

        await using var con = await OeffneAsync();
        await using var cmd = Befehl(
            con,
            """
            SELECT produkt_id, artikel_nr, shop_produkt_id, stand_oo, stand_shop, abgestimmt,
                   kanal_offen, offen_vorgang, offen_delta, offen_erwartet, offen_seit_utc, meldung
            FROM dbo.shop_bestand_abgleich_artikel WHERE firma_id = @f AND schatten = @s
            """);
        // Shadow and live states are separate rows for the same product, told apart by this bit.
        cmd.Parameters.Add("@s", SqlDbType.Bit).Value = schatten;
        await using var r = await cmd.ExecuteReaderAsync();

        while (await r.ReadAsync())
        {
            var stand = new ShopBestandArtikelStand
            {
                ProduktId = r.GetInt32(0),
                ArtikelNr = r.GetString(1),
                ShopProduktId = r.IsDBNull(2) ? null : r.GetGuid(2),
                StandOo = r.GetInt32(3),
                StandShop = r.GetInt32(4),
                Abgestimmt = r.GetInt32(5),
                KanalOffen = r.GetInt32(6),
                OffenVorgang = r.IsDBNull(7) ? null : r.GetString(7),
                OffenDelta = r.IsDBNull(8) ? null : r.GetInt32(8),
                OffenErwartet = r.IsDBNull(9) ? null : r.GetInt32(9),
                OffenSeitUtc = r.IsDBNull(10) ? null : DateTime.SpecifyKind(r.GetDateTime(10), DateTimeKind.Utc),
                Meldung = r.IsDBNull(11) ? null : r.GetString(11),
            };
            // Assignment through the indexer keeps the last row for a repeated product id instead
            // of throwing as Add would.
            ergebnis[stand.ProduktId] = stand;
        }

        return ergebnis;
    }

    /// <summary>
    /// Upserts one article state keyed by company, channel and product. Unlike SpeichereRundeAsync,
    /// every column is overwritten, so null properties store NULL.
    /// </summary>
    public async Task SpeichereStandAsync(bool schatten, ShopBestandArtikelStand s)
    {
        await using var con = await OeffneAsync();
        await using var cmd = Befehl(
            con,
            """
            MERGE dbo.shop_bestand_abgleich_artikel WITH (HOLDLOCK) AS z
                 USING (SELECT @f AS firma_id, @s AS schatten, @p AS produkt_id) AS q
              ON z.firma_id = q.firma_id AND z.schatten = q.schatten AND z.produkt_id = q.produkt_id
            WHEN MATCHED THEN UPDATE SET
                artikel_nr = @nr, shop_produkt_id = @sp, stand_oo = @oo, stand_shop = @sh,
                abgestimmt = @ab, kanal_offen = @ko, offen_vorgang = @ov, offen_delta = @od,
                offen_erwartet = @oe, offen_seit_utc = @os, meldung = @me,
                aktualisiert_utc = SYSUTCDATETIME()
            WHEN NOT MATCHED THEN INSERT (firma_id, schatten, produkt_id, artikel_nr, shop_produkt_id,
                stand_oo, stand_shop, abgestimmt, kanal_offen, offen_vorgang, offen_delta,
                offen_erwartet, offen_seit_utc, meldung)
            VALUES (@f, @s, @p, @nr, @sp, @oo, @sh, @ab, @ko, @ov, @od, @oe, @os, @me);
            """);
        cmd.Parameters.Add("@s", SqlDbType.Bit).Value = schatten;
        cmd.Parameters.Add("@p", SqlDbType.Int).Value = s.ProduktId;
        // The article number is cut to 100 characters. Null becomes an empty string rather than
        // NULL, unlike the other text columns.
        cmd.Parameters.Add("@nr", SqlDbType.NVarChar, 100).Value = Kuerze(s.ArtikelNr, 100) ?? "";
        cmd.Parameters.Add("@sp", SqlDbType.UniqueIdentifier).Value = (object?)s.ShopProduktId ?? DBNull.Value;
        cmd.Parameters.Add("@oo", SqlDbType.Int).Value = s.StandOo;
        cmd.Parameters.Add("@sh", SqlDbType.Int).Value = s.StandShop;
        cmd.Parameters.Add("@ab", SqlDbType.Int).Value = s.Abgestimmt;
        cmd.Parameters.Add("@ko", SqlDbType.Int).Value = s.KanalOffen;
        cmd.Parameters.Add("@ov", SqlDbType.NVarChar, 80).Value = (object?)s.OffenVorgang ?? DBNull.Value;
        cmd.Parameters.Add("@od", SqlDbType.Int).Value = (object?)s.OffenDelta ?? DBNull.Value;
        cmd.Parameters.Add("@oe", SqlDbType.Int).Value = (object?)s.OffenErwartet ?? DBNull.Value;
        cmd.Parameters.Add("@os", SqlDbType.DateTime2).Value = (object?)s.OffenSeitUtc ?? DBNull.Value;
        // The message is cut to 500 characters.
        cmd.Parameters.Add("@me", SqlDbType.NVarChar, 500).Value = (object?)Kuerze(s.Meldung, 500) ?? DBNull.Value;
        await cmd.ExecuteNonQueryAsync();
    }

    // --- OO-Bestand und Journal ---

    public async Task<IReadOnlyList<OoArtikelKopf>> ArtikelAsync()
    {
        var liste = new List<OoArtikelKopf>();

        await using var con = await OeffneAsync();
        // Selects products with a non-blank article number and a type other than 'Dienstleistung'
        // or '1'. Products that are the parent (VaterProduktId) of another product are excluded,
        // so only leaf articles are returned.
        await using var cmd = Befehl(
            con,
            """
            SELECT p.id, p.ArtikelNr FROM dbo.Produkte p
            WHERE p.firma_id = @f AND p.ArtikelNr IS NOT NULL AND LTRIM(RTRIM(p.ArtikelNr)) <> N''
              AND (p.ArtikelTyp IS NULL OR p.ArtikelTyp NOT IN (N'Dienstleistung', N'1'))
              AND NOT EXISTS (SELECT 1 FROM dbo.Produkte k
                              WHERE k.firma_id = p.firma_id AND k.VaterProduktId = p.id)
            """);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Trimmed to match the blank check done in SQL on the trimmed value.
            liste.Add(new OoArtikelKopf(r.GetInt32(0), r.GetString(1).Trim()));
        }

        return liste;
    }

    public async Task<IReadOnlyList<OoBestandZeile>> BestaendeAsync()
    {
        var liste = new List<OoBestandZeile>();

        await using var con = await OeffneAsync();
        // Quantities are summed per product and storage location, with a missing location grouped
        // as 0.
        await using var cmd = Befehl(
            con,
            """
            SELECT produkt_id, ISNULL(lagerort_id, 0), SUM(bestand_menge) FROM dbo.lagerbestaende
            WHERE firma_id = @f GROUP BY produkt_id, ISNULL(lagerort_id, 0)
            """);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Convert.ToInt32 accepts whatever numeric type the ISNULL and SUM columns come back
            // as, and throws for values outside the int range.
            liste.Add(new OoBestandZeile(
                r.GetInt32(0),
                Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture),
                Convert.ToInt32(r.GetValue(2), CultureInfo.InvariantCulture)));
        }

        return liste;
    }

    public async Task<long> LetzteJournalIdAsync()
    {
        await using var con = await OeffneAsync();
        // Yields 0 when the company has no movements at all, so a window starting there includes
        // every id.
        await using var cmd = Befehl(con, "SELECT ISNULL(MAX(id), 0) FROM dbo.lagerbewegungen WHERE firma_id = @f");
        var wert = await cmd.ExecuteScalarAsync();
        return Convert.ToInt64(wert, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns movements with id greater than nach and at most bis that belong to web shop
    /// invoices. All steps share the one connection opened below.
    /// </summary>
    public async Task<IReadOnlyList<KanalJournalZeile>> WebshopJournalAsync(long nach, long bis)
    {
        // Kandidaten: die Buchungen, die als Abverkauf/Korrektur in Frage kommen. Der Herkunftsvermerk
        // trägt die Rechnungsnummer.
        var zeilen = new List<(KanalJournalZeile Zeile, int Rechnung)>();

        await using var con = await OeffneAsync();

        // SQL pre-filters by movement types 5 and 7 and by reference prefix. The regex then
        // requires the whole trimmed reference to be one of the four prefixes followed by digits
        // only. For example, 'Storno zu Rechnung 1042' yields 1042, while 'Rechnung 1042a' is
        // skipped.
        await using (var cmd = Befehl(
                   con,
                   """
                   SELECT id, produkt_id, menge_delta, referenz
                   FROM dbo.lagerbewegungen
                   WHERE firma_id = @f AND id > @nach AND id <= @bis AND bewegung_typ IN (5, 7)
                     AND (referenz LIKE N'Rechnung %' OR referenz LIKE N'Storno zu Rechnung %'
                          OR referenz LIKE N'Löschung zu Rechnung %'
                          OR referenz LIKE N'Rückgabe zu Rechnung %')
                   """))
        {
            cmd.Parameters.Add("@nach", SqlDbType.BigInt).Value = nach;
            cmd.Parameters.Add("@bis", SqlDbType.BigInt).Value = bis;
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var referenz = r.IsDBNull(3) ? "" : r.GetString(3);
                var treffer = RechnungsNummer.Match(referenz.Trim());
                // NumberStyles.None admits only digits, and TryParse fails for numbers beyond the
                // int range, so such rows are dropped rather than throwing.
                if (!treffer.Success
                    || !int.TryParse(treffer.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var rechnung))
                {
                    continue;
                }

                // The untrimmed reference is kept in the row; the invoice number travels alongside
                // it for the filtering below.
                zeilen.Add((
                    new KanalJournalZeile(
                        Convert.ToInt64(r.GetValue(0), CultureInfo.InvariantCulture),
                        Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture),
                        Convert.ToInt32(r.GetValue(2), CultureInfo.InvariantCulture),
                        referenz),
                    rechnung));
            }
        }

        // Returning here also avoids building an empty IN list, which SQL Server would reject.
        if (zeilen.Count == 0)
        {
            return [];
        }

        // Welche dieser Rechnungen ist Webshop? Zuerst der Nachweis im Abgleich, sonst die
        // Rechnung mit Herkunft Webshop, die den Nachweis nachträgt.
        var rechnungen = zeilen.Select(z => z.Rechnung).Distinct().ToList();
        var webshop = new HashSet<int>();

        // The list consists only of parsed ints in invariant format, e.g. invoices 1042 and 1043
        // become "1042,1043".
        var liste = string.Join(",", rechnungen.Select(n => n.ToString(CultureInfo.InvariantCulture)));

        // First source of proof: invoices already recorded for this company in the reconciliation
        // table.
        await using (var cmd = Befehl(
                   con,
                   $"SELECT rechnung_nr FROM dbo.shop_bestand_abgleich_rechnungen WHERE firma_id = @f AND rechnung_nr IN ({liste})"))
        {
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                webshop.Add(r.GetInt32(0));
            }
        }

        var neu = new List<int>();
        // Second source: invoice documents with origin Webshop, matched by type or title.
        // HashSet.Add returns false for invoices already proven, so only newly found ones go into
        // neu.
        await using (var cmd = Befehl(
                   con,
                   $"SELECT DISTINCT Nr FROM dbo.Dokumente WHERE firma_id = @f AND Nr IN ({liste}) AND Herkunft = N'Webshop' AND (DokumentTyp = N'Rechnung' OR Titel = N'Rechnung')"))
        {
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var nr = Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture);
                if (webshop.Add(nr))
                {
                    neu.Add(nr);
                }
            }
        }

        // Each new proof is inserted after an existence check, so repeated rounds do not add
        // duplicates. Later rounds then accept the invoice from the first query alone.
        foreach (var nr in neu)
        {
            await using var cmd = Befehl(
                con,
                "IF NOT EXISTS (SELECT 1 FROM dbo.shop_bestand_abgleich_rechnungen WHERE firma_id = @f AND rechnung_nr = @n) "
                + "INSERT INTO dbo.shop_bestand_abgleich_rechnungen (firma_id, rechnung_nr) VALUES (@f, @n)");
            cmd.Parameters.Add("@n", SqlDbType.Int).Value = nr;
            await cmd.ExecuteNonQueryAsync();
        }

        // Keeps the reader order of the first query and drops movements whose invoice was not
        // proven to be a web shop invoice.
        return zeilen.Where(z => webshop.Contains(z.Rechnung)).Select(z => z.Zeile).ToList();
    }

    // --- Hilfen ---

    private async Task<SqlConnection> OeffneAsync()
    {
        // The caller owns the returned open connection and disposes it.
        var con = _verbindung();
        await con.OpenAsync();
        return con;
    }

    private SqlCommand Befehl(SqlConnection con, string sql)
    {
        // Every command gets a 60-second timeout and the company parameter @f, so callers add only
        // their own parameters.
        var cmd = new SqlCommand(sql, con) { CommandTimeout = 60 };
        cmd.Parameters.Add("@f", SqlDbType.Int).Value = _firma();
        return cmd;
    }

    /// <summary>
    /// Cuts to at most max UTF-16 code units, e.g. max 3 turns "abcdef" into "abc"; null stays
    /// null.
    /// </summary>
    private static string? Kuerze(string? text, int max) =>
        text is null ? null : text.Length > max ? text.Substring(0, max) : text;

    /// <summary>Liest den Modus aus einem Datenbank-Text — unbekannt gilt als <c>aus</c>.</summary>
    internal static ShopBestandModus ModusAus(string? text) => text?.Trim().ToLowerInvariant() switch
    {
        "schatten" => ShopBestandModus.Schatten,
        "schreiben" => ShopBestandModus.Schreiben,
        _ => ShopBestandModus.Aus,
    };

    /// <summary>
    /// Inverse of ModusAus for Schatten and Schreiben; any other value is written as "aus", which
    /// ModusAus reads back as Aus.
    /// </summary>
    internal static string ModusText(ShopBestandModus modus) => modus switch
    {
        ShopBestandModus.Schatten => "schatten",
        ShopBestandModus.Schreiben => "schreiben",
        _ => "aus",
    };
}
