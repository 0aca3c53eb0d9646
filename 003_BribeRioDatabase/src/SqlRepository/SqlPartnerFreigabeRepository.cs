/*
 * Reads and writes product releases in partner_freigaben, keyed by the triple of link, company and
 * product. GetByVerknuepfungAsync returns every row for one link and company. UpsertManyAsync
 * sends one MERGE per item over a single connection, so a row with the same triple is updated and
 * any other item is inserted. Before writing, items with FirmaId 0 are given the provider's
 * company. That value is also stored back on the caller's objects.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Partner;

namespace BribeRio.Database.SqlRepository;

public sealed class SqlPartnerFreigabeRepository : IPartnerFreigabeRepository
{
    /// <summary>
    /// Must return a new, unopened connection on every call, because each method opens and disposes
    /// the connection itself.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid?> _userIdProvider;
    private const string Tbl = "partner_freigaben";

    public SqlPartnerFreigabeRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory;
        _firmaIdProvider = firmaIdProvider;
        _userIdProvider = userIdProvider;
    }

    public async Task<List<PartnerFreigabe>> GetByVerknuepfungAsync(int verknuepfungId, int firmaId)
    {
        var list = new List<PartnerFreigabe>();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = $@"
SELECT id, verknuepfung_id, firma_id, produkt_id, produkt_artikelnr, produkt_bezeichnung,
       bestand_sichtbar, preis_sichtbar, lagerort_sichtbar, freigegeben_am, freigegeben_von_user_id
FROM dbo.[{Tbl}]
WHERE verknuepfung_id = @verknuepfung_id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@verknuepfung_id", verknuepfungId);
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(Map(r));
        return list;
    }

    public async Task UpsertManyAsync(List<PartnerFreigabe> freigaben)
    {
        // A null or empty batch returns before any connection is opened.
        if (freigaben == null || freigaben.Count == 0) return;
        // The provider is read once for the whole batch, so every item without a company gets the
        // same value.
        var firmaId = _firmaIdProvider();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        foreach (var f in freigaben)
        {
            // This writes back into the caller's object. With a provider value of 7, FirmaId 0
            // becomes 7, while FirmaId 3 stays 3.
            f.FirmaId = f.FirmaId == 0 ? firmaId : f.FirmaId;
            // Each item gets its own command, disposed at the end of each pass, over the one
            // shared connection.
            await using var cmd = con.CreateCommand();
            // The triple verknuepfung_id, firma_id and produkt_id decides the match. A hit
            // overwrites every other column with the item's values, and a miss inserts a new row.
            // The three key columns are written only on insert.
            cmd.CommandText = $@"
MERGE dbo.[{Tbl}] AS target
USING (SELECT @verknuepfung_id AS verknuepfung_id, @firma_id AS firma_id, @produkt_id AS produkt_id) AS source
ON target.verknuepfung_id = source.verknuepfung_id
   AND target.firma_id = source.firma_id
   AND target.produkt_id = source.produkt_id
WHEN MATCHED THEN UPDATE SET
    produkt_artikelnr     = @produkt_artikelnr,
    produkt_bezeichnung   = @produkt_bezeichnung,
    bestand_sichtbar      = @bestand_sichtbar,
    preis_sichtbar        = @preis_sichtbar,
    lagerort_sichtbar     = @lagerort_sichtbar,
    freigegeben_am        = @freigegeben_am,
    freigegeben_von_user_id = @freigegeben_von_user_id
WHEN NOT MATCHED THEN INSERT
    (verknuepfung_id, firma_id, produkt_id, produkt_artikelnr, produkt_bezeichnung,
     bestand_sichtbar, preis_sichtbar, lagerort_sichtbar, freigegeben_am, freigegeben_von_user_id)
VALUES
    (@verknuepfung_id, @firma_id, @produkt_id, @produkt_artikelnr, @produkt_bezeichnung,
     @bestand_sichtbar, @preis_sichtbar, @lagerort_sichtbar, @freigegeben_am, @freigegeben_von_user_id);";
            cmd.Parameters.AddWithValue("@verknuepfung_id", f.VerknuepfungId);
            cmd.Parameters.AddWithValue("@firma_id", f.FirmaId);
            cmd.Parameters.AddWithValue("@produkt_id", f.ProduktId);
            cmd.Parameters.AddWithValue("@produkt_artikelnr", f.ProduktArtikelnr);
            cmd.Parameters.AddWithValue("@produkt_bezeichnung", f.ProduktBezeichnung);
            cmd.Parameters.AddWithValue("@bestand_sichtbar", f.BestandSichtbar);
            cmd.Parameters.AddWithValue("@preis_sichtbar", f.PreisSichtbar);
            cmd.Parameters.AddWithValue("@lagerort_sichtbar", f.LagerortSichtbar);
            cmd.Parameters.AddWithValue("@freigegeben_am", f.FreigegebenAm);
            cmd.Parameters.AddWithValue("@freigegeben_von_user_id", f.FreigegebenVonUserId);
            // Each MERGE runs as its own statement with no enclosing transaction. An exception
            // here leaves the items before it already written and skips the rest.
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// NULL text columns come back as empty strings. The three flags, freigegeben_am and
    /// freigegeben_von_user_id are read without a null check and must hold values.
    /// </summary>
    private static PartnerFreigabe Map(SqlDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("id")),
        VerknuepfungId = r.GetInt32(r.GetOrdinal("verknuepfung_id")),
        FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
        ProduktId = r.GetInt32(r.GetOrdinal("produkt_id")),
        ProduktArtikelnr = r.IsDBNull(r.GetOrdinal("produkt_artikelnr")) ? "" : r.GetString(r.GetOrdinal("produkt_artikelnr")),
        ProduktBezeichnung = r.IsDBNull(r.GetOrdinal("produkt_bezeichnung")) ? "" : r.GetString(r.GetOrdinal("produkt_bezeichnung")),
        BestandSichtbar = r.GetBoolean(r.GetOrdinal("bestand_sichtbar")),
        PreisSichtbar = r.GetBoolean(r.GetOrdinal("preis_sichtbar")),
        LagerortSichtbar = r.GetBoolean(r.GetOrdinal("lagerort_sichtbar")),
        FreigegebenAm = r.GetDateTime(r.GetOrdinal("freigegeben_am")),
        FreigegebenVonUserId = r.GetGuid(r.GetOrdinal("freigegeben_von_user_id")),
    };
}
