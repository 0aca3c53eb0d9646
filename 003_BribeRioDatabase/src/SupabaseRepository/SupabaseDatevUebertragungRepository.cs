/*
 * Keeps a journal of DATEV transfer attempts and their events in the cloud, scoped to the
 * session's company, through Postgres functions and two tables. IstBereitAsync probes both tables
 * and the states function and reports false when the error names a missing object. In that case
 * the writing methods throw InvalidOperationException with a fixed text, while the reading methods
 * return empty lists. An attempt is created first, and events then refer to it by a positive id; a
 * foreign-key error 23503 is reported as an attempt of another company. Events are read in pages
 * through AlleSeitenAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Buchhaltung.Datev;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;

namespace BribeRio.Database.SupabaseRepository
{
    /// <summary>
    /// Cloud-Anbindung des DATEV-Übertragungsjournals (Migration 280).
    /// </summary>
    public sealed class SupabaseDatevUebertragungRepository : IDatevUebertragungRepository
    {
        /// <summary>
        /// Shared message for LegeVersuchAnAsync and SchreibeEreignisAsync when the journal objects
        /// are missing; the database error stays attached as the inner exception.
        /// </summary>
        private const string NichtEingespieltText =
            "Das DATEV-Übertragungsjournal (Migration 280) ist in der Cloud nicht eingespielt — " +
            "die Online-Übertragung bleibt gesperrt.";

        /// <summary>Seitengröße beim Abholen der Ereignisse.</summary>
        private const int SeitenGroesse = 1000;

        /// <summary>
        /// Explicit select list for event rows; each name matches a Column attribute on
        /// EreignisZeile, so a new column needs both places changed.
        /// </summary>
        private const string SpaltenEreignis =
            "id,versuch_id,firma_id,art,ergebnis,beleg_id,dokument_guid,job_id,job_adresse,http_status," +
            "fehler_code,hilfe_adresse,detail,erstellt_am";

        private readonly DatabaseSupabase _db;

        public SupabaseDatevUebertragungRepository(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>Fehlt das Cloud-Objekt, ist die Migration nicht eingespielt.</summary>
        internal static bool IstMigrationFehlt(Exception ex)
            => SupabaseLagerFotoRepository.IstFehlendesObjekt(
                BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagnenNichtVerfuegbarException.Fehlertext(ex));

        /// <summary>
        /// Ein Ereignis mit fremder Versuch-Id trifft den Fremdschlüssel (PostgreSQL 23503).
        /// </summary>
        internal static bool IstFremderVersuch(Exception ex)
            => BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagnenNichtVerfuegbarException
                .Fehlertext(ex).Contains("23503", StringComparison.Ordinal);

        /// <summary>
        /// Only missing-object errors turn into false; any other failure, such as no company in the
        /// session, propagates to the caller.
        /// </summary>
        public async Task<bool> IstBereitAsync(CancellationToken ct = default)
        {
            try
            {
                await _db.EnsureSessionValidAsync(false, ct);
                var firmaId = _db.GetFirmaIdOrThrow();

                // Beide Journal-Tabellen und die Lesefunktion müssen vorhanden sein.
                await _db.Client.From<VersuchZeile>().Select("id")
                    .Where(x => x.FirmaId == firmaId).Limit(1).Get(ct);
                // Probing each table separately means a migration that created only one of them
                // still counts as not ready.
                await _db.Client.From<EreignisZeile>().Select("id")
                    .Where(x => x.FirmaId == firmaId).Limit(1).Get(ct);

                // Company 0 is passed only to prove the function exists; the result is discarded,
                // and this call does not receive the cancellation token.
                await _db.Client.Rpc("datev_uebertragung_staende",
                    new Dictionary<string, object> { ["p_firma_id"] = 0 });
                return true;
            }
            catch (Exception dbEx) when (IstMigrationFehlt(dbEx))
            {
                return false;
            }
        }

        public async Task<DatevUebertragungsAnlage> LegeVersuchAnAsync(
            DatevUebertragungsAuftrag auftrag, CancellationToken ct = default)
        {
            // Normalisation runs before any session check or network call.
            var sauber = DatevUebertragungPruefung.NormalisiereAuftrag(auftrag);
            await _db.EnsureSessionValidAsync(false, ct);
            var firmaId = _db.GetFirmaIdOrThrow();
            // The request body is built from the normalised order plus the company id taken from
            // the session.
            var rumpf = DatevUebertragungRpcFormat.BaueAuftrag(sauber, firmaId);

            try
            {
                var antwort = await _db.Client.Rpc("datev_uebertragung_anlegen",
                    new Dictionary<string, object> { ["p_auftrag"] = rumpf });
                // A null response passes null content on to LiesAnlage.
                return DatevUebertragungRpcFormat.LiesAnlage(antwort?.Content);
            }
            catch (Exception dbEx) when (IstMigrationFehlt(dbEx))
            {
                throw new InvalidOperationException(NichtEingespieltText, dbEx);
            }
        }

        public async Task SchreibeEreignisAsync(DatevUebertragungsEreignis ereignis, CancellationToken ct = default)
        {
            var sauber = DatevUebertragungPruefung.NormalisiereEreignis(ereignis);
            // Non-positive attempt ids are rejected before contacting the cloud, e.g. VersuchId 0
            // gives "DATEV-Übertragungsversuch 0 gibt es nicht."
            if (sauber.VersuchId <= 0)
            {
                throw new InvalidOperationException(
                    $"DATEV-Übertragungsversuch {sauber.VersuchId} gibt es nicht.");
            }

            await _db.EnsureSessionValidAsync(false, ct);
            var firmaId = _db.GetFirmaIdOrThrow();
            var rumpf = DatevUebertragungRpcFormat.BaueEreignis(sauber, firmaId);

            // The catch order matters: an error naming a missing object is reported as a missing
            // migration even if it is also a PostgrestException.
            try
            {
                var antwort = await _db.Client.Rpc("datev_uebertragung_ereignis",
                    new Dictionary<string, object> { ["p_ereignis"] = rumpf });
                // Parsing checks that the function returned an event id; the id itself is not
                // used.
                DatevUebertragungRpcFormat.LiesEreignisId(antwort?.Content);
            }
            catch (Exception dbEx) when (IstMigrationFehlt(dbEx))
            {
                throw new InvalidOperationException(NichtEingespieltText, dbEx);
            }
            catch (Supabase.Postgrest.Exceptions.PostgrestException fremd) when (IstFremderVersuch(fremd))
            {
                // The attempt id exists but fails the foreign key for this company, so nothing was
                // written.
                throw new InvalidOperationException(
                    $"DATEV-Übertragungsversuch {sauber.VersuchId} gehört nicht zur Firma dieser Sitzung " +
                    "— kein Ereignis geschrieben.", fremd);
            }
        }

        /// <summary>
        /// Unlike the other methods this one does not await the session check; it relies on
        /// WithAutoRetryAsync around the call and reads the company id once before any retry.
        /// </summary>
        public async Task<IReadOnlyList<DatevUebertragungsStand>> GetStaendeAsync(CancellationToken ct = default)
        {
            try
            {
                var firmaId = _db.GetFirmaIdOrThrow();
                var antwort = await _db.WithAutoRetryAsync(
                    () => _db.Client.Rpc("datev_uebertragung_staende",
                        new Dictionary<string, object> { ["p_firma_id"] = firmaId }),
                    ct);
                return DatevUebertragungRpcFormat.LiesStaende(antwort?.Content);
            }
            catch (Exception dbEx) when (IstMigrationFehlt(dbEx))
            {
                // A missing migration reads as "no transfers yet" rather than as an error.
                return Array.Empty<DatevUebertragungsStand>();
            }
        }

        public async Task<IReadOnlyList<DatevUebertragungsEreignisInfo>> GetEreignisseAsync(
            int versuchId, CancellationToken ct = default)
        {
            // A non-positive id cannot match an attempt, so no query is sent.
            if (versuchId <= 0)
            {
                return Array.Empty<DatevUebertragungsEreignisInfo>();
            }

            try
            {
                await _db.EnsureSessionValidAsync(false, ct);
                var firmaId = _db.GetFirmaIdOrThrow();

                // Seitenweise mit `.Range()` und stabiler id-Folge.
                var zeilen = await AlleSeitenAsync(
                    (von, bis) => _db.Client.From<EreignisZeile>()
                        .Select(SpaltenEreignis)
                        .Where(x => x.FirmaId == firmaId)
                        .Where(x => x.VersuchId == versuchId)
                        .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                        .Range(von, bis)
                        .Get(ct),
                    ct);

                // Null Art and Ergebnis become empty strings, and the timestamp is passed through
                // PostgrestZeit.AlsUtc. The list is sorted by Id again in memory, although the
                // query already asks for ascending ids.
                return zeilen.Select(z => new DatevUebertragungsEreignisInfo
                    {
                        Id = z.Id,
                        VersuchId = z.VersuchId,
                        Art = z.Art ?? string.Empty,
                        Ergebnis = z.Ergebnis ?? string.Empty,
                        BelegId = z.BelegId,
                        DokumentGuid = z.DokumentGuid,
                        JobId = z.JobId,
                        JobAdresse = z.JobAdresse,
                        HttpStatus = z.HttpStatus,
                        FehlerCode = z.FehlerCode,
                        HilfeAdresse = z.HilfeAdresse,
                        Detail = z.Detail,
                        ErstelltAmUtc = PostgrestZeit.AlsUtc(z.ErstelltAm)
                    })
                    .OrderBy(x => x.Id)
                    .ToList();
            }
            catch (Exception dbEx) when (IstMigrationFehlt(dbEx))
            {
                return Array.Empty<DatevUebertragungsEreignisInfo>();
            }
        }

        /// <summary>
        /// Holt eine Modell-Liste vollständig seitenweise. Liefert eine Seite keine Zeilen mehr,
        /// ist die Menge erschöpft.
        /// </summary>
        private static async Task<List<T>> AlleSeitenAsync<T>(
            Func<int, int, Task<ModeledResponse<T>>> seite, CancellationToken ct)
            where T : BaseModel, new()
        {
            // Each pass requests the inclusive range von to von+999 and then advances by the
            // number of rows actually received. The loop ends only on an empty page, so there is
            // always one extra request. Example: 1000 rows, then 250 rows, then ranges 0–999,
            // 1000–1999 and 1250–2249, the last one empty.
            var alle = new List<T>();
            var von = 0;
            while (true)
            {
                // Cancellation is checked before every page, not only inside the request.
                ct.ThrowIfCancellationRequested();
                var versuch = await seite(von, von + SeitenGroesse - 1);
                alle.AddRange(versuch.Models);
                if (versuch.Models.Count == 0)
                {
                    return alle;
                }
                // checked makes an offset overflow throw instead of wrapping to a negative start.
                von = checked(von + versuch.Models.Count);
            }
        }

        /// <summary>
        /// Maps only id and company; it is used solely by the existence probe in IstBereitAsync.
        /// </summary>
        [Table("datev_uebertragung")]
        private sealed class VersuchZeile : BaseModel
        {
            [PrimaryKey("id", false)]
            public int Id { get; set; }

            [Column("firma_id")]
            public int FirmaId { get; set; }
        }

        [Table("datev_uebertragung_ereignis")]
        private sealed class EreignisZeile : BaseModel
        {
            /// <summary>
            /// Event ids are long, while attempt ids are int.
            /// </summary>
            [PrimaryKey("id", false)]
            public long Id { get; set; }

            [Column("versuch_id")]
            public int VersuchId { get; set; }

            [Column("firma_id")]
            public int FirmaId { get; set; }

            [Column("art")]
            public string? Art { get; set; }

            [Column("ergebnis")]
            public string? Ergebnis { get; set; }

            [Column("beleg_id")]
            public int? BelegId { get; set; }

            [Column("dokument_guid")]
            public Guid? DokumentGuid { get; set; }

            [Column("job_id")]
            public string? JobId { get; set; }

            [Column("job_adresse")]
            public string? JobAdresse { get; set; }

            [Column("http_status")]
            public int? HttpStatus { get; set; }

            [Column("fehler_code")]
            public string? FehlerCode { get; set; }

            [Column("hilfe_adresse")]
            public string? HilfeAdresse { get; set; }

            [Column("detail")]
            public string? Detail { get; set; }

            /// <summary>
            /// The converter controls how the timestamptz value is read into a DateTime.
            /// </summary>
            [JsonConverter(typeof(UtcTimestamptzConverter))]
            [Column("erstellt_am")]
            public DateTime ErstelltAm { get; set; }
        }
    }
}
