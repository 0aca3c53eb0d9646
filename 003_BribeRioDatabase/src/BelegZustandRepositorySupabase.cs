/*
 * Applies a document-state change for the active company, such as processing status or
 * cancellation, through a single call to the database function beleg_zustand_setzen, then reloads
 * the affected document. SetzeZustandAsync checks the request and the mutation context and reads
 * the company id once. It uses that id for the call parameters, for the context check and for the
 * reload. Helper methods turn nullable texts, enums, GUIDs and times into the values sent to the
 * function. Known error messages from the function are raised as BelegZustandConflictException.
 * LadeHistorieAsync reads the history rows of one document, sorted by creation time and then by
 * id.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Exceptions;
using System.Globalization;

namespace BribeRio.Database;

/// <summary>
/// Setzt Bearbeitungsstatus und Mehrfachstorno ausschließlich über die atomare Datenbankfunktion.
/// </summary>
/// <remarks>
/// Der Client sendet nur die gewünschten Fachwerte und den Mutationskontext mit seiner Vorgangskennung; Prüfung und
/// Ausführung der Zustandsänderung übernimmt die Datenbankfunktion.
/// </remarks>
public sealed class BelegZustandRepositorySupabase : IBelegZustandRepository
{
    /// <summary>
    /// The dictionary keys built in SetzeZustandAsync are sent to this function as its named
    /// arguments.
    /// </summary>
    private const string RpcZustandSetzen = "beleg_zustand_setzen";

    private readonly DatabaseSupabase _db;

    public BelegZustandRepositorySupabase(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public async Task<Dokument?> SetzeZustandAsync(BelegZustandRequest request, BelegMutationskontext mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(mutation);
        PruefeRequest(request);
        // Read once so that the parameter, the context check and the reload all use the same
        // company, even if the binding behind FirmaId changes while the call is awaited.
        var firma = FirmaId;
        PruefeMutation(mutation, firma);

        // Optional values go out as null, required texts as an empty string instead of null, free
        // texts trimmed and enums as their integer value.
        var parameter = new Dictionary<string, object?>
        {
            ["p_firma_id"] = firma,
            ["p_beleg_id"] = request.BelegId,
            ["p_beleg_typ"] = PflichttextParameter(request.BelegTyp),
            ["p_beleg_nummer"] = PflichttextParameter(request.BelegNummer),
            ["p_request_id"] = mutation.RequestId,
            ["p_bearbeitungsstatus"] = ZahlParameter(request.Bearbeitungsstatus),
            ["p_lieferfortschritt"] = ZahlParameter(request.Lieferfortschritt),
            ["p_abschlussart"] = ZahlParameter(request.Abschlussart),
            ["p_storno_grund"] = ZahlParameter(request.StornoGrund),
            ["p_storno_bemerkung"] = FreitextParameter(request.StornoBemerkung),
            ["p_status_vor_storno"] = ZahlParameter(request.StatusVorStorno),
            ["p_storniert_am_utc"] = ZeitParameter(request.StorniertAmUtc),
            ["p_storniert_von_benutzer_id"] = SchluesselParameter(request.StorniertVonBenutzerId),
            ["p_storniert_von_name"] = FreitextParameter(request.StorniertVonName),
            ["p_spiegel_status"] = PflichttextParameter(request.SpiegelStatus),
            ["p_storniert"] = request.Storniert,
            ["p_ereignis"] = (int)mutation.Ereignis,
            ["p_feld"] = PflichttextParameter(mutation.Feld),
            ["p_alter_wert"] = PflichttextParameter(mutation.AlterWert),
            ["p_neuer_wert"] = PflichttextParameter(mutation.NeuerWert),
            ["p_quelle"] = PflichttextParameter(mutation.Quelle),
            ["p_benutzer_id"] = SchluesselParameter(mutation.BenutzerId),
            ["p_benutzer_name"] = PflichttextParameter(mutation.BenutzerName),
            ["p_bemerkung"] = PflichttextParameter(mutation.Bemerkung),
        };

        // Null means the function returned no row. Recognised conflicts arrive here already as
        // BelegZustandConflictException.
        var id = await RufeZustandRpcAsync(parameter, ct);

        if (!id.HasValue)
        {
            // With no id there is nothing to reload, so the caller gets null.
            return null;
        }

        // Reloads the document filtered by both company and id, so a row from another company
        // cannot come back.
        return await LadeBelegAsync(id.Value, firma, ct);
    }

    public async Task<IReadOnlyList<BelegHistorie>> LadeHistorieAsync(string belegTyp, string belegNummer,
        CancellationToken ct = default)
    {
        // A blank number returns an empty list without any query. A null type is then compared as
        // an empty string.
        if (string.IsNullOrWhiteSpace(belegNummer))
        {
            return Array.Empty<BelegHistorie>();
        }

        // The token is checked only before and after the request and is not passed into the query
        // itself.
        ct.ThrowIfCancellationRequested();
        var firma = FirmaId;
        var typ = belegTyp ?? string.Empty;
        var response = await _db.Client.From<BelegHistorie>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.BelegTyp == typ)
            .Where(x => x.BelegNummer == belegNummer)
            .Order(x => x.ErstelltAmUtc, Supabase.Postgrest.Constants.Ordering.Ascending)
            .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get();
        ct.ThrowIfCancellationRequested();
        foreach (var eintrag in response.Models)
        {
            // Timestamps from Postgrest are normalised to UTC before the rows are returned.
            eintrag.ErstelltAmUtc = PostgrestZeit.AlsUtc(eintrag.ErstelltAmUtc);
        }

        return response.Models;
    }

    /// <summary>
    /// Ruft die RPC-Funktion und liefert die Beleg-ID der ersten Ergebniszeile oder <c>null</c> bei leerer Antwort.
    /// </summary>
    private async Task<int?> RufeZustandRpcAsync(
        Dictionary<string, object?> parameter,
        CancellationToken ct
    )
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            var antwort = await _db.Client.Rpc(RpcZustandSetzen, parameter);
            ct.ThrowIfCancellationRequested();
            // A null response or null content is read as "[]", and a null deserialisation result
            // as an empty list. Only the id of the first row is used.
            var daten = JsonConvert.DeserializeObject<List<BelegIdErgebnis>>(antwort?.Content ?? "[]")
                ?? [];
            return daten.Count > 0 ? daten[0].Id : null;
        }
        catch (PostgrestException ex) when (IstZustandKonflikt(ex.Message))
        {
            // The when filter wraps only messages that IstZustandKonflikt recognises. Every other
            // PostgrestException propagates unchanged.
            throw new BelegZustandConflictException(
                "Der Beleg wurde zwischenzeitlich geändert oder steht nicht mehr im erwarteten Zustand.", ex);
        }
    }

    /// <summary>
    /// Ergebniszeile der Funktion <c>beleg_zustand_setzen</c> mit der Beleg-ID.
    /// </summary>
    private sealed class BelegIdErgebnis
    {
        /// <summary>
        /// Binds the function's "id" result column to this property.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }
    }

    private async Task<Dokument?> LadeBelegAsync(int belegId, int firma, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var response = await _db.Client.From<Dokument>()
            .Where(x => x.FirmaID == firma)
            .Where(x => x.ID == belegId)
            .Get();
        ct.ThrowIfCancellationRequested();
        // Exactly one row is required; zero or several rows give null.
        var beleg = response.Models.Count == 1 ? response.Models[0] : null;
        if (beleg != null)
        {
            beleg.StorniertAmUtc = PostgrestZeit.AlsUtc(beleg.StorniertAmUtc);
        }
        return beleg;
    }

    private int FirmaId
    {
        get
        {
            // Besides whatever GetFirmaIdOrThrow throws, an id of zero or less is rejected as
            // well.
            var firmaId = _db.GetFirmaIdOrThrow();
            if (firmaId <= 0)
            {
                throw new InvalidOperationException("Es ist keine aktive Firma ausgewählt.");
            }
            return firmaId;
        }
    }

    private static void PruefeRequest(BelegZustandRequest request)
    {
        // A BelegId of zero or less means the document has not been saved yet.
        if (request.BelegId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request),
                "Der Zustand kann nur an einem gespeicherten Beleg gesetzt werden.");
        }
        if (string.IsNullOrWhiteSpace(request.BelegTyp))
        {
            throw new ArgumentException("Die Belegart fehlt.", nameof(request));
        }
        if (string.IsNullOrWhiteSpace(request.BelegNummer))
        {
            throw new ArgumentException("Die Belegnummer fehlt.", nameof(request));
        }
    }

    private static void PruefeMutation(BelegMutationskontext mutation, int firma)
    {
        // The function receives this GUID as p_request_id to identify the operation, so the empty
        // GUID is refused.
        if (mutation.RequestId == Guid.Empty)
            throw new ArgumentException(
                "Fuer die Zustandsaenderung fehlt die Vorgangskennung (RequestId).", nameof(mutation));
        // A context FirmaId of 0 counts as unset and passes. Any other value must equal the active
        // company.
        if (mutation.FirmaId != 0 && mutation.FirmaId != firma)
            throw new InvalidOperationException(
                "Der Nachweiskontext gehört nicht zur aktiven Firma.");
    }

    private static object PflichttextParameter(string wert)
    {
        return wert ?? string.Empty;
    }

    /// <summary>Entfernt führenden und abschließenden Leerraum aus einem optionalen Freitext.</summary>
    private static object? FreitextParameter(string? wert)
    {
        // Null stays null, but whitespace-only text becomes an empty string, not null.
        return wert?.Trim();
    }

    private static object? ZahlParameter<TEnum>(TEnum? wert)
        where TEnum : struct, Enum
    {
        // Sends the enum's underlying number, so a member with value 3 is sent as 3. An absent
        // value is sent as null.
        return wert.HasValue ? Convert.ToInt32(wert.Value) : null;
    }

    private static object? SchluesselParameter(Guid? wert)
    {
        // An absent key becomes null; otherwise the Guid value is passed as is.
        return wert.HasValue ? wert.Value : null;
    }

    /// <summary>
    /// Serialisiert einen Zeitbezug als UTC-Zeitstempel im Round-Trip-Format.
    /// </summary>
    private static object? ZeitParameter(DateTime? wert)
    {
        if (!wert.HasValue)
        {
            return null;
        }
        // Local times are converted. Utc and Unspecified values are only relabelled, so an
        // Unspecified 10:00 is sent as 10:00 with a "Z".
        var utc = wert.Value.Kind == DateTimeKind.Local
            ? wert.Value.ToUniversalTime()
            : DateTime.SpecifyKind(wert.Value, DateTimeKind.Utc);
        // "O" (Round-Trip) enthält die volle Bruchsekundenstelle und die UTC-Kennung "Z",
        // sodass die Absolutzeit ohne Verlust an die Datenbank übergeben wird.
        return utc.ToString("O", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Erkennt die Konfliktfälle der Datenbankfunktion an einer Eindeutigkeitsverletzung oder an bekannten
    /// Bestandteilen der Fehlermeldung.
    /// </summary>
    private static bool IstZustandKonflikt(string? nachricht)
    {
        // No message means no conflict can be recognised.
        if (string.IsNullOrEmpty(nachricht))
        {
            return false;
        }
        // A substring match on any one of these phrases counts as a conflict, so "Beleg ist
        // bereits storniert" matches.
        return DbUniqueViolation.IstPostgrest(nachricht)
            || Meldet(nachricht, "fehlt oder gehoert")
            || Meldet(nachricht, "idempotenz-konflikt")
            || Meldet(nachricht, "zwischenzeitlich")
            || Meldet(nachricht, "veraltet")
            || Meldet(nachricht, "bereits storniert");
    }

    private static bool Meldet(string nachricht, string teil)
    {
        // Ordinal and case-insensitive, so matching does not depend on the current culture.
        return nachricht.Contains(teil, StringComparison.OrdinalIgnoreCase);
    }
}
