/*
 * Reads and writes inbound-goods records (service requests, expected arrivals, receipts with
 * positions, attachments and history) in SQL Server for one active firm, resolved per call from a
 * delegate. Reads build parameterized SQL, run it through LeseListeAsync or a shared connection,
 * and turn every row into a model via MappeModell, which also fills null text fields. Writes first
 * check arguments, firm and UTC values, then let EingangRepositoryVertrag.PruefeMutation normalise
 * the mutation context, and finally call one stored procedure through SchreibeEinzelAsync.
 * SchreibeEinzelAsync binds firm, request id, payload hash and operation type, maps the first
 * returned row and converts listed SQL error numbers into EingangConcurrencyException. Create and
 * post-processing of a receipt reload the full aggregate with GetEingangAsync after the procedure
 * returns.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Reflection;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using BribeRio.Database;
using BribeRio.SharedModels.Eingang;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Server-Implementierung des Eingangs-Repositorys. Jede Methode stellt
/// ihre Tenant-Bindungen selbst bereit; Schreibzugriffe bleiben vollständig
/// in der zugeordneten gespeicherten Prozedur gekapselt.
/// </summary>
public sealed class SqlEingangRepository : IEingangRepository
{
    /// <summary>
    /// Called once per operation; every connection it returns is opened and disposed by the calling
    /// method through await using, so the repository owns each connection only for the length of
    /// one method call.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Invoked on every call and never cached, so a change of the active firm takes effect with the
    /// next repository call; AktiveFirma rejects any value of zero or below.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;

    /// <summary>
    /// Both delegates are required and a null one throws ArgumentNullException; neither is invoked
    /// here, so no connection is opened and no firm is read until the first method runs.
    /// </summary>
    public SqlEingangRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider)
    {
        _connectionFactory = connectionFactory
            ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider
            ?? throw new ArgumentNullException(nameof(firmaIdProvider));
    }

    /// <summary>
    /// Loads expectations, positions and a legacy flag for many repair ids in one batch with three
    /// result sets; the returned dictionary has a key for every id left after the contract check,
    /// including ids without any rows, which get empty lists and a false flag.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, WerkstattfreigabeDaten>> GetWerkstattfreigabeDatenAsync(
        IReadOnlyCollection<int> reparaturIds,
        CancellationToken ct = default)
    {
        // The contract helper decides which ids remain; an empty array returns before the firm is
        // read or a connection is opened, so this call works even without an active firm.
        var ids = EingangRepositoryVertrag.PruefeWerkstattfreigabeIds(reparaturIds);
        if (ids.Length == 0)
        {
            return new Dictionary<int, WerkstattfreigabeDaten>();
        }

        // Both dictionaries are seeded with an empty list for each id, so the reader loops can
        // index by repair id without a missing-key check, and ids without rows still end up with
        // empty lists.
        var firma = AktiveFirma();
        var erwartungen = ids.ToDictionary(id => id, _ => new List<Eingangserwartung>());
        var positionen = ids.ToDictionary(id => id, _ => new List<Eingangsposition>());
        var legacyIds = new HashSet<int>();
        await using var connection = _connectionFactory();
        await connection.OpenAsync(ct);
        await using var cmd = connection.CreateCommand();
        // The ids arrive as one JSON array string that OPENJSON unpacks into a keyed table
        // variable; DISTINCT and TRY_CONVERT drop duplicates and non-integer entries. Positions
        // match a repair either through their own reparatur_id or through the reparatur_id of
        // their linked expectation, which the LEFT JOIN supplies. The third set lists repair ids
        // that have a history entry for the legacy event on the repair object type.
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
        // One string parameter carries the whole id list, for example the ids 5 and 7 become the
        // text [5,7], so the statement text does not change with the number of ids.
        cmd.Parameters.AddWithValue("@reparatur_ids_json", JsonConvert.SerializeObject(ids));
        cmd.Parameters.AddWithValue("@firma", firma);
        // Enum values are sent as their integer codes, matching the integer columns they are
        // compared with.
        cmd.Parameters.AddWithValue("@reparatur_objekt_typ", (int)EingangHistorieObjektTyp.Reparatur);
        cmd.Parameters.AddWithValue("@legacy_ereignis", (int)EingangHistorieEreignis.LegacyEingangOhneDetailnachweis);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Column 0 of every row is the repair id alias; the whole row, including the e.* columns,
        // is then handed to MappeModell.
        while (await reader.ReadAsync(ct))
        {
            var reparaturId = reader.GetInt32(0);
            erwartungen[reparaturId].Add(MappeModell<Eingangserwartung>(reader));
        }
        // Each further result set is read only if NextResultAsync reports one, so a shorter batch
        // leaves the remaining lists empty instead of throwing.
        if (await reader.NextResultAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                var reparaturId = reader.GetInt32(0);
                var position = MappeModell<Eingangsposition>(reader);
                // Keeps only the first row per position Id for each repair, so a position reached
                // through several join paths is listed once.
                if (positionen[reparaturId].All(x => x.Id != position.Id))
                {
                    positionen[reparaturId].Add(position);
                }
            }
        }
        if (await reader.NextResultAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                // The HashSet ignores repeated ids; the SQL already returns them DISTINCT.
                legacyIds.Add(reader.GetInt32(0));
            }
        }

        // Keys follow the ids array rather than the rows read, so every requested id appears
        // exactly once in the result.
        return ids.ToDictionary(
            id => id,
            id => new WerkstattfreigabeDaten(
                id,
                erwartungen[id],
                positionen[id],
                legacyIds.Contains(id)));
    }

    /// <summary>
    /// One statement serves every work list; the integer value of filter.Arbeitsvorrat switches on
    /// exactly one OR branch in the SQL, after filter.Validiere has checked the filter.
    /// </summary>
    public async Task<IReadOnlyList<Serviceanfrage>> GetServiceanfragenAsync(
        ServiceanfrageFilter filter,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        filter.Validiere();
        var firma = AktiveFirma();
        // Each branch starts with its own @arbeitsvorrat test, so at most one branch can match and
        // a code not listed returns no rows. The today branch is the half-open range from
        // @heute_von_utc up to but excluding @morgen_von_utc. A date parameter sent as NULL makes
        // its comparison unknown, so that branch yields nothing. The id tie-breaker after
        // geaendert_am_utc keeps TOP from picking rows arbitrarily among equal timestamps.
        const string sql = """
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
""";
        // Every date parameter is added whatever branch is selected, because the statement text
        // references all of them and a missing parameter would fail the query; unset values are
        // sent as DBNull.
        return await LeseListeAsync<Serviceanfrage>(sql, cmd =>
        {
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@limit", filter.Limit);
            cmd.Parameters.AddWithValue("@arbeitsvorrat", (int)filter.Arbeitsvorrat);
            cmd.Parameters.AddWithValue("@heute_von_utc", filter.HeuteVonUtc ?? DbNull);
            cmd.Parameters.AddWithValue("@morgen_von_utc", filter.MorgenVonUtc ?? DbNull);
            cmd.Parameters.AddWithValue("@jetzt_utc", filter.JetztUtc ?? DbNull);
            cmd.Parameters.AddWithValue(
                "@zweite_erinnerung_stichtag_utc",
                filter.ZweiteErinnerungStichtagExklusivUtc ?? DbNull);
            cmd.Parameters.AddWithValue(
                "@abschluss_stichtag_utc",
                filter.AbschlussStichtagExklusivUtc ?? DbNull);
            // The critical priority is passed as a parameter so the auto-close branch can exclude
            // it.
            cmd.Parameters.AddWithValue("@kritisch", (int)BribeRio.SharedModels.Enums.ReparaturPrioritaet.Kritisch);
        }, ct);
    }

    /// <summary>
    /// All checks run before a connection opens: null, firm, UTC fields, then the mutation context
    /// for the create operation without an object id. The creating employee is always sent as NULL.
    /// </summary>
    public async Task<Serviceanfrage> AddServiceanfrageAsync(
        Serviceanfrage anfrage,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(anfrage);
        var aktiveFirma = AktiveFirma();
        // A model FirmaId of 0 passes and is treated as unset; any other value must equal the
        // active firm.
        PruefeFirma(anfrage.FirmaId, aktiveFirma, nameof(anfrage));
        PruefeServiceanfrageUtc(anfrage);
        var normalisiert = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            aktiveFirma,
            EingangOperationTyp.ServiceanfrageErstellen,
            EingangHistorieObjektTyp.Serviceanfrage);

        return await SchreibeEinzelAsync<Serviceanfrage>(
            "dbo.EingangServiceanfrageCreate",
            normalisiert,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@payload_json", Json(ServiceanfragePayload(anfrage)));
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id", DbNull);
            },
            ct);
    }

    /// <summary>
    /// Same path as creating, plus a positive id and version; the procedure receives the expected
    /// row version, and if it raises one of the numbers in IstConcurrencyFehler the caller gets
    /// EingangConcurrencyException.
    /// </summary>
    public async Task<Serviceanfrage> UpdateServiceanfrageAsync(
        Serviceanfrage anfrage,
        long expectedVersion,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(anfrage);
        var aktiveFirma = AktiveFirma();
        PruefeFirma(anfrage.FirmaId, aktiveFirma, nameof(anfrage));
        PruefeIdUndVersion(anfrage.Id, expectedVersion);
        PruefeServiceanfrageUtc(anfrage);
        var normalisiert = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            aktiveFirma,
            EingangOperationTyp.ServiceanfrageAendern,
            EingangHistorieObjektTyp.Serviceanfrage,
            anfrage.Id);

        return await SchreibeEinzelAsync<Serviceanfrage>(
            "dbo.EingangServiceanfrageUpdate",
            normalisiert,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@serviceanfrage_id", anfrage.Id);
                cmd.Parameters.AddWithValue("@erwartete_row_version", expectedVersion);
                cmd.Parameters.AddWithValue("@payload_json", Json(ServiceanfragePayload(anfrage)));
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id", DbNull);
            },
            ct);
    }

    /// <summary>
    /// Optional filters use the pattern "parameter IS NULL OR column = parameter" and text filters
    /// use an empty string for no filter, so one fixed statement covers every filter combination
    /// and pages with OFFSET and FETCH.
    /// </summary>
    public async Task<IReadOnlyList<Eingangserwartung>> GetEingangserwartungenAsync(
        EingangserwartungFilter filter,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        filter.Validiere();
        var firma = AktiveFirma();
        // Ordering puts rows without an expected arrival last, then orders by validity date with
        // nulls last, then by change time and id; the id at the end gives paging a stable order.
        // With @nur_aktiv set, three status codes are excluded.
        const string sql = """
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
""";
        return await LeseListeAsync<Eingangserwartung>(sql, cmd =>
        {
            cmd.Parameters.AddWithValue("@firma", firma);
            // A missing status becomes DBNull through Db, which makes the SQL test "@status IS
            // NULL" true and disables the filter.
            cmd.Parameters.AddWithValue(
                "@status",
                Db(filter.Status.HasValue ? (int)filter.Status.Value : null));
            cmd.Parameters.AddWithValue("@reparatur_id", Db(filter.ReparaturId));
            cmd.Parameters.AddWithValue("@kunde_id", Db(filter.KundeId));
            // The tracking number is trimmed and compared for equality; null or blank input
            // becomes an empty string, which switches the filter off.
            cmd.Parameters.AddWithValue("@sendungsnummer",
                filter.Sendungsnummer?.Trim() ?? string.Empty);
            cmd.Parameters.AddWithValue("@nur_aktiv", filter.NurAktiv);
            // Example: the search text "  ABC " becomes @suche ABC and @suche_like %ABC%; null
            // gives an empty @suche, and since the condition "@suche = N''" is then true, the LIKE
            // part has no effect.
            var suche = filter.Suchtext?.Trim() ?? string.Empty;
            cmd.Parameters.AddWithValue("@suche", suche);
            cmd.Parameters.AddWithValue("@suche_like", $"%{suche}%");
            cmd.Parameters.AddWithValue("@offset", filter.Offset);
            cmd.Parameters.AddWithValue("@limit", filter.Limit);
        }, ct);
    }

    public async Task<Eingangserwartung> AddEingangserwartungAsync(
        Eingangserwartung erwartung,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(erwartung);
        var aktiveFirma = AktiveFirma();
        PruefeFirma(erwartung.FirmaId, aktiveFirma, nameof(erwartung));
        PruefeUtc(erwartung.VersandtAmUtc, nameof(erwartung.VersandtAmUtc));
        PruefeUtc(erwartung.VoraussichtlicherEingangAmUtc,
            nameof(erwartung.VoraussichtlicherEingangAmUtc));
        PruefeUtc(erwartung.GueltigBisAmUtc, nameof(erwartung.GueltigBisAmUtc));
        var normalisiert = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            aktiveFirma,
            EingangOperationTyp.EingangserwartungErstellen,
            EingangHistorieObjektTyp.Eingangserwartung);
        return await SchreibeEinzelAsync<Eingangserwartung>(
            "dbo.EingangErwartungCreate",
            normalisiert,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@payload_json", Json(ErwartungAddPayload(erwartung)));
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id", DbNull);
            },
            ct);
    }

    public async Task<Eingangserwartung> UpdateEingangserwartungAsync(
        Eingangserwartung erwartung,
        long expectedVersion,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(erwartung);
        var aktiveFirma = AktiveFirma();
        PruefeFirma(erwartung.FirmaId, aktiveFirma, nameof(erwartung));
        PruefeIdUndVersion(erwartung.Id, expectedVersion);
        PruefeErwartungUtc(erwartung);
        PruefeErwartungUpdateStatus(erwartung.Status);
        var normalisiert = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            aktiveFirma,
            EingangOperationTyp.EingangserwartungAendern,
            EingangHistorieObjektTyp.Eingangserwartung,
            erwartung.Id);
        return await SchreibeEinzelAsync<Eingangserwartung>(
            "dbo.EingangErwartungUpdate",
            normalisiert,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangserwartung_id", erwartung.Id);
                cmd.Parameters.AddWithValue("@erwartete_row_version", expectedVersion);
                cmd.Parameters.AddWithValue(
                    "@payload_json", Json(ErwartungUpdatePayload(erwartung)));
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id", DbNull);
            },
            ct);
    }

    /// <summary>
    /// Builds the full aggregate over one open connection with up to five commands in sequence:
    /// head, positions, referenced expectations, attachments and history. Each helper disposes its
    /// reader before the next command runs, so one connection without several active readers is
    /// enough. An id of zero or below, or a head not found for the active firm, returns null; a
    /// receipt of another firm therefore looks the same as a missing one.
    /// </summary>
    public async Task<EingangAggregate?> GetEingangAsync(
        int eingangId,
        CancellationToken ct = default)
    {
        if (eingangId <= 0) return null;
        var firma = AktiveFirma();
        await using var connection = _connectionFactory();
        await connection.OpenAsync(ct);
        var vorgang = await LeseEinzelAsync<Eingangsvorgang>(
            connection,
            "SELECT * FROM dbo.eingangsvorgaenge WHERE firma_id = @firma AND id = @id;",
            firma,
            eingangId,
            ct);
        if (vorgang is null) return null;

        var positionen = await LeseKinderAsync<Eingangsposition>(
            connection,
            "SELECT * FROM dbo.eingangspositionen WHERE firma_id = @firma AND eingangsvorgang_id = @id ORDER BY positions_nr, id;",
            firma,
            eingangId,
            ct);
        // Positions without an expectation are skipped and repeated expectation ids are removed,
        // so each id is bound as a parameter only once.
        var erwartungIds = positionen
            .Where(x => x.EingangserwartungId.HasValue)
            .Select(x => x.EingangserwartungId!.Value)
            .Distinct()
            .ToArray();
        var erwartungen = new List<Eingangserwartung>();
        // The query runs only when there is at least one id, because an empty IN list would be
        // invalid SQL.
        if (erwartungIds.Length > 0)
        {
            await using var cmd = connection.CreateCommand();
            // Only generated parameter names go into the text, for example the ids 4 and 9 give
            // @erwartung_0,@erwartung_1; the values themselves are bound as parameters.
            cmd.CommandText = "SELECT * FROM dbo.eingangserwartungen\r\nWHERE firma_id = @firma AND id IN (" + ParameterListe(cmd, "erwartung", erwartungIds) + ");";
            cmd.Parameters.AddWithValue("@firma", firma);
            erwartungen = await MappeListeAsync<Eingangserwartung>(cmd, ct);
        }
        // Attachments and history receive the loaded positions so they can also select rows owned
        // by those positions, not only rows owned by the head.
        var anhaenge = await LeseAggregateAnhaengeAsync(
            connection,
            firma,
            eingangId,
            positionen,
            ct);
        var historie = await LeseAggregateHistorieAsync(
            connection,
            firma,
            eingangId,
            positionen,
            ct);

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
    /// Lists receipt heads by optional filters with paging and newest receipts first. Unlike the
    /// expectation list, the tracking number here is a substring match on the head or on any
    /// expectation linked through the head's positions.
    /// </summary>
    public async Task<IReadOnlyList<Eingangsvorgang>> GetEingaengeAsync(
        EingangFilter filter,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        filter.Validiere();
        var firma = AktiveFirma();
        // The end bound is inclusive or exclusive depending on @bis_exklusiv. Repair and customer
        // filters look through the positions: a repair matches on the position's own reparatur_id
        // or that of its expectation, and a customer matches on the expectation's kunde_id or on
        // the kunde_id of the repair found via COALESCE, which prefers the position's
        // reparatur_id. The search also checks description, serial and inventory numbers of the
        // positions.
        const string sql = """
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
""";
        return await LeseListeAsync<Eingangsvorgang>(sql, cmd =>
        {
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@status",
                Db(filter.Status.HasValue ? (int)filter.Status.Value : null));
            cmd.Parameters.AddWithValue("@reparatur_id", Db(filter.ReparaturId));
            cmd.Parameters.AddWithValue("@kunde_id", Db(filter.KundeId));
            // The trimmed tracking number is sent twice: as plain text to test for the empty
            // no-filter case and wrapped in percent signs for the LIKE comparisons.
            var sendungsnummer = filter.Sendungsnummer?.Trim() ?? string.Empty;
            cmd.Parameters.AddWithValue("@sendungsnummer", sendungsnummer);
            cmd.Parameters.AddWithValue("@sendungsnummer_like",
                $"%{sendungsnummer}%");
            cmd.Parameters.AddWithValue("@nur_aktiv", filter.NurAktiv);
            cmd.Parameters.AddWithValue("@von_utc", Db(filter.VonUtc));
            cmd.Parameters.AddWithValue("@bis_utc", Db(filter.BisUtc));
            cmd.Parameters.AddWithValue("@bis_exklusiv", filter.BisUtcExklusiv);
            var suche = filter.Suchtext?.Trim() ?? string.Empty;
            cmd.Parameters.AddWithValue("@suche", suche);
            cmd.Parameters.AddWithValue("@suche_like", $"%{suche}%");
            cmd.Parameters.AddWithValue("@offset", filter.Offset);
            cmd.Parameters.AddWithValue("@limit", filter.Limit);
        }, ct);
    }

    /// <summary>
    /// Creates head and positions with one procedure call, then reloads the aggregate on a fresh
    /// connection with GetEingangAsync; the procedure's returned row is used only for its Id. If
    /// the reload finds nothing for the active firm, InvalidOperationException is thrown even
    /// though the procedure has already run.
    /// </summary>
    public async Task<EingangAggregate> CreateEingangIdempotentAsync(
        EingangAnlageRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Vorgang);
        ArgumentNullException.ThrowIfNull(request.Positionen);
        var aktiveFirma = AktiveFirma();
        PruefeFirma(request.Vorgang.FirmaId, aktiveFirma, nameof(request));
        PruefeUtc(request.Vorgang.EingangAmUtc, nameof(request.Vorgang.EingangAmUtc));
        // An empty positions list passes this check because the loop body never runs; only null
        // positions, foreign firms, bad or repeated numbers and non-positive quantities are
        // rejected.
        PruefePositionen(request.Positionen, aktiveFirma);
        var normalisiert = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            aktiveFirma,
            EingangOperationTyp.EingangErfassen,
            EingangHistorieObjektTyp.Eingangsvorgang);
        // Request id and payload hash from the normalised context are bound by SchreibeEinzelAsync
        // together with the head and positions JSON.
        var vorgang = await SchreibeEinzelAsync<Eingangsvorgang>(
            "dbo.EingangCreateIdempotent",
            normalisiert,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@payload_json", Json(EingangPayload(request.Vorgang)));
                cmd.Parameters.AddWithValue(
                    "@positionen_json",
                    Json(request.Positionen.Select(PositionPayload)));
                // The creating employee is taken from the head's AngenommenVonMitarbeiterId; null
                // becomes DBNull.
                cmd.Parameters.AddWithValue(
                    "@erstellt_von_mitarbeiter_id",
                    Db(request.Vorgang.AngenommenVonMitarbeiterId));
            },
            ct);
        return await GetEingangAsync(vorgang.Id, ct)
            ?? throw new InvalidOperationException(
                "Der angelegte Eingang konnte nicht tenantbezogen geladen werden.");
    }

    /// <summary>
    /// Changes the head fields in EingangPayload under the expected row version; the returned row
    /// is mapped straight into Eingangsvorgang without reloading positions.
    /// </summary>
    public async Task<Eingangsvorgang> UpdateEingangAsync(
        Eingangsvorgang eingang,
        long expectedVersion,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(eingang);
        var aktiveFirma = AktiveFirma();
        PruefeFirma(eingang.FirmaId, aktiveFirma, nameof(eingang));
        PruefeIdUndVersion(eingang.Id, expectedVersion);
        var normalisiert = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            aktiveFirma,
            EingangOperationTyp.EingangAendern,
            EingangHistorieObjektTyp.Eingangsvorgang,
            eingang.Id);
        return await SchreibeEinzelAsync<Eingangsvorgang>(
            "dbo.EingangUpdate",
            normalisiert,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsvorgang_id", eingang.Id);
                cmd.Parameters.AddWithValue("@erwartete_row_version", expectedVersion);
                cmd.Parameters.AddWithValue(
                    "@payload_json",
                    Json(EingangPayload(eingang)));
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id", DbNull);
            },
            ct);
    }

    /// <summary>
    /// Request-level checks are left to request.Validiere; this method adds the firm lookup and the
    /// mutation check. The head version and each position's own expected version are sent together,
    /// and the aggregate is reloaded afterwards just like after creation.
    /// </summary>
    public async Task<EingangAggregate> NachbearbeiteEingangAsync(
        EingangNachbearbeitungRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Validiere();
        var aktiveFirma = AktiveFirma();
        var normalisiert = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            aktiveFirma,
            EingangOperationTyp.EingangNachbearbeiten,
            EingangHistorieObjektTyp.Eingangsvorgang,
            request.EingangsvorgangId);
        var vorgang = await SchreibeEinzelAsync<Eingangsvorgang>(
            "dbo.EingangNachbearbeiten",
            normalisiert,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsvorgang_id", request.EingangsvorgangId);
                cmd.Parameters.AddWithValue("@erwartete_row_version", request.ErwarteteRowVersion);
                cmd.Parameters.AddWithValue("@payload_json", Json(NachbearbeitungKopfPayload(request.Kopf)));
                cmd.Parameters.AddWithValue(
                    "@positionen_json",
                    Json(request.Positionen.Select(NachbearbeitungPositionPayload)));
                cmd.Parameters.AddWithValue("@zeitpunkt_utc", request.ZeitpunktUtc);
                cmd.Parameters.AddWithValue(
                    "@erstellt_von_mitarbeiter_id",
                    Db(request.ErstelltVonMitarbeiterId));
            },
            ct);
        return await GetEingangAsync(vorgang.Id, ct)
            ?? throw new InvalidOperationException(
                "Der nachbearbeitete Eingang konnte nicht tenantbezogen geladen werden.");
    }

    /// <summary>
    /// Text fields are trimmed and null becomes an empty string, for example " Spedition " becomes
    /// Spedition; the note is only defaulted, not trimmed, so its spacing is kept.
    /// </summary>
    private static Dictionary<string, object?> NachbearbeitungKopfPayload(
        EingangNachbearbeitungKopf value) => new()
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
    /// Each entry carries the position id and its own expected row version next to the new values;
    /// enums go out as integers and text follows the same trim-and-default rule as the head
    /// payload.
    /// </summary>
    private static Dictionary<string, object?> NachbearbeitungPositionPayload(
        EingangNachbearbeitungPosition value) => new()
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
    /// The reason must contain non-whitespace text and is checked first, before id, version and
    /// firm; it is trimmed before it is sent.
    /// </summary>
    public async Task<Eingangsvorgang> StorniereEingangAsync(
        EingangStornoRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.Grund))
        {
            throw new ArgumentException("Fuer den Storno ist eine Begruendung erforderlich.",
                nameof(request));
        }
        PruefeIdUndVersion(request.EingangsvorgangId, request.ErwarteteRowVersion);
        var aktiveFirma = AktiveFirma();
        var normalisiert = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            aktiveFirma,
            EingangOperationTyp.EingangStornieren,
            EingangHistorieObjektTyp.Eingangsvorgang,
            request.EingangsvorgangId);
        // The returned row is mapped as Eingangsvorgang, so the caller gets the head as the
        // procedure returns it after cancellation.
        return await SchreibeEinzelAsync<Eingangsvorgang>(
            "dbo.EingangStornieren",
            normalisiert,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsvorgang_id", request.EingangsvorgangId);
                cmd.Parameters.AddWithValue("@erwartete_row_version",
                    request.ErwarteteRowVersion);
                cmd.Parameters.AddWithValue("@grund", request.Grund.Trim());
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id",
                    Db(request.ErstelltVonMitarbeiterId));
            },
            ct);
    }

    /// <summary>
    /// Same path as cancellation without a reason: id and version checks, firm, mutation context
    /// for reactivation, then the procedure's row as Eingangsvorgang.
    /// </summary>
    public async Task<Eingangsvorgang> ReaktiviereEingangAsync(
        EingangReaktivierungRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        PruefeIdUndVersion(request.EingangsvorgangId, request.ErwarteteRowVersion);
        var aktiveFirma = AktiveFirma();
        var normalisiert = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            aktiveFirma,
            EingangOperationTyp.EingangReaktivieren,
            EingangHistorieObjektTyp.Eingangsvorgang,
            request.EingangsvorgangId);
        return await SchreibeEinzelAsync<Eingangsvorgang>(
            "dbo.EingangReaktivieren",
            normalisiert,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsvorgang_id", request.EingangsvorgangId);
                cmd.Parameters.AddWithValue("@erwartete_row_version",
                    request.ErwarteteRowVersion);
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id",
                    Db(request.ErstelltVonMitarbeiterId));
            },
            ct);
    }

    /// <summary>
    /// Deletes a receipt head under its expected version and returns nothing to the caller.
    /// </summary>
    public async Task LoescheEingangAsync(
        EingangLoeschRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        PruefeIdUndVersion(request.EingangsvorgangId, request.ErwarteteRowVersion);
        var aktiveFirma = AktiveFirma();
        var normalisiert = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            aktiveFirma,
            EingangOperationTyp.EingangLoeschen,
            EingangHistorieObjektTyp.Eingangsvorgang,
            request.EingangsvorgangId);
        // The row is mapped into IdResult and discarded; SchreibeEinzelAsync still requires a row,
        // so a procedure that returns none ends in InvalidOperationException here.
        await SchreibeEinzelAsync<IdResult>(
            "dbo.EingangLoeschen",
            normalisiert,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsvorgang_id", request.EingangsvorgangId);
                cmd.Parameters.AddWithValue("@erwartete_row_version",
                    request.ErwarteteRowVersion);
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id",
                    Db(request.ErstelltVonMitarbeiterId));
            },
            ct);
    }

    /// <summary>
    /// Not declared async, so argument and firm checks throw directly at the call instead of inside
    /// the returned task; the task of SchreibeEinzelAsync is passed through unchanged.
    /// </summary>
    public Task<Eingangsposition> OrdnePositionServiceZuAsync(
        EingangPositionServiceZuordnungRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        PruefeIdUndVersion(request.EingangspositionId, request.ErwarteteRowVersion);
        // The repair id is checked separately because PruefeIdUndVersion only covers the position
        // id and version.
        if (request.ReparaturId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request.ReparaturId));
        }
        var aktiveFirma = AktiveFirma();
        var normalisiert = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            aktiveFirma,
            EingangOperationTyp.PositionServiceZuordnen,
            EingangHistorieObjektTyp.Eingangsposition,
            request.EingangspositionId);
        return SchreibeEinzelAsync<Eingangsposition>(
            "dbo.EingangPositionServiceZuordnen",
            normalisiert,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsposition_id", request.EingangspositionId);
                cmd.Parameters.AddWithValue("@erwartete_row_version",
                    request.ErwarteteRowVersion);
                cmd.Parameters.AddWithValue("@reparatur_id", request.ReparaturId);
                cmd.Parameters.AddWithValue("@zielort", request.Zielort?.Trim() ?? string.Empty);
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id",
                    Db(request.ErstelltVonMitarbeiterId));
            },
            ct);
    }

    /// <summary>
    /// Records the condition of one position at a UTC point in time; the condition class and
    /// clarification reason go out as their integer codes and the condition text is trimmed.
    /// </summary>
    public Task<Eingangsposition> SetzeZustandAsync(
        EingangPositionZustandRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        PruefeIdUndVersion(request.EingangspositionId, request.ErwarteteRowVersion);
        PruefeUtc(request.ZeitpunktUtc, nameof(request.ZeitpunktUtc));
        var aktiveFirma = AktiveFirma();
        var normalisiert = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            aktiveFirma,
            EingangOperationTyp.PositionZustandSetzen,
            EingangHistorieObjektTyp.Eingangsposition,
            request.EingangspositionId);
        // Like the other position operations, the result is the position row that the procedure
        // returns.
        return SchreibeEinzelAsync<Eingangsposition>(
            "dbo.EingangPositionZustandSetzen",
            normalisiert,
            cmd =>
            {
                cmd.Parameters.AddWithValue(
                    "@eingangsposition_id",
                    request.EingangspositionId);
                cmd.Parameters.AddWithValue(
                    "@erwartete_row_version",
                    request.ErwarteteRowVersion);
                cmd.Parameters.AddWithValue(
                    "@zustandsklasse",
                    (int)request.Zustandsklasse);
                cmd.Parameters.AddWithValue(
                    "@wie_erwartet",
                    request.WieErwartet);
                cmd.Parameters.AddWithValue(
                    "@zustand",
                    request.Zustand?.Trim() ?? string.Empty);
                cmd.Parameters.AddWithValue(
                    "@zeitpunkt_utc",
                    request.ZeitpunktUtc);
                cmd.Parameters.AddWithValue(
                    "@erstellt_von_mitarbeiter_id",
                    Db(request.ErstelltVonMitarbeiterId));
                cmd.Parameters.AddWithValue(
                    "@klaergrund",
                    (int)request.Klaergrund);
            },
            ct);
    }

    /// <summary>
    /// Marks one position as ready for the workshop at a UTC point in time, under its expected
    /// version; also non-async, so its checks throw at the call.
    /// </summary>
    public Task<Eingangsposition> SetzeWerkstattbereitAsync(
        EingangWerkstattbereitRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        PruefeIdUndVersion(request.EingangspositionId, request.ErwarteteRowVersion);
        PruefeUtc(request.ZeitpunktUtc, nameof(request.ZeitpunktUtc));
        var aktiveFirma = AktiveFirma();
        var normalisiert = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            aktiveFirma,
            EingangOperationTyp.WerkstattBereitsetzen,
            EingangHistorieObjektTyp.Eingangsposition,
            request.EingangspositionId);
        return SchreibeEinzelAsync<Eingangsposition>(
            "dbo.EingangWerkstattBereitSetzen",
            normalisiert,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsposition_id", request.EingangspositionId);
                cmd.Parameters.AddWithValue("@erwartete_row_version",
                    request.ErwarteteRowVersion);
                cmd.Parameters.AddWithValue("@zeitpunkt_utc", request.ZeitpunktUtc);
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id",
                    Db(request.ErstelltVonMitarbeiterId));
            },
            ct);
    }

    /// <summary>
    /// Hands one position to the workshop with an optional target location, which is trimmed and
    /// defaults to an empty string.
    /// </summary>
    public Task<Eingangsposition> UebergibAnWerkstattAsync(
        EingangWerkstattUebergabeRequest request,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        PruefeIdUndVersion(request.EingangspositionId, request.ErwarteteRowVersion);
        PruefeUtc(request.ZeitpunktUtc, nameof(request.ZeitpunktUtc));
        var aktiveFirma = AktiveFirma();
        var normalisiert = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            aktiveFirma,
            EingangOperationTyp.AnWerkstattUebergeben,
            EingangHistorieObjektTyp.Eingangsposition,
            request.EingangspositionId);
        return SchreibeEinzelAsync<Eingangsposition>(
            "dbo.EingangAnWerkstattUebergeben",
            normalisiert,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsposition_id", request.EingangspositionId);
                cmd.Parameters.AddWithValue("@erwartete_row_version",
                    request.ErwarteteRowVersion);
                cmd.Parameters.AddWithValue("@zeitpunkt_utc", request.ZeitpunktUtc);
                cmd.Parameters.AddWithValue("@zielort", request.Zielort?.Trim() ?? string.Empty);
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id",
                    Db(request.ErstelltVonMitarbeiterId));
            },
            ct);
    }

    /// <summary>
    /// Returns every position of the active firm without paging, grouped by receipt and ordered by
    /// position number, with id as tie-breaker.
    /// </summary>
    public async Task<IReadOnlyList<Eingangsposition>> GetAllePositionenAsync(
        CancellationToken ct = default)
    {
        var firma = AktiveFirma();
        return await LeseListeAsync<Eingangsposition>(
            "SELECT * FROM dbo.eingangspositionen WHERE firma_id = @firma ORDER BY eingangsvorgang_id, positions_nr, id;",
            cmd => cmd.Parameters.AddWithValue("@firma", firma),
            ct);
    }

    /// <summary>
    /// A position counts as a deviation when its clarification reason is not 0 or when its
    /// condition was not as expected; the ordering matches GetAllePositionenAsync.
    /// </summary>
    public async Task<IReadOnlyList<Eingangsposition>> GetAbweichungPositionenAsync(
        CancellationToken ct = default)
    {
        var firma = AktiveFirma();
        return await LeseListeAsync<Eingangsposition>(
            "SELECT * FROM dbo.eingangspositionen WHERE firma_id = @firma AND (klaergrund <> 0 OR zustand_wie_erwartet = 0) ORDER BY eingangsvorgang_id, positions_nr, id;",
            cmd => cmd.Parameters.AddWithValue("@firma", firma),
            ct);
    }

    /// <summary>
    /// Positions created from one source document; ids of zero or below return an empty array
    /// before the firm is read.
    /// </summary>
    public async Task<IReadOnlyList<Eingangsposition>> GetPositionenZuQuelleAsync(
        int quelleDokumentId,
        CancellationToken ct = default)
    {
        if (quelleDokumentId <= 0) return Array.Empty<Eingangsposition>();
        var firma = AktiveFirma();
        return await LeseListeAsync<Eingangsposition>(
            "SELECT * FROM dbo.eingangspositionen WHERE firma_id = @firma AND quelle_dokument_id = @quelle ORDER BY eingangsvorgang_id, positions_nr, id;",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@firma", firma);
                cmd.Parameters.AddWithValue("@quelle", quelleDokumentId);
            },
            ct);
    }

    /// <summary>
    /// The owner id check comes first, so an owner id of zero or below returns an empty array even
    /// for an undefined owner type and without an active firm.
    /// </summary>
    public async Task<IReadOnlyList<Eingangsanhang>> GetAnhaengeAsync(
        EingangAnhangOwnerTyp ownerTyp,
        int ownerId,
        CancellationToken ct = default)
    {
        if (ownerId <= 0) return Array.Empty<Eingangsanhang>();
        var firma = AktiveFirma();
        // The column name is picked from a fixed switch, so only one of two literals is ever
        // concatenated into the SQL; any other owner type throws ArgumentOutOfRangeException.
        var feld = ownerTyp switch
        {
            EingangAnhangOwnerTyp.Eingangsvorgang => "eingangsvorgang_id",
            EingangAnhangOwnerTyp.Eingangsposition => "eingangsposition_id",
            _ => throw new ArgumentOutOfRangeException(nameof(ownerTyp))
        };
        return await LeseListeAsync<Eingangsanhang>(
            "SELECT * FROM dbo.eingangsanhaenge WHERE firma_id = @firma AND " + feld + " = @owner_id ORDER BY hinzugefuegt_am_utc, id;",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@firma", firma);
                cmd.Parameters.AddWithValue("@owner_id", ownerId);
            },
            ct);
    }

    /// <summary>
    /// An attachment must name exactly one owner, as HatGenauEinenOwner reports; both owner ids are
    /// still sent, the unused one as DBNull. File name, storage name and content type default to an
    /// empty string and are not trimmed.
    /// </summary>
    public async Task<Eingangsanhang> AddAnhangAsync(
        Eingangsanhang anhang,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(anhang);
        var aktiveFirma = AktiveFirma();
        PruefeFirma(anhang.FirmaId, aktiveFirma, nameof(anhang));
        if (!anhang.HatGenauEinenOwner)
        {
            throw new ArgumentException(
                "Ein Eingangsanhang benötigt genau einen Owner.",
                nameof(anhang));
        }
        var normalisiert = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            aktiveFirma,
            EingangOperationTyp.AnhangHinzufuegen,
            EingangHistorieObjektTyp.Eingangsanhang);
        return await SchreibeEinzelAsync<Eingangsanhang>(
            "dbo.EingangAnhangAdd",
            normalisiert,
            cmd =>
            {
                cmd.Parameters.AddWithValue(
                    "@eingangsvorgang_id",
                    Db(anhang.EingangsvorgangId));
                cmd.Parameters.AddWithValue(
                    "@eingangsposition_id",
                    Db(anhang.EingangspositionId));
                cmd.Parameters.AddWithValue("@typ", (int)anhang.Typ);
                cmd.Parameters.AddWithValue(
                    "@original_dateiname",
                    anhang.OriginalDateiname ?? string.Empty);
                cmd.Parameters.AddWithValue(
                    "@speicher_name",
                    anhang.SpeicherName ?? string.Empty);
                cmd.Parameters.AddWithValue(
                    "@content_type",
                    anhang.ContentType ?? string.Empty);
                cmd.Parameters.AddWithValue("@dateigroesse_bytes", anhang.DateigroesseBytes);
                cmd.Parameters.AddWithValue(
                    "@erstellt_von_mitarbeiter_id",
                    Db(anhang.HinzugefuegtVonMitarbeiterId));
            },
            ct);
    }

    /// <summary>
    /// Deletes one attachment by id; the id must be positive and the procedure's row is discarded,
    /// as in LoescheEingangAsync.
    /// </summary>
    public async Task DeleteAnhangAsync(
        int anhangId,
        EingangMutationskontext mutation,
        CancellationToken ct = default)
    {
        if (anhangId <= 0) throw new ArgumentOutOfRangeException(nameof(anhangId));
        var aktiveFirma = AktiveFirma();
        var normalisiert = EingangRepositoryVertrag.PruefeMutation(
            mutation,
            aktiveFirma,
            EingangOperationTyp.AnhangLoeschen,
            EingangHistorieObjektTyp.Eingangsanhang,
            anhangId);
        await SchreibeEinzelAsync<IdResult>(
            "dbo.EingangAnhangDelete",
            normalisiert,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@eingangsanhang_id", anhangId);
                cmd.Parameters.AddWithValue("@erstellt_von_mitarbeiter_id", DbNull);
            },
            ct);
    }

    /// <summary>
    /// An undefined object type throws even when objektId is zero or below; a valid type with such
    /// an id returns an empty list without reading the firm.
    /// </summary>
    public async Task<IReadOnlyList<EingangHistorie>> GetHistorieAsync(
        EingangHistorieObjektTyp objektTyp,
        int objektId,
        CancellationToken ct = default)
    {
        if (!Enum.IsDefined(objektTyp))
        {
            throw new ArgumentOutOfRangeException(nameof(objektTyp));
        }
        if (objektId <= 0) return Array.Empty<EingangHistorie>();
        var firma = AktiveFirma();
        return await LeseListeAsync<EingangHistorie>(
            "SELECT * FROM dbo.eingang_historie\r\nWHERE firma_id = @firma AND objekt_typ = @objekt_typ AND objekt_id = @objekt_id\r\nORDER BY erstellt_am_utc, id;",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@firma", firma);
                cmd.Parameters.AddWithValue("@objekt_typ", (int)objektTyp);
                cmd.Parameters.AddWithValue("@objekt_id", objektId);
            },
            ct);
    }

    /// <summary>
    /// Central write path: the four context parameters are bound first, then configure adds the
    /// operation-specific ones. Only the first row of the first result set is read; further rows
    /// are ignored. Connection, command and reader are disposed through await using on every exit,
    /// including exceptions.
    /// </summary>
    private async Task<T> SchreibeEinzelAsync<T>(
        string procedure,
        EingangMutationskontext mutation,
        Action<SqlCommand> configure,
        CancellationToken ct) where T : new()
    {
        await using var connection = _connectionFactory();
        await connection.OpenAsync(ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = procedure;
        cmd.Parameters.AddWithValue("@firma_id", mutation.FirmaId);
        cmd.Parameters.AddWithValue("@request_id", mutation.RequestId);
        cmd.Parameters.AddWithValue("@payload_hash", mutation.PayloadHash);
        cmd.Parameters.AddWithValue("@operation_typ", (int)mutation.OperationTyp);
        configure(cmd);

        // Execution and reading are both inside the try block, so a listed error raised while
        // running or while reading the first row becomes EingangConcurrencyException; every other
        // exception, including other SQL errors, passes through unchanged.
        try
        {
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct))
            {
                throw new InvalidOperationException(
                    procedure + " lieferte keinen Datensatz.");
            }
            return MappeModell<T>(reader);
        }
        catch (SqlException ex) when (IstConcurrencyFehler(ex.Number))
        {
            throw new EingangConcurrencyException(
                "Der Eingangsvorgang wurde zwischenzeitlich geändert oder befindet sich nicht mehr im erwarteten Zustand.",
                ex);
        }
    }

    /// <summary>
    /// Read path for the list queries: a new connection per call, the caller's configure binds the
    /// parameters, and MappeListeAsync maps every row.
    /// </summary>
    private async Task<IReadOnlyList<T>> LeseListeAsync<T>(
        string sql,
        Action<SqlCommand> configure,
        CancellationToken ct) where T : new()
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
        CancellationToken ct) where T : class, new()
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@id", id);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct) ? MappeModell<T>(reader) : null;
    }

    /// <summary>
    /// Same binding as LeseEinzelAsync but returns all rows, in the order the SQL gives them.
    /// </summary>
    private static async Task<List<T>> LeseKinderAsync<T>(
        SqlConnection connection,
        string sql,
        int firma,
        int id,
        CancellationToken ct) where T : new()
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@id", id);
        return await MappeListeAsync<T>(cmd, ct);
    }

    /// <summary>
    /// Reads only the first result set; the reader is disposed on return, freeing the connection
    /// for the caller's next command.
    /// </summary>
    private static async Task<List<T>> MappeListeAsync<T>(
        SqlCommand cmd,
        CancellationToken ct) where T : new()
    {
        var result = new List<T>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) result.Add(MappeModell<T>(reader));
        return result;
    }

    /// <summary>
    /// Historische Zeilen können vor der Migration NULL in nicht-nullable
    /// Textfeldern besitzen.
    /// </summary>
    private static T MappeModell<T>(SqlDataReader reader) where T : new()
    {
        // Every row read by this class goes through Normalisiere, including the rows of the batch
        // result sets in GetWerkstattfreigabeDatenAsync.
        return Normalisiere(SqlModelMapper.Map<T>(reader));
    }

    /// <summary>
    /// Only Eingangsvorgang and Eingangsposition are adjusted; every other model type is returned
    /// unchanged.
    /// </summary>
    private static T Normalisiere<T>(T modell)
    {
        if (modell is Eingangsvorgang vorgang)
        {
            vorgang.Notiz ??= string.Empty;
            // Blank MbNummer becomes null and other values are trimmed, for example "  " gives
            // null and " M1 " gives M1, the same rule EingangPayload applies when writing.
            vorgang.MbNummer = LeerZuNull(vorgang.MbNummer);
        }
        else if (modell is Eingangsposition position)
        {
            // These three fields default to an empty string, matching the defaults PositionPayload
            // writes.
            position.Fehlerbeschreibung ??= string.Empty;
            position.Notiz ??= string.Empty;
            position.GewuenschteBearbeitungText ??= string.Empty;
        }

        return modell;
    }

    /// <summary>
    /// Returns attachments owned either by the head or by any of the given positions, in the order
    /// they were added.
    /// </summary>
    private static async Task<List<Eingangsanhang>> LeseAggregateAnhaengeAsync(
        SqlConnection connection,
        int firma,
        int eingangId,
        IReadOnlyList<Eingangsposition> positionen,
        CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        // Only positive position ids are used; with none left the filter becomes 1 = 0, so the OR
        // branch is false and only head attachments match, without an empty IN list.
        var positionsIds = positionen
            .Select(x => x.Id)
            .Where(x => x > 0)
            .ToArray();
        var positionsFilter = positionsIds.Length == 0
            ? "1 = 0"
            : "eingangsposition_id IN (" + ParameterListe(cmd, "position", positionsIds) + ")";
        cmd.CommandText = "SELECT * FROM dbo.eingangsanhaenge\r\nWHERE firma_id = @firma AND (eingangsvorgang_id = @id OR " + positionsFilter + ")\r\nORDER BY hinzugefuegt_am_utc, id;";
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@id", eingangId);
        return await MappeListeAsync<Eingangsanhang>(cmd, ct);
    }

    private static async Task<List<EingangHistorie>> LeseAggregateHistorieAsync(
        SqlConnection connection,
        int firma,
        int eingangId,
        IReadOnlyList<Eingangsposition> positionen,
        CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        var positionsIds = positionen
            .Select(x => x.Id)
            .Where(x => x > 0)
            .ToArray();
        // Position history uses objekt_typ 30 and head history uses objekt_typ 20, written as
        // literals here while GetHistorieAsync binds the enum; the fallback 1 = 0 works the same
        // way as for attachments.
        var positionsFilter = positionsIds.Length == 0
            ? "1 = 0"
            : "(objekt_typ = 30 AND objekt_id IN (" + ParameterListe(
                cmd,
                "historie_position",
                positionsIds) + "))";
        // Rows come back in creation order, with id as tie-breaker among equal timestamps.
        cmd.CommandText = "SELECT * FROM dbo.eingang_historie\r\nWHERE firma_id = @firma\r\n  AND ((objekt_typ = 20 AND objekt_id = @id) OR " + positionsFilter + ")\r\nORDER BY erstellt_am_utc, id;";
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@id", eingangId);
        return await MappeListeAsync<EingangHistorie>(cmd, ct);
    }

    /// <summary>
    /// Reads the provider on each call; zero or below throws InvalidOperationException, so no SQL
    /// ever runs without a positive firm id.
    /// </summary>
    private int AktiveFirma()
    {
        var firma = _firmaIdProvider();
        if (firma <= 0) throw new InvalidOperationException("Es ist keine aktive Firma ausgewählt.");
        return firma;
    }

    /// <summary>
    /// A model firm of 0 passes as unset: model 0 with active 3 passes, model 5 with active 3
    /// throws. The model value is only checked, never set.
    /// </summary>
    private static void PruefeFirma(
        int modelFirma,
        int aktiveFirma,
        string parameterName)
    {
        if (modelFirma != 0 && modelFirma != aktiveFirma)
        {
            throw new InvalidOperationException(
                parameterName + " gehört nicht zur aktiven Firma.");
        }
    }

    /// <summary>
    /// Both the id and the expected row version must be positive; the version is a long, so it may
    /// exceed the int range.
    /// </summary>
    private static void PruefeIdUndVersion(int id, long expectedVersion)
    {
        if (id <= 0) throw new ArgumentOutOfRangeException(nameof(id));
        if (expectedVersion <= 0L) throw new ArgumentOutOfRangeException(nameof(expectedVersion));
    }

    /// <summary>
    /// Delegates to the shared contract so every UTC check in this class follows the same rule.
    /// </summary>
    private static void PruefeUtc(DateTime? zeitpunkt, string parameterName)
    {
        EingangRepositoryVertrag.PruefeUtc(zeitpunkt, parameterName);
    }

    /// <summary>
    /// Checks the three optional dates of a service request that the work-list SQL compares against
    /// UTC bounds.
    /// </summary>
    private static void PruefeServiceanfrageUtc(Serviceanfrage anfrage)
    {
        PruefeUtc(anfrage.FaelligAmUtc, nameof(anfrage.FaelligAmUtc));
        PruefeUtc(anfrage.FesterTerminAmUtc, nameof(anfrage.FesterTerminAmUtc));
        PruefeUtc(anfrage.WiedervorlageAmUtc, nameof(anfrage.WiedervorlageAmUtc));
    }

    /// <summary>
    /// Same three dates as in AddEingangserwartungAsync, gathered for the update path.
    /// </summary>
    private static void PruefeErwartungUtc(Eingangserwartung erwartung)
    {
        PruefeUtc(erwartung.VersandtAmUtc, nameof(erwartung.VersandtAmUtc));
        PruefeUtc(
            erwartung.VoraussichtlicherEingangAmUtc,
            nameof(erwartung.VoraussichtlicherEingangAmUtc));
        PruefeUtc(erwartung.GueltigBisAmUtc, nameof(erwartung.GueltigBisAmUtc));
    }

    /// <summary>
    /// Only expectations in the two planning statuses may be updated; any other status throws
    /// InvalidOperationException before a connection opens.
    /// </summary>
    private static void PruefeErwartungUpdateStatus(EingangserwartungStatus status)
    {
        if (status is EingangserwartungStatus.Angekuendigt
            or EingangserwartungStatus.Unterwegs)
        {
            return;
        }
        throw new InvalidOperationException(
            "Nur angekündigte oder unterwegs befindliche Erwartungen dürfen planerisch geändert werden.");
    }

    /// <summary>
    /// Checks each position in turn: not null, firm unset or matching, position number positive and
    /// not seen before, quantity positive. With numbers 1, 2, 2 the third entry throws, because
    /// HashSet.Add returns false for the repeat.
    /// </summary>
    private static void PruefePositionen(
        IReadOnlyList<Eingangsposition> positionen,
        int firma)
    {
        var nummern = new HashSet<int>();
        foreach (var position in positionen)
        {
            ArgumentNullException.ThrowIfNull(position);
            PruefeFirma(position.FirmaId, firma, nameof(positionen));
            if (position.PositionsNr <= 0 || !nummern.Add(position.PositionsNr))
            {
                throw new ArgumentException(
                    "Positionsnummern müssen positiv und eindeutig sein.",
                    nameof(positionen));
            }
            if (position.Menge <= 0m)
            {
                throw new ArgumentException(
                    "Eingangspositionen benötigen eine positive Menge.",
                    nameof(positionen));
            }
        }
    }

    /// <summary>
    /// Only these SQL error numbers become EingangConcurrencyException; every other number passes
    /// through as SqlException.
    /// </summary>
    private static bool IstConcurrencyFehler(int number) => number
        is 51337 or 51340 or 51343 or 51344 or 51345 or 51346
        or 51382 or 51385 or 51387 or 51392 or 51396;

    /// <summary>
    /// Uses Newtonsoft defaults; dictionary keys are written exactly as given, so the snake_case
    /// keys of the payload builders reach the procedures unchanged.
    /// </summary>
    private static string Json(object? value) => JsonConvert.SerializeObject(value);
    /// <summary>
    /// Sends null as DBNull.Value, because a parameter whose value is plain null is not sent as SQL
    /// NULL.
    /// </summary>
    private static object Db(object? value) => value ?? DbNull;


    private static string ParameterListe(
        SqlCommand cmd,
        string praefix,
        IReadOnlyList<int> ids)
    {
        var names = new string[ids.Count];
        for (var index = 0; index < ids.Count; index++)
        {
            names[index] = $"@{praefix}_{index}";
            cmd.Parameters.AddWithValue(names[index], ids[index]);
        }
        return string.Join(",", names);
    }

    // ------------------------------------ Payloads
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
    /// Create payload for an expectation; unlike the update payload it also carries
    /// eingetroffene_menge. Text fields are passed as they are, without trimming.
    /// </summary>
    private static Dictionary<string, object?> ErwartungAddPayload(
        Eingangserwartung value) => new()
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
    /// Same keys as the create payload except eingetroffene_menge, so an update never sends the
    /// arrived quantity.
    /// </summary>
    private static Dictionary<string, object?> ErwartungUpdatePayload(
        Eingangserwartung value) => new()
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
    /// Shared by creating and updating a head; the note defaults to an empty string and mb_nummer
    /// goes through LeerZuNull, matching what Normalisiere does on read.
    /// </summary>
    private static Dictionary<string, object?> EingangPayload(
        Eingangsvorgang value) => new()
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
    /// Blank or null gives null, anything else is trimmed, for example " AB 12 " becomes AB 12.
    /// </summary>
    private static string? LeerZuNull(string? wert)
        => string.IsNullOrWhiteSpace(wert) ? null : wert.Trim();

    /// <summary>
    /// One entry per position for the create procedure; enums go out as integers, and the three
    /// text fields that Normalisiere defaults are also defaulted to an empty string here.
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
        ["gewuenschte_bearbeitung_text"] =
            value.GewuenschteBearbeitungText ?? string.Empty,
        ["zustandsklasse"] = (int)value.Zustandsklasse,
        ["zustand_wie_erwartet"] = value.ZustandWieErwartet
    };

    /// <summary>
    /// A static field, so it is initialised with the type and available to every static helper
    /// above, wherever it is declared in the class.
    /// </summary>
    private static readonly object DbNull = DBNull.Value;

    /// <summary>
    /// Target type for procedures whose returned row is not used; its parameterless constructor
    /// meets the new() constraint of SchreibeEinzelAsync.
    /// </summary>
    private sealed class IdResult
    {
        public int Id { get; set; }
    }
}
