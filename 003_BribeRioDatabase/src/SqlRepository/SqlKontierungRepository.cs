/*
 * Persists one company's accounting-assignment data in SQL Server: category mappings, booking
 * rules, per-partner defaults, an append-only confirmation history, per-line assignments of a
 * document, and model status rows. Every public method except the sync calls GetCtx to read the
 * current company and user. Each then opens its own connection from the factory, runs one
 * parameterised statement and maps result rows with the static Read helpers by column ordinal.
 * Every query, UPDATE, DELETE and MERGE is scoped by the company id from context, and most writes
 * also copy that id onto the passed object. No two calls share a connection or transaction, so
 * multi-step operations such as SyncLineKontierungenByBelegAsync commit each step on its own.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Kontierung;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// T-SQL-Implementierung der Kontierung-Persistenz.
/// </summary>
public sealed class SqlKontierungRepository : IKontierungRepository
{
    /// <summary>
    /// Invoked once per operation to create a connection that the method opens and disposes through
    /// await using. The factory must therefore hand out a new, unopened SqlConnection on every
    /// call.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Supplies the company id that scopes every statement. It is read anew in each operation, so a
    /// change of the current company takes effect on the next call without rebuilding the
    /// repository.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;
    /// <summary>
    /// Supplies the acting user. A null result never reaches the database as NULL, because GetCtx
    /// turns it into Guid.Empty first.
    /// </summary>
    private readonly Func<Guid?> _userIdProvider;

    /// <summary>
    /// Only stores the three delegates and calls none of them, so construction touches neither the
    /// database nor the user context. The arguments are not checked for null.
    /// </summary>
    public SqlKontierungRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory;
        _firmaIdProvider = firmaIdProvider;
        _userIdProvider = userIdProvider;
    }

    /// <summary>
    /// Calls both providers on every use and returns them as a pair, so methods that only need the
    /// company still invoke the user provider. Without a current user, Guid.Empty is what ends up
    /// in user_id columns and in fallback confirmer values.
    /// </summary>
    private (int firma, Guid user) GetCtx() => (_firmaIdProvider(), _userIdProvider() ?? Guid.Empty);

    // =========================================================================
    // Semantisch → konkret Mapping
    // =========================================================================

    public async Task<List<KontierungsSemantikMapping>> GetSemantikMappingsAsync(CancellationToken ct = default)
    {
        // The result contains only active mappings of the current company, ordered by sort_order
        // and then by category name. The list is empty, not null, when the company has none.
        var firmaId = GetCtx().firma;
        var list = new List<KontierungsSemantikMapping>();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = """
SELECT id, firma_id, semantische_kategorie, ausgaben_kategorie_id, eur_konto_id,
       standard_kostenstelle, standard_steuerschluessel, aktiv, sort_order
FROM dbo.kontierung_semantik_mapping
WHERE firma_id = @firma_id AND aktiv = 1
ORDER BY sort_order, semantische_kategorie;
""";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(ReadSemantikMapping(r));
        return list;
    }

    public async Task<KontierungsSemantikMapping> UpsertSemantikMappingAsync(KontierungsSemantikMapping m, CancellationToken ct = default)
    {
        var firmaId = GetCtx().firma;
        // The company from context overwrites whatever FirmaId the caller set, so a mapping can
        // only be written for the current company.
        m.FirmaId = firmaId;
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // A positive Id selects a plain UPDATE of that row. Zero or a negative Id falls through to
        // a MERGE keyed on company and category, which updates an existing mapping for the same
        // category instead of inserting a second one.
        if (m.Id > 0)
        {
            cmd.CommandText = """
UPDATE dbo.kontierung_semantik_mapping SET
  ausgaben_kategorie_id=@ausgaben_kategorie_id, eur_konto_id=@eur_konto_id,
  standard_kostenstelle=@standard_kostenstelle, standard_steuerschluessel=@standard_steuerschluessel,
  aktiv=@aktiv, sort_order=@sort_order
WHERE id=@id AND firma_id=@firma_id;
""";
            // The UPDATE path leaves semantische_kategorie as stored and also filters by company.
            // If the id does not exist or belongs to another company, no row changes, no error is
            // raised and m is returned as passed.
            cmd.Parameters.AddWithValue("@id", m.Id);
        }
        else
        {
            cmd.CommandText = """
MERGE dbo.kontierung_semantik_mapping AS t
USING (SELECT @firma_id AS firma_id, @semantische_kategorie AS semantische_kategorie) AS s
ON t.firma_id = s.firma_id AND t.semantische_kategorie = s.semantische_kategorie
WHEN MATCHED THEN UPDATE SET
  ausgaben_kategorie_id=@ausgaben_kategorie_id, eur_konto_id=@eur_konto_id,
  standard_kostenstelle=@standard_kostenstelle, standard_steuerschluessel=@standard_steuerschluessel,
  aktiv=@aktiv, sort_order=@sort_order
WHEN NOT MATCHED THEN INSERT
  (firma_id, semantische_kategorie, ausgaben_kategorie_id, eur_konto_id, standard_kostenstelle, standard_steuerschluessel, aktiv, sort_order)
VALUES
  (@firma_id, @semantische_kategorie, @ausgaben_kategorie_id, @eur_konto_id, @standard_kostenstelle, @standard_steuerschluessel, @aktiv, @sort_order)
OUTPUT INSERTED.id;
""";
        }
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        // A null category is sent as an empty string. In the MERGE, all mappings without a
        // category therefore share a single key per company.
        cmd.Parameters.AddWithValue("@semantische_kategorie", m.SemantischeKategorie ?? "");
        cmd.Parameters.AddWithValue("@ausgaben_kategorie_id", (object?)m.AusgabenKategorieId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@eur_konto_id", (object?)m.EurKontoId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@standard_kostenstelle", (object?)m.StandardKostenstelle ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@standard_steuerschluessel", (object?)m.StandardSteuerschluessel ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@aktiv", m.Aktiv);
        cmd.Parameters.AddWithValue("@sort_order", m.SortOrder);

        if (m.Id > 0)
        {
            await cmd.ExecuteNonQueryAsync(ct);
        }
        else
        {
            // MERGE with OUTPUT INSERTED.id yields the row id after an insert and also after the
            // matched update. A caller that passed Id 0 for an already mapped category still gets
            // that row's id back.
            var scalar = await cmd.ExecuteScalarAsync(ct);
            // Convert.ToInt32 accepts whatever numeric type the provider returns. When no value
            // comes back, the Id keeps its previous value.
            if (scalar != null && scalar != DBNull.Value) m.Id = Convert.ToInt32(scalar);
        }
        return m;
    }

    // =========================================================================
    // Buchungsregeln
    // =========================================================================

    public async Task<List<KontierungsRegel>> GetAktiveRegelnAsync(CancellationToken ct = default)
    {
        var firmaId = GetCtx().firma;
        var list = new List<KontierungsRegel>();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // Rules come back highest prioritaet first, with ties broken by ascending id. For example,
        // priorities 10, 5 and 10 on ids 7, 3 and 2 give the order 2, 7, 3. Inactive rules never
        // appear.
        cmd.CommandText = """
SELECT id, firma_id, name, aktiv, prioritaet, bedingungen_json, ziel_semantische_kategorie,
       ziel_sachkonto, ziel_kostenstelle1, ziel_steuerschluessel, user_id, created_at, updated_at
FROM dbo.kontierung_regel
WHERE firma_id = @firma_id AND aktiv = 1
ORDER BY prioritaet DESC, id;
""";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(ReadRegel(r));
        return list;
    }

    public async Task<KontierungsRegel> AddRegelAsync(KontierungsRegel regel, CancellationToken ct = default)
    {
        // Company and user both come from context and are copied onto the rule, overriding caller
        // values, before the INSERT uses the same values.
        var (firmaId, userId) = GetCtx();
        regel.FirmaId = firmaId;
        regel.UserId = userId;
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // The server sets created_at and updated_at to the same GETUTCDATE() value. Those
        // timestamps are not written back to regel, only the new id is.
        cmd.CommandText = """
INSERT INTO dbo.kontierung_regel
  (firma_id, name, aktiv, prioritaet, bedingungen_json, ziel_semantische_kategorie,
   ziel_sachkonto, ziel_kostenstelle1, ziel_steuerschluessel, user_id, created_at, updated_at)
OUTPUT INSERTED.id
VALUES
  (@firma_id, @name, @aktiv, @prioritaet, @bedingungen_json, @ziel_semantische_kategorie,
   @ziel_sachkonto, @ziel_kostenstelle1, @ziel_steuerschluessel, @user_id, GETUTCDATE(), GETUTCDATE());
""";
        // AddRegelParams adds @firma_id and @user_id itself, so neither may be added to this
        // command beforehand or the parameter names would collide.
        AddRegelParams(cmd, regel, firmaId, userId);
        // The OUTPUT clause returns the new id as the single scalar. If the INSERT fails,
        // ExecuteScalarAsync throws and regel.Id keeps its previous value.
        regel.Id = (int)(await cmd.ExecuteScalarAsync(ct))!;
        return regel;
    }

    public async Task UpdateRegelAsync(KontierungsRegel regel, CancellationToken ct = default)
    {
        // Unlike AddRegelAsync, this method changes neither FirmaId nor UserId on the passed rule.
        // The context values go only into the command parameters.
        var (firmaId, userId) = GetCtx();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // The UPDATE leaves firma_id, user_id and created_at untouched and refreshes updated_at
        // from the server clock, so user_id keeps the user who created the rule.
        cmd.CommandText = """
UPDATE dbo.kontierung_regel SET
  name=@name, aktiv=@aktiv, prioritaet=@prioritaet, bedingungen_json=@bedingungen_json,
  ziel_semantische_kategorie=@ziel_semantische_kategorie, ziel_sachkonto=@ziel_sachkonto,
  ziel_kostenstelle1=@ziel_kostenstelle1, ziel_steuerschluessel=@ziel_steuerschluessel,
  updated_at=GETUTCDATE()
WHERE id=@id AND firma_id=@firma_id;
""";
        cmd.Parameters.AddWithValue("@id", regel.Id);
        // The @firma_id that the WHERE clause needs comes from AddRegelParams. A missing id or a
        // rule of another company updates nothing and raises no error.
        AddRegelParams(cmd, regel, firmaId, userId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // =========================================================================
    // Partner-Default
    // =========================================================================

    public async Task<PartnerKontierungsDefault?> FindPartnerDefaultAsync(string partnerNormalized, string? ibanHash, CancellationToken ct = default)
    {
        // Only the company is needed here. Partner matching is exact equality, so the name must be
        // normalised the same way it was stored.
        var firmaId = GetCtx().firma;
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // Bevorzugt treffer: gleiche IBAN-Hash, sonst nur Partnername (hoechste Verwendung).
        cmd.CommandText = """
SELECT TOP 1 id, firma_id, partner_name_normalized, iban_hash, sachkonto, gegenkonto,
       kostenstelle1, kostenstelle2, kostentraeger, steuerschluessel, confidence_basis, verwendungen, user_id, updated_at
FROM dbo.kontierung_partner_default
WHERE firma_id = @firma_id AND partner_name_normalized = @partner
ORDER BY CASE WHEN iban_hash = @iban_hash THEN 0 ELSE 1 END, verwendungen DESC;
""";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@partner", partnerNormalized);
        // When ibanHash is null, the comparison iban_hash = NULL is never true, every row ranks 1
        // and the most used row wins. Example: rows with hash A used 3 times and hash B used 7
        // times give the A row when A is passed, and the B row when null is passed.
        cmd.Parameters.AddWithValue("@iban_hash", (object?)ibanHash ?? DBNull.Value);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Only the first row is read. Null means the company has no default for this partner at
        // all.
        return await r.ReadAsync(ct) ? ReadPartnerDefault(r) : null;
    }

    public async Task<PartnerKontierungsDefault> UpsertPartnerDefaultAsync(PartnerKontierungsDefault def, CancellationToken ct = default)
    {
        // Company and user from context overwrite the caller's values on def, and the same values
        // feed the MERGE.
        var (firmaId, userId) = GetCtx();
        def.FirmaId = firmaId;
        def.UserId = userId;
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // ISNULL(...,'') makes a null hash and an empty-string hash the same key, so both update
        // one row. Each matched call adds 1 to verwendungen, and an insert starts at 1. The third
        // upsert with the same partner and hash therefore leaves verwendungen at 3, which
        // FindPartnerDefaultAsync uses for ranking.
        cmd.CommandText = """
MERGE dbo.kontierung_partner_default AS t
USING (SELECT @firma_id AS firma_id, @partner AS partner_name_normalized, @iban_hash AS iban_hash) AS s
ON t.firma_id = s.firma_id AND t.partner_name_normalized = s.partner_name_normalized
   AND ISNULL(t.iban_hash,'') = ISNULL(s.iban_hash,'')
WHEN MATCHED THEN UPDATE SET
  sachkonto=@sachkonto, gegenkonto=@gegenkonto, kostenstelle1=@kostenstelle1, kostenstelle2=@kostenstelle2,
  kostentraeger=@kostentraeger, steuerschluessel=@steuerschluessel, confidence_basis=@confidence_basis,
  verwendungen = t.verwendungen + 1, user_id=@user_id, updated_at=GETUTCDATE()
WHEN NOT MATCHED THEN INSERT
  (firma_id, partner_name_normalized, iban_hash, sachkonto, gegenkonto, kostenstelle1, kostenstelle2,
   kostentraeger, steuerschluessel, confidence_basis, verwendungen, user_id, updated_at)
VALUES
  (@firma_id, @partner, @iban_hash, @sachkonto, @gegenkonto, @kostenstelle1, @kostenstelle2,
   @kostentraeger, @steuerschluessel, @confidence_basis, 1, @user_id, GETUTCDATE())
OUTPUT INSERTED.id;
""";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@partner", def.PartnerNameNormalized);
        cmd.Parameters.AddWithValue("@iban_hash", (object?)def.IbanHash ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sachkonto", (object?)def.Sachkonto ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@gegenkonto", (object?)def.Gegenkonto ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kostenstelle1", (object?)def.Kostenstelle1 ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kostenstelle2", (object?)def.Kostenstelle2 ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kostentraeger", (object?)def.Kostentraeger ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@steuerschluessel", (object?)def.Steuerschluessel ?? DBNull.Value);
        // On a match, ConfidenceBasis and the account fields overwrite the stored values,
        // including with NULL for fields that def leaves empty. Only verwendungen accumulates.
        cmd.Parameters.AddWithValue("@confidence_basis", def.ConfidenceBasis);
        cmd.Parameters.AddWithValue("@user_id", userId);
        var scalar = await cmd.ExecuteScalarAsync(ct);
        // As in the other MERGE upserts, INSERTED.id yields the id for both an updated and a newly
        // inserted row. The incremented verwendungen is not read back into def.
        if (scalar != null && scalar != DBNull.Value) def.Id = Convert.ToInt32(scalar);
        return def;
    }

    // =========================================================================
    // Buchungs-Lernhistorie (append-only)
    // =========================================================================

    public async Task AddLernEintragAsync(BuchungsLernEintrag e, CancellationToken ct = default)
    {
        // Entries are only ever inserted; nothing in this class updates or deletes them. Company
        // and user from context override the caller's values on e.
        var (firmaId, userId) = GetCtx();
        e.FirmaId = firmaId;
        e.UserId = userId;
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // bestaetigt_am is set by the server clock at insert time. The caller's BestaetigtAm is
        // neither sent nor refreshed on e afterwards.
        cmd.CommandText = """
INSERT INTO dbo.kontierung_lern_eintrag
  (firma_id, beleg_id, entry_line_id, partner_name_normalized, position_text_normalized, position_text_hash,
   iban_hash, semantische_kategorie, sachkonto, gegenkonto, kostenstelle1, kostenstelle2, kostentraeger,
   steuerschluessel, buchungstext, netto, ust_prozent, brutto, quelle_bei_freigabe, ist_importiert, user_id, bestaetigt_am)
OUTPUT INSERTED.id
VALUES
  (@firma_id, @beleg_id, @entry_line_id, @partner, @pos_text, @pos_hash, @iban_hash, @sem_kat,
   @sachkonto, @gegenkonto, @kostenstelle1, @kostenstelle2, @kostentraeger, @steuerschluessel, @buchungstext,
   @netto, @ust_prozent, @brutto, @quelle, @ist_importiert, @user_id, GETUTCDATE());
""";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@beleg_id", e.BelegId);
        cmd.Parameters.AddWithValue("@entry_line_id", (object?)e.EntryLineId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@partner", e.PartnerNameNormalized);
        cmd.Parameters.AddWithValue("@pos_text", e.PositionTextNormalized);
        cmd.Parameters.AddWithValue("@pos_hash", e.PositionTextHash);
        cmd.Parameters.AddWithValue("@iban_hash", (object?)e.IbanHash ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sem_kat", e.SemantischeKategorie);
        cmd.Parameters.AddWithValue("@sachkonto", (object?)e.Sachkonto ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@gegenkonto", (object?)e.Gegenkonto ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kostenstelle1", (object?)e.Kostenstelle1 ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kostenstelle2", (object?)e.Kostenstelle2 ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kostentraeger", (object?)e.Kostentraeger ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@steuerschluessel", (object?)e.Steuerschluessel ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@buchungstext", (object?)e.Buchungstext ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@netto", e.Netto);
        cmd.Parameters.AddWithValue("@ust_prozent", e.UstProzent);
        cmd.Parameters.AddWithValue("@brutto", e.Brutto);
        cmd.Parameters.AddWithValue("@quelle", e.QuelleBeiFreigabe);
        cmd.Parameters.AddWithValue("@ist_importiert", e.IstImportiert);
        cmd.Parameters.AddWithValue("@user_id", userId);
        // Only the generated id is written back to e. A failing insert throws from
        // ExecuteScalarAsync before the assignment happens.
        e.Id = (int)(await cmd.ExecuteScalarAsync(ct))!;
    }

    public async Task<int> GetBestaetigtePositionenCountAsync(CancellationToken ct = default)
    {
        var firmaId = GetCtx().firma;
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // Counts only history rows that point to a concrete line, that is, rows with entry_line_id
        // set, across every partner of the company. Entries with a null line id are excluded.
        cmd.CommandText = "SELECT COUNT(*) FROM dbo.kontierung_lern_eintrag WHERE firma_id=@firma_id AND entry_line_id IS NOT NULL;";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        // COUNT(*) yields an int, so the direct cast matches. A company without history gives 0.
        return (int)(await cmd.ExecuteScalarAsync(ct) ?? 0);
    }

    public async Task<List<BuchungsLernEintrag>> FindHistorieAsync(string partnerNormalized, string? positionTextHash,
        int max = 20, CancellationToken ct = default)
    {
        var firmaId = GetCtx().firma;
        var list = new List<BuchungsLernEintrag>();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // A row qualifies by the same partner name or, when a hash is given, by an identical
        // position-text hash. History of the same position text booked for other partners is
        // therefore included. With a null hash, only partner matches count. Rows come back newest
        // first.
        cmd.CommandText = """
SELECT TOP (@max) id, firma_id, beleg_id, entry_line_id, partner_name_normalized, position_text_normalized,
       position_text_hash, iban_hash, semantische_kategorie, sachkonto, gegenkonto, kostenstelle1, kostenstelle2,
       kostentraeger, steuerschluessel, buchungstext, netto, ust_prozent, brutto, quelle_bei_freigabe, ist_importiert, user_id, bestaetigt_am
FROM dbo.kontierung_lern_eintrag
WHERE firma_id = @firma_id
  AND (partner_name_normalized = @partner OR (@pos_hash IS NOT NULL AND position_text_hash = @pos_hash))
ORDER BY bestaetigt_am DESC;
""";
        // The cap goes into TOP (@max) as a parameter. With the default of 20, at most 20 rows are
        // returned even when more match.
        cmd.Parameters.AddWithValue("@max", max);
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@partner", partnerNormalized);
        cmd.Parameters.AddWithValue("@pos_hash", (object?)positionTextHash ?? DBNull.Value);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(ReadLernEintrag(r));
        return list;
    }

    // =========================================================================
    // Je-Zeile-Kontierung
    // =========================================================================

    public async Task<List<LineKontierung>> GetLineKontierungenByBelegAsync(int belegId, CancellationToken ct = default)
    {
        var firmaId = GetCtx().firma;
        var list = new List<LineKontierung>();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // There is no ORDER BY, so rows arrive in whatever order the server chooses. Callers that
        // need line order must sort by Position themselves.
        cmd.CommandText = """
SELECT id, firma_id, beleg_id, entry_line_id, sachkonto, gegenkonto, kostenstelle1, kostenstelle2,
       kostentraeger, steuerschluessel, semantische_kategorie, confidence, quelle, begruendung,
       ist_bestaetigt, bestaetigt_von_user_id, bestaetigt_am, created_at, updated_at,
       netto, ust, brutto, position
FROM dbo.eingangbuch_line_kontierung
WHERE firma_id = @firma_id AND beleg_id = @beleg_id;
""";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@beleg_id", belegId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(ReadLineKontierung(r));
        return list;
    }

    public async Task<LineKontierung> UpsertLineKontierungAsync(LineKontierung line, CancellationToken ct = default)
    {
        var (firmaId, userId) = GetCtx();
        // Only FirmaId is stamped on the line. The context user serves solely as the fallback
        // confirmer for confirmed rows below.
        line.FirmaId = firmaId;

        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();

        // A positive Id updates that row within the company, and the UPDATE rewrites beleg_id too,
        // so an existing row can be moved to another document. Zero or a negative Id inserts a new
        // row.
        if (line.Id > 0)
        {
            cmd.CommandText = """
UPDATE dbo.eingangbuch_line_kontierung SET
  beleg_id=@beleg_id, entry_line_id=@entry_line_id,
  sachkonto=@sachkonto, gegenkonto=@gegenkonto, kostenstelle1=@kostenstelle1, kostenstelle2=@kostenstelle2,
  kostentraeger=@kostentraeger, steuerschluessel=@steuerschluessel, semantische_kategorie=@sem_kat,
  confidence=@confidence, quelle=@quelle, begruendung=@begruendung, ist_bestaetigt=@ist_bestaetigt,
  bestaetigt_von_user_id=@bestaetigt_von, bestaetigt_am=@bestaetigt_am,
  netto=@netto, ust=@ust, brutto=@brutto, position=@position, updated_at=GETUTCDATE()
WHERE id=@id AND firma_id=@firma_id;
""";
            cmd.Parameters.AddWithValue("@id", line.Id);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@beleg_id", line.BelegId);
            cmd.Parameters.AddWithValue("@entry_line_id", (object?)line.EntryLineId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@sachkonto", (object?)line.Sachkonto ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@gegenkonto", (object?)line.Gegenkonto ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@kostenstelle1", (object?)line.Kostenstelle1 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@kostenstelle2", (object?)line.Kostenstelle2 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@kostentraeger", (object?)line.Kostentraeger ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@steuerschluessel", (object?)line.Steuerschluessel ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@sem_kat", line.SemantischeKategorie);
            cmd.Parameters.AddWithValue("@confidence", line.Confidence);
            cmd.Parameters.AddWithValue("@quelle", line.Quelle);
            cmd.Parameters.AddWithValue("@begruendung", (object?)line.Begruendung ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ist_bestaetigt", line.IstBestaetigt);
            // A missing confirmer or confirmation time is filled with the current user and the
            // current time only when IstBestaetigt is set. Unconfirmed rows keep NULL unless the
            // caller supplies a value. The time comes from the application clock via
            // DateTime.UtcNow, while created_at and updated_at use the server's GETUTCDATE().
            cmd.Parameters.AddWithValue("@bestaetigt_von", line.IstBestaetigt ? (object?)line.BestaetigtVonUserId ?? userId : (object?)line.BestaetigtVonUserId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@bestaetigt_am", line.IstBestaetigt ? (object?)line.BestaetigtAm ?? DateTime.UtcNow : (object?)line.BestaetigtAm ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@netto", line.Netto);
            cmd.Parameters.AddWithValue("@ust", line.Ust);
            cmd.Parameters.AddWithValue("@brutto", line.Brutto);
            cmd.Parameters.AddWithValue("@position", line.Position);
            // The number of affected rows is not checked. An id that does not exist or belongs to
            // another company updates nothing, and line is returned unchanged.
            await cmd.ExecuteNonQueryAsync(ct);
        }
        else
        {
            // Both created_at and updated_at get the server time here. On a later UPDATE only
            // updated_at moves, so created_at keeps the insert time.
            cmd.CommandText = """
INSERT INTO dbo.eingangbuch_line_kontierung
  (firma_id, beleg_id, entry_line_id, sachkonto, gegenkonto, kostenstelle1, kostenstelle2, kostentraeger,
   steuerschluessel, semantische_kategorie, confidence, quelle, begruendung, ist_bestaetigt,
   bestaetigt_von_user_id, bestaetigt_am, netto, ust, brutto, position, created_at, updated_at)
OUTPUT INSERTED.id
VALUES
  (@firma_id, @beleg_id, @entry_line_id, @sachkonto, @gegenkonto, @kostenstelle1, @kostenstelle2, @kostentraeger,
   @steuerschluessel, @sem_kat, @confidence, @quelle, @begruendung, @ist_bestaetigt,
   @bestaetigt_von, @bestaetigt_am, @netto, @ust, @brutto, @position, GETUTCDATE(), GETUTCDATE());
""";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@beleg_id", line.BelegId);
            cmd.Parameters.AddWithValue("@entry_line_id", (object?)line.EntryLineId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@sachkonto", (object?)line.Sachkonto ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@gegenkonto", (object?)line.Gegenkonto ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@kostenstelle1", (object?)line.Kostenstelle1 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@kostenstelle2", (object?)line.Kostenstelle2 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@kostentraeger", (object?)line.Kostentraeger ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@steuerschluessel", (object?)line.Steuerschluessel ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@sem_kat", line.SemantischeKategorie);
            cmd.Parameters.AddWithValue("@confidence", line.Confidence);
            cmd.Parameters.AddWithValue("@quelle", line.Quelle);
            cmd.Parameters.AddWithValue("@begruendung", (object?)line.Begruendung ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ist_bestaetigt", line.IstBestaetigt);
            // Same fallback as the UPDATE path: a missing confirmer or time becomes the current
            // user and DateTime.UtcNow, only for confirmed rows.
            cmd.Parameters.AddWithValue("@bestaetigt_von", line.IstBestaetigt ? (object?)line.BestaetigtVonUserId ?? userId : (object?)line.BestaetigtVonUserId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@bestaetigt_am", line.IstBestaetigt ? (object?)line.BestaetigtAm ?? DateTime.UtcNow : (object?)line.BestaetigtAm ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@netto", line.Netto);
            cmd.Parameters.AddWithValue("@ust", line.Ust);
            cmd.Parameters.AddWithValue("@brutto", line.Brutto);
            cmd.Parameters.AddWithValue("@position", line.Position);
            var scalar = await cmd.ExecuteScalarAsync(ct);
            // The id from OUTPUT is written back, so a subsequent call with the same object goes
            // down the UPDATE path instead of inserting again.
            if (scalar != null && scalar != DBNull.Value) line.Id = Convert.ToInt32(scalar);
        }
        return line;
    }

    public async Task DeleteLineKontierungAsync(int id, CancellationToken ct = default)
    {
        var firmaId = GetCtx().firma;
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // Deletes by id within the current company only. An unknown id or one belonging to another
        // company deletes nothing and raises no error.
        cmd.CommandText = "DELETE FROM dbo.eingangbuch_line_kontierung WHERE id=@id AND firma_id=@firma_id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task SyncLineKontierungenByBelegAsync(int belegId, IReadOnlyList<LineKontierung> rows, CancellationToken ct = default)
    {
        // The currently stored rows of the document are loaded first, under the same company scope
        // as the deletes that follow.
        var existing = await GetLineKontierungenByBelegAsync(belegId, ct);
        // The planner receives the ids already stored for the document and the ids of the incoming
        // rows, where new rows still carry Id 0. Only its ToDeleteIds is used afterwards.
        var plan = KontierungSyncPlanner.Plan(existing.Select(e => e.Id),
                                              rows.Select(r => r.Id));

        foreach (var row in rows)
        {
            // Each incoming row is bound to this document before saving, whatever BelegId it
            // carried. An existing id from another document is therefore moved here by the UPDATE.
            row.BelegId = belegId;
            // Every upsert opens its own connection and commits alone. If one fails midway, the
            // earlier rows stay saved and no delete runs, because all deletions come after the
            // upsert loop.
            await UpsertLineKontierungAsync(row, ct);
        }
        // Deletions run last and one at a time, each again scoped by company, so an id outside the
        // company removes nothing.
        foreach (var id in plan.ToDeleteIds)
            await DeleteLineKontierungAsync(id, ct);
    }

    // =========================================================================
    // Modell-Status
    // =========================================================================

    public async Task<List<KontierungsModelInfo>> GetModelInfosAsync(CancellationToken ct = default)
    {
        var firmaId = GetCtx().firma;
        var list = new List<KontierungsModelInfo>();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // Returns every model row of the company regardless of status, in the order the server
        // chooses.
        cmd.CommandText = "SELECT id, firma_id, modell_typ, status, sample_count, accuracy, model_path, trained_at, activated_at FROM dbo.kontierung_model_info WHERE firma_id=@firma_id;";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(ReadModelInfo(r));
        return list;
    }

    public async Task<KontierungsModelInfo> UpsertModelInfoAsync(KontierungsModelInfo info, CancellationToken ct = default)
    {
        var firmaId = GetCtx().firma;
        info.FirmaId = firmaId;
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // The MERGE key is company plus modell_typ, so a second upsert for the same type updates
        // the existing row instead of adding one. On a match every field is overwritten, and
        // trained_at or activated_at become NULL when the object holds none.
        cmd.CommandText = """
MERGE dbo.kontierung_model_info AS t
USING (SELECT @firma_id AS firma_id, @modell_typ AS modell_typ) AS s
ON t.firma_id = s.firma_id AND t.modell_typ = s.modell_typ
WHEN MATCHED THEN UPDATE SET status=@status, sample_count=@sample_count, accuracy=@accuracy,
  model_path=@model_path, trained_at=@trained_at, activated_at=@activated_at
WHEN NOT MATCHED THEN INSERT (firma_id, modell_typ, status, sample_count, accuracy, model_path, trained_at, activated_at)
VALUES (@firma_id, @modell_typ, @status, @sample_count, @accuracy, @model_path, @trained_at, @activated_at)
OUTPUT INSERTED.id;
""";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@modell_typ", info.ModellTyp);
        cmd.Parameters.AddWithValue("@status", info.Status);
        cmd.Parameters.AddWithValue("@sample_count", info.SampleCount);
        cmd.Parameters.AddWithValue("@accuracy", (object?)info.Accuracy ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@model_path", (object?)info.ModelPath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@trained_at", (object?)info.TrainedAt ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@activated_at", (object?)info.ActivatedAt ?? DBNull.Value);
        var scalar = await cmd.ExecuteScalarAsync(ct);
        // The id is returned for both the update and the insert case through INSERTED.id. FirmaId
        // on info was already set from context above.
        if (scalar != null && scalar != DBNull.Value) info.Id = Convert.ToInt32(scalar);
        return info;
    }

    // =========================================================================
    // Parameter-/Mapper-Helfer
    // =========================================================================

    private static void AddRegelParams(SqlCommand cmd, KontierungsRegel regel, int firmaId, Guid userId)
    {
        // This helper is shared by AddRegelAsync and UpdateRegelAsync and adds the company and
        // user parameters itself. A null BedingungenJson becomes "{}", so that column never
        // receives NULL from here.
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@name", regel.Name);
        cmd.Parameters.AddWithValue("@aktiv", regel.Aktiv);
        cmd.Parameters.AddWithValue("@prioritaet", regel.Prioritaet);
        cmd.Parameters.AddWithValue("@bedingungen_json", regel.BedingungenJson ?? "{}");
        cmd.Parameters.AddWithValue("@ziel_semantische_kategorie", regel.ZielSemantischeKategorie);
        cmd.Parameters.AddWithValue("@ziel_sachkonto", (object?)regel.ZielSachkonto ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ziel_kostenstelle1", (object?)regel.ZielKostenstelle1 ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ziel_steuerschluessel", (object?)regel.ZielSteuerschluessel ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@user_id", userId);
    }

    /// <summary>
    /// The ordinals follow the SELECT in GetSemantikMappingsAsync. Category, aktiv and sort_order
    /// are read without null checks and throw on NULL.
    /// </summary>
    private static KontierungsSemantikMapping ReadSemantikMapping(SqlDataReader r) => new()
    {
        Id = r.GetInt32(0),
        FirmaId = r.GetInt32(1),
        SemantischeKategorie = r.GetString(2),
        AusgabenKategorieId = r.IsDBNull(3) ? null : r.GetInt32(3),
        EurKontoId = r.IsDBNull(4) ? null : r.GetInt32(4),
        StandardKostenstelle = r.IsDBNull(5) ? null : r.GetString(5),
        StandardSteuerschluessel = r.IsDBNull(6) ? null : r.GetString(6),
        Aktiv = r.GetBoolean(7),
        SortOrder = r.GetInt32(8),
    };

    /// <summary>
    /// The ordinals follow the SELECT in GetAktiveRegelnAsync. Only the three target columns are
    /// treated as nullable.
    /// </summary>
    private static KontierungsRegel ReadRegel(SqlDataReader r) => new()
    {
        Id = r.GetInt32(0),
        FirmaId = r.GetInt32(1),
        Name = r.GetString(2),
        Aktiv = r.GetBoolean(3),
        Prioritaet = r.GetInt32(4),
        BedingungenJson = r.GetString(5),
        ZielSemantischeKategorie = r.GetString(6),
        ZielSachkonto = r.IsDBNull(7) ? null : r.GetString(7),
        ZielKostenstelle1 = r.IsDBNull(8) ? null : r.GetString(8),
        ZielSteuerschluessel = r.IsDBNull(9) ? null : r.GetString(9),
        UserId = r.GetGuid(10),
        CreatedAt = r.GetDateTime(11),
        UpdatedAt = r.GetDateTime(12),
    };

    /// <summary>
    /// The ordinals follow the SELECT in FindPartnerDefaultAsync. Typed getters such as GetDecimal
    /// do no conversion, so confidence_basis must be stored as a decimal type for the read to
    /// succeed.
    /// </summary>
    private static PartnerKontierungsDefault ReadPartnerDefault(SqlDataReader r) => new()
    {
        Id = r.GetInt32(0),
        FirmaId = r.GetInt32(1),
        PartnerNameNormalized = r.GetString(2),
        IbanHash = r.IsDBNull(3) ? null : r.GetString(3),
        Sachkonto = r.IsDBNull(4) ? null : r.GetString(4),
        Gegenkonto = r.IsDBNull(5) ? null : r.GetString(5),
        Kostenstelle1 = r.IsDBNull(6) ? null : r.GetString(6),
        Kostenstelle2 = r.IsDBNull(7) ? null : r.GetString(7),
        Kostentraeger = r.IsDBNull(8) ? null : r.GetString(8),
        Steuerschluessel = r.IsDBNull(9) ? null : r.GetString(9),
        ConfidenceBasis = r.GetDecimal(10),
        Verwendungen = r.GetInt32(11),
        UserId = r.GetGuid(12),
        UpdatedAt = r.GetDateTime(13),
    };

    /// <summary>
    /// The ordinals follow the SELECT in FindHistorieAsync. BestaetigtAm is read without a null
    /// check, which fits the INSERT always setting it from GETUTCDATE().
    /// </summary>
    private static BuchungsLernEintrag ReadLernEintrag(SqlDataReader r) => new()
    {
        Id = r.GetInt32(0),
        FirmaId = r.GetInt32(1),
        BelegId = r.GetInt32(2),
        EntryLineId = r.IsDBNull(3) ? null : r.GetInt32(3),
        PartnerNameNormalized = r.GetString(4),
        PositionTextNormalized = r.GetString(5),
        PositionTextHash = r.GetString(6),
        IbanHash = r.IsDBNull(7) ? null : r.GetString(7),
        SemantischeKategorie = r.GetString(8),
        Sachkonto = r.IsDBNull(9) ? null : r.GetString(9),
        Gegenkonto = r.IsDBNull(10) ? null : r.GetString(10),
        Kostenstelle1 = r.IsDBNull(11) ? null : r.GetString(11),
        Kostenstelle2 = r.IsDBNull(12) ? null : r.GetString(12),
        Kostentraeger = r.IsDBNull(13) ? null : r.GetString(13),
        Steuerschluessel = r.IsDBNull(14) ? null : r.GetString(14),
        Buchungstext = r.IsDBNull(15) ? null : r.GetString(15),
        Netto = r.GetDecimal(16),
        UstProzent = r.GetDecimal(17),
        Brutto = r.GetDecimal(18),
        QuelleBeiFreigabe = r.GetString(19),
        IstImportiert = r.GetBoolean(20),
        UserId = r.GetGuid(21),
        BestaetigtAm = r.GetDateTime(22),
    };

    /// <summary>
    /// The ordinals follow the SELECT in GetLineKontierungenByBelegAsync. Confirmer and
    /// confirmation time are read as nullable, matching the upsert, which stores NULL for
    /// unconfirmed rows without values.
    /// </summary>
    private static LineKontierung ReadLineKontierung(SqlDataReader r) => new()
    {
        Id = r.GetInt32(0),
        FirmaId = r.GetInt32(1),
        BelegId = r.GetInt32(2),
        EntryLineId = r.IsDBNull(3) ? null : r.GetInt32(3),
        Sachkonto = r.IsDBNull(4) ? null : r.GetString(4),
        Gegenkonto = r.IsDBNull(5) ? null : r.GetString(5),
        Kostenstelle1 = r.IsDBNull(6) ? null : r.GetString(6),
        Kostenstelle2 = r.IsDBNull(7) ? null : r.GetString(7),
        Kostentraeger = r.IsDBNull(8) ? null : r.GetString(8),
        Steuerschluessel = r.IsDBNull(9) ? null : r.GetString(9),
        SemantischeKategorie = r.GetString(10),
        Confidence = r.GetDecimal(11),
        Quelle = r.GetString(12),
        Begruendung = r.IsDBNull(13) ? null : r.GetString(13),
        IstBestaetigt = r.GetBoolean(14),
        BestaetigtVonUserId = r.IsDBNull(15) ? null : r.GetGuid(15),
        BestaetigtAm = r.IsDBNull(16) ? null : r.GetDateTime(16),
        CreatedAt = r.GetDateTime(17),
        UpdatedAt = r.GetDateTime(18),
        Netto = r.GetDecimal(19),
        Ust = r.GetDecimal(20),
        Brutto = r.GetDecimal(21),
        Position = r.GetInt32(22),
    };

    /// <summary>
    /// The ordinals follow the SELECT in GetModelInfosAsync. Accuracy, path and both timestamps are
    /// nullable, mirroring the DBNull fallbacks in UpsertModelInfoAsync.
    /// </summary>
    private static KontierungsModelInfo ReadModelInfo(SqlDataReader r) => new()
    {
        Id = r.GetInt32(0),
        FirmaId = r.GetInt32(1),
        ModellTyp = r.GetString(2),
        Status = r.GetString(3),
        SampleCount = r.GetInt32(4),
        Accuracy = r.IsDBNull(5) ? null : r.GetDecimal(5),
        ModelPath = r.IsDBNull(6) ? null : r.GetString(6),
        TrainedAt = r.IsDBNull(7) ? null : r.GetDateTime(7),
        ActivatedAt = r.IsDBNull(8) ? null : r.GetDateTime(8),
    };
}
