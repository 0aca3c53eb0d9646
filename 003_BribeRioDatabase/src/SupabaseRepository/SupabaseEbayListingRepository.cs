/*
 * Stores and reads the eBay listing tool's data for the signed-in company in a Supabase database,
 * using direct PostgREST table queries for reads and simple writes, and SQL functions (RPC) for
 * writes that need version checks or server-side rules. Every RPC payload goes through Auftrag,
 * which stamps the company id and wraps the object under p_auftrag. Calls then pass through
 * RufeAsync, which turns a "migration missing" error into null, and PflichtAsync, which turns that
 * null into an exception. Large write batches are split by Teile into chunks below TeilBytes, and
 * reads are fetched in pages of Seite rows. All timestamps leaving or entering the class are
 * normalised to UTC through UtcText, Zeit and PostgrestZeit.AlsUtc.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels.Ebay;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.Database.SupabaseRepository
{
    /// <summary>
    /// Schreibt das eBay-Listen-Werkzeug in die zentrale Supabase-Datenbank. Zeiten
    /// werden vor jedem Vergleich und jeder Anzeige einheitlich als UTC gelesen.
    /// </summary>
    public sealed class SupabaseEbayListingRepository : IEbayListingRepository
    {
        /// <summary>SQL-Funktion für die Serverzeit der Datenbank.</summary>
        public const string RpcServerzeit = "ebay_serverzeit";
        /// <summary>SQL-Funktion für das Speichern einzelner Angebote.</summary>
        public const string RpcSpeichern = "ebay_angebot_speichern";
        /// <summary>SQL-Funktion für den Abgleich gegen eBay.</summary>
        public const string RpcLiveErsetzen = "ebay_angebote_live_ersetzen";
        /// <summary>SQL-Funktion für das Aufräumen alter Einträge.</summary>
        public const string RpcAufraeumen = "ebay_angebote_aufraeumen";
        /// <summary>SQL-Funktion für das Löschen eines eigenen Entwurfs.</summary>
        public const string RpcLoeschen = "ebay_angebot_loeschen";
        /// <summary>SQL-Funktion für Einstellungen mit Versionsprüfung.</summary>
        public const string RpcEinstellungen = "ebay_werkzeug_einstellungen_speichern";
        /// <summary>SQL-Funktion zum Lesen frischer Vorschläge.</summary>
        public const string RpcGedaechtnisLesen = "ebay_kategorie_gedaechtnis_lesen";
        /// <summary>SQL-Funktion zum Übernehmen von Protokoll- und Kategorieresten.</summary>
        public const string RpcUebernehmen = "ebay_listing_uebernehmen";
        /// <summary>SQL-Funktion für kurzlebige Editor-Sperren.</summary>
        public const string RpcSperreSetzen = "ebay_editor_sperre_setzen";
        /// <summary>SQL-Funktion zum Löschen einer Editor-Sperre.</summary>
        public const string RpcSperreLoesen = "ebay_editor_sperre_loesen";
        /// <summary>SQL-Funktion zum Lesen fremder Editor-Sperren.</summary>
        public const string RpcSperrenLesen = "ebay_editor_sperren_lesen";
        /// <summary>SQL-Funktion zum Speichern von Herstellerprofilen.</summary>
        public const string RpcHerstellerSpeichern = "ebay_hersteller_speichern";
        /// <summary>SQL-Funktion zum Speichern von Angebotsvorlagen.</summary>
        public const string RpcAngebotsvorlageSpeichern = "ebay_angebotsvorlage_speichern";
        /// <summary>SQL-Funktion zum Löschen von Angebotsvorlagen.</summary>
        public const string RpcAngebotsvorlageLoeschen = "ebay_angebotsvorlage_loeschen";
        /// <summary>Seitengröße für grosse Datenbestände.</summary>
        private const int Seite = 1000;
        /// <summary>Maximale Größe eines Aufrufs.</summary>
        internal const int TeilBytes = 1_500_000;
        /// <summary>
        /// Upsert options for the category memory: a conflict on the pair firma_id and schluessel
        /// updates the existing row instead of inserting a second one, and Minimal means the server
        /// sends no row back.
        /// </summary>
        private static readonly QueryOptions UpsertGedaechtnis = new() { OnConflict = "firma_id,schluessel", Returning = QueryOptions.ReturnType.Minimal };
        /// <summary>
        /// Insert options that ask the server to return the created row, so ProtokollSchreibenAsync
        /// can read the id and time the database assigned.
        /// </summary>
        private static readonly QueryOptions MitAntwort = new() { Returning = QueryOptions.ReturnType.Representation };
        /// <summary>
        /// Shared connection state: session, client, company model and base URL are all read from
        /// here, and no other instance field is kept.
        /// </summary>
        private readonly DatabaseSupabase _db;

        /// <param name="db">Sitzung, Firma und Benutzer der Cloud-Verbindung.</param>
        public SupabaseEbayListingRepository(DatabaseSupabase db)
        {
            // The repository cannot work without the connection, so a null argument fails at
            // construction rather than on the first call.
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>Firma der gültigen Cloud-Anmeldung.</summary>
        public int? AngemeldeteFirmaId
        {
            // The lifted comparison treats a missing company model like an id of zero or below, so
            // each of these cases yields null instead of a number.
            get { var firma = _db.FirmenModel?.Id; return firma > 0 ? firma : null; }
        }

        /// <summary>Datenbankziel für Diagnosen und Berichte.</summary>
        public string Ziel
        {
            // Only the host part of an absolute base URL is reported, prefixed with "supabase:"; a
            // missing or unparseable URL gives just "supabase".
            get { return Uri.TryCreate(_db.SupabaseBasisUrl, UriKind.Absolute, out var uri) ? "supabase:" + uri.Host : "supabase"; }
        }

        /// <summary>
        /// Erkennt, ob der Datenbank die benötigten Tabellen oder Funktionen fehlen.
        /// </summary>
        internal static bool IstMigrationFehlt(Exception ex)
        {
            // Delegates to the shared check so this repository and the central repository classify
            // missing tables and functions the same way.
            return SupabaseEbayZentraleRepository.IstMigrationFehlt(ex);
        }

        /// <summary>
        /// Every database access obtains its client here so that the session is checked or renewed
        /// before the request is sent.
        /// </summary>
        private async Task<BribeRioSupabaseClient> ClientAsync(CancellationToken ct)
        {
            await _db.EnsureSessionValidAsync(cancellationToken: ct);
            // A client that is still null after the session check means there is no usable login,
            // which is reported as an expired session rather than a null reference later.
            return _db.Client ?? throw new SitzungAbgelaufenException("Keine gültige Cloud-Anmeldung. Bitte neu anmelden.");
        }

        /// <inheritdoc/>
        public async Task<bool> IstBereitAsync(CancellationToken ct = default)
        {
            // Only errors classified as a missing migration map to false; login failures, a
            // missing company and network errors still propagate to the caller.
            try
            {
                // The company id is resolved after the client, so the session refresh can run
                // before the company is looked up.
                var client = await ClientAsync(ct);
                var firma = _db.GetFirmaIdOrThrow();
                // Jede Tabelle einmal berühren und die Sperren-Funktion mit dem
                // wirklich gesendeten Schlüsselsatz aufrufen.
                await client.From<BribeRio.SharedModels.Ebay.EbayAngebotZeileModel>()
                    .Select("id,abbild_utc").Where(x => x.FirmaId == firma).Limit(1).Get(ct);
                // Each probe selects a single row with a small column list; an empty result is
                // still success, because only the existence of the table and columns matters.
                await client.From<BribeRio.SharedModels.Ebay.EbayAngebotProtokollModel>()
                    .Select("id").Where(x => x.FirmaId == firma).Limit(1).Get(ct);
                await client.From<BribeRio.SharedModels.Ebay.EbayWerkzeugEinstellungenModel>()
                    .Select("firma_id").Where(x => x.FirmaId == firma).Limit(1).Get(ct);
                await client.From<BribeRio.SharedModels.Ebay.EbayHerstellerModel>()
                    .Select("firma_id,version").Where(x => x.FirmaId == firma).Limit(1).Get(ct);
                await client.From<BribeRio.SharedModels.Ebay.EbayKategorieGedaechtnisModel>()
                    .Select("firma_id").Where(x => x.FirmaId == firma).Limit(1).Get(ct);
                // The lock function is called with the empty GUID as session, exercising the same
                // payload shape that FremdeEditorSperrenAsync sends; the result is discarded.
                _ = await client.Rpc(RpcSperrenLesen, Auftrag(firma, new JObject { ["sitzung"] = Guid.Empty }));
                // Reaching here means every probed table and the lock function answered without a
                // migration error.
                return true;
            }
            catch (Exception ex) when (IstMigrationFehlt(ex)) { return false; }
        }

        /// <inheritdoc/>
        public async Task<DateTime> ServerzeitAsync(CancellationToken ct = default)
        {
            // The company is resolved outside any catch, so a missing company throws even though
            // RufeAsync would swallow a missing-migration error.
            var firma = _db.GetFirmaIdOrThrow();
            var text = await RufeAsync(RpcServerzeit, new Dictionary<string, object?>
            {
                ["p_firma_id"] = firma,
            }, ct);
            // Die Antwort als Text lesen: Ein Deserializer mit Standardoptionen würde
            // sie eigenmächtig in die Ortszeit des Rechners umdeuten.
            var json = text == null
                ? null
                : JsonConvert.DeserializeObject<string>(text, new JsonSerializerSettings
                {
                    DateParseHandling = DateParseHandling.None,
                });
            // A null reply from RufeAsync leaves json null, TryParse fails, and the method throws
            // instead of returning a default time; text without an offset is read as UTC because
            // of AssumeUniversal.
            if (!DateTimeOffset.TryParse(json, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var zeit))
            {
                throw new InvalidOperationException(
                    "Die Datenbank hat keine Serverzeit geliefert.");
            }
            // A reply with an offset, for example +02:00, is shifted back by two hours here, so
            // the caller always receives a UTC DateTime.
            return zeit.UtcDateTime;
        }

        /// <inheritdoc/>
        public async Task<IReadOnlyList<EbayAngebotZeileModel>> AngeboteAsync(bool mitAusgeblendeten, CancellationToken ct = default)
        {
            // Read outside the try block, so a missing company is never turned into an empty list.
            var firma = _db.GetFirmaIdOrThrow();
            // Seite für Seite mit fester Reihenfolge lesen, damit grosse Bestände
            // niemals still am PostgREST-Höchstwert enden.
            try
            {
                var client = await ClientAsync(ct);
                var alle = new List<EbayAngebotZeileModel>();
                // Start moves by Seite each round; the loop has no condition of its own and ends
                // only through the short-page check below.
                for (var start = 0; ; start += Seite)
                {
                    var abfrage = client.From<EbayAngebotZeileModel>().Where(x => x.FirmaId == firma);
                    // Without this filter only rows whose ausgeblendet_utc is null are returned;
                    // hidden rows are included only when mitAusgeblendeten is true.
                    if (!mitAusgeblendeten) abfrage = abfrage.Filter("ausgeblendet_utc", Constants.Operator.Is, "null");
                    // Range bounds are inclusive: the first request covers rows 0 to 999, the
                    // second 1000 to 1999. Ordering by id keeps pages stable so no row is skipped
                    // or repeated between requests.
                    var antwort = await abfrage.Order("id", Constants.Ordering.Ascending).Range(start, start + Seite - 1).Get(ct);
                    // Each row's timestamps are marked as UTC before it joins the result.
                    alle.AddRange(antwort.Models.Select(Utc));
                    // A page shorter than Seite is the last one; a total that is an exact multiple
                    // of 1000 costs one extra, empty request before the loop ends.
                    if (antwort.Models.Count < Seite) break;
                }
                // Final order for display: visible rows before hidden ones (false sorts before
                // true), then the most recently changed first, with the id as a tie-break for
                // equal times.
                return alle.OrderBy(z => z.AusgeblendetUtc != null).ThenByDescending(z => z.GeaendertUtc).ThenBy(z => z.Id).ToList();
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                // A database without the listing tables reads as having no listings.
                return Array.Empty<EbayAngebotZeileModel>();
            }
        }

        /// <inheritdoc/>
        public async Task<EbayAngebotZeileModel?> AngebotAsync(Guid id, CancellationToken ct = default)
        {
            var firma = _db.GetFirmaIdOrThrow();
            try
            {
                var client = await ClientAsync(ct);
                // The id filter is sent as a hyphenated GUID string together with the company
                // filter, so a listing of another company is never returned.
                var antwort = await client.From<EbayAngebotZeileModel>().Where(x => x.FirmaId == firma)
                    .Filter("id", Constants.Operator.Equals, id.ToString("D")).Limit(1).Get(ct);
                var eintrag = antwort.Models.FirstOrDefault();
                // The found row gets the same UTC normalisation as rows in the list read.
                return eintrag == null ? null : Utc(eintrag);
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                // Missing tables make the listing count as not found rather than as an error.
                return null;
            }
        }

        /// <inheritdoc/>
        public async Task<IReadOnlyList<EbayAngebotSchreibergebnis>> AngeboteSpeichernAsync(
            IReadOnlyList<EbayAngebotSchreibauftrag> zeilen, bool uebernahme, string? arbeitsplatz, CancellationToken ct = default)
        {
            // The null check and the mode check run before any database access, so invalid input
            // never reaches the server.
            ArgumentNullException.ThrowIfNull(zeilen);
            EbayListingRegeln.ModusPruefen(zeilen, uebernahme);
            var firma = _db.GetFirmaIdOrThrow();
            // Every row is cleaned by the shared rules before being converted to JSON.
            var schreibzeilen = zeilen.Select(EbayListingRegeln.Vorbereiten).ToList();
            // An empty batch returns at once without any RPC call.
            if (schreibzeilen.Count == 0) return Array.Empty<EbayAngebotSchreibergebnis>();
            var ergebnisse = new List<EbayAngebotSchreibergebnis>();
            // Rows are split into size-limited chunks, each sent as its own RPC call; if a later
            // chunk fails, the earlier chunks have already been sent.
            foreach (var teil in Teile(schreibzeilen.Select(SchreibZeile).ToList()))
            {
                // Mode is "uebernahme" or "speichern" depending on the flag; the workstation name
                // is cut to at most 100 characters.
                var text = await PflichtAsync(RpcSpeichern, Auftrag(firma, new JObject
                {
                    ["modus"] = uebernahme ? "uebernahme" : "speichern",
                    ["arbeitsplatz"] = EbayListingRegeln.Kuerzen(arbeitsplatz, 100),
                    ["zeilen"] = new JArray(teil)
                }), ct);
                var antwort = JObject.Parse(text);
                // Results are appended in the order the server lists them; a reply without a
                // "zeilen" array adds nothing for that chunk.
                foreach (var zeile in antwort["zeilen"] as JArray ?? new JArray())
                    ergebnisse.Add(SchreibErgebnis((JObject)zeile));
            }
            return ergebnisse;
        }

        /// <inheritdoc/>
        public async Task<EbayLiveErsetzenErgebnis> LiveErsetzenAsync(EbayLiveErsetzenAuftrag auftrag, string? arbeitsplatz, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(auftrag);
            var firma = _db.GetFirmaIdOrThrow();
            var status = EbayListingRegeln.ListenStatusPruefen(auftrag.Status);
            var geliefert = EbayListingRegeln.GeliefertPruefen(auftrag.Geliefert);
            // A null row list is treated as empty; each row is cleaned by the shared rules and
            // then converted to JSON.
            var sauber = (auftrag.Zeilen ?? Array.Empty<EbayLiveZeile>()).Select(EbayListingRegeln.Vorbereiten)
                .Select(LiveZeile).ToList();
            var teile = Teile(sauber).ToList();
            // Even with no rows one empty chunk is added, so the closing call carrying abschluss
            // and the delivered list is always sent.
            if (teile.Count == 0) teile.Add(new List<JObject>());
            int geschrieben = 0, neu = 0, uebersprungen = 0, ausgeblendet = 0, entfernt = 0;
            for (var i = 0; i < teile.Count; i++)
            {
                // Only the final chunk is flagged as the end of the run, which lets the server
                // know the whole delivery has arrived.
                var letzter = i == teile.Count - 1;
                var inhalt = new JObject
                {
                    ["status"] = status,
                    ["abruf_utc"] = auftrag.AbrufUtc is { } a ? UtcText(a) : null,
                    ["abschluss"] = letzter,
                    ["arbeitsplatz"] = EbayListingRegeln.Kuerzen(arbeitsplatz, 100),
                    ["zeilen"] = new JArray(teile[i])
                };
                // The delivered list travels only with the final call and is sorted ordinally, so
                // the payload does not depend on the input order or the current culture.
                if (letzter) inhalt["geliefert"] = new JArray(geliefert.OrderBy(g => g, StringComparer.Ordinal));
                var antwort = JObject.Parse(await PflichtAsync(RpcLiveErsetzen, Auftrag(firma, inhalt), ct));
                // Counters add up over all chunks; a field missing in a reply counts as zero.
                // Example: two chunks replying geschrieben 3 and 2 yield 5.
                geschrieben += antwort.Value<int?>("geschrieben") ?? 0;
                neu += antwort.Value<int?>("neu") ?? 0;
                uebersprungen += antwort.Value<int?>("uebersprungen") ?? 0;
                ausgeblendet += antwort.Value<int?>("ausgeblendet") ?? 0;
                entfernt += antwort.Value<int?>("entfernt") ?? 0;
            }
            return new EbayLiveErsetzenErgebnis(geschrieben, neu, uebersprungen, ausgeblendet, entfernt);
        }

        /// <inheritdoc/>
        public async Task<EbayAngebotLoeschergebnis> AngebotLoeschenAsync(Guid id, int? erwarteteVersion, CancellationToken ct = default)
        {
            var firma = _db.GetFirmaIdOrThrow();
            // The expected version may be null and is then sent as JSON null in the payload.
            var antwort = JObject.Parse(await PflichtAsync(RpcLoeschen, Auftrag(firma, new JObject
            {
                ["id"] = id.ToString("D"),
                ["erwartete_version"] = erwarteteVersion
            }), ct));
            var ergebnis = antwort.Value<string>("ergebnis");
            // Each known server answer maps to one status; any other value, including a missing
            // one, throws instead of being guessed.
            var status = ergebnis switch
            {
                "geloescht" => EbayAngebotLoeschstatus.Geloescht,
                "fehlt" => EbayAngebotLoeschstatus.Fehlt,
                "konflikt" => EbayAngebotLoeschstatus.Konflikt,
                "kein_entwurf" => EbayAngebotLoeschstatus.KeinEntwurf,
                _ => throw new InvalidOperationException("Unbekannte Antwort beim Löschen: " + ergebnis)
            };
            // The server's status, item id and version are passed through; a missing version
            // becomes 0.
            return new EbayAngebotLoeschergebnis(status, antwort.Value<string>("status"), antwort.Value<string>("item_id"), antwort.Value<int?>("version") ?? 0);
        }

        /// <inheritdoc/>
        public async Task<EbayAufraeumErgebnis> AufraeumenAsync(CancellationToken ct = default)
        {
            var firma = _db.GetFirmaIdOrThrow();
            // This function takes the company id as a plain parameter instead of the p_auftrag
            // object that Auftrag builds.
            var antwort = JObject.Parse(await PflichtAsync(RpcAufraeumen, new Dictionary<string, object?> { ["p_firma_id"] = firma }, ct));
            // Counts of hidden rows, log entries and locks removed; any count missing in the reply
            // becomes 0.
            return new EbayAufraeumErgebnis(antwort.Value<int?>("ausgeblendete") ?? 0, antwort.Value<int?>("protokoll") ?? 0, antwort.Value<int?>("sperren") ?? 0);
        }

        /// <inheritdoc/>
        public async Task<DateTime?> LetzterAbgleichUtcAsync(CancellationToken ct = default)
            => (await EinstellungenAsync(ct))?.LetzterAbgleichUtc;

        /// <inheritdoc/>
        public async Task<EbayWerkzeugEinstellungenModel?> EinstellungenAsync(CancellationToken ct = default)
        {
            // Resolved outside the try block, so a missing company is not turned into null.
            var firma = _db.GetFirmaIdOrThrow();
            try
            {
                var client = await ClientAsync(ct);
                // At most one settings row per company is read; an empty result means no settings
                // have been saved yet.
                var eintrag = (await client.From<EbayWerkzeugEinstellungenModel>().Where(x => x.FirmaId == firma).Limit(1).Get(ct)).Models.FirstOrDefault();
                if (eintrag == null) return null;
                // Both timestamps are marked as UTC before the model is returned.
                eintrag.GeaendertUtc = PostgrestZeit.AlsUtc(eintrag.GeaendertUtc);
                eintrag.LetzterAbgleichUtc = PostgrestZeit.AlsUtc(eintrag.LetzterAbgleichUtc);
                return eintrag;
            }
            catch (Exception ex) when (IstMigrationFehlt(ex)) { return null; }
        }

        /// <inheritdoc/>
        public async Task<EbayEinstellungenSchreibergebnis> EinstellungenSpeichernAsync(string datenJson, int erwarteteVersion, CancellationToken ct = default)
        {
            // Blank settings and negative versions are rejected before any database access.
            if (string.IsNullOrWhiteSpace(datenJson)) throw new ArgumentException("Die Einstellungen fehlen.", nameof(datenJson));
            if (erwarteteVersion < 0) throw new ArgumentOutOfRangeException(nameof(erwarteteVersion));
            var firma = _db.GetFirmaIdOrThrow();
            var antwort = JObject.Parse(await PflichtAsync(RpcEinstellungen, Auftrag(firma, new JObject
            {
                ["daten_json"] = datenJson,
                ["erwartete_version"] = erwarteteVersion
            }), ct));
            // The saved flag and the new version come from the server's reply; missing fields
            // default to false and 0.
            return new EbayEinstellungenSchreibergebnis(antwort.Value<bool?>("gespeichert") ?? false, antwort.Value<int?>("version") ?? 0);
        }

        /// <inheritdoc/>
        public async Task<IReadOnlyList<EbayHerstellerModel>> HerstellerAsync(CancellationToken ct = default)
        {
            var firma = _db.GetFirmaIdOrThrow();
            try
            {
                var client = await ClientAsync(ct);
                var alle = new List<EbayHerstellerModel>();
                // Paged exactly like the listing read, here ordered by key so page boundaries stay
                // stable.
                for (var start = 0; ; start += Seite)
                {
                    var antwort = await client.From<EbayHerstellerModel>().Where(x => x.FirmaId == firma)
                        .Order("schluessel", Constants.Ordering.Ascending).Range(start, start + Seite - 1).Get(ct);
                    foreach (var hersteller in antwort.Models)
                    {
                        // The change time is normalised in place while the row is collected.
                        hersteller.GeaendertUtc = PostgrestZeit.AlsUtc(hersteller.GeaendertUtc);
                        alle.Add(hersteller);
                    }
                    if (antwort.Models.Count < Seite) break;
                }
                return alle;
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                // Without the tables the manufacturer list is simply empty.
                return Array.Empty<EbayHerstellerModel>();
            }
        }

        /// <inheritdoc/>
        public async Task<EbayHerstellerSchreibergebnis> HerstellerSpeichernAsync(EbayHerstellerModel hersteller, int erwarteteVersion, CancellationToken ct = default)
        {
            // A negative expected version is invalid; the value is otherwise passed to the server
            // unchecked.
            if (erwarteteVersion < 0) throw new ArgumentOutOfRangeException(nameof(erwarteteVersion));
            var firma = _db.GetFirmaIdOrThrow();
            // The shared rules clean the profile for this company before its key, name and data
            // are sent.
            var sauber = EbayListingRegeln.HerstellerVorbereiten(hersteller, firma);
            var antwort = JObject.Parse(await PflichtAsync(RpcHerstellerSpeichern, Auftrag(firma, new JObject
            {
                ["schluessel"] = sauber.Schluessel,
                ["name"] = sauber.Name,
                ["daten_json"] = sauber.DatenJson,
                ["erwartete_version"] = erwarteteVersion
            }), ct));
            // Missing reply fields give a result of not saved with version 0.
            return new EbayHerstellerSchreibergebnis(
                antwort.Value<bool?>("gespeichert") ?? false,
                antwort.Value<int?>("version") ?? 0);
        }

        /// <inheritdoc/>
        public async Task HerstellerLoeschenAsync(string schluessel, CancellationToken ct = default)
        {
            // The company is resolved before the key check, so a missing company throws even for a
            // blank key.
            var firma = _db.GetFirmaIdOrThrow();
            // A blank key deletes nothing and returns without contacting the database.
            if (string.IsNullOrWhiteSpace(schluessel)) return;
            // The key is matched after trimming surrounding whitespace.
            var werteSchluessel = schluessel.Trim();
            try
            {
                var client = await ClientAsync(ct);
                // The delete is limited to this company and the exact trimmed key; deleting a key
                // that does not exist is not reported.
                await client.From<EbayHerstellerModel>().Where(x => x.FirmaId == firma)
                    .Where(x => x.Schluessel == werteSchluessel).Delete(cancellationToken: ct);
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            { throw new InvalidOperationException("Die zentrale Ablage des eBay-Werkzeugs ist in dieser Datenbank nicht eingespielt (Migration 316).", ex); }
        }

        /// <inheritdoc/>
        public async Task<string?> GedaechtnisLesenAsync(string schluessel, TimeSpan hoechstensAlt, CancellationToken ct = default)
        {
            var firma = _db.GetFirmaIdOrThrow();
            // The key is validated by the shared rules before it is sent.
            var werteSchluessel = EbayListingRegeln.GedaechtnisSchluesselPruefen(schluessel);
            var antwort = await RufeAsync(RpcGedaechtnisLesen, Auftrag(firma, new JObject
            {
                ["schluessel"] = werteSchluessel,
                ["hoechstens_alt_sekunden"] = EbayListingRegeln.Sekunden(hoechstensAlt)
            }), ct);
            // The reply is a JSON string value and is unwrapped to the raw text; a missing
            // function, or empty content, gives null.
            return antwort == null ? null : JsonConvert.DeserializeObject<string>(antwort);
        }

        /// <inheritdoc/>
        public async Task GedaechtnisSchreibenAsync(string schluessel, string datenJson, CancellationToken ct = default)
        {
            var firma = _db.GetFirmaIdOrThrow();
            var werteSchluessel = EbayListingRegeln.GedaechtnisSchluesselPruefen(schluessel);
            try
            {
                var client = await ClientAsync(ct);
                // Writes through the private row class with the conflict columns set, so a second
                // write for the same key replaces the stored data.
                await client.From<GedaechtnisSchreibzeile>().Upsert(new GedaechtnisSchreibzeile
                {
                    FirmaId = firma,
                    Schluessel = werteSchluessel,
                    DatenJson = string.IsNullOrEmpty(datenJson) ? "{}" : datenJson
                }, UpsertGedaechtnis, ct);
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            { throw new InvalidOperationException("Die zentrale Ablage des eBay-Werkzeugs ist in dieser Datenbank nicht eingespielt (Migration 316).", ex); }
        }

        /// <inheritdoc/>
        public async Task<EbayAngebotProtokollModel> ProtokollSchreibenAsync(EbayAngebotProtokollModel eintrag, CancellationToken ct = default)
        {
            var firma = _db.GetFirmaIdOrThrow();
            // The entry is prepared for this company with the flag false;
            // FehlendesUebernehmenAsync uses the same rule with true.
            var zeile = EbayListingRegeln.ProtokollVorbereiten(eintrag, firma, false);
            try
            {
                var client = await ClientAsync(ct);
                // Date parsing is turned off so zeit_utc stays a string and is converted to UTC by
                // Zeit rather than by the JSON reader.
                var antwort = JsonConvert.DeserializeObject<JArray>(
                    (await client.From<ProtokollSchreibzeile>().Insert(
                        ProtokollSchreibzeile.Aus(zeile), MitAntwort, ct)).Content ?? "[]",
                    new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                // When the server returns the created row, its assigned id and time replace the
                // local values; otherwise the prepared entry is returned unchanged.
                if (antwort?.FirstOrDefault() is JObject angelegt)
                {
                    zeile.Id = angelegt.Value<long?>("id") ?? 0;
                    // A time that cannot be read keeps the value prepared locally.
                    zeile.ZeitUtc = Zeit(angelegt["zeit_utc"]) ?? zeile.ZeitUtc;
                }
                return zeile;
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            { throw new InvalidOperationException("Die zentrale Ablage des eBay-Werkzeugs ist in dieser Datenbank nicht eingespielt (Migration 316).", ex); }
        }

        /// <inheritdoc/>
        public async Task<IReadOnlyList<EbayAngebotProtokollModel>> ProtokollAsync(int hoechstens, CancellationToken ct = default)
        {
            // A limit of zero or below returns an empty list without contacting the database.
            if (hoechstens <= 0) return Array.Empty<EbayAngebotProtokollModel>();
            var firma = _db.GetFirmaIdOrThrow();
            try
            {
                var client = await ClientAsync(ct);
                var alle = new List<EbayAngebotProtokollModel>();
                while (alle.Count < hoechstens)
                {
                    // Each page asks only for what is still needed. Example with a limit of 2500:
                    // rows 0 to 999, 1000 to 1999, then 2000 to 2499.
                    var seite = Math.Min(Seite, hoechstens - alle.Count);
                    // Newest entries first, with the id descending as a tie-break, so paging stays
                    // stable when several entries share a time.
                    var antwort = await client.From<EbayAngebotProtokollModel>().Where(x => x.FirmaId == firma)
                        .Order("zeit_utc", Constants.Ordering.Descending).Order("id", Constants.Ordering.Descending)
                        .Range(alle.Count, alle.Count + seite - 1).Get(ct);
                    foreach (var eintrag in antwort.Models)
                    {
                        eintrag.ZeitUtc = PostgrestZeit.AlsUtc(eintrag.ZeitUtc);
                        alle.Add(eintrag);
                    }
                    // A page shorter than requested means the log has no more entries, ending the
                    // loop before the limit is reached.
                    if (antwort.Models.Count < seite) break;
                }
                return alle;
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                // Without the log table the history reads as empty.
                return Array.Empty<EbayAngebotProtokollModel>();
            }
        }

        /// <inheritdoc/>
        public async Task<(int Angebote, int Gedaechtnis)> FehlendesUebernehmenAsync(IReadOnlyList<EbayAngebotProtokollModel> protokoll, IReadOnlyDictionary<string, string> gedaechtnis, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(protokoll);
            ArgumentNullException.ThrowIfNull(gedaechtnis);
            var firma = _db.GetFirmaIdOrThrow();
            // Log entries are prepared with the flag true, the variant used for taking over
            // existing entries, and then turned into JSON rows.
            var protokollZeilen = protokoll.Select(e => EbayListingRegeln.ProtokollVorbereiten(e, firma, true)).Select(ProtokollZeile).ToList();
            var gedaechtnisZeilen = gedaechtnis.Select(g => new JObject
            {
                ["schluessel"] = EbayListingRegeln.GedaechtnisSchluesselPruefen(g.Key),
                ["daten_json"] = string.IsNullOrEmpty(g.Value) ? "{}" : g.Value
            }).ToList();
            var neuProtokoll = 0;
            var neuGedaechtnis = 0;
            // In Teilen senden, damit ein langer Verlauf nicht als ein überlanger
            // PostgREST-Aufruf die Übernahme scheitern lässt.
            foreach (var teil in Teile(protokollZeilen))
            {
                // Each log chunk is sent in its own call whose payload carries only the protokoll
                // array.
                var antwort = JObject.Parse(await PflichtAsync(RpcUebernehmen, Auftrag(firma, new JObject { ["protokoll"] = new JArray(teil) }), ct));
                neuProtokoll += antwort.Value<int?>("protokoll") ?? 0;
            }
            // Memory entries follow in separate calls after all log chunks; empty input on both
            // sides sends nothing and returns (0, 0).
            foreach (var teil in Teile(gedaechtnisZeilen))
            {
                var antwort = JObject.Parse(await PflichtAsync(RpcUebernehmen, Auftrag(firma, new JObject { ["gedaechtnis"] = new JArray(teil) }), ct));
                // Each call's count of newly taken-over memory entries is added up; missing counts
                // are zero.
                neuGedaechtnis += antwort.Value<int?>("gedaechtnis") ?? 0;
            }
            return (neuProtokoll, neuGedaechtnis);
        }

        /// <inheritdoc/>
        public async Task<IReadOnlyList<EbayEditorSperre>> EditorSperreSetzenAsync(Guid angebotId, Guid sitzung, string? arbeitsplatz, string? benutzer, TimeSpan dauer, CancellationToken ct = default)
        {
            // Both ids must be real GUIDs; an empty GUID in either one is rejected before any
            // call.
            if (angebotId == Guid.Empty || sitzung == Guid.Empty) throw new ArgumentException("Angebot und Sitzung sind Pflicht.");
            if (string.IsNullOrWhiteSpace(arbeitsplatz)) throw new ArgumentException("Der Arbeitsplatz fehlt.", nameof(arbeitsplatz));
            var firma = _db.GetFirmaIdOrThrow();
            var text = await PflichtAsync(RpcSperreSetzen, Auftrag(firma, new JObject
            {
                ["angebot_id"] = angebotId.ToString("D"),
                ["sitzung"] = sitzung.ToString("D"),
                ["arbeitsplatz"] = EbayListingRegeln.Kuerzen(arbeitsplatz.Trim(), 100),
                ["benutzer"] = EbayListingRegeln.Kuerzen(benutzer, 200),
                ["sekunden"] = EbayListingRegeln.SperreSekunden(dauer)
            }), ct);
            // The reply is read as a list of locks, which is returned to the caller.
            return Sperren(text);
        }

        /// <inheritdoc/>
        public async Task EditorSperreLoesenAsync(Guid angebotId, Guid sitzung, CancellationToken ct = default)
        {
            var firma = _db.GetFirmaIdOrThrow();
            // PflichtAsync makes a missing function an error, while the reply content itself is
            // ignored.
            await PflichtAsync(RpcSperreLoesen, Auftrag(firma, new JObject
            {
                ["angebot_id"] = angebotId.ToString("D"),
                ["sitzung"] = sitzung.ToString("D")
            }), ct);
        }

        /// <inheritdoc/>
        public async Task<IReadOnlyList<EbayEditorSperre>> FremdeEditorSperrenAsync(Guid sitzung, CancellationToken ct = default)
        {
            var firma = _db.GetFirmaIdOrThrow();
            var text = await RufeAsync(RpcSperrenLesen, Auftrag(firma, new JObject
            {
                ["sitzung"] = sitzung.ToString("D")
            }), ct);
            // A missing lock function gives an empty list, so the editor behaves as if no other
            // session holds a lock.
            return text == null ? Array.Empty<EbayEditorSperre>() : Sperren(text);
        }

        /// <inheritdoc/>
        public async Task<bool> AngebotsvorlagenBereitAsync(CancellationToken ct = default)
        {
            try
            {
                // The client is requested before the company id, so session problems surface
                // before the company lookup.
                var client = await ClientAsync(ct);
                var firma = _db.GetFirmaIdOrThrow();
                // Eine leere Firma muss sich von einer noch nicht eingespielten
                // Spalte unterscheiden lassen.
                await client.From<BribeRio.SharedModels.Ebay.EbayAngebotsvorlageModel>()
                    .Select("id,version")
                    .Where(x => x.FirmaId == firma)
                    .Limit(1)
                    .Get(ct);
                // Any successful reply, even one with no rows, means the templates can be used.
                return true;
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return false;
            }
        }

        /// <inheritdoc/>
        public async Task<IReadOnlyList<BribeRio.SharedModels.Ebay.EbayAngebotsvorlageModel>>
            AngebotsvorlagenAsync(CancellationToken ct = default)
        {
            var firma = _db.GetFirmaIdOrThrow();
            try
            {
                var client = await ClientAsync(ct);
                var alle = new List<BribeRio.SharedModels.Ebay.EbayAngebotsvorlageModel>();
                // Paged by the name key and then by id, so templates with the same name key keep a
                // fixed order across pages.
                for (var start = 0; ; start += Seite)
                {
                    var antwort = await client.From<BribeRio.SharedModels.Ebay.EbayAngebotsvorlageModel>()
                        .Where(x => x.FirmaId == firma)
                        .Order("name_schluessel", Constants.Ordering.Ascending)
                        .Order("id", Constants.Ordering.Ascending)
                        .Range(start, start + Seite - 1)
                        .Get(ct);
                    foreach (var vorlage in antwort.Models)
                    {
                        // Both timestamps are normalised in place while the template is collected.
                        vorlage.ErstelltUtc = PostgrestZeit.AlsUtc(vorlage.ErstelltUtc);
                        vorlage.GeaendertUtc = PostgrestZeit.AlsUtc(vorlage.GeaendertUtc);
                        alle.Add(vorlage);
                    }
                    if (antwort.Models.Count < Seite) break;
                }
                return alle;
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                // Without the template table the list is empty.
                return Array.Empty<BribeRio.SharedModels.Ebay.EbayAngebotsvorlageModel>();
            }
        }

        /// <inheritdoc/>
        public async Task<EbayAngebotsvorlageSchreibergebnis>
            AngebotsvorlageSpeichernAsync(
                BribeRio.SharedModels.Ebay.EbayAngebotsvorlageModel vorlage,
                int erwarteteVersion,
                CancellationToken ct = default)
        {
            if (erwarteteVersion < 0)
                throw new ArgumentOutOfRangeException(nameof(erwarteteVersion));
            var firma = _db.GetFirmaIdOrThrow();
            // A template belonging to another company is answered locally with the Fremd status,
            // version 0 and no time, without calling the server.
            if (EbayListingRegeln.AngebotsvorlageFremd(vorlage, firma))
            {
                return new EbayAngebotsvorlageSchreibergebnis(
                    EbayAngebotsvorlageSchreibstatus.Fremd, 0, null);
            }

            // Only the cleaned copy is sent; the id is written as a hyphenated GUID string.
            var sauber = EbayListingRegeln.AngebotsvorlageVorbereiten(vorlage);
            var antwort = JObject.Parse(await PflichtAsync(
                RpcAngebotsvorlageSpeichern,
                Auftrag(firma, new JObject
                {
                    ["id"] = sauber.Id.ToString("D"),
                    ["erwartete_version"] = erwarteteVersion,
                    ["name"] = sauber.Name,
                    ["name_schluessel"] = sauber.NameSchluessel,
                    ["daten_json"] = sauber.DatenJson,
                    ["herkunft"] = sauber.Herkunft,
                    ["bestaetigt"] = sauber.Bestaetigt,
                    ["erstellt_von"] = sauber.ErstelltVon,
                    ["geaendert_von"] = sauber.GeaendertVon
                }),
                ct,
                "Die Angebotsvorlagen sind in dieser Datenbank nicht eingespielt (Migration 319)."));
            var ergebnis = antwort.Value<string>("ergebnis");
            // Each known answer maps to one status; unknown or missing answers throw.
            var status = ergebnis switch
            {
                "gespeichert" => EbayAngebotsvorlageSchreibstatus.Gespeichert,
                "konflikt" => EbayAngebotsvorlageSchreibstatus.Konflikt,
                "name_vergeben" => EbayAngebotsvorlageSchreibstatus.NameVergeben,
                "zu_viele" => EbayAngebotsvorlageSchreibstatus.ZuViele,
                _ => throw new InvalidOperationException(
                    "Unbekannte Antwort beim Speichern einer Vorlage: " + ergebnis)
            };
            // The change time is read only after a successful save; other statuses carry null.
            return new EbayAngebotsvorlageSchreibergebnis(
                status,
                antwort.Value<int?>("version") ?? 0,
                status == EbayAngebotsvorlageSchreibstatus.Gespeichert
                    ? Zeit(antwort["geaendert_utc"])
                    : null);
        }

        /// <inheritdoc/>
        public async Task<EbayAngebotsvorlageLoeschergebnis>
            AngebotsvorlageLoeschenAsync(Guid id, int erwarteteVersion, CancellationToken ct = default)
        {
            if (erwarteteVersion < 0)
                throw new ArgumentOutOfRangeException(nameof(erwarteteVersion));
            var firma = _db.GetFirmaIdOrThrow();
            var antwort = JObject.Parse(await PflichtAsync(
                RpcAngebotsvorlageLoeschen,
                Auftrag(firma, new JObject
                {
                    ["id"] = id.ToString("D"),
                    ["erwartete_version"] = erwarteteVersion
                }),
                ct,
                "Die Angebotsvorlagen sind in dieser Datenbank nicht eingespielt (Migration 319)."));
            // A missing version in the reply counts as 0.
            var version = antwort.Value<int?>("version") ?? 0;
            return antwort.Value<string>("ergebnis") switch
            {
                "geloescht" => new EbayAngebotsvorlageLoeschergebnis(true, version),
                "fehlt" => new EbayAngebotsvorlageLoeschergebnis(true, 0),
                "konflikt" => new EbayAngebotsvorlageLoeschergebnis(false, version),
                var unbekannt => throw new InvalidOperationException(
                    "Unbekannte Antwort beim Löschen einer Vorlage: " + unbekannt)
            };
        }

        /// <summary>
        /// Changes the passed object in place, adding or overwriting firma_id, so the company sent
        /// is always the one resolved by the caller.
        /// </summary>
        private static Dictionary<string, object?> Auftrag(int firma, JObject inhalt)
        {
            inhalt["firma_id"] = firma;
            // All payload-style functions receive exactly one parameter named p_auftrag.
            return new Dictionary<string, object?> { ["p_auftrag"] = inhalt };
        }

        private async Task<string?> RufeAsync(string funktion, Dictionary<string, object?> parameter, CancellationToken ct)
        {
            // A missing-migration error, a null reply or null content all come back as null; every
            // other error propagates.
            try { return (await (await ClientAsync(ct)).Rpc(funktion, parameter))?.Content; }
            catch (Exception ex) when (IstMigrationFehlt(ex)) { return null; }
        }

        /// <summary>
        /// Turns RufeAsync's null into an exception, with the caller's message or, when none is
        /// given, the general message for the tool's storage.
        /// </summary>
        private async Task<string> PflichtAsync(string funktion, Dictionary<string, object?> parameter, CancellationToken ct, string? nichtEingespielt = null)
            => await RufeAsync(funktion, parameter, ct)
               ?? throw new InvalidOperationException(nichtEingespielt ?? "Die zentrale Ablage des eBay-Werkzeugs ist in dieser Datenbank nicht eingespielt (Migration 316).");

        /// <summary>
        /// Lazy iterator: nothing is measured until the caller enumerates it, and an empty input
        /// yields no chunk at all.
        /// </summary>
        internal static IEnumerable<List<JObject>> Teile(IReadOnlyList<JObject> zeilen)
        {
            var teil = new List<JObject>();
            var groesse = 0;
            foreach (var zeile in zeilen)
            {
                // Size is measured as the compact JSON text in UTF-8 bytes, the form closest to
                // what goes over the wire.
                var zeilenGroesse = System.Text.Encoding.UTF8.GetByteCount(zeile.ToString(Formatting.None));
                // A new chunk starts only when the current one is not empty, so a single row
                // larger than TeilBytes is still sent alone rather than dropped. Example: rows of
                // 900,000, 700,000 and 400,000 bytes give chunks of 900,000 and then 1,100,000.
                if (teil.Count > 0 && groesse + zeilenGroesse > TeilBytes)
                {
                    yield return teil;
                    teil = new List<JObject>();
                    groesse = 0;
                }
                teil.Add(zeile);
                groesse += zeilenGroesse;
            }
            // The last, partly filled chunk is returned as well; without this the final rows would
            // never be sent.
            if (teil.Count > 0) yield return teil;
        }

        /// <summary>
        /// Maps one write order to the JSON row the save function reads; ids are hyphenated GUID
        /// strings and times use the fixed UTC text.
        /// </summary>
        private static JObject SchreibZeile(EbayAngebotSchreibauftrag z) => new()
        {
            ["id"] = z.Id.ToString("D"),
            ["erwartete_version"] = z.ErwarteteVersion,
            ["status"] = z.Status,
            ["item_id"] = z.ItemId,
            ["produkt_id"] = z.ProduktId,
            ["titel"] = z.Titel,
            ["sku"] = z.Sku,
            ["daten_json"] = z.DatenJson,
            ["erstellt_utc"] = z.ErstelltUtc is { } erstellt ? UtcText(erstellt) : null,
            ["ausgeblendet"] = z.Ausgeblendet,
            ["nach_ebay"] = z.NachEbay
        };

        /// <summary>
        /// Maps one row from eBay to the JSON row the live replace function reads, including the
        /// flags for a fresh change time and a content change.
        /// </summary>
        private static JObject LiveZeile(EbayLiveZeile z) => new()
        {
            ["id"] = z.Id.ToString("D"),
            ["erwartete_version"] = z.ErwarteteVersion,
            ["item_id"] = z.ItemId,
            ["produkt_id"] = z.ProduktId,
            ["titel"] = z.Titel,
            ["sku"] = z.Sku,
            ["daten_json"] = z.DatenJson,
            ["erstellt_utc"] = z.ErstelltUtc is { } erstellt ? UtcText(erstellt) : null,
            ["geaendert_jetzt"] = z.GeaendertJetzt,
            ["inhalt_geaendert"] = z.InhaltGeaendert
        };

        /// <summary>
        /// Maps a log entry for the takeover call; an entry without a time is stamped with the
        /// current UTC time.
        /// </summary>
        private static JObject ProtokollZeile(EbayAngebotProtokollModel e) => new()
        {
            ["zeit_utc"] = UtcText(e.ZeitUtc == default ? DateTime.UtcNow : e.ZeitUtc),
            ["aktion"] = e.Aktion,
            ["angebot_id"] = e.AngebotId?.ToString("D"),
            ["item_id"] = e.ItemId,
            ["titel"] = e.Titel,
            ["erfolg"] = e.Erfolg,
            ["ergebnis"] = e.Ergebnis,
            ["meldungen"] = e.Meldungen,
            ["benutzer"] = e.Benutzer,
            ["arbeitsplatz"] = e.Arbeitsplatz,
            ["herkunft"] = e.Herkunft
        };

        /// <summary>
        /// Reads one per-row answer from the save function into a result object.
        /// </summary>
        private static EbayAngebotSchreibergebnis SchreibErgebnis(JObject e)
        {
            // Only the three known answers are accepted; anything else throws and aborts reading
            // the remaining results.
            var status = e.Value<string>("ergebnis") switch
            {
                "gespeichert" => EbayAngebotSchreibstatus.Gespeichert,
                "konflikt" => EbayAngebotSchreibstatus.Konflikt,
                "fremd" => EbayAngebotSchreibstatus.Fremd,
                var w => throw new InvalidOperationException("Unbekannte Antwort beim Speichern: " + w)
            };
            return new EbayAngebotSchreibergebnis
            {
                Id = Guid.Parse(e.Value<string>("id")!),
                Status = status,
                Version = e.Value<int?>("version") ?? 0,
                GeaendertUtc = Zeit(e["geaendert_utc"]),
                AktuellerStatus = e.Value<string?>("status"),
                AktuelleItemId = e.Value<string?>("item_id"),
                Entfernt = (e["entfernt"] as JArray)?.Select(x => Guid.Parse(x.Value<string>()!)).ToArray() ?? Array.Empty<Guid>(),
                ItemIdBelegtVon = e.Value<string?>("belegt_von") is { } belegt ? Guid.Parse(belegt) : null
            };
        }

        /// <summary>
        /// Parses the lock list with date parsing turned off; a null reply becomes an empty list
        /// and non-object entries are skipped.
        /// </summary>
        private static IReadOnlyList<EbayEditorSperre> Sperren(string json)
            => (JsonConvert.DeserializeObject<JArray>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })
                ?? new JArray()).OfType<JObject>().Select(s => new EbayEditorSperre(
                Guid.Parse(s.Value<string>("angebot_id")!), s.Value<string>("arbeitsplatz") ?? "",
                s.Value<string?>("benutzer"),
                TimeSpan.FromSeconds(Math.Max(0, s.Value<double?>("rest_sekunden") ?? 0)))).ToList();

        /// <summary>
        /// Converts a JSON value to a UTC time: null or JSON null gives null, date tokens and
        /// readable strings become UTC, and anything unreadable gives null.
        /// </summary>
        private static DateTime? Zeit(JToken? wert)
        {
            switch (wert?.Type)
            {
                case null:
                case JTokenType.Null:
                    return null;
                case JTokenType.Date:
                {
                    // Eine Zeit ohne Zonenangabe gilt als UTC.
                    var globalwert = wert.Value<DateTime>();
                    // A date without a zone is relabelled as UTC without shifting the clock value;
                    // a date with a known kind is converted to UTC.
                    return globalwert.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(globalwert, DateTimeKind.Utc)
                        : wert.Value<DateTime>().ToUniversalTime();
                }
            }
            // Strings without an offset are read as UTC; a string with +02:00 is moved back two
            // hours.
            return DateTimeOffset.TryParse(wert.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var zeit)
                ? zeit.UtcDateTime
                : null;
        }
        /// <summary>
        /// Always writes seven fractional digits and a literal Z, after the shared rules have
        /// turned the value into UTC.
        /// </summary>
        private static string UtcText(DateTime wert)
            => EbayListingRegeln.Utc(wert).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

        /// <summary>
        /// Changes the given row in place and returns the same instance, so it can be used directly
        /// inside Select.
        /// </summary>
        private static EbayAngebotZeileModel Utc(EbayAngebotZeileModel z)
        {
            z.GeaendertUtc = PostgrestZeit.AlsUtc(z.GeaendertUtc);
            z.AusgeblendetUtc = PostgrestZeit.AlsUtc(z.AusgeblendetUtc);
            z.ErstelltUtc = PostgrestZeit.AlsUtc(z.ErstelltUtc);
            return z;
        }

        /// <summary>Schreibzeile des Protokolls; ID und Zeit vergibt die Datenbank.</summary>
        [Table("ebay_angebote_protokoll")]
        private sealed class ProtokollSchreibzeile : BaseModel
        {
            /// <summary>
            /// The second argument excludes the id from inserts, leaving the database to assign it.
            /// </summary>
            [PrimaryKey("id", false)] public long Id { get; set; }
            [Column("firma_id")] public int FirmaId { get; set; }
            /// <summary>
            /// Left out of inserts so the database sets the time; the value read back from the
            /// insert reply is used instead.
            /// </summary>
            [Column("zeit_utc", ignoreOnInsert: true)] public DateTime ZeitUtc { get; set; }
            [Column("aktion")] public string Aktion { get; set; } = "";
            [Column("angebot_id")] public Guid? AngebotId { get; set; }
            [Column("item_id")] public string? ItemId { get; set; }
            [Column("titel")] public string? Titel { get; set; }
            [Column("erfolg")] public bool Erfolg { get; set; }
            [Column("ergebnis")] public string Ergebnis { get; set; } = "";
            [Column("meldungen")] public string? Meldungen { get; set; }
            [Column("benutzer")] public string? Benutzer { get; set; }
            [Column("arbeitsplatz")] public string? Arbeitsplatz { get; set; }

            /// <summary>
            /// Copies the prepared entry's fields apart from the id and the time, which the
            /// database assigns.
            /// </summary>
            public static ProtokollSchreibzeile Aus(EbayAngebotProtokollModel e) => new()
            {
                FirmaId = e.FirmaId,
                Aktion = e.Aktion,
                AngebotId = e.AngebotId,
                ItemId = e.ItemId,
                Titel = e.Titel,
                Erfolg = e.Erfolg,
                Ergebnis = e.Ergebnis,
                Meldungen = e.Meldungen,
                Benutzer = e.Benutzer,
                Arbeitsplatz = e.Arbeitsplatz
            };
        }

        /// <summary>
        /// Row shape for the category memory upsert; the conflict columns are given in
        /// UpsertGedaechtnis rather than by a primary key attribute.
        /// </summary>
        [Table("ebay_kategorie_gedaechtnis")]
        private sealed class GedaechtnisSchreibzeile : BaseModel
        {
            [Column("firma_id")] public int FirmaId { get; set; }
            [Column("schluessel")] public string Schluessel { get; set; } = "";
            /// <summary>
            /// Defaults to an empty JSON object, matching what the write method sends for empty
            /// data.
            /// </summary>
            [Column("daten_json")] public string DatenJson { get; set; } = "{}";
        }
    }
}
