/*
 * Reads and writes purchase orders, their positions, free fields and field values, and books goods
 * receipts, all through the Supabase Postgrest client held by DatabaseSupabase. Every query and
 * write is filtered by the firm of the current session. Saving a whole order goes through the
 * server function einkauf_vorgang_speichern; when LagerFaehigkeitFehlt.Ist recognises the function
 * as missing, a multi-step insert or update path runs instead. Full lists are fetched in pages of
 * 500 until an empty page comes back, and order timestamps are marked as UTC through MitUtcZeiten
 * before callers see them. Public methods call EnsureSessionValidAsync before their first backend
 * request.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Einkauf;
using BribeRio.SharedModels.Lager;
using Supabase.Postgrest;
using Supabase.Postgrest.Responses;
using BribeRio.Database.Lager;
using BribeRio.Database.Einkauf;
using Supabase.Postgrest.Constants;
using System.Collections.ObjectModel;

namespace BribeRio.Database
{
    /// <summary>
    /// Implements both the order repository and the atomic goods receipt repository on one shared
    /// DatabaseSupabase instance.
    /// </summary>
    public class EinkaufBestellungRepositorySupabase : IEinkaufBestellungRepository, IEinkaufWareneingangAtomarRepository
    {
        /// <summary>
        /// Supplies the Postgrest client, the session with its user id, and the firm model that
        /// every filter here depends on.
        /// </summary>
        private readonly DatabaseSupabase _db;

        /// <summary>
        /// Falls back to 0 when no firm model is loaded, so queries using this property run with a
        /// firm filter of 0 instead of throwing. GetFirmaIdOrThrow is the variant that throws.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;

        public EinkaufBestellungRepositorySupabase(DatabaseSupabase db)
        {
            // A null database fails at construction, so no method needs to check _db later.
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        // Datum UTC deklarieren: Datumsangaben aus dem Backend kommen
        // als Utc-Wert, nie als lokaler; der Vertrag gilt für alle Stellen, die
        // Bestellungsdaten lesen (Abruf, Bestellnummernsuche), nicht nur für den Abruf.
        private static EinkaufBestellung MitUtcZeiten(EinkaufBestellung b)
        {
            // A timestamp is rewritten only when it has a value whose Kind is not Utc; nulls and
            // values already in UTC stay as they are. The object is changed in place and also
            // returned, so the helper works inside Select and as a plain statement.
            if (b.OhneLagerbuchungAm is { } lb && lb.Kind != DateTimeKind.Utc)
                b.OhneLagerbuchungAm = PostgrestZeit.AlsUtc(lb);
            if (b.GesendetAm is { } ges && ges.Kind != DateTimeKind.Utc)
                b.GesendetAm = PostgrestZeit.AlsUtc(ges);
            if (b.BestaetigtAm is { } best && best.Kind != DateTimeKind.Utc)
                b.BestaetigtAm = PostgrestZeit.AlsUtc(best);
            if (b.ErinnertAm is { } erin && erin.Kind != DateTimeKind.Utc)
                b.ErinnertAm = PostgrestZeit.AlsUtc(erin);
            return b;
        }

        // ==============================
        // Wareneingang atomar
        // ==============================

        /// <summary>
        /// Lagerbuchung einer Bestellung als EINE Serverfunktion.
        /// Der Auftrag muss zur angemeldeten Firma und zum angemeldeten Benutzer
        /// gehören; das Ergebnis ist der gespeicherte Stand der Buchung.
        /// </summary>
        public async Task<EinkaufWareneingangStand> BucheWareneingangAtomarAsync(EinkaufWareneingangAuftrag auftrag)
        {
            await _db.EnsureSessionValidAsync();
            // Both the firm and the user must match. A session without a user id, or with one that
            // is not a Guid, fails TryParse and is rejected just like a foreign user.
            if (auftrag.FirmaId != _db.GetFirmaIdOrThrow() ||
                !Guid.TryParse(_db.Session?.User?.Id, out var uid) || auftrag.BenutzerId != uid)
                throw new InvalidOperationException(
                    "Wareneingang gehört nicht zur angemeldeten Firma oder zum Benutzer.");

            // EinkaufWareneingangsFormat builds the JSON order, which goes to the server function
            // as the single parameter p_auftrag. LiesStand reads the saved state back from the raw
            // response content.
            JObject jAuftrag = EinkaufWareneingangsFormat.Erstelle(auftrag);
            Dictionary<string, object?> param = new() { ["p_auftrag"] = jAuftrag };
            Supabase.Postgrest.Responses.BaseResponse antwort =
                await _db.Client.Rpc("einkauf_wareneingang_atomar", param);
            return EinkaufWareneingangsFormat.LiesStand(antwort.Content);
        }

        // ==============================
        // Bestellungen
        // ==============================
        public async Task<List<EinkaufBestellung>> GetBestellungenAsync(
            EinkaufBestellStatus? status = null)
        {
            await _db.EnsureSessionValidAsync();

            // Seitenweise abholen, nicht nur die ersten 500: der
            // Rechnungsabgleich muss ALLE Bestellungen sehen.
            // Sortiert nach dem Primärschlüssel: keine Zeile
            // doppelt oder gar nicht zwischen zwei Seiten liefern.
            int pagingGroesse = 500;
            List<EinkaufBestellung> alle = new List<EinkaufBestellung>();
            int von = 0;
            while (true)
            {
                // The query is built anew for each page, so each request carries only the current
                // status filter and Range.
                var query = _db.Client.From<EinkaufBestellung>()
                    .Where(x => x.FirmaId == FirmaId);

                if (status.HasValue)
                {
                    int s = (int)status.Value;
                    // The enum is cast to int into a local first, so the filter compares the
                    // stored integer column.
                    query = query.Where(x => x.Status == s);
                }

                // Range is inclusive at both ends: von 0 asks for rows 0 to 499, the next page for
                // 500 to 999. With 1,234 orders the pages hold 500, 500 and 234 rows, and a fourth
                // request returns 0 and ends the loop.
                ModeledResponse<EinkaufBestellung> antwort = await query
                    .Order(x => x.Id, Ordering.Descending)
                    .Range(von, von + pagingGroesse - 1)
                    .Get();
                int geliefert = antwort.Models.Count;
                if (geliefert == 0) break;
                alle.AddRange(antwort.Models.Select(MitUtcZeiten));
                // The offset moves by the number of rows actually delivered, not by the page size,
                // so a short page is followed by one more request.
                von += geliefert;
            }
            return alle;
        }

        /// <summary>
        /// Alle Bestellungen genau eines Lieferanten, ohne Statusgrenze, seitenweise
        /// vollständig abgeholt.
        /// </summary>
        public async Task<List<EinkaufBestellung>> GetBestellungenByLieferantAsync(int lieferantId)
        {
            await _db.EnsureSessionValidAsync();

            // Seitenweise und nach Primärschlüssel sortiert, wie der Gesamtabruf.
            int pagingGroesse = 500;
            List<EinkaufBestellung> alle = new List<EinkaufBestellung>();
            int von = 0;
            while (true)
            {
                // Same paging scheme as GetBestellungenAsync, with the supplier id added to the
                // firm filter and no status filter.
                ModeledResponse<EinkaufBestellung> antwort = await _db.Client
                    .From<EinkaufBestellung>()
                    .Where(x => x.FirmaId == FirmaId && x.LieferantId == lieferantId)
                    .Order(x => x.Id, Ordering.Descending)
                    .Range(von, von + pagingGroesse - 1)
                    .Get();
                int geliefert = antwort.Models.Count;
                if (geliefert == 0) break;
                alle.AddRange(antwort.Models.Select(MitUtcZeiten));
                von += geliefert;
            }
            return alle;
        }

        /// <summary>
        /// Bestellungen gezielt nach Sendungs-, Lieferanten-Bestell- oder Rechnungsnummer
        /// suchen: der Rechnungsabgleich darf sich nicht darauf
        /// verlassen, dass eine Bestellung in einer Gesamtliste steht. Verglichen
        /// wird ohne Beachtung der Groß-/Kleinschreibung; jede Bestellung erscheint
        /// nur einmal im Ergebnis.
        /// </summary>
        public async Task<List<EinkaufBestellung>> FindeBestellungenMitNummernAsync(
            string? sendungsnummer, string? lieferantBestellNr, string? rechnungsNr)
        {
            // Null becomes an empty string and whitespace is trimmed. When all three numbers are
            // empty, an empty list returns without a session check or a request.
            string sn = (sendungsnummer ?? "").Trim();
            string lb = (lieferantBestellNr ?? "").Trim();
            string rn = (rechnungsNr ?? "").Trim();
            if (sn.Length == 0 && lb.Length == 0 && rn.Length == 0)
                return new List<EinkaufBestellung>();
            await _db.EnsureSessionValidAsync();

            List<EinkaufBestellung> treffer = new List<EinkaufBestellung>();
            // Shared by all searches: an order that matches both its Sendungsnummer and its
            // RechnungsNr is added only once, at the place where the first search found it.
            HashSet<int> gesehen = new HashSet<int>();
            // The value is passed without added wildcards, so the ILike filter compares it with
            // the whole column value, ignoring case.
            async Task SucheAsync(string spalte, string wert)
            {
                // Je Spalte höchstens 50 Kandidaten, die neuesten zuerst.
                ModeledResponse<EinkaufBestellung> antwort = await _db.Client.From<EinkaufBestellung>()
                    .Where(x => x.FirmaId == FirmaId)
                    .Filter(spalte, Operator.ILike, wert)
                    .Order(x => x.Id, Ordering.Descending)
                    .Limit(50)
                    .Get();
                foreach (EinkaufBestellung b in antwort.Models)
                {
                    // HashSet.Add returns false for an Id already collected, which skips the
                    // duplicate.
                    if (!gesehen.Add(b.Id)) continue;
                    treffer.Add(MitUtcZeiten(b));
                }
            }

            // The searches run one after another in this order, so the result lists Sendungsnummer
            // hits first, then LieferantBestellNr, then RechnungsNr, with at most 50 per searched
            // column and so at most 150 in total.
            if (sn.Length > 0) await SucheAsync("Sendungsnummer", sn);
            if (lb.Length > 0) await SucheAsync("LieferantBestellNr", lb);
            if (rn.Length > 0) await SucheAsync("RechnungsNr", rn);
            return treffer;
        }

        public async Task<EinkaufBestellung?> GetBestellungByIdAsync(int id)
        {
            await _db.EnsureSessionValidAsync();

            // The firm filter makes an order of another firm look the same as a missing one: null
            // is returned.
            ModeledResponse<EinkaufBestellung> kopfRes = await _db.Client.From<EinkaufBestellung>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Limit(1)
                .Get();

            var kopf = kopfRes.Models.FirstOrDefault();
            if (kopf == null) return null;
            // The return value is not needed because MitUtcZeiten changes the header in place.
            MitUtcZeiten(kopf);

            // Positions are loaded in a second request and replace the header's Positionen
            // collection completely.
            var positionen = await GetPositionenAsync(id);
            kopf.Positionen = new ObservableCollection<EinkaufBestellPosition>(positionen);

            return kopf;
        }

        public async Task<List<EinkaufBestellPosition>> GetPositionenAsync(int bestellungId)
        {
            await _db.EnsureSessionValidAsync();

            // Sorted by Position, the number the save paths set to the position's list index.
            var response = await _db.Client.From<EinkaufBestellPosition>()
                .Where(x => x.BestellungId == bestellungId && x.FirmaId == FirmaId)
                .Order(x => x.Position, Ordering.Ascending)
                .Get();

            return response.Models;
        }

        /// <summary>
        /// Holt alle Bestellpositionen dieser Firma in einem Schwung ab,
        /// damit Aufrufer sie selbst z.B. nach BestellungId gruppieren können,
        /// statt je Bestellung einzeln GetPositionenAsync aufzurufen.
        /// </summary>
        public async Task<List<EinkaufBestellPosition>> GetAllePositionenAsync()
        {
            await _db.EnsureSessionValidAsync();

            // Seitenweise abholen, nicht nur die ersten 500: der
            // Rechnungsabgleich braucht ALLE Positionen.
            int pagingGroesse = 500;
            List<EinkaufBestellPosition> alle = new List<EinkaufBestellPosition>();
            int von = 0;
            while (true)
            {
                // Unlike the order lists, the positions are sorted ascending by Id.
                var antwort = await _db.Client
                    .From<EinkaufBestellPosition>()
                    .Where(x => x.FirmaId == FirmaId)
                    // Sortiert nach dem Primärschlüssel
                    .Order(x => x.Id, Ordering.Ascending)
                    .Range(von, von + pagingGroesse - 1)
                    .Get();
                int geliefert = antwort.Models.Count;
                if (geliefert == 0) break;
                alle.AddRange(antwort.Models);
                von += geliefert;
            }
            return alle;
        }

        public async Task<EinkaufBestellung> AddBestellungAsync(
            EinkaufBestellung kopf,
            List<EinkaufBestellPosition> positionen)
        {
            // A null position list is treated as an order without positions.
            if (kopf is null) throw new ArgumentNullException(nameof(kopf));
            positionen ??= new List<EinkaufBestellPosition>();

            await _db.EnsureSessionValidAsync();
            // The header always receives the session firm from the property, so a firm set by the
            // caller is overwritten.
            kopf.FirmaId = FirmaId;

            // Als atomare Funktion: Kopf und Positionen entstehen
            // in einer Transaktion. Ist die Funktion noch nicht eingespielt,
            // läuft der bisherige zweiteilige Weg als Rückfall.
            var jKopf = EinkaufVorgangJson.Kopf(kopf);
            // Header and every position are sent with Id 0, as new rows, and the columns named in
            // EinkaufSpalten367 are removed from the JSON before the call.
            jKopf["Id"] = 0;
            foreach (string spalte in EinkaufSpalten367.Kopf)
                jKopf.Remove(spalte);
            var jPos = EinkaufVorgangJson.Positionen(positionen);
            foreach (var jp in jPos.OfType<JObject>())
            {
                jp["Id"] = 0;
                foreach (string spalte in EinkaufSpalten367.Position)
                    jp.Remove(spalte);
            }

            // No expected version is passed for a new order. A null result means the server
            // function is missing, and the multi-step creation runs instead.
            EinkaufVorgangGespeichert? ergebnis =
                await FunktionAsync(jKopf, jPos, erwarteteVersion: null);
            if (ergebnis is null)
                ergebnis = await AltAnlegenAsync(kopf, positionen);   // mit Rückfall
            var stand = ergebnis;

            // The ids are mapped back by index: with three positions, position 0 receives
            // PositionIds[0] and so on, and each Position number becomes 0, 1 or 2. This relies on
            // the result listing the ids in the order the positions were sent.
            kopf.Id = stand.Id;
            kopf.Version = stand.Version;
            for (int i = 0; i < positionen.Count; i++)
            {
                positionen[i].Id = stand.PositionIds[i];
                positionen[i].BestellungId = stand.Id;
                positionen[i].FirmaId = FirmaId;
                positionen[i].Position = i;
            }
            // For an empty list the header's existing Positionen collection is left as it was.
            if (positionen.Count > 0)
                kopf.Positionen = new ObservableCollection<EinkaufBestellPosition>(positionen);

            return kopf;
        }

        // ==============================
        // Vorgangsspeicherung atomar
        // ==============================

        /// <summary>
        /// Speichert die Bestellung als EINE Datenbankfunktion
        /// (einkauf_vorgang_speichern): Kopf und alle Positionen stehen zusammen.
        /// Fehlt die Funktion noch (<see cref="LagerFaehigkeitFehlt"/>),
        /// bleibt der bisherige zweiteilige Weg als Rückfall.
        /// </summary>
        public async Task<EinkaufVorgangGespeichert> SpeichereVorgangAsync(
            EinkaufBestellung kopf,
            IReadOnlyList<EinkaufBestellPosition> positionen,
            int? erwarteteVersion)
        {
            if (kopf is null) throw new ArgumentNullException(nameof(kopf));
            if (positionen is null) throw new ArgumentNullException(nameof(positionen));

            await _db.EnsureSessionValidAsync();
            // Unlike the FirmaId property, this throws when no firm is known. The firm is set only
            // on new headers (Id 0 or less); existing headers keep theirs.
            int firmaId = _db.GetFirmaIdOrThrow();
            if (kopf.Id <= 0) kopf.FirmaId = firmaId;

            // Unlike AddBestellungAsync, the JSON goes out unchanged, with the caller's expected
            // version as p_version.
            EinkaufVorgangGespeichert? ergebnis = await FunktionAsync(
                EinkaufVorgangJson.Kopf(kopf),
                EinkaufVorgangJson.Positionen(positionen),
                erwarteteVersion);
            // The header Id picks the fallback: 0 or less creates a new order, anything else
            // changes an existing one. Both fallbacks report version 0 and set Rueckfall.
            if (ergebnis is null)
                // Rückfall: zweiteiliger Weg.
                ergebnis = kopf.Id <= 0
                    ? await AltAnlegenAsync(kopf, positionen)
                    : await AltAendernAsync(kopf, positionen);
            return ergebnis;
        }

        /// <summary>
        /// Returns null only when the function is missing. A Postgrest error that
        /// EinkaufVorgangJson.Konflikt recognises is rethrown as its conflict exception; every
        /// other exception passes through unchanged.
        /// </summary>
        private async Task<EinkaufVorgangGespeichert?> FunktionAsync(
            JObject kopf, JArray positionen, int? erwarteteVersion)
        {
            try
            {
                Supabase.Postgrest.Responses.BaseResponse ergebnis =
                    await _db.Client.Rpc("einkauf_vorgang_speichern", new Dictionary<string, object?>
                    {
                        ["p_kopf"] = kopf,
                        ["p_positionen"] = positionen,
                        ["p_version"] = erwarteteVersion,
                    });
                return EinkaufVorgangJson.LiesErgebnis(ergebnis.Content);
            }
            catch (Exception ex) when (LagerFaehigkeitFehlt.Ist(ex))
            {
                return null;   // Funktion ist noch nicht eingespielt
            }
            catch (Supabase.Postgrest.Exceptions.PostgrestException ex)
                when (EinkaufVorgangJson.Konflikt(ex.Message, ex) is { } konflikt)
            {
                throw konflikt;
            }
        }

        /// <summary>
        /// Altweg ohne die Funktion (Rückfall): Kopf anlegen, dann jede
        /// Position einzeln anlegen und ihre Id sammeln.
        /// </summary>
        private async Task<EinkaufVorgangGespeichert> AltAnlegenAsync(
            EinkaufBestellung kopf, IReadOnlyList<EinkaufBestellPosition> positionen)
        {
            // Without a session user both creator fields hold an empty string. Timestamps use
            // local time from DateTime.Now.
            string aktuellerUser = _db.Session?.User?.Id ?? string.Empty;
            kopf.FirmaId = this.FirmaId;
            kopf.ErstelltAm = DateTime.Now;
            kopf.GeaendertAm = DateTime.Now;
            kopf.ErstelltVon = aktuellerUser;
            kopf.GeaendertVon = aktuellerUser;

            Supabase.Postgrest.Responses.ModeledResponse<EinkaufBestellung> kopfRes =
                await _db.Client.From<EinkaufBestellung>().Insert(EinkaufKalendertage.FuerSchreiben(kopf));
            int bestellungId = (kopfRes.Model
                ?? throw new InvalidOperationException("Die Bestellung wurde nicht angelegt.")).Id;

            List<int> ids = new List<int>(positionen.Count);
            // Each position is a separate insert. If one fails, the header and the positions
            // before it already exist.
            for (int i = 0; i < positionen.Count; i++)
            {
                EinkaufBestellPosition pos = positionen[i];
                pos.BestellungId = bestellungId;
                pos.FirmaId = this.FirmaId;
                pos.Position = i;
                var posRes = await _db.Client.From<EinkaufBestellPosition>().Insert(pos);
                ids.Add((posRes.Model
                    ?? throw new InvalidOperationException("Eine Bestellposition wurde nicht angelegt.")).Id);
            }
            return new EinkaufVorgangGespeichert(bestellungId, 0, ids) { Rueckfall = true };
        }

        /// <summary>
        /// Ändern im Rückfall: Positionen, die im Dialog entfernt
        /// wurden, löschen; bekannte zurückschreiben; neue anlegen; am Ende den
        /// Kopf neu speichern.
        /// </summary>
        private async Task<EinkaufVorgangGespeichert> AltAendernAsync(
            EinkaufBestellung kopf, IReadOnlyList<EinkaufBestellPosition> positionen)
        {
            // The current positions in the database, keyed by Id, serve as the reference for
            // deletes, conflicts and kept delivery quantities.
            Dictionary<int, EinkaufBestellPosition> bereits =
                (await GetPositionenAsync(kopf.Id)).ToDictionary(p => p.Id);

            // Positions with Id 0 or less are new and never count as kept. Every stored Id missing
            // from the input is deleted, in ascending order.
            HashSet<int> eingabe = positionen
                .Where(p => p.Id > 0).Select(p => p.Id).ToHashSet();
            List<int> zuLoeschen = bereits.Keys.Where(k => !eingabe.Contains(k)).OrderBy(k => k).ToList();

            // Gelieferte oder stornierte Positionen dürfen nicht gelöscht werden;
            // der Vorgang muss dann neu geladen werden.
            foreach (int id in zuLoeschen)
            {
                // All deletions are checked before any is carried out, so a conflict leaves every
                // position in place. Example: Ids 4 and 7 are missing from the input and 7 has a
                // delivered quantity of 2; the conflict names "7" and position 4 is not deleted
                // either.
                if (bereits[id].GelieferteMenge > 0 || bereits[id].StornierteMenge > 0)
                    throw new EinkaufVorgangKonfliktException(
                        "position_geliefert", id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            foreach (int id in zuLoeschen)
                await DeletePositionAsync(id);

            List<int> ids = new List<int>(positionen.Count);
            for (int i = 0; i < positionen.Count; i++)
            {
                EinkaufBestellPosition pos = positionen[i];
                pos.BestellungId = kopf.Id;
                pos.FirmaId = this.FirmaId;
                pos.Position = i;

                if (pos.Id > 0)
                {
                    // An Id that the input carries but the database no longer lists for this order
                    // counts as changed meanwhile.
                    if (!bereits.TryGetValue(pos.Id, out var frueher))
                        throw new EinkaufVorgangKonfliktException("inzwischen_geaendert");
                    // Lieferwerte bleiben aus dem Bestand
                    pos.GelieferteMenge = frueher.GelieferteMenge;
                    // Delivered and cancelled quantities always come from the stored row, so the
                    // values the dialog sent are discarded.
                    pos.StornierteMenge = frueher.StornierteMenge;
                    await UpdatePositionAsync(pos);
                    ids.Add(pos.Id);
                }
                else
                {
                    var posRes = await _db.Client.From<EinkaufBestellPosition>().Insert(pos);
                    ids.Add((posRes.Model
                        ?? throw new InvalidOperationException(
                            "Eine Bestellposition wurde nicht angelegt.")).Id);
                }
            }

            // Falls back to the header's previous value when no session user is known.
            kopf.GeaendertVon = _db.Session?.User?.Id ?? kopf.GeaendertVon;
            // The header is written last, after all position changes have succeeded.
            await UpdateBestellungAsync(kopf);
            return new EinkaufVorgangGespeichert(kopf.Id, 0, ids) { Rueckfall = true };
        }

        public async Task UpdateBestellungAsync(EinkaufBestellung kopf)
        {
            await _db.EnsureSessionValidAsync();
            // The change time is set to local time on the passed header before it is written
            // through FuerSchreiben.
            kopf.GeaendertAm = DateTime.Now;
            await _db.Client.From<EinkaufBestellung>()
                .Where(x => x.Id == kopf.Id && x.FirmaId == FirmaId)
                .Update(EinkaufKalendertage.FuerSchreiben(kopf));
        }

        public async Task UpdatePositionAsync(EinkaufBestellPosition position)
        {
            await _db.EnsureSessionValidAsync();
            // Only the row with this Id and the session firm is updated; a foreign or missing Id
            // changes nothing and raises no error here.
            await _db.Client.From<EinkaufBestellPosition>()
                .Where(x => x.Id == position.Id && x.FirmaId == FirmaId)
                .Update(position);
        }

        public async Task<EinkaufBestellPosition> AddPositionAsync(EinkaufBestellPosition position)
        {
            await _db.EnsureSessionValidAsync();
            position.FirmaId = FirmaId;
            // If the insert returns no model, the position comes back with its previous Id
            // unchanged.
            var response = await _db.Client.From<EinkaufBestellPosition>().Insert(position);
            if (response.Model != null)
                position.Id = response.Model.Id;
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

            // Lines and field values go first. If the header delete then fails, the order remains
            // without them rather than them remaining without an order.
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

        /// <summary>"Nicht ins Lager": Lagerbuchung dauerhaft stilllegen bzw. wieder
        /// freigeben (242.3).
        /// </summary>
        public async Task SetzeOhneLagerbuchungAsync(int bestellungId, bool gesetzt, string? von)
        {
            // Ids of 0 or less are rejected before any session check.
            if (bestellungId <= 0)
                throw new ArgumentOutOfRangeException(nameof(bestellungId), bestellungId, null);
            await _db.EnsureSessionValidAsync();
            int firmaId = _db.GetFirmaIdOrThrow();
            // Von nur bei gesetzter Marke und mit Inhalt schreiben (249.4).
            string? vonWert = gesetzt && !string.IsNullOrWhiteSpace(von) ? von.Trim() : null;
            Supabase.Postgrest.Responses.ModeledResponse<EinkaufBestellung> ergebnis;
            try
            {
                // Selecting Id makes the update return the changed rows, so their count shows
                // whether Id and firm matched any order.
                ergebnis = await _db.Client.From<EinkaufBestellung>()
                    .Select("Id")
                    .Where(x => x.Id == bestellungId)
                    .Where(x => x.FirmaId == firmaId)
                    .Set(x => x.OhneLagerbuchungAm, gesetzt ? DateTime.UtcNow : null)
                    .Set(x => x.OhneLagerbuchungVon, vonWert)
                    .Update();
            }
            catch (Exception ex)
                when (BribeRio.SharedModels.Einkauf.EinkaufNichtEingerichtetException
                          .IstFehlend(ex, "ohne_lagerbuchung"))
            {
                // Ältere Datenbank ohne die Spalte (310.19)
                throw new BribeRio.SharedModels.Einkauf.EinkaufNichtEingerichtetException(
                    "nicht_ins_lager", ex);
            }
            // Kein Treffer: die Stilllegung wäre nie wirksam geworden.
            if (ergebnis.Models.Count == 0)
                throw new InvalidOperationException(
                    $"„Nicht ins Lager“: Die Bestellung {bestellungId} gibt es nicht mehr, " +
                    "oder sie gehört zu einer anderen Firma.");
        }

        // ==============================
        // Freie Felder & deren Inhalte (1:n)
        // ==============================
        public async Task<List<EinkaufFeld>> GetFelderAsync()
        {
            await _db.EnsureSessionValidAsync();
            // Sorting happens on the client after the fetch; field names with equal Reihenfolge
            // are compared with the current culture, ignoring case.
            var response = await _db.Client.From<EinkaufFeld>()
                .Where(x => x.FirmaId == FirmaId)
                .Get();
            // Nach Reihenfolge sortiert, bei Gleichstand nach Feldname.
            return response.Models
                .OrderBy(f => f.Reihenfolge)
                .ThenBy(f => f.Feldname, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        public async Task<EinkaufFeld> AddFeldAsync(EinkaufFeld feld)
        {
            ArgumentNullException.ThrowIfNull(feld);
            await _db.EnsureSessionValidAsync();
            feld.FirmaId = FirmaId;
            feld.ErstelltAm = DateTime.Now;
            var response = await _db.Client.From<EinkaufFeld>().Insert(feld);
            // If the insert returns no model, the passed field itself is returned with its
            // previous Id.
            var created = response.Model ?? feld;
            feld.Id = created.Id;
            return created;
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
            // Zwei Schritte, beide firmenscharf: erst die Werte, dann die
            // Definition — sonst blieben verwaiste Werte zurück.
            await _db.Client.From<EinkaufFeldWert>()
                .Where(x => x.FeldId == id && x.FirmaId == FirmaId)
                .Delete();
            await _db.Client.From<EinkaufFeld>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Delete();
        }

        public async Task<List<EinkaufFeldWert>> GetFeldWerteAsync(int bestellungId)
        {
            // An order without an Id has no stored values, so the empty list comes back without a
            // request.
            if (bestellungId <= 0) return new List<EinkaufFeldWert>();
            await _db.EnsureSessionValidAsync();
            var response = await _db.Client.From<EinkaufFeldWert>()
                .Where(x => x.BestellungId == bestellungId && x.FirmaId == FirmaId)
                .Get();
            return response.Models;
        }

        public async Task SaveFeldWerteAsync(int bestellungId, List<EinkaufFeldWert> werte)
        {
            if (bestellungId <= 0) return;   // ohne Id (neuer Vorgang) nichts zu speichern
            await _db.EnsureSessionValidAsync();
            // Bisherige Werte der Bestellung ersetzen: erst löschen, dann die
            // nicht leeren neu anlegen.
            await _db.Client.From<EinkaufFeldWert>()
                .Where(x => x.BestellungId == bestellungId && x.FirmaId == FirmaId)
                .Delete();
            // The old values are already deleted at this point; blank values are skipped, so
            // clearing a field means it simply has no row afterwards. A null list leaves the order
            // with no values at all.
            foreach (EinkaufFeldWert wert in werte ?? new List<EinkaufFeldWert>())
            {
                if (string.IsNullOrWhiteSpace(wert.Wert)) continue;
                wert.FirmaId = FirmaId;
                wert.BestellungId = bestellungId;
                await _db.Client.From<EinkaufFeldWert>().Insert(wert);
            }
        }

        /// <summary>
        /// Nächste freie Bestellnummer im Format EK-Jahr-nnnn aus den vorhandenen
        /// Nummern der Firma.
        /// </summary>
        public async Task<string> GenerateBestellNrAsync()
        {
            await _db.EnsureSessionValidAsync();
            // The year comes from the local date and forms the prefix, for example EK-<year>-.
            int year = DateTime.Today.Year;
            string prefix = $"EK-{year}-";

            // Alle Bestellungen der Firma, seitenweise wie der Gesamtabruf, damit keine Nummer fehlt.
            var alle = await GetBestellungenAsync();

            // Holds every number regardless of year and case, so a hand-made number within the
            // range is never handed out twice.
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int maxYearId = 0;
            foreach (var b in alle)
            {
                string nr = b?.BestellNr ?? "";
                if (nr.Length == 0) continue;
                existing.Add(nr);
                if (nr.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    string tail = nr.Substring(prefix.Length);
                    // Only a tail of exactly four characters that parses counts: "EK-<year>-0042"
                    // yields 42, while "EK-<year>-42" is ignored for the maximum.
                    if (tail.Length == 4 && int.TryParse(tail, out int parsed) && parsed > maxYearId)
                        maxYearId = parsed;
                }
            }
            // Starts after the highest number found: with 0007 and 0012 present the result is
            // 0013. The loop tries up to 999 candidates.
            for (int n = maxYearId + 1; n < maxYearId + 1000; n++)
            {
                string candidate = $"{prefix}{n:D4}";
                if (!existing.Contains(candidate)) return candidate;
            }
            throw new InvalidOperationException(
                $"Der Bestellnummernkreis {prefix} ist erschöpft.");
        }

        // Hinweis auf bestellte Artikel
        public async Task<List<ProduktEinkaufZeile>> GetEinkaeufeByProduktAsync(int produktId)
        {
            await _db.EnsureSessionValidAsync();

            // Erst alle Positionen mit dieser Produkt-Id holen
            var posRes = await _db.Client.From<EinkaufBestellPosition>()
                .Where(x => x.ProduktId == produktId && x.FirmaId == FirmaId)
                .Get();
            var positionen = posRes.Models;
            if (positionen.Count == 0)
                return new List<ProduktEinkaufZeile>();

            // Dann die zugehörigen Bestellungen nachladen (gefiltert per Id-In-Liste)
            var bestellungIds = positionen.Select(p => p.BestellungId).Distinct().Cast<object>().ToList();
            var kopfRes = await _db.Client.From<EinkaufBestellung>()
                .Where(x => x.FirmaId == FirmaId)
                .Filter("Id", Operator.In, bestellungIds)
                .Get();
            var bestellungenById = kopfRes.Models.ToDictionary(k => k.Id);

            // Nicht storniert, der Rest zaehlt als bestellt
            var ergebnis = new List<ProduktEinkaufZeile>();
            foreach (var pos in positionen)
            {
                // Positions whose header was not returned are skipped, and so are cancelled
                // orders.
                if (!bestellungenById.TryGetValue(pos.BestellungId, out var kopf)) continue;
                if (kopf.StatusEnum == EinkaufBestellStatus.Storniert) continue;

                ergebnis.Add(new ProduktEinkaufZeile
                {
                    BestellungId = kopf.Id,
                    PositionId = pos.Id,
                    BestellNr = kopf.BestellNr ?? "",
                    Datum = kopf.Bestelldatum ?? kopf.ErstelltAm,
                    LieferantId = kopf.LieferantId,
                    LieferantName = kopf.LieferantName ?? "",
                    Menge = pos.Menge,
                    GelieferteMenge = pos.GelieferteMenge,
                    EkPreisNetto = pos.EkPreisNetto,
                    MwstSatz = pos.MwstSatz,
                    Notiz = kopf.Notiz ?? "",
                    BelegUrl = kopf.BelegUrl ?? "",
                    Status = kopf.Status
                });
            }

            // Newest first; entries without a date sort last, because they count as
            // DateTime.MinValue.
            return ergebnis.OrderByDescending(z => z.Datum ?? DateTime.MinValue).ToList();
        }
    }
}
