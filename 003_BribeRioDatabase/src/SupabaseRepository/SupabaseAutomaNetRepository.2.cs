/*
 * Stores automaNet integration data for the current company through the Supabase PostgREST client:
 * one configuration row per company, one sync-state row per product, and a sync log that is only
 * appended to and pruned. Each method that reaches the database first awaits
 * EnsureSessionValidAsync and filters on FirmaId, taken from the loaded company model. Saves read
 * the existing row first and then insert or update, setting FirmaId and the change timestamp
 * themselves. MerkeAenderungVorAsync and MerkeLoeschungVorAsync set the status that
 * GetFaelligeAsync later selects, and IstFaellig decides from the next-attempt time whether a row
 * is due.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels.Integrationen.AutomaNet;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Supabase/PostgREST-Hintergrunddienst fuer die automaNet-Anbindung. Alle Operationen filtern explizit
/// auf <c>FirmaId</c> und speichern per Abfrage mit anschliessendem Insert oder Update.
/// </summary>
public sealed class SupabaseAutomaNetRepository : IAutomaNetRepository
{
    /// <summary>
    /// Shared database wrapper that supplies the client, the session check, and the current company
    /// and user.
    /// </summary>
    private readonly DatabaseSupabase _db;

    public SupabaseAutomaNetRepository(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Falls back to 0 when no company model is loaded, so queries then filter on company 0 instead
    /// of failing.
    /// </summary>
    private int FirmaId => _db.FirmenModel?.Id ?? 0;

    /// <summary>
    /// Falls back to Guid.Empty without a current user-company link; it is only stored as text in
    /// GeaendertVon.
    /// </summary>
    private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

    // ---------------------------------------------------------------
    // Konfiguration (pro Firma eine Zeile)
    // ---------------------------------------------------------------

    public async Task<AutomaNetKonfiguration?> GetKonfigurationAsync()
    {
        await _db.EnsureSessionValidAsync();

        var firmaId = FirmaId;
        var result = await _db.Client
            .From<AutomaNetKonfiguration>()
            .Where(x => x.FirmaId == firmaId)
            .Get();

        return result.Models.FirstOrDefault();
    }

    public async Task<AutomaNetKonfiguration> SpeichereKonfigurationAsync(AutomaNetKonfiguration k)
    {
        ArgumentNullException.ThrowIfNull(k);
        await _db.EnsureSessionValidAsync();

        var firmaId = FirmaId;
        // Overwrites whatever FirmaId the caller set, so the row is always saved under the current
        // company.
        k.FirmaId = firmaId;
        k.GeaendertAmUtc = DateTime.UtcNow;
        k.GeaendertVon = UserId.ToString();

        // This read-then-write pair is two separate requests, so it is not atomic.
        var vorhanden = await GetKonfigurationAsync();
        if (vorhanden == null)
        {
            var insert = await _db.Client.From<AutomaNetKonfiguration>().Insert(k);
            // If the response carries no models, the caller's object is returned as it was passed
            // in.
            return insert.Models.FirstOrDefault() ?? k;
        }

        // Copies the stored key into the payload; the update itself is matched by FirmaId, not by
        // Id.
        k.Id = vorhanden.Id;
        var update = await _db.Client
            .From<AutomaNetKonfiguration>()
            .Where(x => x.FirmaId == firmaId)
            .Update(k);
        return update.Models.FirstOrDefault() ?? k;
    }

    // ---------------------------------------------------------------
    // Produkt-Synczustaende
    // ---------------------------------------------------------------

    public async Task<AutomaNetProduktSync?> GetSyncStandAsync(int produktId)
    {
        await _db.EnsureSessionValidAsync();

        var firmaId = FirmaId;
        var result = await _db.Client
            .From<AutomaNetProduktSync>()
            .Where(x => x.FirmaId == firmaId)
            .Where(x => x.ProduktId == produktId)
            .Get();

        return result.Models.FirstOrDefault();
    }

    public async Task<IReadOnlyList<AutomaNetProduktSync>> GetSyncStaendeAsync(IEnumerable<int> produktIds)
    {
        // A null list counts as empty and duplicates collapse, e.g. [5, 5, 7] becomes [5, 7]; an
        // empty list returns before any session check or request.
        var ids = produktIds?.Distinct().ToList() ?? new List<int>();
        if (ids.Count == 0)
        {
            return Array.Empty<AutomaNetProduktSync>();
        }

        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;

        // In Bloecken abfragen — sehr lange IN-Listen sprengen die Query-URL.
        const int block = 200;
        var ergebnis = new List<AutomaNetProduktSync>(ids.Count);
        // For example, 450 ids give blocks starting at 0, 200 and 400 with sizes 200, 200 and 50,
        // so three requests; results are appended in block order.
        for (var i = 0; i < ids.Count; i += block)
        {
            // The In filter takes a list of objects, hence the Cast.
            var teil = ids.Skip(i).Take(block).Cast<object>().ToList();
            var result = await _db.Client
                .From<AutomaNetProduktSync>()
                .Where(x => x.FirmaId == firmaId)
                .Filter("produkt_id", Supabase.Postgrest.Constants.Operator.In, teil)
                .Get();
            ergebnis.AddRange(result.Models);
        }

        return ergebnis;
    }

    public async Task<IReadOnlyList<AutomaNetProduktSync>> GetAlleSyncStaendeAsync()
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var result = await _db.Client
            .From<AutomaNetProduktSync>()
            .Where(x => x.FirmaId == firmaId)
            .Get();
        return result.Models;
    }

    public async Task<AutomaNetProduktSync> SpeichereSyncStandAsync(AutomaNetProduktSync s)
    {
        ArgumentNullException.ThrowIfNull(s);
        await _db.EnsureSessionValidAsync();

        var firmaId = FirmaId;
        s.FirmaId = firmaId;
        s.GeaendertAmUtc = DateTime.UtcNow;

        // Upsert per (FirmaId, ProduktId).
        var produktId = s.ProduktId;
        // The upsert key is (FirmaId, ProduktId); two concurrent calls for a missing row can both
        // reach Insert, which MerkeAenderungVorAsync handles.
        var vorhanden = await GetSyncStandAsync(produktId);
        if (vorhanden == null)
        {
            var insert = await _db.Client.From<AutomaNetProduktSync>().Insert(s);
            return insert.Models.FirstOrDefault() ?? s;
        }

        s.Id = vorhanden.Id;
        var update = await _db.Client
            .From<AutomaNetProduktSync>()
            .Where(x => x.FirmaId == firmaId)
            .Where(x => x.ProduktId == produktId)
            .Update(s);
        return update.Models.FirstOrDefault() ?? s;
    }

    public async Task<IReadOnlyList<AutomaNetProduktSync>> GetFaelligeAsync(DateTime jetztUtc, int limit)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;

        // Kandidaten in den offenen Status holen — mit Reserve, danach Faelligkeit im Speicher filtern.
        const int kandidatenFaktor = 4;
        // A limit of 0 or less means 50, and the value is clamped to 1..1000; with limit 30, 120
        // candidates are fetched and the first 30 due ones are kept, so fewer than 30 come back
        // when most candidates are not yet due.
        var anzahl = Math.Clamp(limit <= 0 ? 50 : limit, 1, 1000);
        // Status values are sent as ints; only these three states are candidates, so Ausgelistet
        // rows are never returned.
        var offeneStatusKandidaten = new List<object>
        {
            (int)AutomaNetSyncStatus.Geaendert,
            (int)AutomaNetSyncStatus.Broken,
            (int)AutomaNetSyncStatus.Geloescht
        };

        var result = await _db.Client
            .From<AutomaNetProduktSync>()
            .Where(x => x.FirmaId == firmaId)
            .Filter("status", Supabase.Postgrest.Constants.Operator.In, offeneStatusKandidaten)
            .Order(x => x.GeaendertAmUtc, Supabase.Postgrest.Constants.Ordering.Ascending)
            .Limit(anzahl * kandidatenFaktor)
            .Get();

        return result.Models
            .Where(m => IstFaellig(m.NaechsterVersuchUtc, jetztUtc))
            .Take(anzahl)
            .ToList();
    }

    /// <summary>Faellig wenn
    /// <c>NaechsterVersuchUtc</c> nicht gesetzt oder &lt;= jetzt ist (inklusiv).</summary>
    public static bool IstFaellig(DateTime? naechsterVersuch, DateTime jetztUtc)
    {
        if (naechsterVersuch == null)
        {
            // Noch kein Versuch geplant -> sofort faellig.
            return true;
        }

        var datum = naechsterVersuch.Value;
        // Unspecified values are taken as already UTC rather than converted; only Local values are
        // shifted.
        var datumUtc = datum.Kind switch
        {
            DateTimeKind.Utc => datum,
            DateTimeKind.Local => datum.ToUniversalTime(),
            _ => DateTime.SpecifyKind(datum, DateTimeKind.Utc)
        };

        // An Unspecified jetztUtc is likewise taken as UTC.
        var jetztUtcVergleich = jetztUtc.Kind == DateTimeKind.Local ? jetztUtc.ToUniversalTime() : jetztUtc;

        return datumUtc <= jetztUtcVergleich;
    }

    public async Task MerkeAenderungVorAsync(int produktId, string? artikelNr, string? mpn)
    {
        await _db.EnsureSessionValidAsync();

        // Geloeschte Staende nicht wieder als geaendert markieren.
        var vorhanden = await GetSyncStandAsync(produktId);
        // A row pending deletion keeps its Geloescht status, so the deletion is still sent.
        if (vorhanden is { Status: AutomaNetSyncStatus.Geloescht })
        {
            return;
        }

        // A new row carries only ProduktId here; SpeichereSyncStandAsync fills FirmaId and the
        // timestamp.
        var stand = vorhanden ?? new AutomaNetProduktSync
        {
            ProduktId = produktId
        };
        stand.Status = AutomaNetSyncStatus.Geaendert;
        // Resetting attempts and the next-attempt time makes the row due at once in
        // GetFaelligeAsync.
        stand.Versuche = 0;
        stand.NaechsterVersuchUtc = null;
        // Null article and MPN values are stored as empty strings.
        stand.ArtikelNr = artikelNr ?? "";
        stand.Mpn = mpn ?? "";

        // Zwei parallele Aufrufe fuer dieselbe noch nicht existierende Zeile: scheitert der
        // Insert, wird die inzwischen entstandene Zeile nachgeladen und aktualisiert.
        try
        {
            await SpeichereSyncStandAsync(stand);
        }
        catch (Exception) when (vorhanden == null)
        {
            var entstanden = await GetSyncStandAsync(produktId);
            if (entstanden == null)
            {
                // Kein Zwilling und trotzdem gescheitert: echter Fehler — weiterwerfen.
                throw;
            }
            if (entstanden.Status == AutomaNetSyncStatus.Geloescht)
            {
                return; // Wie oben: geloeschte Staende nicht anfassen
            }
            // Same field changes as above, applied to the row the competing call created.
            entstanden.Status = AutomaNetSyncStatus.Geaendert;
            entstanden.Versuche = 0;
            entstanden.NaechsterVersuchUtc = null;
            entstanden.ArtikelNr = artikelNr ?? "";
            entstanden.Mpn = mpn ?? "";
            await SpeichereSyncStandAsync(entstanden);
        }
    }

    public async Task MerkeLoeschungVorAsync(int produktId)
    {
        await _db.EnsureSessionValidAsync();

        var vorhanden = await GetSyncStandAsync(produktId);
        // Products without a sync row have never been tracked, so nothing is recorded for them.
        if (vorhanden == null)
        {
            return;
        }

        // Mit Angebot (OfferId) muss die Loeschung uebertragen werden; ohne Angebot wird nur ausgelistet.
        vorhanden.Status = string.IsNullOrWhiteSpace(vorhanden.OfferId)
            ? AutomaNetSyncStatus.Ausgelistet
            : AutomaNetSyncStatus.Geloescht;
        // Resetting attempts makes a Geloescht row due immediately.
        vorhanden.Versuche = 0;
        vorhanden.NaechsterVersuchUtc = null;

        await SpeichereSyncStandAsync(vorhanden);
    }

    public async Task<int> ZaehleOffeneAsync()
    {
        var staende = await GetAlleSyncStaendeAsync();
        // Counts in memory over every sync row of the company, using the model's IstOffen
        // property.
        return staende.Count(x => x.IstOffen);
    }

    // ---------------------------------------------------------------
    // Sync-Protokoll (append-only)
    // ---------------------------------------------------------------

    public async Task ProtokolliereAsync(AutomaNetSyncLogEintrag e)
    {
        ArgumentNullException.ThrowIfNull(e);
        await _db.EnsureSessionValidAsync();

        // The log entry is always written under the current company, whatever the caller set.
        e.FirmaId = FirmaId;
        // A default DateTime means the caller left the time unset; attempt numbers below 1 become
        // 1.
        if (e.ZeitpunktUtc == default)
        {
            e.ZeitpunktUtc = DateTime.UtcNow;
        }
        if (e.Versuch <= 0)
        {
            e.Versuch = 1;
        }

        // The insert response is not read, so the caller gets no stored Id back.
        await _db.Client.From<AutomaNetSyncLogEintrag>().Insert(e);
    }

    public async Task<IReadOnlyList<AutomaNetSyncLogEintrag>> GetProtokollAsync(int limit, int? produktId = null)
    {
        await _db.EnsureSessionValidAsync();

        var firmaId = FirmaId;
        // A limit of 0 or less means 200, clamped to 1..5000; entries come back newest first.
        var anzahl = Math.Clamp(limit <= 0 ? 200 : limit, 1, 5000);

        var query = _db.Client
            .From<AutomaNetSyncLogEintrag>()
            .Where(x => x.FirmaId == firmaId);

        if (produktId.HasValue)
        {
            // Copies the value into a local so the filter expression compares against a plain int.
            var pid = produktId.Value;
            query = query.Where(x => x.ProduktId == pid);
        }

        var result = await query
            .Order(x => x.ZeitpunktUtc, Supabase.Postgrest.Constants.Ordering.Descending)
            .Limit(anzahl)
            .Get();

        return result.Models;
    }

    public async Task<int> BeschneideProtokollAsync(int behalteTage)
    {
        // Zero or negative retention returns 0 without touching the database, so the whole log
        // can't be removed this way.
        if (behalteTage < 1)
        {
            return 0;
        }

        await _db.EnsureSessionValidAsync();

        var firmaId = FirmaId;
        // With behalteTage 30, entries strictly older than 30 days before now are removed; "o"
        // formats the boundary as ISO 8601 round-trip text.
        var grenze = DateTime.UtcNow.AddDays(-behalteTage);

        // Anzahl vor dem Loeschen ermitteln — PostgREST-Delete sendet selbst keinen Zaehler.
        var altBest = await _db.Client
            .From<AutomaNetSyncLogEintrag>()
            .Where(x => x.FirmaId == firmaId)
            .Filter("zeitpunkt_utc", Supabase.Postgrest.Constants.Operator.LessThan, grenze.ToString("o"))
            .Get();

        // The returned count comes from this select, not from the delete; rows are fetched in full
        // just to be counted.
        var anzahl = altBest.Models.Count;
        if (anzahl == 0)
        {
            return 0;
        }

        // Uses the same company and time filter as the count query, so both target the same set of
        // entries.
        await _db.Client
            .From<AutomaNetSyncLogEintrag>()
            .Where(x => x.FirmaId == firmaId)
            .Filter("zeitpunkt_utc", Supabase.Postgrest.Constants.Operator.LessThan, grenze.ToString("o"))
            .Delete();

        return anzahl;
    }
}
