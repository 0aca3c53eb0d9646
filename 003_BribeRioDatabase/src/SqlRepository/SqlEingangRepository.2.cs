/*
 * Reads and writes incoming-goods records against SQL Server: service requests, expected arrivals,
 * arrival records with their positions, attachments and history, plus a per-repair release
 * summary. Every read query filters on the firm id from AktiveFirma, builds parameterized SQL
 * text, and maps each row through SqlModelMapper and Normalisiere. Every write checks the model
 * and the mutation context, then calls a stored procedure through SchreibeEinzelAsync, which adds
 * the shared firm, request id, payload hash and operation type parameters and maps the first
 * returned row. Model data reaches the procedures as JSON built from the private payload
 * dictionaries. The create and post-processing methods reload the full aggregate through
 * GetEingangAsync after writing.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using BribeRio.SharedModels.Eingang;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Repository fuer Eingangsanmeldungen. Geschaeftszeilen werden stets tenantbezogen gelesen,
/// Aenderungen laufen ueber Stored Procedures und alle veraenderlichen Werte werden als Parameter uebergeben.
/// </summary>
public sealed class SqlEingangRepository : IEingangRepository
{
    /// <summary>
    /// Called once per public operation (GetEingangAsync reuses one connection across its reads),
    /// and each connection is disposed when that operation ends, so no connection outlives a call.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Invoked on every call through AktiveFirma rather than cached, so one repository instance
    /// follows whatever firm the provider reports at that moment.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;

    /// <summary>
    /// Both delegates are required; a null for either throws at construction instead of at the
    /// first query.
    /// </summary>
    public SqlEingangRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
    }

    /// <summary>
    /// Collects, for each requested repair id, its expected arrivals, the positions linked to it
    /// directly or through one of those expectations, and whether a legacy-release history entry
    /// exists. It uses three result sets from one batch. Every requested id appears as a key in the
    /// result, with empty lists and false when nothing matches.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, WerkstattfreigabeDaten>> GetWerkstattfreigabeDatenAsync(
        IReadOnlyCollection<int> reparaturIds,
        CancellationToken ct = default)
    {
        // The ids come back from the contract check as an array; an empty array skips the database
        // entirely and yields an empty dictionary.
        var ids = EingangRepositoryVertrag.PruefeWerkstattfreigabeIds(reparaturIds);
        if (ids.Length == 0)
            return new Dictionary<int, WerkstattfreigabeDaten>();

        var firma = AktiveFirma();
        // Both lookups are seeded with an empty list for every id, so the readers below can index
        // by the repair id from each row without a missing-key case, and ids with no rows still
        // get empty lists.
        var erwartungen = ids.ToDictionary(id => id, _ => new List<Eingangserwartung>());
        var positionen = ids.ToDictionary(id => id, _ => new List<Eingangsposition>());
        var legacyIds = new HashSet<int>();
        await using var connection = _connectionFactory();
        await connection.OpenAsync(ct);
        await using var cmd = connection.CreateCommand();
        // The batch first loads the ids into a table variable from the JSON array. It then returns
        // expectations per repair, then positions matched either by their own reparatur_id or
        // through their linked expectation's reparatur_id, then the repair ids with a matching
        // legacy history entry. Column 0 of the first two sets is the repair id, placed ahead of
        // the entity columns.
        cmd.CommandText = """
            DECLARE @ids TABLE (id INT NOT NULL PRIMARY KEY);
            INSERT INTO @ids (id)
            SELECT DISTINCT TRY_CONVERT(INT, [value])
            FROM OPENJSON(@reparatur_ids_json)
            WHERE TRY_CONVERT(INT, [value]) IS NOT NULL;

            SELECT i.id AS freigabe_reparatur_id, e.*
            FROM @ids i
            JOIN dbo.eingangserwartungen e
              ON e.firma_id = @firma AND e.reparatur_id = i.id;

            SELECT i.id AS freigabe_reparatur_id, p.*
            FROM @ids i
            JOIN dbo.eingangspositionen p
              ON p.firma_id = @firma
            LEFT JOIN dbo.eingangserwartungen e
              ON e.firma_id = p.firma_id AND e.id = p.eingangserwartung_id
            WHERE p.reparatur_id = i.id OR e.reparatur_id = i.id;

            SELECT DISTINCT h.objekt_id
            FROM dbo.eingang_historie h
            JOIN @ids i ON i.id = h.objekt_id
            WHERE h.firma_id = @firma
              AND h.objekt_typ = @reparatur_objekt_typ
              AND h.ereignis = @legacy_ereignis;
            """;
        // The id array goes in as one JSON string, for example [5,7], so the SQL text stays the
        // same no matter how many ids are passed; OPENJSON then yields one row per element.
        cmd.Parameters.AddWithValue("@reparatur_ids_json", JsonConvert.SerializeObject(ids));
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@reparatur_objekt_typ", (int)EingangHistorieObjektTyp.Reparatur);
        cmd.Parameters.AddWithValue("@legacy_ereignis", (int)EingangHistorieEreignis.AnlageAusLegacyWerkstattfreigabe);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // First result set: every row's leading column is a repair id taken from the serialized
        // ids, so the seeded dictionary always holds that key.
        while (await reader.ReadAsync(ct))
        {
            var reparaturId = reader.GetInt32(0);
            erwartungen[reparaturId].Add(MappeModell<Eingangserwartung>(reader));
        }
        // NextResultAsync advances to the position rows; it returns false if the batch produced no
        // further result set, in which case the lists stay empty.
        if (await reader.NextResultAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                var reparaturId = reader.GetInt32(0);
                var position = MappeModell<Eingangsposition>(reader);
                // A position can meet the join condition more than once for the same repair, so it
                // is added only if no entry with the same Id is already in that repair's list; the
                // first occurrence wins.
                if (positionen[reparaturId].All(x => x.Id != position.Id))
                    positionen[reparaturId].Add(position);
            }
        }
        // Third result set: the distinct repair ids that have a legacy-release history row for
        // this firm.
        if (await reader.NextResultAsync(ct))
        {
            while (await reader.ReadAsync(ct))
                legacyIds.Add(reader.GetInt32(0));
        }

        // Built from ids rather than from the rows read, so the key set and its order follow the
        // checked input.
        return ids.ToDictionary(
            id => id,
            id => new WerkstattfreigabeDaten(
                id,
                erwartungen[id],
                positionen[id],
                legacyIds.Contains(id)));
    }

    /// <summary>
    /// Returns at most filter.Limit service requests for the active firm that match the selected
    /// work queue, newest change first. The queue is passed as an integer and chosen inside the SQL
    /// by a chain of OR branches.
    /// </summary>
    public async Task<IReadOnlyList<Serviceanfrage>> GetServiceanfragenAsync(
        ServiceanfrageFilter filter,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        filter.Validiere();
        var firma = AktiveFirma();
        // Exactly one branch can match, the one whose number equals @arbeitsvorrat; any other
        // value matches no rows. Branches compare against date parameters that may be DBNull, and
        // a comparison with NULL is never true. So, for example, queue 10 with no HeuteVonUtc
        // returns an empty list. Queue 10 keeps due dates in the half-open range [heute_von,
        // morgen_von), and queue 20 keeps due dates before heute_von.
        return await LeseListeAsync<Serviceanfrage>("""
            SELECT TOP (@limit) *
            FROM dbo.serviceanfragen
            WHERE firma_id = @firma
              AND
              (
                  (@arbeitsvorrat = 0 AND status IN (0, 10, 20, 30, 40, 45))
                  OR
                  (@arbeitsvorrat = 10
                      AND status IN (0, 10, 20, 30, 40, 45)
                      AND faellig_am_utc >= @heute_von_utc
                      AND faellig_am_utc < @morgen_von_utc)
                  OR
                  (@arbeitsvorrat = 20
                      AND status IN (0, 10, 20, 30, 40, 45)
                      AND faellig_am_utc < @heute_von_utc)
                  OR
                  (@arbeitsvorrat = 25
                      AND status IN (0, 10, 20, 30, 40, 45)
                      AND wiedervorlage_am_utc <= @jetzt_utc)
                  OR
                  (@arbeitsvorrat = 27
                      AND status IN (30, 40, 45)
                      AND geaendert_am_utc < @zweite_erinnerung_stichtag_utc)
                  OR
                  (@arbeitsvorrat = 30 AND status = 30)
                  OR
                  (@arbeitsvorrat = 40 AND status = 40)
                  OR
                  (@arbeitsvorrat = 50
                      AND status IN (30, 40, 45)
                      AND geaendert_am_utc < @abschluss_stichtag_utc
                      AND automatisches_schliessen_gesperrt = 0
                      AND prioritaet <> @kritisch
                      AND fester_termin_am_utc IS NULL)
                  OR
                  (@arbeitsvorrat = 90 AND status IN (50, 60, 70, 90))
              )
            ORDER BY geaendert_am_utc DESC, id DESC;
            """, cmd =>
            {
                cmd.Parameters.AddWithValue("@firma", firma);
                // TOP (@limit) caps the row count; this query has no offset, so only the first
                // page is reachable.
                cmd.Parameters.AddWithValue("@limit", filter.Limit);
                cmd.Parameters.AddWithValue("@arbeitsvorrat", (int)filter.Arbeitsvorrat);
                // Nullable filter dates are boxed and replaced by DBNull when absent, because
                // SqlClient treats a parameter whose Value is null as not supplied.
                cmd.Parameters.AddWithValue("@heute_von_utc", (object?)filter.HeuteVonUtc ?? DbNull);
                cmd.Parameters.AddWithValue("@morgen_von_utc", (object?)filter.MorgenVonUtc ?? DbNull);
                cmd.Parameters.AddWithValue("@jetzt_utc", (object?)filter.JetztUtc ?? DbNull);
                cmd.Parameters.AddWithValue(
                    "@zweite_erinnerung_stichtag_utc",
                    (object?)filter.ZweiteErinnerungStichtagExklusivUtc ?? DbNull);
                cmd.Parameters.AddWithValue(
                    "@abschluss_stichtag_utc",
                    (object?)filter.AbschlussStichtagExklusivUtc ?? DbNull);
                // The priority to exclude in the auto-close branch is sent as a parameter taken
                // from the enum, not written as a literal into the SQL.
                cmd.Parameters.AddWithValue("@kritisch", (int)ServiceanfragePrioritaet.Kritisch);
            }, ct);
    }

    /// <summary>
    /// Creates a service request through a stored procedure and returns the row it reports. The
    /// model may carry FirmaId 0 or the active firm; the UTC fields are checked before the mutation
    /// context is validated.
    /// </summary>
    public async Task<Serviceanfrage> AddServiceanfrageAsync(
        Serviceanfrage anfrage,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(anfrage);
        var firma = AktiveFirma();
        PruefeFirma(anfrage.FirmaId, firma, nameof(anfrage));
        PruefeServiceanfrageUtc(anfrage);
        // The checked mutation context supplies the firm, request id, payload hash and operation
        // type that SchreibeEinzelAsync sends with every procedure call.
        var m = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.ServiceanfrageAnlegen,
            EingangHistorieObjektTyp.Serviceanfrage);
        return await SchreibeEinzelAsync<Serviceanfrage>(
            "dbo.EingangServiceanfrageCreate",
            m,
            cmd =>
            {
                // All business fields travel as one JSON object; the creator parameter is sent as
                // DBNull on this path.
                cmd.Parameters.AddWithValue("@payload_json", Json(ServiceanfragePayload(anfrage)));
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id", DbNull);
            },
            ct);
    }

    /// <summary>
    /// Updates a service request under optimistic concurrency: the caller passes the row version it
    /// last saw, and both the id and that version must be positive before anything is sent.
    /// </summary>
    public async Task<Serviceanfrage> UpdateServiceanfrageAsync(
        Serviceanfrage anfrage,
        long expectedVersion,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(anfrage);
        var firma = AktiveFirma();
        PruefeFirma(anfrage.FirmaId, firma, nameof(anfrage));
        PruefeIdUndVersion(anfrage.Id, expectedVersion);
        PruefeServiceanfrageUtc(anfrage);
        var m = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.ServiceanfrageAendern,
            EingangHistorieObjektTyp.Serviceanfrage,
            anfrage.Id);
        return await SchreibeEinzelAsync<Serviceanfrage>(
            "dbo.EingangServiceanfrageUpdate",
            m,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@serviceanfrage_id", anfrage.Id);
                // The procedure receives the expected version; a mismatch surfaces as one of the
                // SQL error numbers in IstConcurrencyFehler and is rethrown as
                // EingangConcurrencyException.
                cmd.Parameters.AddWithValue("@erwartete_row_version", expectedVersion);
                cmd.Parameters.AddWithValue("@payload_json", Json(ServiceanfragePayload(anfrage)));
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id", DbNull);
            },
            ct);
    }

    /// <summary>
    /// Lists expected arrivals for the active firm with optional filters and offset/limit paging.
    /// Rows without an expected arrival date sort after those with one, and the same holds for the
    /// validity date. Modification time and id break remaining ties, so paging is stable.
    /// </summary>
    public async Task<IReadOnlyList<Eingangserwartung>> GetEingangserwartungenAsync(
        EingangserwartungFilter filter,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        filter.Validiere();
        var firma = AktiveFirma();
        // Each optional filter is written as "parameter is empty/NULL OR column matches", so one
        // fixed SQL text serves every filter combination. The free-text search is skipped entirely
        // when @suche is an empty string.
        return await LeseListeAsync<Eingangserwartung>("""
            SELECT *
            FROM dbo.eingangserwartungen
            WHERE firma_id = @firma
              AND (@status IS NULL OR status = @status)
              AND (@reparatur_id IS NULL OR reparatur_id = @reparatur_id)
              AND (@kunde_id IS NULL OR kunde_id = @kunde_id)
              AND (@sendungsnummer = N'' OR sendungsnummer = @sendungsnummer)
              AND (@nur_aktiv = 0 OR status NOT IN (30, 80, 90))
              AND (@suche = N'' OR rma_nummer LIKE @suche_like OR referenz_nummer LIKE @suche_like
                   OR sendungsnummer LIKE @suche_like OR erwartete_bezeichnung LIKE @suche_like
                   OR erwartete_seriennummern LIKE @suche_like OR erwartetes_zubehoer LIKE @suche_like
                   OR absender LIKE @suche_like OR versanddienstleister LIKE @suche_like)
            ORDER BY
                CASE WHEN voraussichtlicher_eingang_am_utc IS NULL THEN 1 ELSE 0 END,
                voraussichtlicher_eingang_am_utc,
                CASE WHEN gueltig_bis_am_utc IS NULL THEN 1 ELSE 0 END,
                gueltig_bis_am_utc,
                geaendert_am_utc,
                id
            OFFSET @offset ROWS FETCH NEXT @limit ROWS ONLY;
            """, cmd =>
            {
                cmd.Parameters.AddWithValue("@firma", firma);
                // The nullable enum becomes a nullable int first, so an absent status reaches SQL
                // as DBNull and the status condition passes for every row.
                cmd.Parameters.AddWithValue("@status", Db(filter.Status.HasValue ? (int)filter.Status.Value : null));
                cmd.Parameters.AddWithValue("@reparatur_id", Db(filter.ReparaturId));
                cmd.Parameters.AddWithValue("@kunde_id", Db(filter.KundeId));
                // Here the tracking number must match exactly after trimming; an empty string
                // disables the condition.
                cmd.Parameters.AddWithValue("@sendungsnummer", filter.Sendungsnummer?.Trim() ?? string.Empty);
                cmd.Parameters.AddWithValue("@nur_aktiv", filter.NurAktiv);
                // The trimmed search text feeds two parameters: @suche decides whether searching
                // is on, and @suche_like wraps it in % for a contains-match. For example, "A12"
                // becomes "%A12%".
                var suche = filter.Suchtext?.Trim() ?? string.Empty;
                cmd.Parameters.AddWithValue("@suche", suche);
                cmd.Parameters.AddWithValue("@suche_like", "%" + suche + "%");
                // OFFSET/FETCH needs the ORDER BY above; offset 40 with limit 20 returns rows 41
                // to 60 of that order.
                cmd.Parameters.AddWithValue("@offset", filter.Offset);
                cmd.Parameters.AddWithValue("@limit", filter.Limit);
            }, ct);
    }

    /// <summary>
    /// Creates an expected arrival. Only the firm and the three UTC date fields are checked here
    /// before the mutation context is validated and the creation procedure is called.
    /// </summary>
    public async Task<Eingangserwartung> AddEingangserwartungAsync(
        Eingangserwartung erwartung,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(erwartung);
        var firma = AktiveFirma();
        PruefeFirma(erwartung.FirmaId, firma, nameof(erwartung));
        PruefeUtc(erwartung.VersandtAmUtc, nameof(erwartung.VersandtAmUtc));
        PruefeUtc(erwartung.VoraussichtlicherEingangAmUtc, nameof(erwartung.VoraussichtlicherEingangAmUtc));
        PruefeUtc(erwartung.GueltigBisAmUtc, nameof(erwartung.GueltigBisAmUtc));
        var m = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.ErwartungAnlegen,
            EingangHistorieObjektTyp.Eingangserwartung);
        return await SchreibeEinzelAsync<Eingangserwartung>(
            "dbo.EingangErwartungCreate",
            m,
            cmd =>
            {
                // The create payload includes eingetroffene_menge, which the update payload leaves
                // out.
                cmd.Parameters.AddWithValue("@payload_json", Json(ErwartungAddPayload(erwartung)));
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id", DbNull);
            },
            ct);
    }

    /// <summary>
    /// Updates an expected arrival under optimistic concurrency. Besides the firm, id, version and
    /// UTC checks, it is refused unless the model's status is Angekuendigt or Unterwegs.
    /// </summary>
    public async Task<Eingangserwartung> UpdateEingangserwartungAsync(
        Eingangserwartung erwartung,
        long expectedVersion,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(erwartung);
        var firma = AktiveFirma();
        PruefeFirma(erwartung.FirmaId, firma, nameof(erwartung));
        PruefeIdUndVersion(erwartung.Id, expectedVersion);
        PruefeErwartungUtc(erwartung);
        // Checked against the status in the model being sent, not against the stored row.
        PruefeErwartungUpdateStatus(erwartung.Status);
        var m = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.ErwartungAendern,
            EingangHistorieObjektTyp.Eingangserwartung,
            erwartung.Id);
        return await SchreibeEinzelAsync<Eingangserwartung>(
            "dbo.EingangErwartungUpdate",
            m,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangserwartung_id", erwartung.Id);
                cmd.Parameters.AddWithValue("@erwartete_row_version", expectedVersion);
                // ErwartungUpdatePayload carries no eingetroffene_menge, so this path never sends
                // an arrived quantity.
                cmd.Parameters.AddWithValue("@payload_json", Json(ErwartungUpdatePayload(erwartung)));
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id", DbNull);
            },
            ct);
    }

    /// <summary>
    /// Loads one arrival with its positions, the expected arrivals those positions reference, and
    /// the attachments and history of the arrival and its positions. Returns null for a
    /// non-positive id or when the arrival does not exist for the active firm.
    /// </summary>
    public async Task<EingangAggregate?> GetEingangAsync(int eingangId, CancellationToken ct = default)
    {
        // Non-positive ids return null without opening a connection.
        if (eingangId <= 0) return null;
        var firma = AktiveFirma();
        // All reads here share one connection and run one after another. Each helper disposes its
        // reader before returning, so the next command can start on the same connection.
        await using var connection = _connectionFactory();
        await connection.OpenAsync(ct);

        var vorgang = await LeseEinzelAsync<Eingangsvorgang>(connection,
            "SELECT * FROM dbo.eingangsvorgaenge WHERE firma_id = @firma AND id = @id;", firma, eingangId, ct);
        // A missing or foreign arrival stops here, before any child query runs.
        if (vorgang == null) return null;

        var positionen = await LeseKinderAsync<Eingangsposition>(connection,
            "SELECT * FROM dbo.eingangspositionen WHERE firma_id = @firma AND eingangsvorgang_id = @id ORDER BY positions_nr, id;",
            firma, eingangId, ct);
        var erwartungen = new List<Eingangserwartung>();
        // Only expectations referenced by at least one position are loaded, each id once; without
        // such references the list stays empty and no query is sent.
        var erwartungIds = positionen.Where(x => x.EingangserwartungId.HasValue)
            .Select(x => x.EingangserwartungId!.Value).Distinct().ToArray();
        if (erwartungIds.Length > 0)
        {
            await using var cmd = connection.CreateCommand();
            // ParameterListe adds one parameter per id and returns their names, so two ids give
            // "IN (@erwartung_0,@erwartung_1)".
            cmd.CommandText = "SELECT * FROM dbo.eingangserwartungen " +
                              "WHERE firma_id = @firma AND id IN (" + ParameterListe(cmd, "erwartung", erwartungIds) + ");";
            cmd.Parameters.AddWithValue("@firma", firma);
            erwartungen = await MappeListeAsync<Eingangserwartung>(cmd, ct);
        }
        // Both helpers need the positions already loaded, because they match attachments and
        // history by position id as well as by the arrival id.
        var anhaenge = await LeseAggregateAnhaengeAsync(connection, firma, eingangId, positionen, ct);
        var historie = await LeseAggregateHistorieAsync(connection, firma, eingangId, positionen, ct);
        return new EingangAggregate
        {
            Vorgang = vorgang,
            Erwartungen = erwartungen,
            Positionen = positionen,
            Anhaenge = anhaenge,
            Historie = historie
        };
    }

    /// <summary>
    /// Searches arrivals for the active firm with optional status, tracking number, active-only,
    /// date range, repair, customer and free-text filters. Results are ordered newest arrival first
    /// and paged by offset and limit.
    /// </summary>
    public async Task<IReadOnlyList<Eingangsvorgang>> GetEingaengeAsync(
        EingangFilter filter,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        filter.Validiere();
        var firma = AktiveFirma();
        // Unlike the expected-arrival search, the tracking number here is a contains-match that
        // also hits the tracking numbers of expectations linked through positions. The customer
        // filter accepts either the expectation's customer or the customer of the repair found via
        // COALESCE(p.reparatur_id, e.reparatur_id), so a position's own repair id takes precedence
        // over its expectation's.
        return await LeseListeAsync<Eingangsvorgang>("""
            SELECT v.*
            FROM dbo.eingangsvorgaenge v
            WHERE v.firma_id = @firma
              AND (@status IS NULL OR v.status = @status)
              AND (@sendungsnummer = N'' OR v.sendungsnummer LIKE @sendungsnummer_like
                   OR EXISTS (
                       SELECT 1
                       FROM dbo.eingangspositionen p
                       JOIN dbo.eingangserwartungen e
                         ON e.firma_id = p.firma_id AND e.id = p.eingangserwartung_id
                       WHERE p.firma_id = v.firma_id AND p.eingangsvorgang_id = v.id
                         AND e.sendungsnummer LIKE @sendungsnummer_like))
              AND (@nur_aktiv = 0 OR v.status NOT IN (30, 90))
              AND (@von_utc IS NULL OR v.eingang_am_utc >= @von_utc)
              AND (@bis_utc IS NULL OR (@bis_exklusiv = 1 AND v.eingang_am_utc < @bis_utc) OR (@bis_exklusiv = 0 AND v.eingang_am_utc <= @bis_utc))
              AND (@reparatur_id IS NULL OR EXISTS (
                    SELECT 1
                    FROM dbo.eingangspositionen p
                    LEFT JOIN dbo.eingangserwartungen e
                      ON e.firma_id = p.firma_id AND e.id = p.eingangserwartung_id
                    WHERE p.firma_id = v.firma_id AND p.eingangsvorgang_id = v.id
                      AND (p.reparatur_id = @reparatur_id OR e.reparatur_id = @reparatur_id)))
              AND (@kunde_id IS NULL OR EXISTS (
                    SELECT 1
                    FROM dbo.eingangspositionen p
                    LEFT JOIN dbo.eingangserwartungen e
                      ON e.firma_id = p.firma_id AND e.id = p.eingangserwartung_id
                    LEFT JOIN dbo.MV_Reparaturen r
                      ON r.firma_id = p.firma_id
                     AND r.id = COALESCE(p.reparatur_id, e.reparatur_id)
                    WHERE p.firma_id = v.firma_id AND p.eingangsvorgang_id = v.id
                      AND (e.kunde_id = @kunde_id OR r.kunde_id = @kunde_id)))
              AND (@suche = N'' OR v.eingangs_nr LIKE @suche_like OR v.absender LIKE @suche_like
                   OR v.sendungsnummer LIKE @suche_like OR EXISTS (
                       SELECT 1 FROM dbo.eingangspositionen p
                       WHERE p.firma_id = v.firma_id AND p.eingangsvorgang_id = v.id
                         AND (p.bezeichnung LIKE @suche_like OR p.seriennummer LIKE @suche_like
                              OR p.inventarnummer LIKE @suche_like)))
            ORDER BY v.eingang_am_utc DESC, v.id DESC
            OFFSET @offset ROWS FETCH NEXT @limit ROWS ONLY;
            """, cmd =>
        {
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@status", Db(filter.Status.HasValue ? (int)filter.Status.Value : null));
            cmd.Parameters.AddWithValue("@reparatur_id", Db(filter.ReparaturId));
            cmd.Parameters.AddWithValue("@kunde_id", Db(filter.KundeId));
            // An empty tracking number sets @sendungsnummer to an empty string, which switches the
            // whole tracking-number condition off; the _like variant is then never used.
            var sendung = filter.Sendungsnummer?.Trim() ?? string.Empty;
            cmd.Parameters.AddWithValue("@sendungsnummer", sendung);
            cmd.Parameters.AddWithValue("@sendungsnummer_like", "%" + sendung + "%");
            cmd.Parameters.AddWithValue("@nur_aktiv", filter.NurAktiv);
            cmd.Parameters.AddWithValue("@von_utc", Db(filter.VonUtc));
            cmd.Parameters.AddWithValue("@bis_utc", Db(filter.BisUtc));
            // Chooses how the upper date bound applies: 1 gives eingang_am_utc < @bis_utc, 0 gives
            // <=. It only matters when BisUtc is set.
            cmd.Parameters.AddWithValue("@bis_exklusiv", filter.BisUtcExklusiv);
            var suche = filter.Suchtext?.Trim() ?? string.Empty;
            cmd.Parameters.AddWithValue("@suche", suche);
            cmd.Parameters.AddWithValue("@suche_like", "%" + suche + "%");
            cmd.Parameters.AddWithValue("@offset", filter.Offset);
            cmd.Parameters.AddWithValue("@limit", filter.Limit);
        }, ct);
    }

    /// <summary>
    /// Creates an arrival and its positions in one procedure call and returns the freshly loaded
    /// aggregate. The firm, the arrival date, and each position's firm, number and quantity are
    /// checked before the mutation context is validated.
    /// </summary>
    public async Task<EingangAggregate> CreateEingangIdempotentAsync(
        EingangAnlageRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Vorgang);
        ArgumentNullException.ThrowIfNull(request.Positionen);
        var firma = AktiveFirma();
        PruefeFirma(request.Vorgang.FirmaId, firma, nameof(request));
        PruefeUtc(request.Vorgang.EingangAmUtc, nameof(request.Vorgang.EingangAmUtc));
        // Rejects duplicate or non-positive position numbers and non-positive quantities before
        // anything reaches the database.
        PruefePositionen(request.Positionen, firma);
        var m = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.EingangAnlegen,
            EingangHistorieObjektTyp.Eingangsvorgang);
        var vorgang = await SchreibeEinzelAsync<Eingangsvorgang>(
            "dbo.EingangCreateIdempotent",
            m,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@payload_json", Json(EingangPayload(request.Vorgang)));
                // Positions are sent as a JSON array, one object per position, next to the arrival
                // payload.
                cmd.Parameters.AddWithValue("@positionen_json", Json(request.Positionen.Select(PositionPayload)));
                // Unlike most writes, the creator parameter is filled from the arrival's accepting
                // employee, and becomes DBNull when that is null.
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id",
                    Db(request.Vorgang.AngenommenVonMitarbeiterId));
            },
            ct);
        // The procedure's row only supplies the new id; a second read on a new connection builds
        // the aggregate. If that read finds nothing for the active firm, an exception is thrown
        // instead of returning a partial result.
        return await GetEingangAsync(vorgang.Id, ct)
            ?? throw new InvalidOperationException("Der angelegte Eingang konnte nicht tenantbezogen geladen werden.");
    }

    /// <summary>
    /// Updates only the arrival header under optimistic concurrency; positions are not part of this
    /// payload.
    /// </summary>
    public async Task<Eingangsvorgang> UpdateEingangAsync(
        Eingangsvorgang eingang,
        long expectedVersion,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(eingang);
        var firma = AktiveFirma();
        PruefeFirma(eingang.FirmaId, firma, nameof(eingang));
        PruefeIdUndVersion(eingang.Id, expectedVersion);
        var m = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.EingangAendern,
            EingangHistorieObjektTyp.Eingangsvorgang,
            eingang.Id);
        return await SchreibeEinzelAsync<Eingangsvorgang>(
            "dbo.EingangUpdate",
            m,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsvorgang_id", eingang.Id);
                cmd.Parameters.AddWithValue("@erwartete_row_version", expectedVersion);
                cmd.Parameters.AddWithValue("@payload_json", Json(EingangPayload(eingang)));
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id", DbNull);
            },
            ct);
    }

    /// <summary>
    /// Rewrites an arrival header and selected positions in one procedure call, using the request's
    /// own row version for the arrival and a row version per position inside the positions JSON. It
    /// then reloads the aggregate.
    /// </summary>
    public async Task<EingangAggregate> NachbearbeiteEingangAsync(
        EingangNachbearbeitungRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Request validity is checked by the request itself before the firm is read; no further
        // firm or UTC checks are made here.
        request.Validiere();
        var firma = AktiveFirma();
        var m = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.EingangNachbearbeiten,
            EingangHistorieObjektTyp.Eingangsvorgang,
            request.EingangsvorgangId);
        var vorgang = await SchreibeEinzelAsync<Eingangsvorgang>(
            "dbo.EingangNachbearbeiten",
            m,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsvorgang_id", request.EingangsvorgangId);
                cmd.Parameters.AddWithValue("@erwartete_row_version", request.ErwarteteRowVersion);
                cmd.Parameters.AddWithValue("@payload_json", Json(NachbearbeitungKopfPayload(request.Kopf)));
                cmd.Parameters.AddWithValue(
                    "@positionen_json",
                    Json(request.Positionen.Select(NachbearbeitungPositionPayload)));
                // The request's timestamp is sent as a separate parameter next to the header JSON.
                cmd.Parameters.AddWithValue("@zeitpunkt_utc", request.ZeitpunktUtc);
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id",
                    Db(request.ErstelltVonMitarbeiterId));
            },
            ct);
        // Same reload as after creation: the result reflects what the database holds after the
        // procedure, and an arrival not found for the active firm throws.
        return await GetEingangAsync(vorgang.Id, ct)
            ?? throw new InvalidOperationException("Der nachbearbeitete Eingang konnte nicht tenantbezogen geladen werden.");
    }

    /// <summary>
    /// Cancels an arrival; a reason is required and is sent trimmed. The id and version are checked
    /// before the firm is read, so invalid input fails even without an active firm.
    /// </summary>
    public async Task<Eingangsvorgang> StorniereEingangAsync(
        EingangStornoRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null, empty or whitespace-only reason is refused here rather than by the procedure.
        if (string.IsNullOrWhiteSpace(request.Grund))
            throw new ArgumentException("Fuer den Storno ist eine Begruendung erforderlich.", nameof(request));
        PruefeIdUndVersion(request.EingangsvorgangId, request.ErwarteteRowVersion);
        var firma = AktiveFirma();
        var m = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.EingangStornieren,
            EingangHistorieObjektTyp.Eingangsvorgang,
            request.EingangsvorgangId);
        return await SchreibeEinzelAsync<Eingangsvorgang>(
            "dbo.EingangStornieren",
            m,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsvorgang_id", request.EingangsvorgangId);
                cmd.Parameters.AddWithValue("@erwartete_row_version", request.ErwarteteRowVersion);
                cmd.Parameters.AddWithValue("@grund", request.Grund.Trim());
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id",
                    Db(request.ErstelltVonMitarbeiterId));
            },
            ct);
    }

    /// <summary>
    /// Reactivates an arrival under optimistic concurrency; apart from the mutation context it
    /// sends only id, version and creator.
    /// </summary>
    public async Task<Eingangsvorgang> ReaktiviereEingangAsync(
        EingangReaktivierungRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        PruefeIdUndVersion(request.EingangsvorgangId, request.ErwarteteRowVersion);
        var firma = AktiveFirma();
        var m = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.EingangReaktivieren,
            EingangHistorieObjektTyp.Eingangsvorgang,
            request.EingangsvorgangId);
        return await SchreibeEinzelAsync<Eingangsvorgang>(
            "dbo.EingangReaktivieren",
            m,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsvorgang_id", request.EingangsvorgangId);
                cmd.Parameters.AddWithValue("@erwartete_row_version", request.ErwarteteRowVersion);
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id",
                    Db(request.ErstelltVonMitarbeiterId));
            },
            ct);
    }

    /// <summary>
    /// Deletes an arrival under optimistic concurrency and returns nothing to the caller.
    /// </summary>
    public async Task LoescheEingangAsync(
        EingangLoeschRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        PruefeIdUndVersion(request.EingangsvorgangId, request.ErwarteteRowVersion);
        var firma = AktiveFirma();
        var m = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.EingangLoeschen,
            EingangHistorieObjektTyp.Eingangsvorgang,
            request.EingangsvorgangId);
        // The procedure must still return a row: an empty result throws InvalidOperationException,
        // and the row is mapped into IdResult and discarded.
        await SchreibeEinzelAsync<IdResult>(
            "dbo.EingangLoeschen",
            m,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsvorgang_id", request.EingangsvorgangId);
                cmd.Parameters.AddWithValue("@erwartete_row_version", request.ErwarteteRowVersion);
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id",
                    Db(request.ErstelltVonMitarbeiterId));
            },
            ct);
    }

    /// <summary>
    /// Not async: the validation exceptions below are thrown directly to the caller instead of
    /// being stored in the returned task, and the task comes straight from SchreibeEinzelAsync.
    /// </summary>
    public Task<Eingangsposition> OrdnePositionServiceZuAsync(
        EingangPositionServiceZuordnungRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        PruefeIdUndVersion(request.EingangspositionId, request.ErwarteteRowVersion);
        // The repair id must be positive, in addition to the position id and version checked
        // above.
        if (request.ReparaturId <= 0) throw new ArgumentOutOfRangeException(nameof(request.ReparaturId));
        var firma = AktiveFirma();
        var m = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.PositionServiceZuordnen,
            EingangHistorieObjektTyp.Eingangsposition,
            request.EingangspositionId);
        return SchreibeEinzelAsync<Eingangsposition>(
            "dbo.EingangPositionServiceZuordnen",
            m,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsposition_id", request.EingangspositionId);
                cmd.Parameters.AddWithValue("@erwartete_row_version", request.ErwarteteRowVersion);
                cmd.Parameters.AddWithValue("@reparatur_id", request.ReparaturId);
                // A missing target location is sent as an empty string, not as NULL.
                cmd.Parameters.AddWithValue("@zielort", request.Zielort?.Trim() ?? string.Empty);
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id",
                    Db(request.ErstelltVonMitarbeiterId));
            },
            ct);
    }
    /// <summary>
    /// Records a position's condition class, whether it matched expectations, a free-text
    /// condition, and a clarification reason with a UTC timestamp. Like the other position methods,
    /// it validates synchronously and returns the write task directly.
    /// </summary>
    public Task<Eingangsposition> SetzeZustandAsync(
        EingangPositionZustandRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        PruefeIdUndVersion(request.EingangspositionId, request.ErwarteteRowVersion);
        PruefeUtc(request.ZeitpunktUtc, nameof(request.ZeitpunktUtc));
        var firma = AktiveFirma();
        var m = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.PositionZustandSetzen,
            EingangHistorieObjektTyp.Eingangsposition,
            request.EingangspositionId);
        return SchreibeEinzelAsync<Eingangsposition>(
            "dbo.EingangPositionZustandSetzen",
            m,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsposition_id", request.EingangspositionId);
                cmd.Parameters.AddWithValue("@erwartete_row_version", request.ErwarteteRowVersion);
                cmd.Parameters.AddWithValue("@zustandsklasse", (int)request.Zustandsklasse);
                cmd.Parameters.AddWithValue("@wie_erwartet", request.WieErwartet);
                cmd.Parameters.AddWithValue("@zustand", request.Zustand?.Trim() ?? string.Empty);
                cmd.Parameters.AddWithValue("@zeitpunkt_utc", request.ZeitpunktUtc);
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id",
                    Db(request.ErstelltVonMitarbeiterId));
                // The clarification reason goes as its enum's integer value;
                // GetAbweichungPositionenAsync later selects positions where this column is
                // non-zero.
                cmd.Parameters.AddWithValue("@klaergrund", (int)request.Klaergrund);
            },
            ct);
    }

    /// <summary>
    /// Marks a position as ready for the workshop at the given UTC time, under optimistic
    /// concurrency.
    /// </summary>
    public Task<Eingangsposition> SetzeWerkstattbereitAsync(
        EingangWerkstattbereitRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        PruefeIdUndVersion(request.EingangspositionId, request.ErwarteteRowVersion);
        PruefeUtc(request.ZeitpunktUtc, nameof(request.ZeitpunktUtc));
        var firma = AktiveFirma();
        var m = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.PositionWerkstattbereitSetzen,
            EingangHistorieObjektTyp.Eingangsposition,
            request.EingangspositionId);
        return SchreibeEinzelAsync<Eingangsposition>(
            "dbo.EingangWerkstattBereitSetzen",
            m,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsposition_id", request.EingangspositionId);
                cmd.Parameters.AddWithValue("@erwartete_row_version", request.ErwarteteRowVersion);
                cmd.Parameters.AddWithValue("@zeitpunkt_utc", request.ZeitpunktUtc);
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id",
                    Db(request.ErstelltVonMitarbeiterId));
            },
            ct);
    }

    /// <summary>
    /// Hands a position over to the workshop at the given UTC time with an optional target
    /// location, which is sent trimmed or as an empty string.
    /// </summary>
    public Task<Eingangsposition> UebergibAnWerkstattAsync(
        EingangWerkstattUebergabeRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        PruefeIdUndVersion(request.EingangspositionId, request.ErwarteteRowVersion);
        PruefeUtc(request.ZeitpunktUtc, nameof(request.ZeitpunktUtc));
        var firma = AktiveFirma();
        var m = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.PositionAnWerkstattUebergeben,
            EingangHistorieObjektTyp.Eingangsposition,
            request.EingangspositionId);
        return SchreibeEinzelAsync<Eingangsposition>(
            "dbo.EingangAnWerkstattUebergeben",
            m,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsposition_id", request.EingangspositionId);
                cmd.Parameters.AddWithValue("@erwartete_row_version", request.ErwarteteRowVersion);
                cmd.Parameters.AddWithValue("@zeitpunkt_utc", request.ZeitpunktUtc);
                cmd.Parameters.AddWithValue("@zielort", request.Zielort?.Trim() ?? string.Empty);
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id",
                    Db(request.ErstelltVonMitarbeiterId));
            },
            ct);
    }

    /// <summary>
    /// Returns every position of the active firm without paging, grouped by arrival and then by
    /// position number.
    /// </summary>
    public async Task<IReadOnlyList<Eingangsposition>> GetAllePositionenAsync(CancellationToken ct = default)
    {
        var firma = AktiveFirma();
        return await LeseListeAsync<Eingangsposition>(
            "SELECT * FROM dbo.eingangspositionen WHERE firma_id = @firma ORDER BY eingangsvorgang_id, positions_nr, id;",
            cmd => cmd.Parameters.AddWithValue("@firma", firma), ct);
    }

    /// <summary>
    /// Positions count as deviating when they carry a non-zero clarification reason or are flagged
    /// as not matching the expected condition.
    /// </summary>
    public async Task<IReadOnlyList<Eingangsposition>> GetAbweichungPositionenAsync(CancellationToken ct = default)
    {
        var firma = AktiveFirma();
        return await LeseListeAsync<Eingangsposition>(
            "SELECT * FROM dbo.eingangspositionen WHERE firma_id = @firma AND (klaergrund <> 0 OR zustand_wie_erwartet = 0) ORDER BY eingangsvorgang_id, positions_nr, id;",
            cmd => cmd.Parameters.AddWithValue("@firma", firma), ct);
    }

    /// <summary>
    /// A non-positive source document id returns an empty array without querying.
    /// </summary>
    public async Task<IReadOnlyList<Eingangsposition>> GetPositionenZuQuelleAsync(
        int quelleDokumentId,
        CancellationToken ct = default)
    {
        if (quelleDokumentId <= 0) return Array.Empty<Eingangsposition>();
        var firma = AktiveFirma();
        return await LeseListeAsync<Eingangsposition>("""
            SELECT * FROM dbo.eingangspositionen
            WHERE firma_id = @firma AND quelle_dokument_id = @quelle
            ORDER BY eingangsvorgang_id, positions_nr, id;
            """, cmd =>
            {
                cmd.Parameters.AddWithValue("@firma", firma);
                cmd.Parameters.AddWithValue("@quelle", quelleDokumentId);
            }, ct);
    }

    /// <summary>
    /// Lists the attachments of one arrival or one position. A non-positive owner id returns an
    /// empty array before the owner type is checked, so an undefined type with id 0 does not throw.
    /// </summary>
    public async Task<IReadOnlyList<Eingangsanhang>> GetAnhaengeAsync(
        EingangAnhangOwnerTyp ownerTyp,
        int ownerId,
        CancellationToken ct = default)
    {
        if (ownerId <= 0) return Array.Empty<Eingangsanhang>();
        var firma = AktiveFirma();
        // The column name is inserted into the SQL text, but only one of the two fixed names from
        // this switch can reach it; any other enum value throws.
        var spalte = ownerTyp switch
        {
            EingangAnhangOwnerTyp.Vorgang => "eingangsvorgang_id",
            EingangAnhangOwnerTyp.Position => "eingangsposition_id",
            _ => throw new ArgumentOutOfRangeException(nameof(ownerTyp))
        };
        return await LeseListeAsync<Eingangsanhang>(
            $"SELECT * FROM dbo.eingangsanhaenge WHERE firma_id = @firma AND {spalte} = @owner_id ORDER BY hinzugefuegt_am_utc, id;",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@firma", firma);
                cmd.Parameters.AddWithValue("@owner_id", ownerId);
            }, ct);
    }

    /// <summary>
    /// Adds an attachment that must belong to exactly one owner, either an arrival or a position;
    /// both owner ids are sent, and the unused one becomes DBNull.
    /// </summary>
    public async Task<Eingangsanhang> AddAnhangAsync(
        Eingangsanhang anhang,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(anhang);
        var firma = AktiveFirma();
        PruefeFirma(anhang.FirmaId, firma, nameof(anhang));
        // The one-owner rule is checked on the model before the mutation context, so a bad model
        // never reaches the database.
        if (!anhang.HatGenauEinenOwner)
            throw new ArgumentException("Ein Eingangsanhang benötigt genau einen Owner.", nameof(anhang));
        var m = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.AnhangHinzufuegen,
            EingangHistorieObjektTyp.Anhang);
        return await SchreibeEinzelAsync<Eingangsanhang>(
            "dbo.EingangAnhangAdd",
            m,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsvorgang_id", Db(anhang.EingangsvorgangId));
                cmd.Parameters.AddWithValue("@eingangsposition_id", Db(anhang.EingangspositionId));
                cmd.Parameters.AddWithValue("@typ", (int)anhang.Typ);
                // Missing file name, storage name and content type are sent as empty strings
                // rather than NULL.
                cmd.Parameters.AddWithValue("@original_dateiname", anhang.OriginalDateiname ?? string.Empty);
                cmd.Parameters.AddWithValue("@speicher_name", anhang.SpeicherName ?? string.Empty);
                cmd.Parameters.AddWithValue("@content_type", anhang.ContentType ?? string.Empty);
                cmd.Parameters.AddWithValue("@dateigroesse_bytes", anhang.DateigroesseBytes);
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id",
                    Db(anhang.HinzugefuegtVonMitarbeiterId));
            },
            ct);
    }

    /// <summary>
    /// Deletes an attachment by id. A non-positive id throws here, while the read methods return
    /// empty results for such ids.
    /// </summary>
    public async Task DeleteAnhangAsync(int anhangId, EingangMutationskontext mutation, CancellationToken ct = default)
    {
        if (anhangId <= 0) throw new ArgumentOutOfRangeException(nameof(anhangId));
        var firma = AktiveFirma();
        var m = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            firma,
            EingangOperationTyp.AnhangLoeschen,
            EingangHistorieObjektTyp.Anhang,
            anhangId);
        // As with deleting an arrival, the procedure must report a row, and that row is discarded.
        await SchreibeEinzelAsync<IdResult>(
            "dbo.EingangAnhangDelete",
            m,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsanhang_id", anhangId);
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id", DbNull);
            },
            ct);
    }

    /// <summary>
    /// Returns the history of one object in creation order. An undefined object type throws even
    /// when the id is non-positive, because the type check runs first; a non-positive id then
    /// returns an empty array.
    /// </summary>
    public async Task<IReadOnlyList<EingangHistorie>> GetHistorieAsync(
        EingangHistorieObjektTyp objektTyp,
        int objektId,
        CancellationToken ct = default)
    {
        if (!Enum.IsDefined(objektTyp)) throw new ArgumentOutOfRangeException(nameof(objektTyp));
        if (objektId <= 0) return Array.Empty<EingangHistorie>();
        var firma = AktiveFirma();
        return await LeseListeAsync<EingangHistorie>("""
            SELECT * FROM dbo.eingang_historie
            WHERE firma_id = @firma AND objekt_typ = @objekt_typ AND objekt_id = @objekt_id
            ORDER BY erstellt_am_utc, id;
            """, cmd =>
            {
                cmd.Parameters.AddWithValue("@firma", firma);
                cmd.Parameters.AddWithValue("@objekt_typ", (int)objektTyp);
                cmd.Parameters.AddWithValue("@objekt_id", objektId);
            }, ct);
    }

    /// <summary>
    /// Builds the header JSON for post-processing. Text fields are trimmed and nulls become empty
    /// strings, except Notiz, which is kept untrimmed and only null-replaced.
    /// </summary>
    private static Dictionary<string, object?> NachbearbeitungKopfPayload(EingangNachbearbeitungKopf value) => new()
    {
        ["eingang_am_utc"] = value.EingangAmUtc,
        ["angenommen_von_mitarbeiter_id"] = value.AngenommenVonMitarbeiterId,
        ["absender"] = value.Absender?.Trim() ?? string.Empty,
        ["versanddienstleister"] = value.Versanddienstleister?.Trim() ?? string.Empty,
        ["sendungsnummer"] = value.Sendungsnummer?.Trim() ?? string.Empty,
        ["tatsaechliche_packstuecke"] = value.TatsaechlichePackstuecke,
        ["verpackungszustand"] = value.Verpackungszustand?.Trim() ?? string.Empty,
        ["eingangsort"] = value.Eingangsort?.Trim() ?? string.Empty,
        ["aktueller_ablageort"] = value.AktuellerAblageort?.Trim() ?? string.Empty,
        ["notiz"] = value.Notiz ?? string.Empty
    };

    /// <summary>
    /// Builds one position entry for post-processing, carrying that position's own expected row
    /// version so the procedure can check each position separately. Strings are trimmed the same
    /// way as in the header payload.
    /// </summary>
    private static Dictionary<string, object?> NachbearbeitungPositionPayload(EingangNachbearbeitungPosition value) => new()
    {
        ["eingangsposition_id"] = value.EingangspositionId,
        ["erwartete_row_version"] = value.ErwarteteRowVersion,
        ["bezeichnung"] = value.Bezeichnung?.Trim() ?? string.Empty,
        ["menge"] = value.Menge,
        ["einheit"] = value.Einheit?.Trim() ?? string.Empty,
        ["seriennummer"] = value.Seriennummer?.Trim() ?? string.Empty,
        ["chargennummer"] = value.Chargennummer?.Trim() ?? string.Empty,
        ["inventarnummer"] = value.Inventarnummer?.Trim() ?? string.Empty,
        ["eigentumsart"] = (int)value.Eigentumsart,
        ["zustandsklasse"] = (int)value.Zustandsklasse,
        ["zustand_wie_erwartet"] = value.ZustandWieErwartet,
        ["zustand"] = value.Zustand?.Trim() ?? string.Empty,
        ["zubehoer"] = value.Zubehoer?.Trim() ?? string.Empty,
        ["zielort"] = value.Zielort?.Trim() ?? string.Empty,
        ["notiz"] = value.Notiz ?? string.Empty
    };

    /// <summary>
    /// Runs one stored procedure and maps its first result row to T. The four mutation parameters
    /// come first; the caller's configure delegate then adds operation-specific parameters, so
    /// those names must not repeat them.
    /// </summary>
    private async Task<T> SchreibeEinzelAsync<T>(
        string procedure,
        EingangMutationskontext mutation,
        Action<SqlCommand> configure,
        CancellationToken ct)
        where T : new()
    {
        await using var connection = _connectionFactory();
        await connection.OpenAsync(ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = procedure;
        // The firm id is taken from the checked mutation context here, not from AktiveFirma
        // directly.
        cmd.Parameters.AddWithValue("@firma_id", mutation.FirmaId);
        cmd.Parameters.AddWithValue("@request_id", mutation.RequestId);
        cmd.Parameters.AddWithValue("@payload_hash", mutation.PayloadHash);
        cmd.Parameters.AddWithValue("@operation_typ", (int)mutation.OperationTyp);
        configure(cmd);
        try
        {
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // A procedure that returns no row is treated as an error naming the procedure; only
            // the first row is read, and any further rows are ignored.
            if (!await reader.ReadAsync(ct))
                throw new InvalidOperationException(procedure + " lieferte keinen Datensatz.");
            return MappeModell<T>(reader);
        }
        catch (SqlException ex) when (IstConcurrencyFehler(ex.Number))
        {
            // Only SQL errors whose number is in IstConcurrencyFehler are wrapped, with the
            // original kept as inner exception; every other SqlException and error propagates
            // unchanged.
            throw new EingangConcurrencyException(
                "Der Eingangsvorgang wurde zwischenzeitlich geändert oder befindet sich nicht mehr im erwarteten Zustand.",
                ex);
        }
    }

    /// <summary>
    /// Shared read path: opens a fresh connection, lets the caller set the parameters, and maps
    /// every row. The caller must add a parameter for each name used in the SQL text.
    /// </summary>
    private async Task<IReadOnlyList<T>> LeseListeAsync<T>(
        string sql,
        Action<SqlCommand> configure,
        CancellationToken ct)
        where T : new()
    {
        await using var connection = _connectionFactory();
        await connection.OpenAsync(ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        configure(cmd);
        return await MappeListeAsync<T>(cmd, ct);
    }

    private static async Task<T?> LeseEinzelAsync<T>(
        SqlConnection connection,
        string sql,
        int firma,
        int id,
        CancellationToken ct)
        where T : class, new()
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@id", id);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct) ? MappeModell<T>(reader) : null;
    }

    /// <summary>
    /// Same parameter binding as LeseEinzelAsync but returns every row as a list, empty when
    /// nothing matches.
    /// </summary>
    private static async Task<List<T>> LeseKinderAsync<T>(
        SqlConnection connection,
        string sql,
        int firma,
        int id,
        CancellationToken ct)
        where T : new()
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@id", id);
        return await MappeListeAsync<T>(cmd, ct);
    }

    /// <summary>
    /// The reader is disposed when this method returns, freeing the connection for the caller's
    /// next command.
    /// </summary>
    private static async Task<List<T>> MappeListeAsync<T>(SqlCommand cmd, CancellationToken ct) where T : new()
    {
        var result = new List<T>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            result.Add(MappeModell<T>(reader));
        return result;
    }

    /// <summary>
    /// Every row goes through Normalisiere after generic mapping, so arrival and position models
    /// never come back with null text in the fields it fills.
    /// </summary>
    private static T MappeModell<T>(SqlDataReader reader) where T : new()
        => Normalisiere(SqlModelMapper.Map<T>(reader));

    /// <summary>
    /// Adjusts known model types in place and returns the same instance; other types pass through
    /// unchanged.
    /// </summary>
    private static T Normalisiere<T>(T modell)
    {
        switch (modell)
        {
            case Eingangsvorgang vorgang:
                vorgang.Notiz ??= string.Empty;
                // Whitespace-only MB numbers become null and others are trimmed, matching what
                // EingangPayload sends on write; for example "  MB-7 " reads back as "MB-7".
                vorgang.MbNummer = LeerZuNull(vorgang.MbNummer);
                break;
            case Eingangsposition position:
                position.Fehlerbeschreibung ??= string.Empty;
                position.Notiz ??= string.Empty;
                position.GewuenschteBearbeitungText ??= string.Empty;
                break;
        }
        return modell;
    }

    /// <summary>
    /// Loads attachments owned by the arrival itself or by any of its positions, ordered by time
    /// added and then id.
    /// </summary>
    private static async Task<List<Eingangsanhang>> LeseAggregateAnhaengeAsync(
        SqlConnection connection,
        int firma,
        int eingangId,
        IReadOnlyList<Eingangsposition> positionen,
        CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        // Only positive position ids go into the IN list.
        var posIds = positionen.Select(x => x.Id).Where(x => x > 0).ToArray();
        // With no position ids the filter becomes "1 = 0", because an empty IN () is a SQL syntax
        // error; the WHERE then reads "(eingangsvorgang_id = @id OR 1 = 0)" and matches only the
        // arrival's own attachments.
        var positionFilter = posIds.Length == 0
            ? "1 = 0"
            : "eingangsposition_id IN (" + ParameterListe(cmd, "position", posIds) + ")";
        // The raw-string pieces are joined with a space so that "OR" and the position filter stay
        // separate tokens.
        cmd.CommandText = """
            SELECT * FROM dbo.eingangsanhaenge
            WHERE firma_id = @firma AND (eingangsvorgang_id = @id OR
            """ + " " + positionFilter + """
            )
            ORDER BY hinzugefuegt_am_utc, id;
            """;
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@id", eingangId);
        return await MappeListeAsync<Eingangsanhang>(cmd, ct);
    }

    /// <summary>
    /// Loads history rows with type code 20 whose object id is the arrival id, plus rows with type
    /// code 30 whose object id is one of the position ids. They are ordered by creation time and
    /// then id.
    /// </summary>
    private static async Task<List<EingangHistorie>> LeseAggregateHistorieAsync(
        SqlConnection connection,
        int firma,
        int eingangId,
        IReadOnlyList<Eingangsposition> positionen,
        CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        var posIds = positionen.Select(x => x.Id).Where(x => x > 0).ToArray();
        // Same empty-list guard as for attachments: without positions only the arrival's own
        // history rows match. The parameter prefix differs from the attachment query's, although
        // each command has its own parameter set.
        var positionFilter = posIds.Length == 0
            ? "1 = 0"
            : "(objekt_typ = 30 AND objekt_id IN (" + ParameterListe(cmd, "historie_position", posIds) + "))";
        cmd.CommandText = """
            SELECT * FROM dbo.eingang_historie
            WHERE firma_id = @firma
              AND ((objekt_typ = 20 AND objekt_id = @id) OR
            """ + " " + positionFilter + """
              )
            ORDER BY erstellt_am_utc, id;
            """;
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@id", eingangId);
        return await MappeListeAsync<EingangHistorie>(cmd, ct);
    }

    /// <summary>
    /// Every public method calls this before any query, so a provider result of zero or less stops
    /// the operation with an InvalidOperationException.
    /// </summary>
    private int AktiveFirma()
    {
        var firma = _firmaIdProvider();
        if (firma <= 0) throw new InvalidOperationException("Es ist keine aktive Firma ausgewählt.");
        return firma;
    }

    /// <summary>
    /// A model FirmaId of 0 is accepted as not set; only a non-zero id different from the active
    /// firm throws. For example, with active firm 3, model values 0 and 3 pass and 4 throws.
    /// </summary>
    private static void PruefeFirma(int modelFirma, int aktiveFirma, string parameterName)
    {
        if (modelFirma != 0 && modelFirma != aktiveFirma)
            throw new InvalidOperationException(parameterName + " gehört nicht zur aktiven Firma.");
    }

    /// <summary>
    /// Both the id and the expected row version must be at least 1; each failure names its own
    /// parameter.
    /// </summary>
    private static void PruefeIdUndVersion(int id, long expectedVersion)
    {
        if (id <= 0) throw new ArgumentOutOfRangeException(nameof(id));
        if (expectedVersion <= 0) throw new ArgumentOutOfRangeException(nameof(expectedVersion));
    }

    /// <summary>
    /// Delegates to the shared contract check so that this repository and EingangRepositoryVertrag
    /// apply the same UTC rule.
    /// </summary>
    private static void PruefeUtc(DateTime? zeitpunkt, string parameterName)
        => EingangRepositoryVertrag.PruefeUtc(zeitpunkt, parameterName);

    /// <summary>
    /// Checks the three optional service-request dates that the work-queue filters compare against
    /// UTC parameters.
    /// </summary>
    private static void PruefeServiceanfrageUtc(Serviceanfrage anfrage)
    {
        PruefeUtc(anfrage.FaelligAmUtc, nameof(anfrage.FaelligAmUtc));
        PruefeUtc(anfrage.FesterTerminAmUtc, nameof(anfrage.FesterTerminAmUtc));
        PruefeUtc(anfrage.WiedervorlageAmUtc, nameof(anfrage.WiedervorlageAmUtc));
    }

    private static void PruefeErwartungUtc(Eingangserwartung erwartung)
    {
        PruefeUtc(erwartung.VersandtAmUtc, nameof(erwartung.VersandtAmUtc));
        PruefeUtc(erwartung.VoraussichtlicherEingangAmUtc, nameof(erwartung.VoraussichtlicherEingangAmUtc));
        PruefeUtc(erwartung.GueltigBisAmUtc, nameof(erwartung.GueltigBisAmUtc));
    }

    /// <summary>
    /// Only these two statuses may be changed through a planning update; any other value throws
    /// before the database is called.
    /// </summary>
    private static void PruefeErwartungUpdateStatus(EingangserwartungStatus status)
    {
        if (status != EingangserwartungStatus.Angekuendigt && status != EingangserwartungStatus.Unterwegs)
            throw new InvalidOperationException(
                "Nur angekündigte oder unterwegs befindliche Erwartungen dürfen planerisch geändert werden.");
    }

    /// <summary>
    /// An empty list passes. Otherwise each position must be non-null, belong to the firm (or carry
    /// 0), and have a unique positive number and a positive quantity.
    /// </summary>
    private static void PruefePositionen(IReadOnlyList<Eingangsposition> positionen, int firma)
    {
        var nummern = new HashSet<int>();
        foreach (var position in positionen)
        {
            ArgumentNullException.ThrowIfNull(position);
            PruefeFirma(position.FirmaId, firma, "positionen");
            // HashSet.Add returns false for a number already seen, so numbers 1, 2, 2 fail at the
            // second 2, and a 0 fails before it is added.
            if (position.PositionsNr <= 0 || !nummern.Add(position.PositionsNr))
                throw new ArgumentException("Positionsnummern müssen positiv und eindeutig sein.", "positionen");
            if (position.Menge <= 0)
                throw new ArgumentException("Eingangspositionen benötigen eine positive Menge.", "positionen");
        }
    }

    /// <summary>
    /// The SQL error numbers treated as concurrency conflicts by SchreibeEinzelAsync; a number not
    /// listed here reaches the caller as a plain SqlException.
    /// </summary>
    private static bool IstConcurrencyFehler(int number) => number is
        51337 or 51340 or 51343 or 51344 or 51345 or 51346 or
        51382 or 51385 or 51387 or 51392 or 51396;

    /// <summary>
    /// Uses Newtonsoft's default settings, so a dictionary becomes a JSON object with its keys as
    /// property names and nulls written as null.
    /// </summary>
    private static string Json(object? value) => JsonConvert.SerializeObject(value);
    /// <summary>
    /// One shared boxed DBNull, used wherever a SQL NULL must be sent explicitly.
    /// </summary>
    private static readonly object DbNull = DBNull.Value;

    /// <summary>
    /// Turns a C# null into DBNull and passes any other value through unchanged, so the parameter
    /// is sent as SQL NULL instead of being dropped as not supplied.
    /// </summary>
    private static object Db(object? value) => value ?? DbNull;

    private static string ParameterListe(SqlCommand cmd, string praefix, IReadOnlyList<int> ids)
    {
        var parameternamen = new string[ids.Count];
        for (var i = 0; i < ids.Count; i++)
        {
            parameternamen[i] = "@" + praefix + "_" + i;
            cmd.Parameters.AddWithValue(parameternamen[i], ids[i]);
        }
        return string.Join(",", parameternamen);
    }

    /// <summary>
    /// Service-request fields are sent as stored in the model, without trimming; enums are sent as
    /// integers.
    /// </summary>
    private static Dictionary<string, object?> ServiceanfragePayload(Serviceanfrage value) => new()
    {
        ["kunde_id"] = value.KundeId,
        ["ansprechpartner_id"] = value.AnsprechpartnerId,
        ["maschine_id"] = value.MaschineId,
        ["reparatur_id"] = value.ReparaturId,
        ["quelle_dokument_id"] = value.QuelleDokumentId,
        ["quelle_dokument_position_id"] = value.QuelleDokumentPositionId,
        ["betreff"] = value.Betreff,
        ["beschreibung"] = value.Beschreibung,
        ["naechster_schritt"] = value.NaechsterSchritt,
        ["status"] = (int)value.Status,
        ["prioritaet"] = (int)value.Prioritaet,
        ["verantwortlicher_mitarbeiter_id"] = value.VerantwortlicherMitarbeiterId,
        ["verantwortliche_abteilung_id"] = value.VerantwortlicheAbteilungId,
        ["faellig_am_utc"] = value.FaelligAmUtc,
        ["fester_termin_am_utc"] = value.FesterTerminAmUtc,
        ["wartegrund"] = value.Wartegrund,
        ["wartegrund_code"] = (int)value.WartegrundCode,
        ["wiedervorlage_am_utc"] = value.WiedervorlageAmUtc,
        ["abschlussgrund"] = value.Abschlussgrund,
        ["abschlussgrund_code"] = (int)value.AbschlussgrundCode,
        ["automatisches_schliessen_gesperrt"] = value.AutomatischesSchliessenGesperrt
    };

    /// <summary>
    /// Field set for creating an expected arrival, including the arrived quantity.
    /// </summary>
    private static Dictionary<string, object?> ErwartungAddPayload(Eingangserwartung value) => new()
    {
        ["serviceanfrage_id"] = value.ServiceanfrageId,
        ["reparatur_id"] = value.ReparaturId,
        ["kunde_id"] = value.KundeId,
        ["produkt_id"] = value.ProduktId,
        ["maschine_id"] = value.MaschineId,
        ["quelle_typ"] = (int)value.QuelleTyp,
        ["quelle_dokument_id"] = value.QuelleDokumentId,
        ["quelle_dokument_position_id"] = value.QuelleDokumentPositionId,
        ["rma_nummer"] = value.RmaNummer,
        ["referenz_nummer"] = value.ReferenzNummer,
        ["erwartete_bezeichnung"] = value.ErwarteteBezeichnung,
        ["einheit"] = value.Einheit,
        ["erwartete_seriennummern"] = value.ErwarteteSeriennummern,
        ["erwartetes_zubehoer"] = value.ErwartetesZubehoer,
        ["absender"] = value.Absender,
        ["versanddienstleister"] = value.Versanddienstleister,
        ["sendungsnummer"] = value.Sendungsnummer,
        ["versandt_am_utc"] = value.VersandtAmUtc,
        ["voraussichtlicher_eingang_am_utc"] = value.VoraussichtlicherEingangAmUtc,
        ["gueltig_bis_am_utc"] = value.GueltigBisAmUtc,
        ["erwartete_packstuecke"] = value.ErwartetePackstuecke,
        ["erwartete_menge"] = value.ErwarteteMenge,
        ["eingetroffene_menge"] = value.EingetroffeneMenge,
        ["status"] = (int)value.Status
    };

    /// <summary>
    /// Same fields as the create payload except eingetroffene_menge.
    /// </summary>
    private static Dictionary<string, object?> ErwartungUpdatePayload(Eingangserwartung value) => new()
    {
        ["serviceanfrage_id"] = value.ServiceanfrageId,
        ["reparatur_id"] = value.ReparaturId,
        ["kunde_id"] = value.KundeId,
        ["produkt_id"] = value.ProduktId,
        ["maschine_id"] = value.MaschineId,
        ["quelle_typ"] = (int)value.QuelleTyp,
        ["quelle_dokument_id"] = value.QuelleDokumentId,
        ["quelle_dokument_position_id"] = value.QuelleDokumentPositionId,
        ["rma_nummer"] = value.RmaNummer,
        ["referenz_nummer"] = value.ReferenzNummer,
        ["erwartete_bezeichnung"] = value.ErwarteteBezeichnung,
        ["einheit"] = value.Einheit,
        ["erwartete_seriennummern"] = value.ErwarteteSeriennummern,
        ["erwartetes_zubehoer"] = value.ErwartetesZubehoer,
        ["absender"] = value.Absender,
        ["versanddienstleister"] = value.Versanddienstleister,
        ["sendungsnummer"] = value.Sendungsnummer,
        ["versandt_am_utc"] = value.VersandtAmUtc,
        ["voraussichtlicher_eingang_am_utc"] = value.VoraussichtlicherEingangAmUtc,
        ["gueltig_bis_am_utc"] = value.GueltigBisAmUtc,
        ["erwartete_packstuecke"] = value.ErwartetePackstuecke,
        ["erwartete_menge"] = value.ErwarteteMenge,
        ["status"] = (int)value.Status
    };

    /// <summary>
    /// Only the note and the MB number are normalized here: the note becomes an empty string when
    /// null, and the MB number is trimmed or sent as null, which matches Normalisiere on read.
    /// </summary>
    private static Dictionary<string, object?> EingangPayload(Eingangsvorgang value) => new()
    {
        ["eingang_am_utc"] = value.EingangAmUtc,
        ["angenommen_von_mitarbeiter_id"] = value.AngenommenVonMitarbeiterId,
        ["absender"] = value.Absender,
        ["versanddienstleister"] = value.Versanddienstleister,
        ["sendungsnummer"] = value.Sendungsnummer,
        ["tatsaechliche_packstuecke"] = value.TatsaechlichePackstuecke,
        ["verpackungszustand"] = value.Verpackungszustand,
        ["eingangsort"] = value.Eingangsort,
        ["aktueller_ablageort"] = value.AktuellerAblageort,
        ["status"] = (int)value.Status,
        ["kunde_id"] = value.KundeId,
        ["ansprechpartner_id"] = value.AnsprechpartnerId,
        ["notiz"] = value.Notiz ?? string.Empty,
        ["mb_nummer"] = LeerZuNull(value.MbNummer)
    };

    /// <summary>
    /// Returns null for null, empty or whitespace-only input and the trimmed text otherwise.
    /// </summary>
    private static string? LeerZuNull(string? wert)
        => string.IsNullOrWhiteSpace(wert) ? null : wert.Trim();

    /// <summary>
    /// Position entry for arrival creation, one per position in the positions JSON array. The three
    /// free-text fields that Normalisiere fills on read are sent as empty strings when null, and
    /// enums are sent as integers.
    /// </summary>
    private static Dictionary<string, object?> PositionPayload(Eingangsposition value) => new()
    {
        ["eingangserwartung_id"] = value.EingangserwartungId,
        ["positions_nr"] = value.PositionsNr,
        ["reparatur_id"] = value.ReparaturId,
        ["quelle_dokument_id"] = value.QuelleDokumentId,
        ["quelle_dokument_position_id"] = value.QuelleDokumentPositionId,
        ["retoure_id"] = value.RetoureId,
        ["produkt_id"] = value.ProduktId,
        ["bezeichnung"] = value.Bezeichnung,
        ["menge"] = value.Menge,
        ["einheit"] = value.Einheit,
        ["seriennummer"] = value.Seriennummer,
        ["chargennummer"] = value.Chargennummer,
        ["inventarnummer"] = value.Inventarnummer,
        ["eigentumsart"] = (int)value.Eigentumsart,
        ["zustand"] = value.Zustand,
        ["zubehoer"] = value.Zubehoer,
        ["disposition"] = (int)value.Disposition,
        ["klaergrund"] = (int)value.Klaergrund,
        ["zielort"] = value.Zielort,
        ["zielabteilung_id"] = value.ZielabteilungId,
        ["fehlerbeschreibung"] = value.Fehlerbeschreibung ?? string.Empty,
        ["notiz"] = value.Notiz ?? string.Empty,
        ["gewuenschte_bearbeitung"] = (int)value.GewuenschteBearbeitung,
        ["gewuenschte_bearbeitung_text"] = value.GewuenschteBearbeitungText ?? string.Empty,
        ["zustandsklasse"] = (int)value.Zustandsklasse,
        ["zustand_wie_erwartet"] = value.ZustandWieErwartet
    };

    /// <summary>
    /// Result type for procedures whose returned row is not used; it maps only the Id column and
    /// satisfies the new() constraint of SchreibeEinzelAsync.
    /// </summary>
    private sealed class IdResult
    {
        public int Id { get; set; }
    }
}
