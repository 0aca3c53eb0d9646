/*
 * Calls three database RPC functions for order reservations and reads reservations, allocations
 * and the reservation log from tables, all scoped to the session's company. Each RPC method builds
 * a JSON payload with AuftragsReservierungFormat and passes it to RufeAsync, which refreshes the
 * session, stamps the company id and sends the payload as the single parameter p_auftrag. A null
 * raw reply from RufeAsync becomes the result type's OhneMigration value, and a non-null reply is
 * parsed by the matching Lies method. The read methods filter on the server, sort again in memory,
 * and return an empty list when the error text points to a missing database object. Any other
 * exception reaches the caller unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using BribeRio.SharedModels.Lager.Reservierung;

namespace BribeRio.Database.SupabaseRepository
{
    /// <summary>
    /// Supabase-Implementierung des Reservierungs-Servicevertrags.
    /// </summary>
    public sealed class SupabaseLagerReservierungRepository : ILagerReservierungRepository
    {
        /// <summary>
        /// Database function names handed to Rpc by RufeAsync, one for each of the three RPC
        /// methods below.
        /// </summary>
        public const string RpcAbgleichen = "auftrag_reservierung_abgleichen";
        public const string RpcVerkaufBuchen = "lager_verkauf_buchen";
        public const string RpcAusgleichen = "auftrag_reservierungen_ausgleichen";

        /// <summary>Bis zu wie viele IDs ein einzelner PostgREST-Filter verarbeitet.</summary>
        private const int IdsJeBlock = 200;

        /// <summary>
        /// Supplies session refresh, the current company id and the Supabase client for every call
        /// in this class.
        /// </summary>
        private readonly DatabaseSupabase _db;

        public SupabaseLagerReservierungRepository(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Reservierungs-Migration fehlt (Objekt nicht vorhanden) → ohne Fehler degradieren.
        /// </summary>
        private static bool IstMigrationFehlt(Exception ex)
            => SupabaseLagerFotoRepository.IstFehlendesObjekt(
                InventurKampagnenNichtVerfuegbarException.Fehlertext(ex));

        public async Task<ReservierungsAbgleichErgebnis> AbgleichenAsync(ReservierungsAbgleichAuftrag auftrag)
        {
            ArgumentNullException.ThrowIfNull(auftrag);
            var roh = await RufeAsync(RpcAbgleichen, AuftragsReservierungFormat.BaueAbgleich(auftrag));
            // A null raw reply yields OhneMigration. That happens when the migration is missing,
            // and also when the response or its content is null.
            return roh is null ? ReservierungsAbgleichErgebnis.OhneMigration()
                : AuftragsReservierungFormat.LiesAbgleich(roh);
        }

        public async Task<VerkaufsBuchungsErgebnis> VerkaufBuchenAsync(VerkaufsBuchungsAuftrag auftrag)
        {
            ArgumentNullException.ThrowIfNull(auftrag);
            var roh = await RufeAsync(RpcVerkaufBuchen, AuftragsReservierungFormat.BaueVerkauf(auftrag));
            return roh is null ? VerkaufsBuchungsErgebnis.OhneMigration()
                : AuftragsReservierungFormat.LiesVerkauf(roh);
        }

        public async Task<ReservierungsAusgleichErgebnis> AusgleichenAsync(ReservierungsAusgleichAuftrag auftrag)
        {
            ArgumentNullException.ThrowIfNull(auftrag);
            var roh = await RufeAsync(RpcAusgleichen, AuftragsReservierungFormat.BaueAusgleich(auftrag));
            return roh is null ? ReservierungsAusgleichErgebnis.OhneMigration()
                : AuftragsReservierungFormat.LiesAusgleich(roh);
        }

        /// <summary>
        /// Ruft eine RPC-Funktion; fehlt die Migration → <c>null</c>.
        /// </summary>
        private async Task<string?> RufeAsync(string funktion, JObject auftrag)
        {
            // The session is refreshed before the company id is read, so the id comes from the
            // current session.
            await _db.EnsureSessionValidAsync();
            // This writes into the caller's payload object and replaces any firma_id the builder
            // may have set.
            auftrag["firma_id"] = _db.GetFirmaIdOrThrow();
            try
            {
                var antwort = await _db.Client.Rpc(funktion, new Dictionary<string, object?>
                {
                    ["p_auftrag"] = auftrag
                });
                return antwort?.Content;
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return null;
            }
        }

        public async Task<IReadOnlyList<AuftragReservierung>> GetFuerBelegAsync(string belegTyp, string belegNummer)
        {
            // A blank document type or number returns an empty list without contacting the server.
            if (string.IsNullOrWhiteSpace(belegTyp) || string.IsNullOrWhiteSpace(belegNummer))
            {
                return Array.Empty<AuftragReservierung>();
            }

            // Trimmed values are used, so " AU " matches a stored "AU".
            var typ = belegTyp.Trim();
            var nummer = belegNummer.Trim();
            try
            {
                await _db.EnsureSessionValidAsync();
                var firmaId = _db.GetFirmaIdOrThrow();
                var ant = await _db.Client.From<AuftragReservierung>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.BelegTyp == typ)
                    .Where(x => x.BelegNummer == nummer)
                    .Order(x => x.PositionIndex, Supabase.Postgrest.Constants.Ordering.Ascending)
                    .Get();
                // The server already orders by PositionIndex. Id is added as a tie-breaker so rows
                // with equal positions keep a fixed order.
                return ant.Models.OrderBy(r => r.PositionIndex).ThenBy(r => r.Id).ToList();
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return Array.Empty<AuftragReservierung>();
            }
        }

        public async Task<IReadOnlyList<AuftragReservierung>> GetFuerProduktAsync(
            int produktId, bool nurAktive = true)
        {
            // A zero or negative product id returns an empty list without a query.
            if (produktId <= 0)
            {
                return Array.Empty<AuftragReservierung>();
            }

            try
            {
                await _db.EnsureSessionValidAsync();
                var firmaId = _db.GetFirmaIdOrThrow();
                var anfrage = _db.Client.From<AuftragReservierung>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.ProduktId == produktId);
                // By default only rows with Aktiv set to true are returned. Passing false returns
                // inactive rows too.
                if (nurAktive)
                {
                    anfrage = anfrage.Where(x => x.Aktiv == true);
                }

                var ant = await anfrage.Get();
                // No server-side order is requested here. Rows are sorted in memory by priority
                // date, then by Id.
                return ant.Models.OrderBy(r => r.PrioritaetDatum).ThenBy(r => r.Id).ToList();
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return Array.Empty<AuftragReservierung>();
            }
        }

        public async Task<IReadOnlyList<AuftragReservierungZuteilung>> GetZuteilungenAsync(
            IReadOnlyCollection<int>? produktIds = null)
        {
            try
            {
                await _db.EnsureSessionValidAsync();
                var firmaId = _db.GetFirmaIdOrThrow();

                // A null collection loads every allocation of the company in one request. An empty
                // collection sends no request at all and yields an empty list.
                if (produktIds is null)
                {
                    var gesamt = await _db.Client.From<AuftragReservierungZuteilung>()
                        .Where(x => x.FirmaId == firmaId)
                        .Get();
                    return gesamt.Models.OrderBy(z => z.ProduktId).ThenBy(z => z.LagerortId).ToList();
                }

                // Zero, negative and duplicate ids are dropped, so a list such as {5, 5, 0}
                // queries only product 5.
                var ids = produktIds.Where(i => i > 0).Distinct().ToList();
                var ergebnis = new List<AuftragReservierungZuteilung>();
                // Ids are sent in chunks of IdsJeBlock. For example, 450 ids give chunks of 200,
                // 200 and 50, which means three requests.
                for (var start = 0; start < ids.Count; start += IdsJeBlock)
                {
                    // The chunk is boxed into a List<object> for the In filter on the produkt_id
                    // column.
                    var block = ids.Skip(start).Take(IdsJeBlock).Select(i => (object)i).ToList();
                    var ant = await _db.Client.From<AuftragReservierungZuteilung>()
                        .Where(x => x.FirmaId == firmaId)
                        .Filter("produkt_id", Supabase.Postgrest.Constants.Operator.In, block)
                        .Get();
                    ergebnis.AddRange(ant.Models);
                }

                // Results from all chunks are merged first and then sorted once by product, then
                // by storage location.
                return ergebnis.OrderBy(z => z.ProduktId).ThenBy(z => z.LagerortId).ToList();
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return Array.Empty<AuftragReservierungZuteilung>();
            }
        }

        public async Task<IReadOnlyList<AuftragReservierungProtokoll>> GetProtokollAsync(
            int? produktId = null,
            string? belegTyp = null,
            string? belegNummer = null,
            int limit = 200)
        {
            try
            {
                await _db.EnsureSessionValidAsync();
                var firmaId = _db.GetFirmaIdOrThrow();
                var anfrage = _db.Client.From<AuftragReservierungProtokoll>()
                    .Where(x => x.FirmaId == firmaId);
                // Each filter is optional: a null product id or a blank document type or number
                // adds no condition.
                if (produktId is { } p)
                {
                    anfrage = anfrage.Where(x => x.ProduktId == p);
                }

                if (!string.IsNullOrWhiteSpace(belegTyp))
                {
                    var typ = belegTyp.Trim();
                    anfrage = anfrage.Where(x => x.BelegTyp == typ);
                }

                if (!string.IsNullOrWhiteSpace(belegNummer))
                {
                    var nummer = belegNummer.Trim();
                    anfrage = anfrage.Where(x => x.BelegNummer == nummer);
                }

                // The server picks the newest rows by Id and caps the count at 1 to 5000, so a
                // limit of 0 becomes 1 and 10000 becomes 5000. The chosen rows are then re-sorted
                // in memory by timestamp descending, with Id as the tie-breaker.
                var ant = await anfrage.Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Descending)
                    .Limit(Math.Clamp(limit, 1, 5000))
                    .Get();
                return ant.Models.OrderByDescending(z => z.ZeitpunktUtc).ThenByDescending(z => z.Id).ToList();
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return Array.Empty<AuftragReservierungProtokoll>();
            }
        }
    }
}
