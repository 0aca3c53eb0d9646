/*
 * Reads, inserts and updates rows of dbo.anlagegueter, always scoped to the firma id returned by
 * the provider at the moment of each call. Every public method opens its own connection from the
 * factory and first asks TabelleVorhandenAsync whether the table exists; if it does not, the
 * method returns an empty list, 0 or false instead of failing. Reads go through LeseAsync, which
 * appends an optional extra condition and maps each row with Lies by column position. Insert and
 * update share FuelleFelder, so both statements bind the same data parameters.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Anlagenverzeichnis — <c>dbo.anlagegueter</c>
/// (implizite Firmenfilterung über <c>firma_id</c>).
/// Lesen, Anlegen und Ändern von Anlagegütern.
/// </summary>
public sealed class SqlAnlagenRepository : IAnlagenRepository
{
    /// <summary>
    /// Used by the SELECT and the existence check; the INSERT and UPDATE statements spell the table
    /// name out and do not follow this constant.
    /// </summary>
    private const string Tbl = "anlagegueter";

    /// <summary>
    /// The order here is the ordinal order Lies reads (id at 0 through erstellt_von at 19), so
    /// adding or moving a column means changing the indexes in Lies to match.
    /// </summary>
    private const string Spalten = @"
    id, firma_id, bezeichnung, beschreibung,
    anschaffungsdatum, inbetriebnahme_datum,
    anschaffungskosten_netto, nicht_abziehbare_ust, bemessungsgrundlage,
    kategorie, nutzungsdauer_monate, methode, afa_beginn,
    betrieblicher_anteil, abgang_datum, abgang_erloes,
    quell_beleg_id, regel_version, erstellt_am, erstellt_von";

    /// <summary>
    /// The providers are invoked on every call rather than once in the constructor, so the same
    /// instance picks up a changed firma or user between calls.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid> _userIdProvider;

    public SqlAnlagenRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider,
        Func<Guid> userIdProvider)
    {
        // All three delegates are required; a null argument throws at construction rather than on
        // first use.
        _connectionFactory = connectionFactory
            ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider
            ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider
            ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    /// <summary>Alle Anlagegüter der Firma.</summary>
    public async Task<List<Anlagegut>> GetAlleAsync()
        => await LeseAsync(null, null);

    /// <summary>Güter mit diesem Quellbeleg.</summary>
    public async Task<List<Anlagegut>> GetZuBelegAsync(int quellBelegId)
        => await LeseAsync(" AND quell_beleg_id = @beleg", quellBelegId);

    private async Task<List<Anlagegut>> LeseAsync(string? zusatz, int? quellBelegId)
    {
        List<Anlagegut> ergebnis = new();
        using SqlConnection con = _connectionFactory();
        await con.OpenAsync();
        if (!await TabelleVorhandenAsync(con, Tbl))
            return ergebnis;

        using SqlCommand cmd = con.CreateCommand();
        // Sorting by afa_beginn then id gives a stable order even when several rows share the same
        // start date.
        cmd.CommandText = $@"
SELECT {Spalten}
FROM dbo.[{Tbl}]
WHERE firma_id = @firma_id{zusatz}
ORDER BY afa_beginn, id;";
        // The firma filter is applied on every read, so no caller can see another firm's rows
        // through this method.
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        if (quellBelegId.HasValue)
            cmd.Parameters.AddWithValue("@beleg", quellBelegId.Value);

        using SqlDataReader r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            ergebnis.Add(Lies(r));
        return ergebnis;
    }

    /// <summary>Legt ein Anlagegut an. Rückgabe: ID oder 0.</summary>
    public async Task<int> AnlegenAsync(Anlagegut gut)
    {
        // A null argument returns 0 before any connection is opened, the same value used for a
        // missing table or no returned id.
        if (gut is null) return 0;
        using SqlConnection con = _connectionFactory();
        await con.OpenAsync();
        if (!await TabelleVorhandenAsync(con, Tbl))
            return 0;

        using SqlCommand cmd = con.CreateCommand();
        // OUTPUT INSERTED.id returns the new row's key as a single scalar; erstellt_am is not in
        // the column list, so its value is not set by this code.
        cmd.CommandText = @"
INSERT INTO dbo.[anlagegueter]
    (firma_id, bezeichnung, beschreibung,
     anschaffungsdatum, inbetriebnahme_datum,
     anschaffungskosten_netto, nicht_abziehbare_ust, bemessungsgrundlage,
     kategorie, nutzungsdauer_monate, methode, afa_beginn,
     betrieblicher_anteil, abgang_datum, abgang_erloes,
     quell_beleg_id, regel_version, erstellt_von)
OUTPUT INSERTED.id
VALUES
    (@firma_id, @bezeichnung, @beschreibung,
     @anschaffungsdatum, @inbetriebnahme_datum,
     @netto, @nicht_abziehbare_ust, @bemessungsgrundlage,
     @kategorie, @nutzungsdauer_monate, @methode, @afa_beginn,
     @betrieblicher_anteil, @abgang_datum, @abgang_erloes,
     @quell_beleg_id, @regel_version, @erstellt_von);";
        // The firma id comes from the provider, not from gut.FirmaId, which is ignored on insert.
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        FuelleFelder(cmd, gut);
        Guid user = _userIdProvider();
        // An empty Guid is stored as NULL rather than as an all-zero value.
        cmd.Parameters.AddWithValue("@erstellt_von",
            user == Guid.Empty ? (object)DBNull.Value : user);

        object? scalar = await cmd.ExecuteScalarAsync();
        // A null or DBNull scalar yields 0, so callers treat 0 as "not created".
        return scalar is null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar);
    }

    /// <summary>Aktualisiert ein Anlagegut. <c>true</c> bei Erfolg.</summary>
    public async Task<bool> AendernAsync(Anlagegut gut)
    {
        // An Id of 0 or less marks an object that was never stored, so it is rejected without
        // touching the database.
        if (gut is null || gut.Id <= 0) return false;
        using SqlConnection con = _connectionFactory();
        await con.OpenAsync();
        if (!await TabelleVorhandenAsync(con, Tbl))
            return false;

        using SqlCommand cmd = con.CreateCommand();
        // firma_id, erstellt_am and erstellt_von are not updated; matching on firma_id as well as
        // id means a row belonging to another firm affects 0 rows and the method returns false.
        cmd.CommandText = @"
UPDATE dbo.[anlagegueter] SET
    bezeichnung              = @bezeichnung,
    beschreibung             = @beschreibung,
    anschaffungsdatum        = @anschaffungsdatum,
    inbetriebnahme_datum     = @inbetriebnahme_datum,
    anschaffungskosten_netto = @netto,
    nicht_abziehbare_ust     = @nicht_abziehbare_ust,
    bemessungsgrundlage      = @bemessungsgrundlage,
    kategorie                = @kategorie,
    nutzungsdauer_monate     = @nutzungsdauer_monate,
    methode                  = @methode,
    afa_beginn               = @afa_beginn,
    betrieblicher_anteil     = @betrieblicher_anteil,
    abgang_datum             = @abgang_datum,
    abgang_erloes            = @abgang_erloes,
    quell_beleg_id           = @quell_beleg_id,
    regel_version            = @regel_version
WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", gut.Id);
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        FuelleFelder(cmd, gut);
        // Success is judged only by the affected row count being above zero.
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    // ----- Feldbindung (Param-SQL auf dbo.anlagegueter) -----

    private static void FuelleFelder(SqlCommand cmd, Anlagegut g)
    {
        // A null Bezeichnung is written as an empty string, whereas a null Beschreibung becomes
        // SQL NULL.
        cmd.Parameters.AddWithValue("@bezeichnung", g.Bezeichnung ?? string.Empty);
        cmd.Parameters.AddWithValue("@beschreibung", (object?)g.Beschreibung ?? DBNull.Value);
        // Only the date part is stored: a value at 14:30 is written as midnight of the same day;
        // the optional dates below are trimmed the same way.
        cmd.Parameters.AddWithValue("@anschaffungsdatum", g.Anschaffungsdatum.Date);
        cmd.Parameters.AddWithValue("@inbetriebnahme_datum",
            g.InbetriebnahmeDatum is { } ib ? ib.Date : DBNull.Value);
        cmd.Parameters.AddWithValue("@netto", g.AnschaffungskostenNetto);
        cmd.Parameters.AddWithValue("@nicht_abziehbare_ust", g.NichtAbziehbareUst);
        cmd.Parameters.AddWithValue("@bemessungsgrundlage", g.Bemessungsgrundlage);
        cmd.Parameters.AddWithValue("@kategorie", (object?)g.Kategorie ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@nutzungsdauer_monate", g.NutzungsdauerMonate);
        // The enum is stored as its integer value; Lies turns a NULL in this column back into
        // value 1.
        cmd.Parameters.AddWithValue("@methode", (int)g.Methode);
        cmd.Parameters.AddWithValue("@afa_beginn", g.AfaBeginn.Date);
        cmd.Parameters.AddWithValue("@betrieblicher_anteil", g.BetrieblicherAnteil);
        cmd.Parameters.AddWithValue("@abgang_datum",
            g.AbgangDatum is { } ad ? ad.Date : DBNull.Value);
        cmd.Parameters.AddWithValue("@abgang_erloes",
            g.AbgangErloes is { } er ? er : DBNull.Value);
        cmd.Parameters.AddWithValue("@quell_beleg_id",
            g.QuellBelegId is { } q ? q : DBNull.Value);
        cmd.Parameters.AddWithValue("@regel_version", (object?)g.RegelVersion ?? DBNull.Value);
    }

    /// <summary>
    /// Columns are read by position in Spalten order; NULLs become defaults, e.g. 0 for amounts,
    /// 100 for betrieblicher_anteil and 1 for methode, so a stored NULL cannot be told apart from
    /// those values afterwards.
    /// </summary>
    private static Anlagegut Lies(IDataRecord r) => new()
    {
        Id = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0)),
        FirmaId = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)),
        Bezeichnung = r.IsDBNull(2) ? string.Empty : r.GetString(2),
        Beschreibung = r.IsDBNull(3) ? null : r.GetString(3),
        Anschaffungsdatum = r.IsDBNull(4) ? default : Convert.ToDateTime(r.GetValue(4)),
        InbetriebnahmeDatum = r.IsDBNull(5) ? null : Convert.ToDateTime(r.GetValue(5)),
        AnschaffungskostenNetto = r.IsDBNull(6) ? 0m : Convert.ToDecimal(r.GetValue(6)),
        NichtAbziehbareUst = r.IsDBNull(7) ? 0m : Convert.ToDecimal(r.GetValue(7)),
        Bemessungsgrundlage = r.IsDBNull(8) ? 0m : Convert.ToDecimal(r.GetValue(8)),
        Kategorie = r.IsDBNull(9) ? null : r.GetString(9),
        NutzungsdauerMonate = r.IsDBNull(10) ? 0 : Convert.ToInt32(r.GetValue(10)),
        Methode = (AfaMethode)(r.IsDBNull(11) ? 1 : Convert.ToInt32(r.GetValue(11))),
        AfaBeginn = r.IsDBNull(12) ? default : Convert.ToDateTime(r.GetValue(12)),
        BetrieblicherAnteil = r.IsDBNull(13) ? 100m : Convert.ToDecimal(r.GetValue(13)),
        AbgangDatum = r.IsDBNull(14) ? null : Convert.ToDateTime(r.GetValue(14)),
        AbgangErloes = r.IsDBNull(15) ? null : Convert.ToDecimal(r.GetValue(15)),
        QuellBelegId = r.IsDBNull(16) ? null : Convert.ToInt32(r.GetValue(16)),
        RegelVersion = r.IsDBNull(17) ? null : r.GetString(17),
        ErstelltAm = r.IsDBNull(18) ? default : Convert.ToDateTime(r.GetValue(18)),
        ErstelltVon = r.IsDBNull(19) ? null : r.GetGuid(19)
    };

    /// <summary>
    /// OBJECT_ID returns NULL for an unknown name, which the CASE turns into 0; the result is
    /// compared as an int equal to 1, so any other result counts as missing. This costs one extra
    /// round trip on every public call.
    /// </summary>
    private static async Task<bool> TabelleVorhandenAsync(SqlConnection con, string name)
    {
        using SqlCommand cmd = con.CreateCommand();
        cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(@n) IS NULL THEN 0 ELSE 1 END;";
        cmd.Parameters.AddWithValue("@n", "dbo." + name);
        object? ergebnis = await cmd.ExecuteScalarAsync();
        return ergebnis is int i && i == 1;
    }
}
