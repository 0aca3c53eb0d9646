/*
 * Changes a document's state only by calling the PostgreSQL function named in RpcZustandSetzen,
 * and reads a document's history back as ordered rows. SetzeZustandAsync checks the request and
 * the mutation context and reads the active firm once. It turns every value into an RPC parameter,
 * calls the function and takes the id of the first returned row. It then reloads that document
 * under the same firm. Conflict messages from the function become BelegZustandConflictException,
 * and time values are passed through PostgrestZeit.AlsUtc after loading.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Exceptions;
using Supabase.Postgrest.Responses;

namespace BribeRio.Database;

/// <summary>
/// Setzt den Nachweis-Zustand ausschliesslich ueber die PostgreSQL-Funktion
/// <c>beleg_zustand_setzen</c>.
/// </summary>
public sealed class BelegZustandRepositorySupabase : IBelegZustandRepository
{
    /// <summary>
    /// Every write in this class goes through this function; no table is updated directly.
    /// </summary>
    private const string RpcZustandSetzen = "beleg_zustand_setzen";

    private readonly DatabaseSupabase _db;

    public BelegZustandRepositorySupabase(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public async Task<Dokument?> SetzeZustandAsync(
        BelegZustandRequest request,
        BelegMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(mutation);

        // The request is checked before FirmaId is read, so a malformed request fails with an
        // argument exception even when no firm is active.
        PruefeRequest(request);
        // The firm is read once and reused for the mutation check, the parameter and the reload,
        // so all three see the same value.
        var firma = FirmaId;
        PruefeMutation(mutation, firma);

        // Keys must match the function's parameter names. Required text goes in as an empty
        // string, optional values as null, enums as int, and the cancellation time as an ISO
        // string.
        var parameter = new Dictionary<string, object?>
        {
            ["p_firma_id"]                 = firma,
            ["p_beleg_id"]                 = request.BelegId,
            ["p_beleg_typ"]                = PflichttextParameter(request.BelegTyp),
            ["p_beleg_nummer"]             = PflichttextParameter(request.BelegNummer),
            ["p_request_id"]               = mutation.RequestId,
            ["p_bearbeitungsstatus"]       = ZahlParameter(request.Bearbeitungsstatus),
            ["p_lieferfortschritt"]        = ZahlParameter(request.Lieferfortschritt),
            ["p_abschlussart"]             = ZahlParameter(request.Abschlussart),
            ["p_storno_grund"]             = ZahlParameter(request.StornoGrund),
            ["p_storno_bemerkung"]         = FreitextParameter(request.StornoBemerkung),
            ["p_status_vor_storno"]        = ZahlParameter(request.StatusVorStorno),
            ["p_storniert_am_utc"]         = ZeitParameter(request.StorniertAmUtc),
            ["p_storniert_von_benutzer_id"] = SchluesselParameter(request.StorniertVonBenutzerId),
            ["p_storniert_von_name"]       = FreitextParameter(request.StorniertVonName),
            ["p_spiegel_status"]           = PflichttextParameter(request.SpiegelStatus),
            ["p_storniert"]                = request.Storniert,
            ["p_ereignis"]                 = (int)mutation.Ereignis,
            ["p_feld"]                     = PflichttextParameter(mutation.Feld),
            ["p_alter_wert"]               = PflichttextParameter(mutation.AlterWert),
            ["p_neuer_wert"]               = PflichttextParameter(mutation.NeuerWert),
            ["p_quelle"]                   = PflichttextParameter(mutation.Quelle),
            ["p_benutzer_id"]              = SchluesselParameter(mutation.BenutzerId),
            ["p_benutzer_name"]            = PflichttextParameter(mutation.BenutzerName),
            ["p_bemerkung"]                = PflichttextParameter(mutation.Bemerkung)
        };

        // Null when the function returns no rows; the method then returns null without a second
        // query.
        var belegId = await RufeZustandRpcAsync(parameter, ct);

        return belegId.HasValue
            ? await LadeBelegAsync(belegId.Value, firma, ct)
            : null;
    }

    public async Task<IReadOnlyList<BelegHistorie>> LadeHistorieAsync(
        string belegTyp,
        string belegNummer,
        CancellationToken ct = default)
    {
        // A blank number returns an empty list without querying the database.
        if (string.IsNullOrWhiteSpace(belegNummer))
            return Array.Empty<BelegHistorie>();

        ct.ThrowIfCancellationRequested();

        var firma = FirmaId;
        // A null type becomes an empty string, so the query matches only rows whose type is empty.
        var typ = belegTyp ?? string.Empty;
        // Ordering by Id after the creation time keeps events with equal timestamps in a fixed
        // order.
        var ergebnis = await _db.Client.From<BelegHistorie>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.BelegTyp == typ)
            .Where(x => x.BelegNummer == belegNummer)
            .Order(x => x.ErstelltAmUtc, Supabase.Postgrest.Constants.Ordering.Ascending)
            .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get();
        ct.ThrowIfCancellationRequested();

        foreach (var ereignis in ergebnis.Models)
            ereignis.ErstelltAmUtc = PostgrestZeit.AlsUtc(ereignis.ErstelltAmUtc);
        return ergebnis.Models;
    }

    private async Task<int?> RufeZustandRpcAsync(Dictionary<string, object?> parameter, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            var rohantwort = await _db.Client.Rpc(RpcZustandSetzen, parameter);
            ct.ThrowIfCancellationRequested();

            // Missing content is treated as an empty JSON array, which leads to a null id.
            var rohtext = rohantwort?.Content ?? "[]";
            var ergebnisse = JsonConvert.DeserializeObject<List<BelegIdErgebnis>>(rohtext)
                             ?? new List<BelegIdErgebnis>();
            // Only the first row counts; for content [{"id":42}] the result is 42.
            return ergebnisse.Count > 0 ? ergebnisse[0].Id : (int?)null;
        }
        catch (PostgrestException ex) when (IstZustandKonflikt(ex.Message))
        {
            // Only messages accepted by IstZustandKonflikt are wrapped here; any other
            // PostgrestException and all other exceptions propagate unchanged.
            throw new BelegZustandConflictException(
                "Der Beleg wurde zwischenzeitlich geändert oder steht nicht mehr im erwarteten Zustand.", ex);
        }
    }

    private async Task<Dokument?> LadeBelegAsync(int belegId, int firma, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var ergebnis = await _db.Client.From<Dokument>()
            .Where(x => x.FirmaID == firma)
            .Where(x => x.ID == belegId)
            .Get();
        ct.ThrowIfCancellationRequested();

        // The result is null unless exactly one row matches firm and id.
        var beleg = ergebnis.Models.Count == 1 ? ergebnis.Models[0] : null;
        if (beleg is not null)
            beleg.StorniertAmUtc = PostgrestZeit.AlsUtc(beleg.StorniertAmUtc);
        return beleg;
    }

    /// <summary>
    /// Evaluated anew on each access, so callers store the value instead of reading it repeatedly.
    /// </summary>
    private int FirmaId
    {
        get
        {
            var firma = _db.GetFirmaIdOrThrow();
            // Rejects zero or negative ids even when GetFirmaIdOrThrow returns one without
            // throwing.
            if (firma <= 0)
                throw new InvalidOperationException("Es ist keine aktive Firma ausgewählt.");
            return firma;
        }
    }

    private static void PruefeRequest(BelegZustandRequest request)
    {
        // Zero or a negative id means the document was never saved.
        if (request.BelegId <= 0)
            throw new ArgumentOutOfRangeException(nameof(request),
                "Der Zustand kann nur an einem gespeicherten Beleg gesetzt werden.");

        if (string.IsNullOrWhiteSpace(request.BelegTyp))
            throw new ArgumentException("Die Belegart fehlt.", nameof(request));

        if (string.IsNullOrWhiteSpace(request.BelegNummer))
            throw new ArgumentException("Die Belegnummer fehlt.", nameof(request));
    }

    private static void PruefeMutation(BelegMutationskontext mutation, int firma)
    {
        // The RequestId is sent as p_request_id; an empty Guid is refused before the call.
        if (mutation.RequestId == Guid.Empty)
            throw new ArgumentException(
                "Fuer die Zustandsaenderung fehlt die Vorgangskennung (RequestId).",
                nameof(mutation));

        // A FirmaId of 0 counts as unset and passes; with active firm 7, a value of 5 throws and a
        // value of 7 passes.
        if (mutation.FirmaId != 0 && mutation.FirmaId != firma)
            throw new InvalidOperationException(
                "Der Nachweiskontext gehört nicht zur aktiven Firma.");
    }

    // Pflichttexte werden leer statt als NULL übergeben.
    private static object PflichttextParameter(string? wert) => wert ?? string.Empty;

    /// <summary>
    /// Leading and trailing spaces are removed; null stays null, and whitespace-only text becomes
    /// an empty string, not null.
    /// </summary>
    private static object? FreitextParameter(string? wert) => wert?.Trim();

    /// <summary>
    /// Convert.ToInt32 uses the enum's underlying value, so a member with value 3 is sent as 3. An
    /// underlying value outside the int range throws OverflowException.
    /// </summary>
    private static object? ZahlParameter<TEnum>(TEnum? wert) where TEnum : struct, Enum
        => wert.HasValue ? Convert.ToInt32(wert.Value) : null;

    private static object? SchluesselParameter(Guid? wert) => wert;

    private static object? ZeitParameter(DateTime? wert)
    {
        if (!wert.HasValue) return null;

        // Local times are shifted to UTC. Unspecified and UTC values keep their clock time and are
        // only marked as UTC, so 10:00 Unspecified is sent as 10:00Z.
        var utc = wert.Value.Kind == DateTimeKind.Local
            ? wert.Value.ToUniversalTime()
            : DateTime.SpecifyKind(wert.Value, DateTimeKind.Utc);
        // The round-trip format keeps seven fractional digits and the trailing Z, independent of
        // the current culture.
        return utc.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Erkennt eine fachliche Ablehnung durch die PostgreSQL-Funktion
    /// <c>beleg_zustand_setzen</c> am Wortlaut ihrer Meldung oder an einem
    /// Eindeutigkeitsverstoß. Nur diese Art der Ablehnung wird als Zustandskonflikt gewertet.
    /// </summary>
    private static bool IstZustandKonflikt(string? nachricht)
    {
        // Without a message the exception is not treated as a conflict and propagates as it is.
        if (string.IsNullOrEmpty(nachricht))
            return false;
        if (DbUniqueViolation.IstPostgrest(nachricht))
            return true;

        // Matching is a case-insensitive substring search, so changing the wording inside the
        // database function silently stops the mapping for that case.
        return Meldet(nachricht, "fehlt oder gehoert")           // Beleg fehlt / fremd
            || Meldet(nachricht, "idempotenz-konflikt")          // gleiche request_id, anderer Inhalt
            || Meldet(nachricht, "zwischenzeitlich")             // Bestand/Storno geändert
            || Meldet(nachricht, "veraltet")                     // abgelaufener Vorsatz
            || Meldet(nachricht, "bereits storniert");           // Storno ist niemals doppelt
    }

    private static bool Meldet(string nachricht, string teil)
        => nachricht.Contains(teil, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Receives the rows returned by the function; a row without "id" yields 0.
    /// </summary>
    private sealed class BelegIdErgebnis
    {
        [JsonProperty("id")]
        public int Id { get; set; }
    }
}
