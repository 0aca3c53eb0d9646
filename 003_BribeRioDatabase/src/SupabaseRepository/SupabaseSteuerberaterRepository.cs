/*
 * Reads the tax advisor mandates and their event log for the current company through PostgREST
 * table queries, and makes every change (withdrawing an invitation, setting permissions, revoking
 * access) through database RPCs. Each public method first ensures a valid session and then
 * resolves the company ID. Every PostgrestException is rethrown as SteuerberaterFehler, with a
 * code derived from the exception message and the original kept as the inner exception. The three
 * write operations share RufeAsync, which builds the company and mandate arguments and lets the
 * caller add more. The two table classes map only the primary key; the selected columns arrive as
 * raw JSON content and are handed to SteuerberaterZeilen.
 */
using BribeRio.Database.Steuerberater;
using BribeRio.SharedModels.Steuerberater;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Exceptions;
using Supabase.Postgrest.Models;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Clouddatenbank-Steuerberater-Zugang: Tabellen lesen, RPCs rufen.
/// </summary>
public sealed class SupabaseSteuerberaterRepository : ISteuerberaterRepository
{
    private readonly DatabaseSupabase _db;

    public SupabaseSteuerberaterRepository(DatabaseSupabase db)
        => _db = db ?? throw new ArgumentNullException(nameof(db));

    /// <summary>
    /// Returns true without checking anything, so this backend always reports itself as usable.
    /// </summary>
    public bool IstVerfuegbar => true;

    /// <remarks>
    /// Token-Hash wird nie geladen.
    /// </remarks>
    public async Task<IReadOnlyList<SteuerberaterZugangZeile>> ZugaengeAsync(CancellationToken ct)
    {
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        // The company is resolved only after the session check. It scopes the query through the
        // firma_id filter.
        var firmaId = _db.GetFirmaIdOrThrow();
        try
        {
            // The explicit column list decides which fields leave the database. Leaving a column
            // out here keeps it out of every row. The limit of 500 is a single request with no
            // further page, so older mandates beyond that count are not returned.
            var r = await _db.Client.From<SteuerberaterMandatTabelle>()
                .Select("id,email,name,kanzlei,stand,freigabe_zahlungen,freigabe_bank,freigabe_auswertungen,freigabe_datev,eingeladen_am,einladung_laeuft_ab,angenommen_am,beendet_am,version")
                .Filter("firma_id", Operator.Equals, firmaId)
                // Neue Einladungen oben: absteigend nach der vergebenen Nummer.
                .Order("id", Ordering.Descending)
                .Limit(500, null)
                .Get(ct);
            // The raw JSON content goes out together with the current UTC time. A null response
            // passes null content.
            return SteuerberaterZeilen.Zugaenge(r?.Content, DateTimeOffset.UtcNow);
        }
        catch (PostgrestException ex)
        {
            throw new SteuerberaterFehler(SteuerberaterZeilen.Code(ex.Message), ex);
        }
    }

    /// <summary>
    /// Keyset paging, 50 events per page, newest first. With vorId null the newest page is
    /// returned. If a page ends at ID 71, passing 71 returns the events with IDs below 71.
    /// </summary>
    public async Task<IReadOnlyList<SteuerberaterEreignisZeile>> EreignisseAsync(
        long? vorId, CancellationToken ct)
    {
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        var firmaId = _db.GetFirmaIdOrThrow();
        try
        {
            var abfrage = _db.Client.From<SteuerberaterEreignisTabelle>()
                .Select("id,mandat_id,art,akteur,zeitpunkt,details")
                .Filter("firma_id", Operator.Equals, firmaId);
            // The filter is added only when a page boundary is given, so the same query serves
            // both the first page and every older page.
            if (vorId is { } v)
                // Nachladen der zeitlich älteren Seite.
                abfrage = abfrage.Filter("id", Operator.LessThan, v);
            var r = await abfrage
                .Order("id", Ordering.Descending)
                .Limit(50, null)
                .Get(ct);
            return SteuerberaterZeilen.Ereignisse(r?.Content);
        }
        catch (PostgrestException ex)
        {
            throw new SteuerberaterFehler(SteuerberaterZeilen.Code(ex.Message), ex);
        }
    }

    public Task ZurueckziehenAsync(long mandatId, CancellationToken ct)
        => RufeAsync("steuerberater_einladung_zurueckziehen", mandatId, null, ct);

    /// <summary>
    /// The version is passed to the RPC with the new permissions. The result is the new version
    /// that the RPC reports, which the caller needs for the next change.
    /// </summary>
    public async Task<int> FreigabenSetzenAsync(
        long mandatId, SteuerberaterFreigaben f, int version, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(f);
        var antwort = await RufeAsync("steuerberater_freigaben_setzen", mandatId, args =>
        {
            // Schlüsselnamen wie im JSON-Vertrag der RPC (Funktionen/45).
            args["p_freigaben"] = new Dictionary<string, object>
            {
                ["zahlungen"] = f.Zahlungen,
                ["bank"] = f.Bank,
                ["auswertungen"] = f.Auswertungen,
                ["datev"] = f.Datev,
            };
            // Aktuelle Fassung, auf der der Änderungsdialog beruht.
            args["p_version"] = version;
        }, ct);
        // The content is trimmed before parsing, so " 7 " yields 7. Null, empty or non-numeric
        // content raises SteuerberaterFehler with the code "unbekannt".
        if (!int.TryParse(antwort?.Trim(), out var neu))
            // Der Vertrag der RPC gibt die neue Fassung zurück — ein Fehlen wäre ein
            // Defekt, kein Fall für eine stille Auslegung.
            throw new SteuerberaterFehler("unbekannt", null);
        return neu;
    }

    public Task EntziehenAsync(long mandatId, CancellationToken ct)
        => RufeAsync("steuerberater_zugang_entziehen", mandatId, null, ct);

    /// <summary>
    /// The common path for all RPC writes: session check, base arguments, optional extra arguments,
    /// call, and error mapping. It returns the raw response content, or null when there is no
    /// response.
    /// </summary>
    private async Task<string?> RufeAsync(
        string funktion, long mandatId, Action<Dictionary<string, object>>? mehr,
        CancellationToken ct)
    {
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        // The token is checked again here because the RPC call below receives no cancellation
        // token. Once the call has started, it cannot be cancelled from here.
        ct.ThrowIfCancellationRequested();
        var args = new Dictionary<string, object>
        {
            ["p_firma_id"] = (long)_db.GetFirmaIdOrThrow(),
            ["p_mandat_id"] = mandatId,
        };
        // Extra arguments are written after the two base keys. A key set here with the same name
        // therefore replaces the base value.
        mehr?.Invoke(args);
        try
        {
            var r = await _db.Client.Rpc(funktion, args);
            return r?.Content;
        }
        catch (PostgrestException ex)
        {
            throw new SteuerberaterFehler(SteuerberaterZeilen.Code(ex.Message), ex);
        }
    }
}

/// <summary>
/// Postgrest-Abbild (Funktionen/35).
/// </summary>
/// <remarks>
/// Nur lesend: Schreiben geht über die RPCs.
/// Felder bewusst ohne <c>token_hash</c> — der Hash ist keine Anzeigeinformation.
/// </remarks>
[Table("steuerberater_mandate")]
public sealed class SteuerberaterMandatTabelle : BaseModel
{
    /// <summary>
    /// Only the key is mapped. The other columns are named in the Select string and read from the
    /// raw content.
    /// </summary>
    [PrimaryKey("id")]
    public long Id { get; set; }
}

/// <summary>
/// Postgrest-Abbild der Steuerberater-Ereignisse.
/// </summary>
[Table("steuerberater_ereignisse")]
public sealed class SteuerberaterEreignisTabelle : BaseModel
{
    /// <summary>
    /// Only the key is mapped here as well. The event columns are read from the raw content.
    /// </summary>
    [PrimaryKey("id")]
    public long Id { get; set; }
}
