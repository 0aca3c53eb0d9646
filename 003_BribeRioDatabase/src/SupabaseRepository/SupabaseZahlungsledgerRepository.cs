/*
 * Collects, for one company and a date range, the payment transactions, their allocations, and the
 * documents and receipts those allocations point to, for the EÜR report. GetEuerDatenAsync chains
 * several Postgrest queries. It uses LadeAlleAsync for paged loads and InBloecken to split Id
 * lists for "in" filters. GetUmsatzsteuerStatusAsync and GetWirtschaftsjahrAsync map company
 * history rows into shared models and return an empty list on any failure. Every query is
 * restricted to the company of the current connection.
 */
using Newtonsoft.Json.Linq;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Tax.Euer;
using Supabase.Postgrest;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database.SupabaseRepository
{
    /// <summary>
    /// Lädt die Daten des Zahlungsledgers für den EÜR-Bericht.
    ///
    /// Die Methode hat KEINEN lokalen Fallback: war der Ledger nicht aufrufbar,
    /// bleibt LedgerVorhanden unverändert und die Daten leer.
    /// </summary>
    public sealed class SupabaseZahlungsledgerRepository : IZahlungsledgerRepository
    {
        /// <summary>
        /// Page size used by LadeAlleAsync for each Range request.
        /// </summary>
        private const int Seite = 500;
        private readonly DatabaseSupabase _db;

        public SupabaseZahlungsledgerRepository(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Die Firma der angemeldeten Verbindung.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;

        public async Task<EuerLedgerDaten> GetEuerDatenAsync(DateTime von, DateTime bis)
        {
            var daten = new EuerLedgerDaten();

            await _db.EnsureSessionValidAsync();

            var firmaId = FirmaId;

            // Ganze Tage: bis einschließlich des letzten Ticks des Endtags.
            var vonTag = von.Date;
            // Widens the end to the last tick of its day, so a bis at 15:00 on a day becomes
            // 23:59:59.9999999 of that same day.
            var bisTag = bis.Date.AddDays(1).AddTicks(-1);

            // Vorgänge nach Id, damit mehrfach gefundene nur einmal zählen.
            var vorgaenge = new Dictionary<int, PaymentTransaction>();

            // Ist schon die erste Abfrage nicht möglich, gilt der Ledger als
            // nicht vorhanden.
            try
            {
                // Only this first load sits inside the try. Failures in the later loads are not
                // caught here and reach the caller.
                var inZeitraum = await LadeAlleAsync<PaymentTransaction>(q =>
                    q.Where(x => x.FirmaId == firmaId)
                     .Where(x => x.Buchungsdatum >= vonTag
                                 && x.Buchungsdatum <= bisTag));
                // Keyed by Id, so a transaction found again by a later query replaces the earlier
                // instance instead of being counted twice.
                foreach (var v in inZeitraum) vorgaenge[v.Id] = v;
            }
            catch
            {
                return daten;
            }

            // Set only once the first query has succeeded. It stays true even if no transactions
            // are found.
            daten.LedgerVorhanden = true;

            // Altzahlungen, die nicht in den Ledger übernommen wurden.
            var drift = await ZaehleDriftAsync(firmaId);
            daten.NichtUebernommeneAltzahlungen = drift.zeilen;
            daten.BetragsdifferenzAltNeu = drift.betrag;

            // Vorgänge, deren Wertstellungsdatum im Zeitraum liegt.
            var wertstellungInZeitraum = await LadeAlleAsync<PaymentTransaction>(q =>
                q.Where(x => x.FirmaId == firmaId)
                 .Where(x => x.Wertstellungsdatum >= vonTag
                             && x.Wertstellungsdatum <= bisTag));
            foreach (var v in wertstellungInZeitraum) vorgaenge[v.Id] = v;

            // Vorgänge, deren Datum nicht ermittelbar ist.
            var ohneDatum = await LadeAlleAsync<PaymentTransaction>(q =>
                q.Where(x => x.FirmaId == firmaId)
                 .Where(x => (int)x.DatumsGuete == 3));
            // Compares the quality field as an int against 3, not against a named member.
            foreach (var v in ohneDatum) vorgaenge[v.Id] = v;

            daten.Vorgaenge.AddRange(vorgaenge.Values);
            // With no transactions, allocations, documents and receipts stay empty and no further
            // queries run.
            if (daten.Vorgaenge.Count == 0)
                return daten;

            var vorgangIds = daten.Vorgaenge.Select(v => v.Id).ToList();

            foreach (var teil in InBloecken(vorgangIds))
            {
                // Fetches each block of up to 200 transaction Ids with a single Get, not paged
                // through LadeAlleAsync.
                var seite = await _db.Client.From<PaymentAllocation>()
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("zahlungsvorgang_id", Operator.In, teil)
                    .Get();
                daten.Zuordnungen.AddRange(seite.Models);
            }

            // Dokumente und Belege, auf die die Zuordnungen verweisen.
            var dokumentIds = daten.Zuordnungen
                .Where(z => z.DokumentId.HasValue)
                .Select(z => z.DokumentId!.Value)
                .Distinct()
                .ToList();
            // Distinct keeps a receipt referenced by several allocations out of the "in" list more
            // than once.
            var belegIds = daten.Zuordnungen
                .Where(z => z.BelegId.HasValue)
                .Select(z => z.BelegId!.Value)
                .Distinct()
                .ToList();

            foreach (var teil in InBloecken(dokumentIds))
            {
                var seite = await _db.Client.From<Dokument>()
                    .Where(x => x.FirmaID == firmaId)
                    .Filter("id", Operator.In, teil)
                    .Get();
                daten.Dokumente.AddRange(seite.Models);
            }

            foreach (var teil in InBloecken(belegIds))
            {
                var seite = await _db.Client.From<BelegModel>()
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("id", Operator.In, teil)
                    .Get();
                daten.Belege.AddRange(seite.Models);
            }

            // Rechnungsbelege zu den Dokumenten, die weder archiviert noch
            // storniert sind.
            var gefunden = daten.Belege.Select(b => b.Id).ToHashSet();
            // These are the Ids of the loaded documents themselves, filtered to positive values
            // and used below to match receipts by their document Id.
            var weiterBelegIds = daten.Dokumente
                .Select(d => d.ID)
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            foreach (var teil in InBloecken(weiterBelegIds))
            {
                // Paged load of receipts with type 1 whose document Id is in this block, excluding
                // archived and cancelled ones.
                var seite = await LadeAlleAsync<BelegModel>(q =>
                    q.Where(x => x.FirmaId == firmaId)
                     .Filter("dokumentid", Operator.In, teil)
                     .Filter("belegtyp", Operator.Equals, 1)
                     .Where(x => x.Archiviert == false)
                     .Where(x => x.IstStorniert == false));
                foreach (var beleg in seite)
                {
                    // HashSet.Add returns false for a receipt already loaded through an allocation
                    // or an earlier block, so each receipt Id appears once in Belege.
                    if (gefunden.Add(beleg.Id))
                        daten.Belege.Add(beleg);
                }
            }

            return daten;
        }

        // Umsatzsteuer-Status der Firma; unbekannte Arten fallen auf den
        // Standardwert zurück.
        public async Task<List<UmsatzsteuerStatusZeitraum>> GetUmsatzsteuerStatusAsync()
        {
            await _db.EnsureSessionValidAsync();
            var firmaId = FirmaId;
            try
            {
                var zeilen = await LadeAlleAsync<FirmaUmsatzsteuerStatusZeile>(
                    q => q.Where(x => x.FirmaId == firmaId));
                // Enum.IsDefined guards the cast, so an Art value outside the enum becomes default
                // instead of an undefined enum value. A null Quelle becomes an empty string.
                return zeilen.Select(z => new UmsatzsteuerStatusZeitraum
                {
                    Id = z.Id,
                    FirmaId = z.FirmaId,
                    Art = Enum.IsDefined(typeof(UmsatzsteuerStatusArt), z.Art)
                        ? (UmsatzsteuerStatusArt)z.Art
                        : default(UmsatzsteuerStatusArt),
                    GueltigVon = z.GueltigVon,
                    GueltigBis = z.GueltigBis,
                    Quelle = z.Quelle ?? string.Empty
                }).ToList();
            }
            catch
            {
                // Any failure, including the paged load, produces an empty list rather than an
                // exception.
                return new List<UmsatzsteuerStatusZeitraum>();
            }
        }

        // Wirtschaftsjahr-Geschichte der Firma.
        public async Task<List<WirtschaftsjahrZeitraum>> GetWirtschaftsjahrAsync()
        {
            await _db.EnsureSessionValidAsync();
            var firmaId = FirmaId;
            try
            {
                var zeilen = await LadeAlleAsync<FirmaWirtschaftsjahrZeile>(
                    q => q.Where(x => x.FirmaId == firmaId));
                return zeilen.Select(z => new WirtschaftsjahrZeitraum
                {
                    Id = z.Id,
                    FirmaId = z.FirmaId,
                    BeginnMonat = z.BeginnMonat,
                    GueltigVon = z.GueltigVon,
                    GueltigBis = z.GueltigBis,
                    Quelle = z.Quelle ?? string.Empty
                }).ToList();
            }
            catch
            {
                return new List<WirtschaftsjahrZeitraum>();
            }
        }

        /// <summary>
        /// Calls the database function with the company Id and reads "zeilen" and "betrag" from the
        /// JSON reply. A null reply and every other failure produce (0, 0m), which the caller
        /// cannot tell apart from a result with no differences.
        /// </summary>
        private async Task<(int zeilen, decimal betrag)> ZaehleDriftAsync(int firmaId)
        {
            try
            {
                var param = new Dictionary<string, object> { ["p_firma_id"] = firmaId };
                var antwort = await _db.Client.Rpc<JObject>("zahlungsledger_unvollstaendig", param);
                if (antwort == null) throw new InvalidOperationException("Zahlungsledger ohne Driftantwort.");
                return (antwort.Value<int>("zeilen"), antwort.Value<decimal>("betrag"));
            }
            catch
            {
                return (0, 0m);
            }
        }

        /// <summary>
        /// The caller supplies the filters. This method adds ordering by id ascending, so
        /// consecutive Range windows read a stable sequence.
        /// </summary>
        private async Task<List<T>> LadeAlleAsync<T>(
            Func<IPostgrestTable<T>, IPostgrestTable<T>> aufbau) where T : BaseModel, new()
        {
            var alle = new List<T>();
            var ab = 0;
            while (true)
            {
                var abfrage = aufbau(_db.Client.From<T>())
                    .Order("id", Ordering.Ascending)
                    .Range(ab, ab + Seite - 1);
                var seite = await abfrage.Get();
                var anzahl = seite.Models.Count;
                // The loop ends only on an empty page. For 1200 matching rows it requests 0–499,
                // 500–999 and 1000–1499 (which returns 200), then 1200–1699 returns nothing.
                if (anzahl == 0) break;
                alle.AddRange(seite.Models);
                // Advances by the number of rows actually received, not by Seite.
                ab += anzahl;
            }
            return alle;
        }

        /// <summary>
        /// Splits Ids into lists of at most 200, so 450 Ids give blocks of 200, 200 and 50, and an
        /// empty list gives none. Cast to object matches the list type passed to the "in" filter.
        /// </summary>
        private static IEnumerable<List<object>> InBloecken(List<int> ids)
        {
            for (var i = 0; i < ids.Count; i += 200)
            {
                yield return ids.Skip(i).Take(200).Cast<object>().ToList();
            }
        }
    }
}
