/*
 * Reads and writes company-scoped order-closure records in SQL Server, where each repair can hold
 * several generations and the current one is the row with the highest generation, then the highest
 * id. Every query filters on the company id from the injected provider, and every public call
 * opens and disposes its own connection. Release goes through a stored procedure that takes JSON
 * payloads in snake_case. Status changes are made idempotent by recording the request id and
 * payload hash in an operations table inside a serializable transaction. Single-record reads load
 * the head row, close its reader, then load time entries and materials on the same connection and
 * merge everything into a new snapshot.
 */
using System.Data;
using BribeRio.Database;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using BribeRio.SharedModels.Auftragsabschluss;

namespace BribeRio.Database.SqlRepository;

public sealed class SqlAuftragsabschlussRepository : IAuftragsabschlussRepository
{
    /// <summary>
    /// Turns PascalCase property names into snake_case keys, so ArbeitsberichtId becomes
    /// arbeitsbericht_id. Null properties are written as explicit JSON null instead of being left
    /// out.
    /// </summary>
    private static readonly JsonSerializerSettings SnakeJson = new()
    {
        ContractResolver = new DefaultContractResolver
        {
            NamingStrategy = new SnakeCaseNamingStrategy()
        },
        NullValueHandling = NullValueHandling.Include
    };
    /// <summary>
    /// Called once per public operation. The returned connection is opened and then disposed by
    /// that operation.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Read again on every query through AktiveFirma, so a change of the active company applies to
    /// the next call.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;

    public SqlAuftragsabschlussRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider)
    {
        _connectionFactory = connectionFactory
            ?? throw new ArgumentNullException(nameof(connectionFactory));

        _firmaIdProvider = firmaIdProvider
            ?? throw new ArgumentNullException(nameof(firmaIdProvider));
    }

    /// <summary>
    /// Returns one page of current-generation rows, newest release first, with optional status,
    /// date and text filters.
    /// </summary>
    public async Task<IReadOnlyList<AuftragsabschlussListeEintrag>> GetListeAsync(
        AuftragsabschlussFilter filter, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        filter.Validieren();
        var firma = AktiveFirma();
        await using var c = _connectionFactory();
        await c.OpenAsync(ct);
        await using var cmd = c.CreateCommand();
        // ROW_NUMBER ranks each repair's rows by generation and then id, both descending, and rn=1
        // keeps only the top one. For example, generations 1, 2, 2 with ids 5, 7, 9 keep id 9. A
        // NULL parameter turns its filter off, and an empty search string turns off the substring
        // search over all six text columns. Sorting by release time and then id gives OFFSET/FETCH
        // a stable order across pages.
        cmd.CommandText = @"WITH aktuell AS
(
    SELECT a.*,
           ROW_NUMBER() OVER
           (
               PARTITION BY a.firma_id,a.reparatur_id
               ORDER BY a.generation DESC,a.id DESC
           ) AS rn
    FROM dbo.auftragsabschluesse a
    WHERE a.firma_id = @firma_id
)
SELECT id,firma_id,reparatur_id,generation,status,
       abrechnungsstatus,versandstatus,auftragsnummer,auftragsart,kunde_name,
       objekt_name,mangelbericht_nummer,laufkarten_nummer,
       freigegeben_am_utc,arbeitsminuten,arbeitskosten,
       materialkosten,materialkosten_vollstaendig
FROM aktuell
WHERE rn=1
  AND (@status IS NULL OR status=@status)
  AND (@abrechnung IS NULL OR abrechnungsstatus=@abrechnung)
  AND (@versand IS NULL OR versandstatus=@versand)
  AND (@von IS NULL OR freigegeben_am_utc>=@von)
  AND (@bis IS NULL OR freigegeben_am_utc<=@bis)
  AND
  (
      @suche=N'' OR auftragsnummer LIKE N'%'+@suche+N'%'
      OR auftragsart LIKE N'%'+@suche+N'%'
      OR kunde_name LIKE N'%'+@suche+N'%'
      OR objekt_name LIKE N'%'+@suche+N'%'
      OR mangelbericht_nummer LIKE N'%'+@suche+N'%'
      OR laufkarten_nummer LIKE N'%'+@suche+N'%'
  )
ORDER BY freigegeben_am_utc DESC,id DESC
OFFSET @offset ROWS FETCH NEXT @limit ROWS ONLY;";
        Add(cmd, "@firma_id", firma);
        // Enums are sent as their int value. A missing filter becomes DBNull through AddNullable,
        // which makes the "@status IS NULL" branch true.
        AddNullable(cmd, "@status", filter.Status.HasValue ? (int)filter.Status.Value : null);
        AddNullable(cmd, "@abrechnung", filter.Abrechnungsstatus.HasValue ? (int)filter.Abrechnungsstatus.Value : null);
        AddNullable(cmd, "@versand", filter.Versandstatus.HasValue ? (int)filter.Versandstatus.Value : null);
        AddNullable(cmd, "@von", filter.VonUtc);
        AddNullable(cmd, "@bis", filter.BisUtc);
        // A null search text becomes "" so that it matches the N'' check in the SQL. Surrounding
        // whitespace is trimmed, so "  " also disables the search.
        Add(cmd, "@suche", filter.Suchtext?.Trim() ?? "");
        Add(cmd, "@offset", filter.Offset);
        Add(cmd, "@limit", filter.Limit);
        var result = new List<AuftragsabschlussListeEintrag>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) result.Add(MapListe(r));
        return result;
    }

    /// <summary>
    /// Returns the newest generation for one repair of the active company, or null if it has none.
    /// The TOP (1) ordering matches the rn=1 ranking used in the list queries.
    /// </summary>
    public async Task<AuftragsabschlussSnapshot?> GetAktuellAsync(
        int reparaturId, CancellationToken ct = default)
    {
        if (reparaturId <= 0) throw new ArgumentOutOfRangeException(nameof(reparaturId));
        var firma = AktiveFirma();
        await using var c = _connectionFactory();
        await c.OpenAsync(ct);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT TOP (1) *
FROM dbo.auftragsabschluesse
WHERE firma_id = @firma_id AND reparatur_id=@reparatur_id
ORDER BY generation DESC,id DESC;";
        Add(cmd, "@firma_id", firma);
        Add(cmd, "@reparatur_id", reparaturId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        var kopf = MapSnapshot(r);
        // The head reader must be closed before LoadChildrenAsync runs new commands on the same
        // connection. Otherwise SqlClient rejects the command because a reader is still open.
        await r.CloseAsync();
        return await LoadChildrenAsync(c, kopf, ct);
    }

    /// <summary>
    /// Validates the request, calls the release stored procedure with the head, time entries and
    /// materials as JSON, and then returns the stored record in full.
    /// </summary>
    public async Task<AuftragsabschlussSnapshot> FreigebenAsync(
        AuftragsabschlussFreigabe freigabe, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(freigabe);
        PruefeHash(freigabe.PayloadHash, nameof(freigabe.PayloadHash));
        PruefeHash(freigabe.QuellenHash, nameof(freigabe.QuellenHash));
        // An empty GUID is rejected because the request id is passed to the procedure as
        // @request_id.
        if (freigabe.RequestId == Guid.Empty) throw new ArgumentException("Request-ID fehlt.", nameof(freigabe));
        if (freigabe.ReparaturId <= 0) throw new ArgumentOutOfRangeException(nameof(freigabe.ReparaturId));
        var firma = AktiveFirma();
        var s = freigabe.Snapshot;
        await using var c = _connectionFactory();
        await c.OpenAsync(ct);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "dbo.sp_AuftragsabschlussFreigeben";
        cmd.CommandType = CommandType.StoredProcedure;
        Add(cmd, "@firma_id", firma);
        Add(cmd, "@request_id", freigabe.RequestId);
        Add(cmd, "@payload_hash", freigabe.PayloadHash);
        Add(cmd, "@reparatur_id", freigabe.ReparaturId);
        Add(cmd, "@quellen_hash", freigabe.QuellenHash);
        // The head object is anonymous, so its property names become the JSON keys through
        // SnakeJson. The Mangelbericht snapshot string is parsed so that it is embedded as a
        // nested JSON value rather than a quoted string. A blank or whitespace value becomes an
        // empty object {}.
        Add(cmd, "@kopf_json", JsonConvert.SerializeObject(new {
            Abrechnungsstatus = (int)s.Abrechnungsstatus, Versandstatus = (int)s.Versandstatus, s.Auftragsnummer,
            s.Auftragsart, s.KundeName, s.ObjektName, s.ArbeitsberichtId,
            s.MangelberichtNummer,
            MangelberichtSnapshot = JsonConvert.DeserializeObject(
                string.IsNullOrWhiteSpace(s.MangelberichtSnapshotJson) ? "{}" : s.MangelberichtSnapshotJson),
            s.LaufkarteId, s.LaufkartenNummer,
            s.DurchgefuehrteArbeiten, s.FreigegebenVonName,
            s.Arbeitsminuten, s.Arbeitskosten,
            s.Materialkosten, s.MaterialkostenVollstaendig
        }, SnakeJson));
        Add(cmd, "@arbeitszeiten_json", JsonConvert.SerializeObject(s.Arbeitszeiten, SnakeJson));
        Add(cmd, "@materialien_json", JsonConvert.SerializeObject(s.Materialien, SnakeJson));
        AddNullable(cmd, "@erstellt_von_mitarbeiter_id", freigabe.MitarbeiterId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // The procedure must return at least one row with an id column. If it returns no rows,
        // this throws and nothing is read back.
        if (!await r.ReadAsync(ct)) throw new InvalidOperationException("Die Abschlussfreigabe lieferte kein Ergebnis.");
        var id = r.GetInt32(r.GetOrdinal("id"));
        // Reloads the record through a new connection, so the reader that is still open on this
        // connection does not get in the way.
        return await GetByIdRequiredAsync(id, ct);
    }

    /// <summary>
    /// Changes the billing status column. The value 20 is stored as operation_typ in the operations
    /// log.
    /// </summary>
    public Task<AuftragsabschlussSnapshot> SetzeAbrechnungsstatusAsync(
        AuftragsabschlussStatusaenderung aenderung, CancellationToken ct = default)
        => UpdateStatusAsync(aenderung, "abrechnungsstatus", 20, ct);

    /// <summary>
    /// Changes the dispatch status column, logged with operation_typ 30.
    /// </summary>
    public Task<AuftragsabschlussSnapshot> SetzeVersandstatusAsync(
        AuftragsabschlussStatusaenderung aenderung, CancellationToken ct = default)
        => UpdateStatusAsync(aenderung, "versandstatus", 30, ct);

    /// <summary>
    /// Changes the main status column, logged with operation_typ 40.
    /// </summary>
    public Task<AuftragsabschlussSnapshot> SetzeAbschlussstatusAsync(
        AuftragsabschlussStatusaenderung aenderung, CancellationToken ct = default)
        => UpdateStatusAsync(aenderung, "status", 40, ct);

    /// <summary>
    /// Returns one evaluation row per repair, in ascending release order. Rows with status below 30
    /// are dropped before ranking. So if a repair's newest generation has status 20 and an older
    /// one has 30, the older generation is the row returned.
    /// </summary>
    public async Task<IReadOnlyList<AuftragsabschlussAuswertungZeile>> GetAuswertungAsync(
        AuftragsabschlussAuswertungFilter filter, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        var firma = AktiveFirma();
        await using var c = _connectionFactory();
        await c.OpenAsync(ct);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = @"WITH aktuell AS
(
    SELECT a.*,
           ROW_NUMBER() OVER
           (
               PARTITION BY a.firma_id,a.reparatur_id
               ORDER BY a.generation DESC,a.id DESC
           ) AS rn
    FROM dbo.auftragsabschluesse a
    WHERE a.firma_id = @firma_id AND a.status>=30
)
SELECT id,firma_id,reparatur_id,generation,auftragsart,objekt_name,
       freigegeben_am_utc,arbeitsminuten,arbeitskosten,
       materialkosten,materialkosten_vollstaendig
FROM aktuell
WHERE rn=1
  AND (@von IS NULL OR freigegeben_am_utc>=@von)
  AND (@bis IS NULL OR freigegeben_am_utc<=@bis)
ORDER BY freigegeben_am_utc,id;";
        Add(cmd, "@firma_id", firma);
        AddNullable(cmd, "@von", filter.VonUtc);
        AddNullable(cmd, "@bis", filter.BisUtc);
        var result = new List<AuftragsabschlussAuswertungZeile>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Column 9 (material costs) is the only nullable column here and comes back as null
        // instead of throwing.
        while (await r.ReadAsync(ct))
            result.Add(new AuftragsabschlussAuswertungZeile {
                AuftragsabschlussId = r.GetInt32(0), FirmaId = r.GetInt32(1),
                ReparaturId = r.GetInt32(2), Generation = r.GetInt32(3),
                Auftragsart = r.GetString(4), ObjektName = r.GetString(5),
                FreigegebenAmUtc = r.GetDateTime(6), Arbeitsminuten = r.GetInt32(7),
                Arbeitskosten = r.GetDecimal(8),
                Materialkosten = r.IsDBNull(9) ? null : r.GetDecimal(9),
                MaterialkostenVollstaendig = r.GetBoolean(10)
            });
        return result;
    }

    /// <summary>
    /// Returns one row per time entry of each repair's current qualifying generation (status 30 or
    /// higher). The INNER JOIN drops closures that have no time entries. An optional employee
    /// filter applies to the time entries.
    /// </summary>
    public async Task<IReadOnlyList<AuftragsabschlussArbeitszeitAuswertungZeile>> GetArbeitszeitAuswertungAsync(
        AuftragsabschlussAuswertungFilter filter, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        var firma = AktiveFirma();
        await using var c = _connectionFactory();
        await c.OpenAsync(ct);
        await using var cmd = c.CreateCommand();
        // The join also matches firma_id on the time-entry table, so entries are only paired with
        // closures of the same company.
        cmd.CommandText = @"WITH aktuell AS
(
    SELECT a.*,
           ROW_NUMBER() OVER
           (
               PARTITION BY a.firma_id,a.reparatur_id
               ORDER BY a.generation DESC,a.id DESC
           ) AS rn
    FROM dbo.auftragsabschluesse a
    WHERE a.firma_id=@firma_id AND a.status>=30
)
SELECT a.id,a.firma_id,a.reparatur_id,a.generation,a.auftragsart,a.objekt_name,
       a.freigegeben_am_utc,z.mitarbeiter_id,z.mitarbeiter_name,
       z.taetigkeit,z.dauer_minuten,z.arbeitskosten
FROM aktuell a
INNER JOIN dbo.auftragsabschluss_arbeitszeiten z
  ON z.firma_id=a.firma_id AND z.auftragsabschluss_id=a.id
WHERE a.rn=1
  AND (@von IS NULL OR a.freigegeben_am_utc>=@von)
  AND (@bis IS NULL OR a.freigegeben_am_utc<=@bis)
  AND (@mitarbeiter IS NULL OR z.mitarbeiter_id=@mitarbeiter)
ORDER BY a.freigegeben_am_utc,a.id,z.id;";
        Add(cmd, "@firma_id", firma);
        AddNullable(cmd, "@von", filter.VonUtc);
        AddNullable(cmd, "@bis", filter.BisUtc);
        AddNullable(cmd, "@mitarbeiter", filter.MitarbeiterId);
        var result = new List<AuftragsabschlussArbeitszeitAuswertungZeile>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            result.Add(new AuftragsabschlussArbeitszeitAuswertungZeile {
                AuftragsabschlussId = r.GetInt32(0), FirmaId = r.GetInt32(1),
                ReparaturId = r.GetInt32(2), Generation = r.GetInt32(3),
                Auftragsart = r.GetString(4), ObjektName = r.GetString(5),
                FreigegebenAmUtc = r.GetDateTime(6),
                MitarbeiterId = r.IsDBNull(7) ? null : r.GetInt32(7),
                MitarbeiterName = r.GetString(8), Taetigkeit = r.GetString(9),
                DauerMinuten = r.GetInt32(10), Arbeitskosten = r.GetDecimal(11)
            });
        return result;
    }

    /// <summary>
    /// Sets one status column and logs the request in a single serializable transaction. A repeated
    /// request id with the same hash returns the record without updating it again.
    /// </summary>
    private async Task<AuftragsabschlussSnapshot> UpdateStatusAsync(
        AuftragsabschlussStatusaenderung aenderung, string column, int operationTyp, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(aenderung);
        // The column name is inserted into the UPDATE text by string interpolation, so only these
        // three fixed names are accepted.
        if (column is not ("status" or "abrechnungsstatus" or "versandstatus"))
            throw new ArgumentOutOfRangeException(nameof(column));
        if (aenderung.RequestId == Guid.Empty || aenderung.AuftragsabschlussId <= 0)
            throw new ArgumentException("Statusanforderung ist unvollständig.", nameof(aenderung));
        // The hash is compared ordinally further down, so an uppercase and a lowercase version of
        // the same hash count as different payloads.
        PruefeHash(aenderung.PayloadHash, nameof(aenderung.PayloadHash));
        var firma = AktiveFirma();
        await using var c = _connectionFactory();
        await c.OpenAsync(ct);
        // The cast is needed because SqlCommand.Transaction takes a SqlTransaction, while
        // BeginTransactionAsync returns the base DbTransaction type.
        await using var transaction = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            await using var check = c.CreateCommand();
            check.Transaction = transaction;
            // UPDLOCK with HOLDLOCK keeps a lock on the request-id key, even when no row exists
            // yet. A second caller with the same request id waits until this transaction ends
            // instead of also finding no row and inserting a duplicate.
            check.CommandText = @"SELECT payload_hash,auftragsabschluss_id
FROM dbo.auftragsabschluss_operationen WITH (UPDLOCK,HOLDLOCK)
WHERE firma_id=@firma_id AND request_id=@request_id;";
            Add(check, "@firma_id", firma);
            Add(check, "@request_id", aenderung.RequestId);
            await using var existing = await check.ExecuteReaderAsync(ct);
            if (await existing.ReadAsync(ct))
            {
                var existingHash = existing.GetString(0);
                var existingId = existing.GetInt32(1);
                // The reader is closed before commit and before reloading, because the connection
                // allows only one open reader.
                await existing.CloseAsync();
                if (!string.Equals(existingHash, aenderung.PayloadHash, StringComparison.Ordinal))
                    throw new InvalidOperationException("Request-ID wurde bereits mit anderem Inhalt verwendet.");
                // On a replay, the record returned is its current state, which a later change may
                // have altered since the original request.
                await transaction.CommitAsync(ct);
                return await GetByIdRequiredAsync(existingId, ct);
            }
            await existing.CloseAsync();
            await using var update = c.CreateCommand();
            update.Transaction = transaction;
            // If the UPDATE touches no row (wrong id or another company), THROW 51374 raises an
            // error. The catch block then rolls back, so no operation row is written. The same
            // @status value is written to both the target column and status_wert.
            update.CommandText = @$"UPDATE dbo.auftragsabschluesse
SET {column}=@status,geaendert_am_utc=SYSUTCDATETIME()
WHERE firma_id = @firma_id AND id=@id;
IF @@ROWCOUNT<>1
    THROW 51374,'Auftragsabschluss fehlt oder gehört zu einer anderen Firma.',1;
INSERT dbo.auftragsabschluss_operationen
    (firma_id,request_id,payload_hash,operation_typ,auftragsabschluss_id,
     mitarbeiter_id,bearbeiter_name,status_wert)
VALUES
    (@firma_id,@request_id,@payload_hash,@operation_typ,@id,
     @mitarbeiter_id,@bearbeiter_name,@status);";
            Add(update, "@status", aenderung.StatusWert);
            Add(update, "@firma_id", firma);
            Add(update, "@id", aenderung.AuftragsabschlussId);
            Add(update, "@request_id", aenderung.RequestId);
            Add(update, "@payload_hash", aenderung.PayloadHash);
            Add(update, "@operation_typ", operationTyp);
            AddNullable(update, "@mitarbeiter_id", aenderung.MitarbeiterId);
            // A null editor name is stored as an empty string.
            Add(update, "@bearbeiter_name", aenderung.BearbeiterName?.Trim() ?? "");
            await update.ExecuteNonQueryAsync(ct);
            await transaction.CommitAsync(ct);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when ct is already cancelled.
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
        // Runs after commit on a new connection, so the result shows the committed row.
        return await GetByIdRequiredAsync(aenderung.AuftragsabschlussId, ct);
    }

    /// <summary>
    /// Loads a record by id within the active company together with its child rows. It throws
    /// instead of returning null when the record is missing.
    /// </summary>
    private async Task<AuftragsabschlussSnapshot> GetByIdRequiredAsync(int id, CancellationToken ct)
    {
        var firma = AktiveFirma();
        await using var c = _connectionFactory();
        await c.OpenAsync(ct);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT * FROM dbo.auftragsabschluesse
WHERE firma_id = @firma_id AND id=@id;";
        Add(cmd, "@firma_id", firma);
        Add(cmd, "@id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) throw new InvalidOperationException("Der Auftragsabschluss wurde nicht gefunden.");
        var snapshot = MapSnapshot(r);
        await r.CloseAsync();
        return await LoadChildrenAsync(c, snapshot, ct);
    }

    /// <summary>
    /// Runs two queries one after the other on the caller's open connection. Each command and its
    /// reader sit in their own using block, so the first reader is disposed before the second
    /// command runs. It filters by the head's own company id rather than the provider.
    /// </summary>
    private static async Task<AuftragsabschlussSnapshot> LoadChildrenAsync(
        SqlConnection connection,
        AuftragsabschlussSnapshot kopf,
        CancellationToken ct)
    {
        var zeiten = new List<AuftragsabschlussArbeitszeitSnapshot>();
        await using (var cmd = connection.CreateCommand())
        {
            // Ordered by start time and then id. In SQL Server, entries with a NULL start_utc sort
            // first.
            cmd.CommandText = @"SELECT id,quell_arbeitszeit_id,quelltyp,mitarbeiter_id,mitarbeiter_name,
       taetigkeit,start_utc,ende_utc,dauer_minuten,dauer_stunden,
       abrechenbar,kostensatz_stunde,verrechnungssatz_stunde,
       arbeitskosten
FROM dbo.auftragsabschluss_arbeitszeiten
WHERE firma_id=@firma_id AND auftragsabschluss_id=@id
ORDER BY start_utc,id;";
            Add(cmd, "@firma_id", kopf.FirmaId);
            Add(cmd, "@id", kopf.Id);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                zeiten.Add(new AuftragsabschlussArbeitszeitSnapshot {
                    Id = r.GetInt32(0),
                    QuellArbeitszeitId = r.GetInt32(1),
                    Quelltyp = r.GetString(2),
                    MitarbeiterId = r.IsDBNull(3) ? null : r.GetInt32(3),
                    MitarbeiterName = r.GetString(4),
                    Taetigkeit = r.GetString(5),
                    StartUtc = r.IsDBNull(6) ? null : r.GetDateTime(6),
                    EndeUtc = r.IsDBNull(7) ? null : r.GetDateTime(7),
                    DauerMinuten = r.GetInt32(8),
                    DauerStunden = r.GetDecimal(9),
                    Abrechenbar = r.GetBoolean(10),
                    KostensatzStunde = r.GetDecimal(11),
                    VerrechnungssatzStunde = r.GetDecimal(12),
                    Arbeitskosten = r.GetDecimal(13)
                });
        }
        var materialien = new List<AuftragsabschlussMaterialSnapshot>();
        await using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = @"SELECT id,quell_material_id,produkt_id,artikelnummer,
       bezeichnung,menge,einheit,abrechenbar,ek_preis,vk_preis
FROM dbo.auftragsabschluss_materialien
WHERE firma_id=@firma_id AND auftragsabschluss_id=@id
ORDER BY id;";
            Add(cmd, "@firma_id", kopf.FirmaId);
            Add(cmd, "@id", kopf.Id);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                materialien.Add(new AuftragsabschlussMaterialSnapshot {
                    Id = r.GetInt32(0), QuellMaterialId = r.GetInt32(1),
                    ProduktId = r.IsDBNull(2) ? null : r.GetInt32(2),
                    Artikelnummer = r.GetString(3), Bezeichnung = r.GetString(4),
                    Menge = r.GetDecimal(5), Einheit = r.GetString(6),
                    Abrechenbar = r.GetBoolean(7), EkPreis = r.IsDBNull(8) ? null : r.GetDecimal(8),
                    VkPreis = r.GetDecimal(9)
                });
        }
        // Kopiere creates a new snapshot instance from the head plus both lists.
        return Kopiere(kopf, zeiten, materialien);
    }

    /// <summary>
    /// Reads by column name through the helpers below, so it works with SELECT * no matter the
    /// column order. NULL text columns become "".
    /// </summary>
    private static AuftragsabschlussSnapshot MapSnapshot(SqlDataReader reader) => new()
    {
        Id = Int(reader, "id"), FirmaId = Int(reader, "firma_id"),
        ReparaturId = Int(reader, "reparatur_id"), Generation = Int(reader, "generation"),
        Status = (AuftragsabschlussStatus)Int(reader, "status"),
        Abrechnungsstatus = (AuftragsabschlussAbrechnungsstatus)Int(reader, "abrechnungsstatus"),
        Versandstatus = (AuftragsabschlussVersandstatus)Int(reader, "versandstatus"),
        Auftragsnummer = Text(reader, "auftragsnummer"), Auftragsart = Text(reader, "auftragsart"),
        KundeName = Text(reader, "kunde_name"), ObjektName = Text(reader, "objekt_name"),
        ArbeitsberichtId = NullableInt(reader, "arbeitsbericht_id"),
        MangelberichtNummer = Text(reader, "mangelbericht_nummer"),
        MangelberichtSnapshotJson = Text(reader, "mangelbericht_snapshot_json"),
        LaufkarteId = NullableInt(reader, "laufkarte_id"),
        LaufkartenNummer = Text(reader, "laufkarten_nummer"),
        DurchgefuehrteArbeiten = Text(reader, "durchgefuehrte_arbeiten"),
        FreigegebenAmUtc = Date(reader, "freigegeben_am_utc"),
        FreigegebenVonMitarbeiterId = NullableInt(reader, "freigegeben_von_mitarbeiter_id"),
        FreigegebenVonName = Text(reader, "freigegeben_von_name"),
        QuellenHash = Text(reader, "quellen_hash"), Arbeitsminuten = Int(reader, "arbeitsminuten"),
        Arbeitskosten = Decimal(reader, "arbeitskosten"),
        Materialkosten = NullableDecimal(reader, "materialkosten"),
        MaterialkostenVollstaendig = Bool(reader, "materialkosten_vollstaendig")
    };

    private static AuftragsabschlussListeEintrag MapListe(SqlDataReader reader) => new()
    {
        Id = reader.GetInt32(0), FirmaId = reader.GetInt32(1), ReparaturId = reader.GetInt32(2),
        Generation = reader.GetInt32(3), Status = (AuftragsabschlussStatus)reader.GetInt32(4),
        Abrechnungsstatus = (AuftragsabschlussAbrechnungsstatus)reader.GetInt32(5),
        Versandstatus = (AuftragsabschlussVersandstatus)reader.GetInt32(6),
        Auftragsnummer = reader.GetString(7), Auftragsart = reader.GetString(8),
        KundeName = reader.GetString(9), ObjektName = reader.GetString(10),
        MangelberichtNummer = reader.GetString(11), LaufkartenNummer = reader.GetString(12),
        FreigegebenAmUtc = reader.GetDateTime(13), Arbeitsminuten = reader.GetInt32(14),
        Arbeitskosten = reader.GetDecimal(15),
        Materialkosten = reader.IsDBNull(16) ? null : reader.GetDecimal(16),
        MaterialkostenVollstaendig = reader.GetBoolean(17)
    };

    /// <summary>
    /// Copies every head field one by one. A property added to the snapshot type is lost on every
    /// read unless it is also copied here.
    /// </summary>
    private static AuftragsabschlussSnapshot Kopiere(AuftragsabschlussSnapshot x,
        IReadOnlyList<AuftragsabschlussArbeitszeitSnapshot> zeiten,
        IReadOnlyList<AuftragsabschlussMaterialSnapshot> materialien) => new()
    {
        Id = x.Id, FirmaId = x.FirmaId, ReparaturId = x.ReparaturId,
        Generation = x.Generation, Status = x.Status,
        Abrechnungsstatus = x.Abrechnungsstatus, Versandstatus = x.Versandstatus,
        Auftragsnummer = x.Auftragsnummer, Auftragsart = x.Auftragsart,
        KundeName = x.KundeName, ObjektName = x.ObjektName,
        ArbeitsberichtId = x.ArbeitsberichtId,
        MangelberichtNummer = x.MangelberichtNummer,
        MangelberichtSnapshotJson = x.MangelberichtSnapshotJson,
        LaufkarteId = x.LaufkarteId, LaufkartenNummer = x.LaufkartenNummer,
        DurchgefuehrteArbeiten = x.DurchgefuehrteArbeiten,
        FreigegebenAmUtc = x.FreigegebenAmUtc,
        FreigegebenVonMitarbeiterId = x.FreigegebenVonMitarbeiterId,
        FreigegebenVonName = x.FreigegebenVonName,
        QuellenHash = x.QuellenHash, Arbeitsminuten = x.Arbeitsminuten,
        Arbeitskosten = x.Arbeitskosten, Materialkosten = x.Materialkosten,
        MaterialkostenVollstaendig = x.MaterialkostenVollstaendig,
        Arbeitszeiten = zeiten, Materialien = materialien
    };
    /// <summary>
    /// The provider must return a positive id. Zero or a negative value means no company is
    /// selected and throws before any connection opens.
    /// </summary>
    private int AktiveFirma() { var id=_firmaIdProvider(); if(id<=0) throw new InvalidOperationException("Es ist keine aktive Firma ausgewählt."); return id; }
    /// <summary>
    /// Accepts exactly 64 characters of 0-9, a-f or A-F. For example, a 63-character string or one
    /// containing 'g' is rejected.
    /// </summary>
    private static void PruefeHash(string value, string name)
    { if(value.Length!=64 || value.Any(c=>!Uri.IsHexDigit(c))) throw new ArgumentException("Ein SHA-256-Hash mit 64 Hexzeichen ist erforderlich.",name); }
    /// <summary>
    /// AddWithValue infers the SQL type from the CLR value, so strings are sent as nvarchar and
    /// Guids as uniqueidentifier.
    /// </summary>
    private static void Add(SqlCommand command, string name, object value) => command.Parameters.AddWithValue(name, value);
    /// <summary>
    /// Null becomes DBNull.Value, which is what makes the "IS NULL" filter branches in the queries
    /// true.
    /// </summary>
    private static void AddNullable(SqlCommand command, string name, object? value) => command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    private static int Int(SqlDataReader r,string name)=>r.GetInt32(r.GetOrdinal(name));
    private static int? NullableInt(SqlDataReader r,string name){var o=r.GetOrdinal(name); return r.IsDBNull(o)?null:r.GetInt32(o);}
    private static string Text(SqlDataReader r,string name){var o=r.GetOrdinal(name); return r.IsDBNull(o)?"":r.GetString(o);}  
    private static DateTime Date(SqlDataReader r,string name)=>r.GetDateTime(r.GetOrdinal(name));
    private static decimal Decimal(SqlDataReader r,string name)=>r.GetDecimal(r.GetOrdinal(name));
    private static decimal? NullableDecimal(SqlDataReader r,string name){var o=r.GetOrdinal(name); return r.IsDBNull(o)?null:r.GetDecimal(o);}
    private static bool Bool(SqlDataReader r,string name)=>r.GetBoolean(r.GetOrdinal(name));
}
