/*
 * Reads and writes purchase orders, their positions, the custom field definitions and the
 * per-order field values through the Supabase Postgrest client held by the shared
 * DatabaseSupabase. Every method that reaches the server first calls EnsureSessionValidAsync.
 * Every read, update and delete filters by the current FirmaId, and every insert stamps that
 * FirmaId onto the row. The list reads fetch pages of 500 rows until an empty page comes back. The
 * write methods change the objects passed in, and the delete methods remove child rows before the
 * row they belong to.
 */
using BribeRio.SharedModels;
using System.Collections.ObjectModel;

namespace BribeRio.Database
{
    public class EinkaufBestellungRepositorySupabase : IEinkaufBestellungRepository
    {
        private readonly DatabaseSupabase _db;

        /// <summary>
        /// This is re-read on every access, so it follows the current FirmenModel. With no
        /// FirmenModel it yields 0, and every filter and insert then uses company 0.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;

        public EinkaufBestellungRepositorySupabase(DatabaseSupabase db)
        {
            // A null database throws here, so later members can use _db without checks.
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        // --- Bestellungen ---
        public async Task<List<EinkaufBestellung>> GetBestellungenAsync(EinkaufBestellStatus? status = null)
        {
            await _db.EnsureSessionValidAsync();
            var alle = new List<EinkaufBestellung>();
            int von = 0;
            while (true)
            {
                // The query is rebuilt on each pass because the Range is part of the chain.
                var query = _db.Client.From<EinkaufBestellung>().Where(x => x.FirmaId == FirmaId);
                // The enum is cast into a local int so the filter expression compares the integer
                // Status column.
                if (status.HasValue) { int s = (int)status.Value; query = query.Where(x => x.Status == s); }
                // Range is inclusive at both ends, so von..von+499 asks for 500 rows. The
                // descending Id order keeps the pages stable between requests.
                var response = await query.Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Descending).Range(von, von + 500 - 1).Get();
                int anzahl = response.Models.Count;
                // The loop ends only on an empty page. For example, 1200 rows come back as 500,
                // 500 and 200, and a fourth request returns 0 rows.
                if (anzahl == 0) break;
                alle.AddRange(response.Models);
                von += anzahl;
            }
            return alle;
        }
        public async Task<List<EinkaufBestellung>> GetBestellungenByLieferantAsync(int lieferantId)
        {
            await _db.EnsureSessionValidAsync();
            var alle = new List<EinkaufBestellung>();
            int von = 0;
            while (true)
            {
                // This uses the same paging scheme as GetBestellungenAsync, narrowed to one
                // supplier and without a status filter.
                var resp = await _db.Client.From<EinkaufBestellung>()
                    .Where(x => x.FirmaId == FirmaId && x.LieferantId == lieferantId)
                    .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Descending)
                    .Range(von, von + 500 - 1).Get();
                int anzahl = resp.Models.Count;
                if (anzahl == 0) break;
                alle.AddRange(resp.Models);
                von += anzahl;
            }
            return alle;
        }

        /// <summary>
        /// Serverseitige Suche (Sendungsnummer/LieferantBestellNr/RechnungsNr ilike)
        /// statt clientseitiger Filterung globaler Listen. Gibt eine kleine,
        /// bereits Firma-gefilterte Trefferliste ohne Duplikate zurück.
        /// </summary>
        public async Task<List<EinkaufBestellung>> FindeBestellungenMitNummernAsync(
            string? sendungsnummer, string? lieferantBestellNr, string? rechnungsNr)
        {
            // Null and whitespace-only inputs become empty strings. If all three are empty, the
            // method returns an empty list without calling the server.
            string sn = (sendungsnummer ?? "").Trim();
            string lb = (lieferantBestellNr ?? "").Trim();
            string rn = (rechnungsNr ?? "").Trim();
            if (sn.Length == 0 && lb.Length == 0 && rn.Length == 0)
                return new List<EinkaufBestellung>();

            await _db.EnsureSessionValidAsync();
            var treffer = new List<EinkaufBestellung>();
            var gesehen = new HashSet<int>();

            // The local function fills the shared treffer list and gesehen set. Each column search
            // returns at most 50 rows, newest Id first. No wildcards are added, so an input
            // without % or _ matches the whole value, ignoring case.
            async Task SucheAsync(string spalte, string wert)
            {
                var resp = await _db.Client.From<EinkaufBestellung>()
                    .Where(x => x.FirmaId == FirmaId)
                    .Filter(spalte, Supabase.Postgrest.Constants.Operator.ILike, wert)
                    .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Descending)
                    .Limit(50).Get();
                // HashSet.Add returns false for an Id already seen. An order matched in two
                // columns appears once, at the place of the first search that found it, and the
                // result holds at most 150 rows.
                foreach (var h in resp.Models)
                    if (gesehen.Add(h.Id)) treffer.Add(h);
            }

            // The searches run one after another, so this order also sets the order of the result.
            if (sn.Length > 0) await SucheAsync("Sendungsnummer", sn);
            if (lb.Length > 0) await SucheAsync("LieferantBestellNr", lb);
            if (rn.Length > 0) await SucheAsync("RechnungsNr", rn);
            return treffer;
        }

        /// <summary>
        /// Lädt den Einkaufskopf inkl. Positionen.
        /// </summary>
        public async Task<EinkaufBestellung?> GetBestellungByIdAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            var response = await _db.Client.From<EinkaufBestellung>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Limit(1).Get();

            // If no row matches, including an Id that belongs to another company, the method
            // returns null and never loads the positions.
            var kopf = response.Models.FirstOrDefault();
            if (kopf is null)
                return null;

            var positionen = await GetPositionenAsync(id);
            // The head's Positionen is replaced by a new collection of the loaded rows, sorted by
            // Position.
            kopf.Positionen = new ObservableCollection<EinkaufBestellPosition>(positionen);
            return kopf;
        }

        public async Task<List<EinkaufBestellPosition>> GetPositionenAsync(int bestellungId)
        {
            await _db.EnsureSessionValidAsync();
            // This is a single request without paging, sorted by the Position field and not by Id.
            var response = await _db.Client.From<EinkaufBestellPosition>()
                .Where(x => x.BestellungId == bestellungId && x.FirmaId == FirmaId)
                .Order(x => x.Position, Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Alle Positionen des Mandanten, seitenweise geladen.
        /// </summary>
        public async Task<List<EinkaufBestellPosition>> GetAllePositionenAsync()
        {
            await _db.EnsureSessionValidAsync();
            var alle = new List<EinkaufBestellPosition>();
            int von = 0;
            while (true)
            {
                // The order is ascending by Id here, unlike the descending order of the head
                // lists. The paging follows the same 500-row scheme.
                var response = await _db.Client.From<EinkaufBestellPosition>()
                    .Where(x => x.FirmaId == FirmaId)
                    .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                    .Range(von, von + 500 - 1)
                    .Get();
                int anzahl = response.Models.Count;
                if (anzahl == 0) break;
                alle.AddRange(response.Models);
                von += anzahl;
            }
            return alle;
        }

        public async Task<EinkaufBestellung> AddBestellungAsync(EinkaufBestellung kopf,
            List<EinkaufBestellPosition> positionen)
        {
            await _db.EnsureSessionValidAsync();
            // The caller's object is changed in place. ErstelltAm and GeaendertAm get local time
            // from two separate DateTime.Now reads.
            kopf.FirmaId = FirmaId;
            kopf.ErstelltAm = DateTime.Now;
            kopf.GeaendertAm = DateTime.Now;

            var r = await _db.Client.From<EinkaufBestellung>().Insert(kopf);
            // If the insert returns no model, the caller's kopf is used, and its Id is whatever
            // the caller set.
            var inserted = r.Model ?? kopf;

            if (positionen is not null && positionen.Count > 0)
            {
                // Incoming Position values are overwritten with 0-based list order. For example,
                // three positions become 0, 1 and 2.
                int pos = 0;
                foreach (var p in positionen)
                {
                    p.BestellungId = inserted.Id;
                    p.FirmaId      = FirmaId;
                    p.Position     = pos++;

                    // Each position is a separate insert after the head. The Id from the server is
                    // copied back onto the caller's object.
                    var pr0 = await _db.Client.From<EinkaufBestellPosition>().Insert(p);
                    if (pr0.Model != null) p.Id = pr0.Model.Id;
                }
                // The collection wraps the caller's position objects, which now carry their new
                // Ids. With no positions, Positionen of the inserted head is left as it is.
                inserted.Positionen = new ObservableCollection<EinkaufBestellPosition>(positionen);
            }
            return inserted;
        }

        public async Task UpdateBestellungAsync(EinkaufBestellung kopf)
        {
            await _db.EnsureSessionValidAsync();
            // GeaendertAm is set on the caller's object before it is sent.
            kopf.GeaendertAm = DateTime.Now;
            await _db.Client.From<EinkaufBestellung>()
                .Where(x => x.Id == kopf.Id && x.FirmaId == FirmaId)
                .Update(kopf);
        }

        public async Task UpdatePositionAsync(EinkaufBestellPosition position)
        {
            await _db.EnsureSessionValidAsync();
            // The FirmaId filter means a position Id from another company updates nothing.
            await _db.Client.From<EinkaufBestellPosition>()
                .Where(x => x.Id == position.Id && x.FirmaId == FirmaId)
                .Update(position);
        }

        public async Task<EinkaufBestellPosition> AddPositionAsync(EinkaufBestellPosition position)
        {
            await _db.EnsureSessionValidAsync();
            // Only FirmaId is stamped here. BestellungId and Position must already be set by the
            // caller.
            position.FirmaId = FirmaId;
            var r = await _db.Client.From<EinkaufBestellPosition>().Insert(position);
            if (r.Model != null) position.Id = r.Model.Id;
            return position;
        }

        public async Task DeletePositionAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            await _db.Client.From<EinkaufBestellPosition>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Delete();
        }

        public async Task DeleteBestellungAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            // Positions and field values are deleted before the head, the same children-first
            // order that DeleteFeldAsync uses.
            await _db.Client.From<EinkaufBestellPosition>()
                .Where(x => x.BestellungId == id && x.FirmaId == FirmaId)
                .Delete();
            await _db.Client.From<EinkaufFeldWert>()
                .Where(x => x.BestellungId == id && x.FirmaId == FirmaId)
                .Delete();
            await _db.Client.From<EinkaufBestellung>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Delete();
        }

        // --- Zusatzfelder ---

        public async Task<List<EinkaufFeld>> GetFelderAsync()
        {
            await _db.EnsureSessionValidAsync();
            var response = await _db.Client.From<EinkaufFeld>()
                .Where(x => x.FirmaId == FirmaId).Get();
            // Sorting happens on the client: first by Reihenfolge, then by Feldname, ignoring case
            // in the current culture.
            return response.Models.OrderBy(f => f.Reihenfolge)
                                  .ThenBy(f => f.Feldname, StringComparer.CurrentCultureIgnoreCase)
                                  .ToList();
        }

        public async Task<EinkaufFeld> AddFeldAsync(EinkaufFeld feld)
        {
            ArgumentNullException.ThrowIfNull(feld);
            await _db.EnsureSessionValidAsync();
            feld.FirmaId    = FirmaId;
            feld.ErstelltAm = DateTime.Now;

            var r = await _db.Client.From<EinkaufFeld>().Insert(feld);
            // The server model is returned when present. Its Id is also copied onto the caller's
            // feld, so both objects carry the new Id.
            var inserted = r.Model ?? feld;
            feld.Id = inserted.Id;
            return inserted;
        }

        public async Task UpdateFeldAsync(EinkaufFeld feld)
        {
            ArgumentNullException.ThrowIfNull(feld);
            await _db.EnsureSessionValidAsync();
            await _db.Client.From<EinkaufFeld>()
                .Where(x => x.Id == feld.Id && x.FirmaId == FirmaId)
                .Update(feld);
        }

        public async Task DeleteFeldAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            // Werte vorher wegräumen (auch ohne DB-CASCADE tragfähig)
            await _db.Client.From<EinkaufFeldWert>()
                .Where(x => x.FeldId == id && x.FirmaId == FirmaId).Delete();
            // The definition is removed only after its values are gone.
            await _db.Client.From<EinkaufFeld>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId).Delete();
        }

        public async Task<List<EinkaufFeldWert>> GetFeldWerteAsync(int bestellungId)
        {
            // A non-positive Id, such as an order not yet saved, yields an empty list without a
            // request.
            if (bestellungId <= 0) return new List<EinkaufFeldWert>();
            await _db.EnsureSessionValidAsync();
            var response = await _db.Client.From<EinkaufFeldWert>()
                .Where(x => x.BestellungId == bestellungId && x.FirmaId == FirmaId).Get();
            return response.Models;
        }

        /// <summary>
        /// Ersetzt die Wertzeile pro Feld vollständig (Delete-then-Insert) je
        /// BestellungId — leere Werte landen gar nicht erst auf dem Server.
        /// </summary>
        public async Task SaveFeldWerteAsync(int bestellungId, List<EinkaufFeldWert> werte)
        {
            if (bestellungId <= 0) return;
            await _db.EnsureSessionValidAsync();
            // All existing values of the order are deleted first. Any field whose new value is
            // blank or missing therefore ends up with no row at all.
            await _db.Client.From<EinkaufFeldWert>()
                .Where(x => x.BestellungId == bestellungId && x.FirmaId == FirmaId).Delete();

            // A null list acts like an empty one, so the call then only deletes.
            foreach (var w in werte ?? new List<EinkaufFeldWert>())
            {
                if (string.IsNullOrWhiteSpace(w.Wert)) continue;
                w.FirmaId      = FirmaId;
                w.BestellungId = bestellungId;
                // Each remaining value gets the current company and the given order Id, and is
                // inserted as its own request.
                await _db.Client.From<EinkaufFeldWert>().Insert(w);
            }
        }

        /// <summary>
        /// Fortlaufende Bestellnummer: EK-yyyy-NNNN, ermittelt aus den
        /// vorhandenen Nummern des laufenden Jahres.
        /// </summary>
        public async Task<string> GenerateBestellNrAsync()
        {
            await _db.EnsureSessionValidAsync();

            // The prefix carries the current local year, so numbering restarts at 0001 each year.
            string prefix = $"EK-{DateTime.Today.Year}-";
            // This loads every order of the company through all pages, because the highest number
            // and the taken numbers come from that full list.
            var alleBestellungen = await GetBestellungenAsync();

            var vorhanden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int max = 0;
            foreach (var bst in alleBestellungen)
            {
                // The set collects every non-empty number of any year, ignoring case, so
                // candidates can be checked against all of them.
                string nr = bst?.BestellNr ?? "";
                if (nr.Length == 0) continue;
                vorhanden.Add(nr);
                if (nr.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    string rest = nr.Substring(prefix.Length);
                    // Only a suffix of exactly four characters counts toward max. For example, a
                    // suffix of 0042 gives 42, while a five-digit suffix is not counted but still
                    // blocks its own number in vorhanden.
                    if (rest.Length == 4 && int.TryParse(rest, out int n) && n > max) max = n;
                }
            }

            // Vom Maximum nach oben den ersten freien Platz nehmen.
            for (int n = max + 1; n < max + 1000; n++)
            {
                // D4 pads to at least four digits. For example, with max 42 the first candidate
                // ends in 0043, and from 10000 on the candidates have five digits.
                string kandidat = $"{prefix}{n:D4}";
                if (!vorhanden.Contains(kandidat)) return kandidat;
            }
            // This is reached only when all 999 candidates above max are already taken.
            throw new InvalidOperationException(
                $"Der Bestellnummernkreis {prefix} ist erschöpft.");
        }

        /// <summary>
        /// Alle Einkaufspositionen, mit denen ein Produkt über
        /// ProduktId verknüpft ist, samt der Kopfdaten der zugehörigen
        /// Bestellung als flache Zeile. Stornierte Bestellungen werden gefiltert.
        /// </summary>
        public async Task<List<ProduktEinkaufZeile>> GetEinkaeufeByProduktAsync(int produktId)
        {
            await _db.EnsureSessionValidAsync();

            var posResp = await _db.Client.From<EinkaufBestellPosition>()
                .Where(x => x.ProduktId == produktId && x.FirmaId == FirmaId).Get();
            // A null model list is treated as empty, and no positions means no head request.
            var positionen = posResp.Models ?? new List<EinkaufBestellPosition>();
            if (positionen.Count == 0) return new List<ProduktEinkaufZeile>();

            // The distinct order Ids are boxed to object because the In filter takes a list of
            // values.
            var bestellIds = positionen.Select(p => p.BestellungId).Distinct().Cast<object>().ToList();
            var kopfResp = await _db.Client.From<EinkaufBestellung>()
                .Where(x => x.FirmaId == FirmaId).Filter("Id", Supabase.Postgrest.Constants.Operator.In, bestellIds).Get();
            // Heads are keyed by Id so each position can find its order in constant time.
            var kopfMap = (kopfResp.Models ?? new List<EinkaufBestellung>()).ToDictionary(k => k.Id);

            var zeilen = new List<ProduktEinkaufZeile>();
            foreach (var pos in positionen)
            {
                // Positions whose head was not returned are left out, and so are positions of
                // cancelled orders.
                if (!kopfMap.TryGetValue(pos.BestellungId, out var kopf)) continue;
                if (kopf.StatusEnum == EinkaufBestellStatus.Storniert) continue;
                // Each position becomes one flat row. Datum falls back to ErstelltAm when there is
                // no Bestelldatum, and missing texts become empty strings.
                zeilen.Add(new ProduktEinkaufZeile
                {
                    BestellungId = kopf.Id,
                    BestellNr    = kopf.BestellNr ?? "",
                    Datum        = kopf.Bestelldatum ?? kopf.ErstelltAm,
                    LieferantId  = kopf.LieferantId,
                    LieferantName = kopf.LieferantName ?? "",
                    Menge        = pos.Menge,
                    GelieferteMenge = pos.GelieferteMenge,
                    EkPreisNetto = pos.EkPreisNetto,
                    MwstSatz     = pos.MwstSatz,
                    Notiz        = kopf.Notiz ?? "",
                    BelegUrl     = kopf.BelegUrl ?? "",
                    Status       = kopf.Status
                });
            }
            // The newest rows come first. Rows without a date map to DateTime.MinValue and sort
            // last.
            return zeilen.OrderByDescending(z => z.Datum ?? DateTime.MinValue).ToList();
        }
    }
}
