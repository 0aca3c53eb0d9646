/*
 * Reads and writes a per-company DATEV export journal kept in three Supabase tables: export
 * batches, the receipts exported in each batch, and batch withdrawals. Reads use PostgREST table
 * queries filtered by the current company id and paged in blocks of 1000 through AlleSeitenAsync.
 * Creating a batch, withdrawing one and fetching its export file go through database RPC
 * functions, whose payloads and answers DatevExportJournalRpcFormat builds and parses. Each public
 * method that reaches the database first ensures a valid session on the shared DatabaseSupabase
 * instance. A missing migration, detected by IstMigrationFehlt, becomes false, null or an empty
 * list when reading, but an InvalidOperationException when creating a batch.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Buchhaltung.Datev;

using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.Database.SupabaseRepository
{
    /// <summary>
    /// DATEV-Exportjournal (Migration 254) in der Cloud. Fehlt die Migration, meldet das die Erreichbarkeitsprüfung.
    /// Anlage und Rücknahme gehen über RPC; die Eingaben prüft vorab
    /// <see cref="BribeRio.Database.SqlRepository.DatevExportJournalPruefung"/>.
    /// </summary>
    public sealed class SupabaseDatevExportJournalRepository : IDatevExportJournalRepository
    {
        /// <summary>
        /// Rows per page for AlleSeitenAsync: a page that returns fewer rows than this ends the
        /// paging loop.
        /// </summary>
        private const int SeitenGroesse = 1000;
        /// <summary>
        /// Full column list for batch rows, read by GetStapelAsync. The names must match the Column
        /// attributes on StapelZeile, or those properties keep their defaults.
        /// </summary>
        private const string SpaltenStapel =
            "id,firma_id,zeitraum_von,zeitraum_bis,sachkontenrahmen,berater_nr,mandant_nr,belege_anzahl,zeilen_anzahl,umsatz_summe,dateiname,datei_sha256,datei_bytes,festschreibung,datei_encoding,erstellt_am,erstellt_von_name";

        /// <summary>
        /// Shared connection that supplies the client, the session check and the current company
        /// id.
        /// </summary>
        private readonly DatabaseSupabase _db;

        public SupabaseDatevExportJournalRepository(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Turns the exception into error text via Fehlertext and asks IstFehlendesObjekt whether
        /// it names a missing database object. Only exceptions for which this is true are caught by
        /// the methods below; every other error propagates.
        /// </summary>
        internal static bool IstMigrationFehlt(Exception ex) =>
            SupabaseLagerFotoRepository.IstFehlendesObjekt(
                BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagnenNichtVerfuegbarException.Fehlertext(ex));

        public async Task<bool> IstBereitAsync(CancellationToken ct = default)
        {
            try
            {
                // The company id is read after the session check, and every query below filters on
                // it.
                await _db.EnsureSessionValidAsync(pruefeProfil: false, ct);
                var firmaId = _db.GetFirmaIdOrThrow();
                // Each journal table is queried for at most one row, and the results are
                // discarded. The query only has to fail with a recognisable error if the table is
                // missing.
                await _db.Client.From<StapelZeile>()
                    .Select("id")
                    .Where(x => x.FirmaId == firmaId)
                    .Limit(1)
                    .Get(ct);
                await _db.Client.From<BelegZeile>()
                    .Select("id")
                    .Where(x => x.FirmaId == firmaId)
                    .Limit(1)
                    .Get(ct);
                await _db.Client.From<RuecknahmeZeile>()
                    .Select("id")
                    .Where(x => x.FirmaId == firmaId)
                    .Limit(1)
                    .Get(ct);
                // Batch id 0 is used purely as a probe for the file function, since GetDateiAsync
                // never sends ids below 1. A missing function raises an error here just as a
                // missing table does.
                await _db.Client.Rpc("datev_export_datei", new Dictionary<string, object> { ["p_stapel_id"] = 0L });
                return true;
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                // False means only that the migration is missing; other failures, such as network
                // errors, are thrown to the caller.
                return false;
            }
        }

        /// <summary>Belege aus Stapeln ohne Rücknahme, samt Stapelzugehörigkeit.</summary>
        public async Task<IReadOnlyList<DatevExportierterBeleg>> GetAktiveBelegeAsync(CancellationToken ct = default)
        {
            try
            {
                await _db.EnsureSessionValidAsync(pruefeProfil: false, ct);
                var firmaId = _db.GetFirmaIdOrThrow();

                // Withdrawals are loaded first so that every batch id with at least one withdrawal
                // ends up in the set below.
                var ruecknahmen = await AlleSeitenAsync(
                    (von, bis) => _db.Client.From<RuecknahmeZeile>()
                        .Select("id,stapel_id")
                        .Where(x => x.FirmaId == firmaId)
                        .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                        .Range(von, bis)
                        .Get(ct), ct);
                var zurueckgenommen = ruecknahmen.Select(r => r.StapelId).ToHashSet();

                var stapelZeilen = await AlleSeitenAsync(
                    (von, bis) => _db.Client.From<StapelZeile>()
                        .Select("id,erstellt_am")
                        .Where(x => x.FirmaId == firmaId)
                        .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                        .Range(von, bis)
                        .Get(ct), ct);
                // Maps each batch id to its UTC creation time, which becomes the anchor timestamp
                // of each receipt in that batch.
                var stapelAnker = stapelZeilen.ToDictionary(s => s.Id, s => Utc(s.ErstelltAm));

                var belegZeilen = await AlleSeitenAsync(
                    (von, bis) => _db.Client.From<BelegZeile>()
                        .Select("id,stapel_id,beleg_id,fingerabdruck")
                        .Where(x => x.FirmaId == firmaId)
                        .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                        .Range(von, bis)
                        .Get(ct), ct);

                // A receipt row survives only if its batch has not been withdrawn and exists among
                // this company's batches. For example, rows (receipt 7, batch 3) and (receipt 7,
                // batch 5) with batch 3 withdrawn leave only the batch-5 entry. A receipt exported
                // in several active batches appears once per batch, sorted by receipt id and then
                // batch id. A missing fingerprint becomes an empty string.
                return belegZeilen
                    .Where(b => !zurueckgenommen.Contains(b.StapelId) && stapelAnker.ContainsKey(b.StapelId))
                    .Select(b => new DatevExportierterBeleg(b.BelegId, (b.Fingerabdruck ?? "").Trim(),
                        b.StapelId, stapelAnker[b.StapelId]))
                    .OrderBy(b => b.BelegId).ThenBy(b => b.StapelId)
                    .ToList();
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                // With the migration missing, the caller gets the same empty list as for a company
                // with no exports.
                return Array.Empty<DatevExportierterBeleg>();
            }
        }

        /// <summary>Bestehende Stapel samt Rücknahmeangaben.</summary>
        public async Task<IReadOnlyList<DatevStapelInfo>> GetStapelAsync(CancellationToken ct = default)
        {
            try
            {
                await _db.EnsureSessionValidAsync(pruefeProfil: false, ct);
                var firmaId = _db.GetFirmaIdOrThrow();
                var stapel = await AlleSeitenAsync(
                    (von, bis) => _db.Client.From<StapelZeile>()
                        .Select(SpaltenStapel)
                        .Where(x => x.FirmaId == firmaId)
                        .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                        .Range(von, bis)
                        .Get(ct), ct);
                var ruecknahmen = await AlleSeitenAsync(
                    (von, bis) => _db.Client.From<RuecknahmeZeile>()
                        .Select("id,stapel_id,grund,erstellt_am,erstellt_von_name")
                        .Where(x => x.FirmaId == firmaId)
                        .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                        .Range(von, bis)
                        .Get(ct), ct);
                // If one batch has several withdrawals, First keeps the one that came first in the
                // id-ascending page order, so the lowest withdrawal id wins.
                var jeStapel = ruecknahmen.GroupBy(r => r.StapelId).ToDictionary(g => g.Key, g => g.First());

                // Null text columns become empty strings, period bounds are cut to dates, and
                // timestamps are normalised to UTC. The withdrawal fields stay null for batches
                // that were never withdrawn. The list is ordered newest first, with the higher id
                // first when creation times tie.
                return stapel.Select(s =>
                {
                    jeStapel.TryGetValue(s.Id, out var ruecknahme);
                    return new DatevStapelInfo
                    {
                        Id = s.Id,
                        ErstelltAmUtc = Utc(s.ErstelltAm),
                        ErstelltVonName = s.ErstelltVonName ?? "",
                        Von = s.ZeitraumVon.Date,
                        Bis = s.ZeitraumBis.Date,
                        Sachkontenrahmen = (s.Sachkontenrahmen ?? "").Trim(),
                        BeraterNr = s.BeraterNr ?? "",
                        MandantNr = s.MandantNr ?? "",
                        BelegeAnzahl = s.BelegeAnzahl,
                        ZeilenAnzahl = s.ZeilenAnzahl,
                        UmsatzSumme = s.UmsatzSumme,
                        Dateiname = s.Dateiname ?? "",
                        DateiSha256 = (s.DateiSha256 ?? "").Trim(),
                        DateiBytes = s.DateiBytes,
                        Festschreibung = s.Festschreibung,
                        DateiEncoding = s.DateiEncoding ?? "",
                        ZurueckgenommenAmUtc = ruecknahme != null ? Utc(ruecknahme.ErstelltAm) : null,
                        ZurueckgenommenVonName = ruecknahme?.ErstelltVonName,
                        RuecknahmeGrund = ruecknahme?.Grund
                    };
                }).OrderByDescending(s => s.ErstelltAmUtc).ThenByDescending(s => s.Id).ToList();
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return Array.Empty<DatevStapelInfo>();
            }
        }

        /// <summary>
        /// Returns null for an id below 1, for a batch that does not exist or belongs to another
        /// company, and when the migration is missing. Otherwise it returns whatever LiesDatei
        /// makes of the RPC answer.
        /// </summary>
        public async Task<byte[]?> GetDateiAsync(int stapelId, CancellationToken ct = default)
        {
            if (stapelId <= 0)
            {
                return null;
            }

            try
            {
                await _db.EnsureSessionValidAsync(pruefeProfil: false, ct);
                // The ownership check runs before the RPC, so the file function is only called for
                // a batch of the current company.
                if (!await GehoertZurFirmaAsync(stapelId, ct))
                {
                    return null;
                }

                var antwort = await _db.Client.Rpc("datev_export_datei",
                    new Dictionary<string, object> { ["p_stapel_id"] = (long)stapelId });
                return DatevExportJournalRpcFormat.LiesDatei(antwort?.Content);
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return null;
            }
        }

        /// <summary>
        /// Validation, the session check and building the JSON payload, which carries the company
        /// id, all happen outside the try. Their exceptions therefore reach the caller unchanged.
        /// </summary>
        public async Task<DatevStapelAnlage> LegeStapelAnAsync(DatevStapelAuftrag auftrag, CancellationToken ct = default)
        {
            DatevExportJournalPruefung.PruefeAuftrag(auftrag);
            await _db.EnsureSessionValidAsync(pruefeProfil: false, ct);
            var auftragJson = DatevExportJournalRpcFormat.BaueAuftrag(auftrag, _db.GetFirmaIdOrThrow());
            try
            {
                var antwort = await _db.Client.Rpc("datev_export_stapel_anlegen",
                    new Dictionary<string, object> { ["p_auftrag"] = auftragJson });
                return DatevExportJournalRpcFormat.LiesAnlage(antwort?.Content);
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                // Unlike the read paths, a missing migration is fatal here: without the journal,
                // no export may be recorded, so the export stays blocked.
                throw new InvalidOperationException(
                    "Das DATEV-Exportjournal (Migration 254) ist in der Cloud nicht eingespielt — der Export bleibt gesperrt.",
                    ex);
            }
        }

        public async Task<bool> NimmStapelZurueckAsync(int stapelId, string grund, string benutzerName,
            CancellationToken ct = default)
        {
            // The reason is normalised before the id is checked, so NormalisiereGrund runs even
            // for an id of 0.
            var bereinigterGrund = DatevExportJournalPruefung.NormalisiereGrund(grund);
            if (stapelId <= 0)
            {
                // False covers an invalid id, a foreign or unknown batch, a missing migration and
                // a false answer from the RPC. The caller cannot tell these cases apart.
                return false;
            }

            try
            {
                await _db.EnsureSessionValidAsync(pruefeProfil: false, ct);
                if (!await GehoertZurFirmaAsync(stapelId, ct))
                {
                    return false;
                }

                var antwort = await _db.Client.Rpc("datev_export_stapel_zuruecknehmen",
                    new Dictionary<string, object>
                    {
                        ["p_stapel_id"] = (long)stapelId,
                        ["p_grund"] = bereinigterGrund,
                        ["p_benutzer_name"] = DatevExportJournalPruefung.Anzeigename(benutzerName)
                    });
                return DatevExportJournalRpcFormat.LiesWahrheitswert(antwort?.Content);
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return false;
            }
        }

        /// <summary>
        /// Checks that a batch row with this id exists for the current company. It is used as a
        /// guard before each RPC that takes a batch id.
        /// </summary>
        private async Task<bool> GehoertZurFirmaAsync(int stapelId, CancellationToken ct)
        {
            var firmaId = _db.GetFirmaIdOrThrow();
            var antwort = await _db.Client.From<StapelZeile>()
                .Select("id")
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.Id == stapelId)
                .Get(ct);
            return antwort.Models.Count > 0;
        }

        /// <summary>
        /// Fetches pages with inclusive row ranges 0–999, 1000–1999 and so on until a page comes
        /// back short. With exactly 2000 rows, this makes a third request that returns nothing.
        /// Every caller orders by Id so that rows are not skipped or repeated between pages.
        /// Cancellation is checked before each page.
        /// </summary>
        private static async Task<List<T>> AlleSeitenAsync<T>(
            Func<int, int, Task<Supabase.Postgrest.Responses.ModeledResponse<T>>> seite, CancellationToken ct)
            where T : BaseModel, new()
        {
            var alle = new List<T>();
            var von = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var antwort = await seite(von, von + SeitenGroesse - 1);
                alle.AddRange(antwort.Models);
                if (antwort.Models.Count < SeitenGroesse)
                {
                    return alle;
                }

                von += SeitenGroesse;
            }
        }

        /// <summary>
        /// Normalises timestamps returned by PostgREST to UTC through PostgrestZeit.
        /// </summary>
        private static DateTime Utc(DateTime wert) => PostgrestZeit.AlsUtc(wert);

        /// <summary>
        /// Private row model for the batch table, used only for queries and filters inside this
        /// repository.
        /// </summary>
        [Table("datev_export_stapel")]
        private sealed class StapelZeile : BaseModel
        {
            [PrimaryKey("id", false)]
            public int Id { get; set; }

            [Column("firma_id")]
            public int FirmaId { get; set; }

            [Column("zeitraum_von")]
            public DateTime ZeitraumVon { get; set; }

            [Column("zeitraum_bis")]
            public DateTime ZeitraumBis { get; set; }

            [Column("sachkontenrahmen")]
            public string? Sachkontenrahmen { get; set; }

            [Column("berater_nr")]
            public string? BeraterNr { get; set; }

            [Column("mandant_nr")]
            public string? MandantNr { get; set; }

            [Column("belege_anzahl")]
            public int BelegeAnzahl { get; set; }

            [Column("zeilen_anzahl")]
            public int ZeilenAnzahl { get; set; }

            [Column("umsatz_summe")]
            public decimal UmsatzSumme { get; set; }

            [Column("dateiname")]
            public string? Dateiname { get; set; }

            [Column("datei_sha256")]
            public string? DateiSha256 { get; set; }

            [Column("datei_bytes")]
            public int DateiBytes { get; set; }

            [Column("festschreibung")]
            public bool Festschreibung { get; set; }

            [Column("datei_encoding")]
            public string? DateiEncoding { get; set; }

            /// <summary>
            /// Creation timestamps are read through UtcTimestamptzConverter before Utc normalises
            /// them again.
            /// </summary>
            [JsonConverter(typeof(UtcTimestamptzConverter))]
            [Column("erstellt_am")]
            public DateTime ErstelltAm { get; set; }

            [Column("erstellt_von_name")]
            public string? ErstelltVonName { get; set; }
        }

        /// <summary>
        /// Row model for receipts recorded in a batch. Its id is a long, while the other two tables
        /// use int ids.
        /// </summary>
        [Table("datev_export_beleg")]
        private sealed class BelegZeile : BaseModel
        {
            [PrimaryKey("id", false)]
            public long Id { get; set; }

            [Column("stapel_id")]
            public int StapelId { get; set; }

            [Column("firma_id")]
            public int FirmaId { get; set; }

            [Column("beleg_id")]
            public int BelegId { get; set; }

            [Column("fingerabdruck")]
            public string? Fingerabdruck { get; set; }
        }

        /// <summary>
        /// Row model for batch withdrawals; GetStapelAsync reads its reason, time and author.
        /// </summary>
        [Table("datev_export_ruecknahme")]
        private sealed class RuecknahmeZeile : BaseModel
        {
            [PrimaryKey("id", false)]
            public int Id { get; set; }

            [Column("stapel_id")]
            public int StapelId { get; set; }

            [Column("firma_id")]
            public int FirmaId { get; set; }

            [Column("grund")]
            public string? Grund { get; set; }

            [JsonConverter(typeof(UtcTimestamptzConverter))]
            [Column("erstellt_am")]
            public DateTime ErstelltAm { get; set; }

            [Column("erstellt_von_name")]
            public string? ErstelltVonName { get; set; }
        }
    }
}
