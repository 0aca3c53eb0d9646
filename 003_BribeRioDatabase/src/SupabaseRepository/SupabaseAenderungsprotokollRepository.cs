/*
 * Reads company-scoped change histories from several Supabase tables and writes entries to the
 * online activity log. Every history read goes through LiesAsync, which checks the session,
 * filters by the signed-in company and a half-open time window, sorts newest first, caps the row
 * count, and converts the time fields to UTC with a callback for each type. Reading or writing
 * activities first probes a server function. If that function is missing, the call throws
 * AenderungsquelleFehltException. Read errors that IstMigrationFehlt recognises are rethrown as
 * the same exception, carrying the source name.
 */
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Eingang;
using BribeRio.SharedModels.Reklamationen;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Models;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Die Änderungschronik über Supabase. Jede Chronik lebt in ihrer eigenen Tabelle; dieses
/// Repository liest sie je Firma und Zeitraum und schreibt die Online-Aktivität.
/// </summary>
public sealed class SupabaseAenderungsprotokollRepository : IAenderungsprotokollRepository
{
    /// <summary>
    /// Höchstgrenze je Abfrage: die Chronik wächst mit jedem Betrieb und lässt sich nicht in einem
    /// Zug vollständig holen. Wer mehr braucht, schränkt den Zeitraum ein.
    /// </summary>
    public const int HoechstensJeAbfrage = 5000;

    /// <summary>Die Funktion, mit der die Anwendung erkennt, ob die Online-Aktivität geführt wird.</summary>
    private const string FunktionBereit = "aktivitaetsprotokoll_bereit";

    /// <summary>
    /// Shared connection holding the client, the session and the signed-in company. Each operation
    /// validates the session on it before issuing a query.
    /// </summary>
    private readonly DatabaseSupabase _db;

    public SupabaseAenderungsprotokollRepository(DatabaseSupabase db)
    {
        // Rejects a null connection here, so no later call has to check _db again.
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Ob ein Fehler daher rührt, dass eine Tabelle oder Funktion noch fehlt (Migration nicht
    /// eingespielt) — nicht daher, dass die Abfrage selbst fehlschlug.
    /// </summary>
    internal static bool IstMigrationFehlt(Exception ex)
        => SupabaseLagerFotoRepository.IstFehlendesObjekt(
            BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagnenNichtVerfuegbarException.Fehlertext(ex));

    /// <summary>
    /// Returns true when the RPC call succeeds. Returns false only for errors that
    /// IstMigrationFehlt classifies as a missing object. Any other exception propagates. The result
    /// is not cached, so each read or write of activities costs an extra round trip.
    /// </summary>
    public async Task<bool> AktivitaetsprotokollBereitAsync(CancellationToken ct = default)
    {
        try
        {
            await _db.EnsureSessionValidAsync(ct: ct);
            await _db.Client.Rpc(FunktionBereit, null);
            return true;
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            // A missing function means the log is not set up yet, not that the call failed.
            return false;
        }
    }

    /// <summary>
    /// Normalises one activity and inserts it as a single row into activity_logs for the signed-in
    /// company.
    /// </summary>
    public async Task SchreibeAktivitaetAsync(ActivityLog eintrag, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(eintrag);
        await _db.EnsureSessionValidAsync(ct: ct);
        // The company always comes from the session. The FirmaId carried by the entry is never
        // written.
        var firmaId = _db.GetFirmaIdOrThrow();
        // A FirmaId of 0 counts as unset and is accepted. For example, an entry with FirmaId 0
        // while signed in as company 3 is stored under 3, but an entry with FirmaId 7 throws.
        if (eintrag.FirmaId != 0 && eintrag.FirmaId != firmaId)
            throw new InvalidOperationException(
                $"Aktivität der Firma {eintrag.FirmaId} gehört nicht zur angemeldeten Firma {firmaId}.");

        // The readiness probe runs after the company check, so an entry for the wrong company
        // throws before any RPC is made.
        if (!await AktivitaetsprotokollBereitAsync(ct))
            throw new AenderungsquelleFehltException("activity_logs", null);

        // Text fields are cut to the column limits by Kurz, so a 250-character Username is stored
        // as its first 200 characters. Details is not cut, only null becomes empty. Blank
        // ClientType, Severity, Icon and Color get fixed defaults. UserId falls back to the
        // entry's value only when no current company membership is present.
        var zeile = new AktivitaetZeile
        {
            // Eine Aktivität ohne Kennung bekommt hier eine neue.
            Id = eintrag.Id == Guid.Empty ? Guid.NewGuid() : eintrag.Id,
            // Ohne Zeitpunkt gilt jetzt; gespeichert wird immer UTC.
            Zeitpunkt = AlsUtc(
                eintrag.Timestamp == default ? DateTime.UtcNow : eintrag.Timestamp),
            FirmaId = firmaId,
            MitarbeiterId = eintrag.MitarbeiterId,
            // Das Konto am Kennwort ist die einzige vertrauenswürdige Kennung — das mitgebrachte
            // Feld wird nicht übernommen.
            UserId = _db.CurrentBenutzerFirma?.User_Id ?? eintrag.UserId,
            Username = Kurz(eintrag.Username, 200),
            Module = Kurz(eintrag.Module, 100),
            Action = Kurz(eintrag.Action, 100),
            EntityType = Kurz(eintrag.EntityType, 100),
            EntityId = Kurz(eintrag.EntityId, 100),
            EntityDisplayName = Kurz(eintrag.EntityDisplayName, 500),
            Details = eintrag.Details ?? "",
            ChangeSummary = Kurz(eintrag.ChangeSummary, 1000),
            IpAddress = Kurz(eintrag.IpAddress, 50),
            ClientType = Kurz(string.IsNullOrWhiteSpace(eintrag.ClientType) ? "Desktop" : eintrag.ClientType, 50),
            AppVersion = Kurz(eintrag.AppVersion, 50),
            Severity = Kurz(string.IsNullOrWhiteSpace(eintrag.Severity) ? "Info" : eintrag.Severity, 50),
            Icon = Kurz(string.IsNullOrWhiteSpace(eintrag.Icon) ? "Information" : eintrag.Icon, 50),
            Color = Kurz(string.IsNullOrWhiteSpace(eintrag.Color) ? "#64748B" : eintrag.Color, 50),
        };

        // Ohne Rückgabe: die Kennung steht schon fest.
        await _db.Client.From<AktivitaetZeile>()
            .Insert(zeile, new QueryOptions { Returning = QueryOptions.ReturnType.Minimal }, ct);
    }

    // ---------------------------------------------------------------------
    // Die Chroniken — gelesen gefiltert nach Firma und Zeitraum, neueste zuerst, begrenzt auf
    // dieselbe Obergrenze.
    // ---------------------------------------------------------------------

    public async Task<IReadOnlyList<ActivityLog>> LiesAktivitaetenAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default)
    {
        // A missing function throws here with no inner exception. LiesAsync, by contrast, wraps
        // the original error.
        if (!await AktivitaetsprotokollBereitAsync(ct))
            throw new AenderungsquelleFehltException("activity_logs", null);

        // The callback does nothing because the Zeitpunkt column already has a UTC converter, and
        // the mapping below runs AlsUtc again.
        var gelesen = await LiesAsync<AktivitaetZeile>("activity_logs", "firma_id", "timestamp", vonUtc, bisUtc,
            hoechstens, _ => { }, ct);

        // Null text columns become empty strings, so callers never see null text on an
        // ActivityLog.
        return gelesen.Select(z => new ActivityLog
        {
            Id = z.Id,
            Timestamp = AlsUtc(z.Zeitpunkt),
            FirmaId = z.FirmaId,
            MitarbeiterId = z.MitarbeiterId,
            UserId = z.UserId,
            Username = z.Username ?? "",
            Module = z.Module ?? "",
            Action = z.Action ?? "",
            EntityType = z.EntityType ?? "",
            EntityId = z.EntityId ?? "",
            EntityDisplayName = z.EntityDisplayName ?? "",
            Details = z.Details ?? "",
            ChangeSummary = z.ChangeSummary ?? "",
            IpAddress = z.IpAddress ?? "",
            ClientType = z.ClientType ?? "",
            AppVersion = z.AppVersion ?? "",
            Severity = z.Severity ?? "",
            Icon = z.Icon ?? "",
            Color = z.Color ?? "",
        }).ToList();
    }

    /// <summary>
    /// Each of the following readers supplies only its table name, its company column, its time
    /// column, and a callback that turns that type's time field into UTC.
    /// </summary>
    public Task<IReadOnlyList<LoggerModel>> LiesLoggerAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default)
        => LiesAsync<LoggerModel>("Logger", "firma_id", "created_at", vonUtc, bisUtc, hoechstens,
            m => m.Datum = AusWanduhr(m.Datum), ct);

    /// <summary>
    /// The callback leaves a default ErstelltAmUtc unchanged instead of converting it.
    /// </summary>
    public Task<IReadOnlyList<BelegHistorie>> LiesBelegchronikAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default)
        => LiesAsync<BelegHistorie>("beleg_historie", "firma_id", "erstellt_am_utc", vonUtc, bisUtc, hoechstens,
            m => m.ErstelltAmUtc = AusWanduhr(m.ErstelltAmUtc), ct);

    /// <summary>
    /// Stock movements are filtered and sorted on the datum column.
    /// </summary>
    public Task<IReadOnlyList<Lagerbewegung>> LiesLagerbewegungenAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default)
        => LiesAsync<Lagerbewegung>("lagerbewegungen", "firma_id", "datum", vonUtc, bisUtc, hoechstens,
            m => m.Datum = AusWanduhr(m.Datum), ct);

    /// <summary>
    /// Storage-location history uses zeitstempel as its time column.
    /// </summary>
    public Task<IReadOnlyList<LagerplatzHistorie>> LiesLagerplatzHistorieAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default)
        => LiesAsync<LagerplatzHistorie>("lagerplatz_historie", "firma_id", "zeitstempel",
            vonUtc, bisUtc, hoechstens, m => m.Zeitstempel = AusWanduhr(m.Zeitstempel), ct);

    /// <summary>
    /// Same pattern as the receipt history, on eingang_historie.
    /// </summary>
    public Task<IReadOnlyList<EingangHistorie>> LiesEingangHistorieAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default)
        => LiesAsync<EingangHistorie>("eingang_historie", "firma_id", "erstellt_am_utc", vonUtc, bisUtc,
            hoechstens, m => m.ErstelltAmUtc = AusWanduhr(m.ErstelltAmUtc), ct);

    /// <summary>
    /// Complaint history uses the erstellt_am_utc column, like the other two histories.
    /// </summary>
    public Task<IReadOnlyList<ReklamationHistorie>> LiesReklamationHistorieAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default)
        => LiesAsync<ReklamationHistorie>("reklamation_historie", "firma_id", "erstellt_am_utc",
            vonUtc, bisUtc, hoechstens, m => m.ErstelltAmUtc = AusWanduhr(m.ErstelltAmUtc), ct);

    /// <summary>
    /// Shared read path. T must be a Postgrest model whose table matches quelle, because quelle is
    /// used only in the exception message while the query goes through From&lt;T&gt;.
    /// </summary>
    private async Task<IReadOnlyList<T>> LiesAsync<T>(
        string quelle, string firmaSpalte, string zeitSpalte,
        DateTime vonUtc, DateTime bisUtc, int hoechstens, Action<T> alsUtc, CancellationToken ct)
        where T : BaseModel, new()
    {
        // The session check and the company lookup are inside the try as well. Every exception
        // that matches IstMigrationFehlt is converted, and all other exceptions propagate
        // unchanged.
        try
        {
            await _db.EnsureSessionValidAsync(ct: ct);
            // Throws when no company is signed in, before any query is sent.
            var firmaId = _db.GetFirmaIdOrThrow();

            // The window includes vonUtc and excludes bisUtc. With a window from 08:00 to 09:00, a
            // row at exactly 09:00 belongs to the next window. The limit is clamped, so 0 or a
            // negative value asks for 1 row and 20000 asks for 5000.
            var antwort = await _db.Client.From<T>()
                .Filter(firmaSpalte, Operator.Equals, firmaId)
                .Filter(zeitSpalte, Operator.GreaterThanOrEqual, Iso(vonUtc))
                .Filter(zeitSpalte, Operator.LessThan, Iso(bisUtc))
                .Order(zeitSpalte, Ordering.Descending)
                .Limit(Math.Clamp(hoechstens, 1, HoechstensJeAbfrage))
                .Get(ct);

            // Materialised into a list so the callback can change each model in place before it is
            // returned.
            var liste = antwort.Models.ToList();

            // Gelesene Zeitfelder auf UTC bringen.
            foreach (var m in liste)
                alsUtc(m);

            // Because of the descending order, a capped result holds the newest rows in the window
            // and drops the oldest.
            return liste;
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            // Die Ausnahme bleibt als Ursache erhalten.
            throw new AenderungsquelleFehltException(quelle, ex);
        }
    }

    // ---------------------------------------------------------------------
    // Zeitpunkte
    // ---------------------------------------------------------------------

    /// <summary>UTC im ISO-Format mit 7 Nachkommastellen und „Z".</summary>
    private static string Iso(DateTime utc)
        => AlsUtc(utc).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Ein gelesenes Wanduhr-Feld: fehlt es, bleibt es <c>default</c>; sonst wird es nach UTC
    /// umgerechnet.
    /// </summary>
    private static DateTime AusWanduhr(DateTime gelesen)
        => gelesen == default ? gelesen : PostgrestZeit.AlsUtc(gelesen);

    /// <summary>
    /// Macht einen Zeitpunkt zu UTC: lokale Zeit wird umgerechnet, eine Zeit ohne Angabe gilt
    /// bereits als UTC.
    /// </summary>
    private static DateTime AlsUtc(DateTime zeit)
        => zeit.Kind switch
        {
            DateTimeKind.Utc => zeit,
            DateTimeKind.Local => zeit.ToUniversalTime(),
            _ => DateTime.SpecifyKind(zeit, DateTimeKind.Utc)
        };

    /// <summary>
    /// Returns an empty string for null and otherwise the first laenge characters. For example,
    /// "abcdef" with a limit of 3 becomes "abc", while shorter text is returned unchanged.
    /// </summary>
    private static string Kurz(string? text, int laenge)
    {
        var wert = text ?? "";
        return wert.Length <= laenge ? wert : wert[..laenge];
    }

    // ---------------------------------------------------------------------
    // Die Zeile der Aktivitätstabelle.
    // ---------------------------------------------------------------------

    [Table("activity_logs")]
    private sealed class AktivitaetZeile : BaseModel
    {
        /// <summary>
        /// The true flag makes the client-generated Guid part of the insert, so
        /// SchreibeAktivitaetAsync can use Minimal return and skip reading back the row.
        /// </summary>
        [PrimaryKey("id", true)]
        public Guid Id { get; set; }

        /// <summary>Der Zeitpunkt der Aktivität, als UTC gelesen und geschrieben.</summary>
        [Newtonsoft.Json.JsonConverter(typeof(UtcTimestamptzConverter))]
        [Column("timestamp")]
        public DateTime Zeitpunkt { get; set; }

        /// <summary>
        /// Not nullable, unlike the following columns. LiesAsync filters on this column.
        /// </summary>
        [Column("firma_id")]
        public int FirmaId { get; set; }

        /// <summary>
        /// Nullable, so activities without an employee can be stored.
        /// </summary>
        [Column("mitarbeiter_id")]
        public int? MitarbeiterId { get; set; }

        /// <summary>
        /// Set from the session's company membership when there is one.
        /// </summary>
        [Column("user_id")]
        public Guid? UserId { get; set; }

        [Column("username")]
        public string? Username { get; set; }

        [Column("module")]
        public string? Module { get; set; }

        [Column("action")]
        public string? Action { get; set; }

        [Column("entity_type")]
        public string? EntityType { get; set; }

        [Column("entity_id")]
        public string? EntityId { get; set; }

        [Column("entity_display_name")]
        public string? EntityDisplayName { get; set; }

        [Column("details")]
        public string? Details { get; set; }

        [Column("change_summary")]
        public string? ChangeSummary { get; set; }

        [Column("ip_address")]
        public string? IpAddress { get; set; }

        [Column("client_type")]
        public string? ClientType { get; set; }

        [Column("app_version")]
        public string? AppVersion { get; set; }

        /// <summary>
        /// Written as Info when the caller leaves the severity blank.
        /// </summary>
        [Column("severity")]
        public string? Severity { get; set; }

        [Column("icon")]
        public string? Icon { get; set; }

        /// <summary>
        /// Written as a fixed hex colour string when the caller leaves it blank.
        /// </summary>
        [Column("color")]
        public string? Color { get; set; }
    }
}
