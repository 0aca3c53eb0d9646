/*
 * Reads and writes complaint cases for the company taken from the database connection. Reads use
 * PostgREST table queries, each filtered by that company id, and are assembled into a FallAggregat
 * or a list. Every write goes through a named RPC via RufeEinzelRpcAsync, which expects one
 * returned row and turns matching version-conflict errors into FallConcurrencyException. Local
 * checks (PruefeAnlage, PruefeZusage) run before the RPC, so partner and promise rule breaks show
 * readable messages. Heads and contacts pass through NachUtc after reads and writes. Creating a
 * case chains head, positions and number RPCs, then rereads the whole aggregate.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Reklamationen;

namespace BribeRio.Database;

/// <summary>
///     Fall-Aggregat auf Supabase. Kopf, Positionen, Kontakte und Anhaenge werden je fuer sich gelesen,
///     jeweils gefiltert auf die Firma. Die Firma kommt von der Verbindung, nie vom aufrufenden Code.
///
///     Schreiben laeuft ueber die eigenen RPCs (reklamation_anlegen, reklamation_kopf_aendern,
///     reklamation_position_anlegen, reklamation_kontakt_anlegen, reklamation_kontakt_aendern,
///     reklamation_nummer_vergeben).
/// </summary>
public sealed class FallRepositorySupabase : IFallRepository
{
    /// <summary>
    /// Connection holder that supplies both the Postgrest client and the active company, so every
    /// call depends on its current state.
    /// </summary>
    private readonly DatabaseSupabase _db;

    public FallRepositorySupabase(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Reads the active company again on every access, so switching the company on _db affects the
    /// next call without rebuilding this repository. A missing company model yields 0 and, like any
    /// id of 0 or below, throws instead of building a query.
    /// </summary>
    private int FirmaId
    {
        get
        {
            var firmaId = _db.FirmenModel?.Id ?? 0;
            if (firmaId <= 0)
                throw new InvalidOperationException("Es ist keine aktive Firma ausgewählt.");
            return firmaId;
        }
    }

    public async Task<FallAggregat?> HoleAsync(int fallId, CancellationToken ct = default)
    {
        // An id of 0 or below returns null without touching the server, the same answer as for an
        // unknown id.
        if (fallId <= 0) return null;
        // The token is checked between requests but not handed to the client calls, so a cancel
        // takes effect only at the next check.
        ct.ThrowIfCancellationRequested();
        // Read once, so all queries of this aggregate use the same company even if the selection
        // changes meanwhile.
        var firmaId = FirmaId;

        var kopf = await _db.Client
            .From<Reklamation>()
            .Where(x => x.FirmaId == firmaId)
            .Where(x => x.Id == fallId)
            .Get();

        // Filtering by company and id makes a case of another company look like a missing one.
        // Child tables are read only after the head is found.
        var gefunden = kopf.Models.FirstOrDefault();
        if (gefunden == null) return null;

        ct.ThrowIfCancellationRequested();
        // Positions come back in ascending PositionsNr order. Each child query repeats the company
        // filter instead of relying on the head match.
        var positionen = await _db.Client
            .From<ReklamationPosition>()
            .Where(x => x.FirmaId == firmaId)
            .Where(x => x.ReklamationId == fallId)
            .Order(x => x.PositionsNr, Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get();

        ct.ThrowIfCancellationRequested();
        var anhaenge = await _db.Client
            .From<ReklamationAnhang>()
            .Where(x => x.FirmaId == firmaId)
            .Where(x => x.ReklamationId == fallId)
            .Order(x => x.HinzugefuegtAmUtc, Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get();

        // Only the head and the contacts go through NachUtc, while positions and attachments are
        // returned as read. Contacts come from KontakteAsync, newest first.
        return new FallAggregat
        {
            Kopf = NachUtc(gefunden),
            Positionen = positionen.Models,
            Kontakte = await KontakteAsync(fallId, ct),
            Anhaenge = anhaenge.Models
        };
    }

    public async Task<IReadOnlyList<Reklamation>> ListeAsync(FallFilter filter, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        ct.ThrowIfCancellationRequested();
        var firmaId = FirmaId;

        // The company filter is always the first condition, and each optional filter below narrows
        // it further.
        var anfrage = _db.Client.From<Reklamation>().Where(x => x.FirmaId == firmaId);

        // The direction is compared as its integer enum value on the "richtung" column.
        if (filter.Richtung.HasValue)
            anfrage = anfrage.Filter("richtung", Supabase.Postgrest.Constants.Operator.Equals, (int)filter.Richtung.Value);

        if (filter.LieferantId.HasValue)
        {
            var lieferantId = filter.LieferantId.Value;
            anfrage = anfrage.Where(x => x.LieferantId == lieferantId);
        }

        if (filter.EinkaufBestellungId.HasValue)
        {
            var bestellungId = filter.EinkaufBestellungId.Value;
            anfrage = anfrage.Where(x => x.EinkaufBestellungId == bestellungId);
        }

        if (filter.EingangsvorgangId.HasValue)
        {
            var eingangsvorgangId = filter.EingangsvorgangId.Value;
            anfrage = anfrage.Where(x => x.EingangsvorgangId == eingangsvorgangId);
        }

        // A MaxAnzahl of 0 or below falls back to 500. For example, 20 gives at most 20 rows and
        // -1 gives 500, always the newest by ErstelltAmUtc.
        var maximal = filter.MaxAnzahl > 0 ? filter.MaxAnzahl : 500;
        var response = await anfrage
            .Order(x => x.ErstelltAmUtc, Supabase.Postgrest.Constants.Ordering.Descending)
            .Limit(maximal)
            .Get();

        var ergebnis = response.Models.Select(NachUtc).ToList();
        // The open filter runs in memory after the limit. With MaxAnzahl 20 and five closed cases
        // among the newest 20, the result holds 15.
        return filter.NurOffene
            ? ergebnis.Where(FallRegeln.IstOffen).ToList()
            : ergebnis;
    }

    public async Task<FallAggregat> AnlegenAsync(FallAnlageRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Runs before FirmaId and before any RPC, so an invalid partner combination fails without
        // a server round trip.
        PruefeAnlage(request);
        var firmaId = FirmaId;

        // The head is created first because its id is needed for every position and for the
        // number. Null texts are sent as empty strings, and the customer demand starts as null
        // with an empty text.
        var kopf = await RufeEinzelRpcAsync<Reklamation>("reklamation_anlegen",
            new Dictionary<string, object?>
            {
                ["p_firma_id"] = firmaId,
                ["p_kunde_id"] = request.KundeId,
                ["p_art"] = (int)request.Art,
                ["p_prioritaet"] = (int)request.Prioritaet,
                ["p_mangelbeschreibung"] = request.Mangelbeschreibung ?? "",
                ["p_kundenforderung"] = null,
                ["p_kundenforderung_text"] = "",
                ["p_verantwortlicher_mitarbeiter_id"] = request.VerantwortlicherMitarbeiterId,
                ["p_erstellt_von_name"] = request.ErstelltVonName ?? "",
                ["p_richtung"] = (int)request.Richtung,
                ["p_lieferant_id"] = request.LieferantId,
                ["p_lieferant_kontakt_id"] = request.LieferantKontaktId,
                ["p_einkauf_bestellung_id"] = request.EinkaufBestellungId,
                ["p_eingangsvorgang_id"] = request.EingangsvorgangId
            }, ct);

        // One RPC per position, in request order. An empty list creates a head without positions.
        foreach (var position in request.Positionen)
        {
            await RufeEinzelRpcAsync<ReklamationPosition>("reklamation_position_anlegen",
                new Dictionary<string, object?>
                {
                    ["p_firma_id"] = firmaId,
                    ["p_reklamation_id"] = kopf.Id,
                    ["p_eingangsposition_id"] = position.EingangspositionId,
                    ["p_einkauf_position_id"] = position.EinkaufPositionId,
                    ["p_produkt_id"] = position.ProduktId,
                    ["p_bezeichnung"] = position.Bezeichnung ?? "",
                    ["p_gelieferte_menge"] = position.GelieferteMenge,
                    ["p_reklamierte_menge"] = position.ReklamierteMenge,
                    ["p_seriennummer"] = position.Seriennummer ?? "",
                    ["p_mangel_text"] = position.MangelText ?? ""
                }, ct);
        }

        // Number assignment comes after the positions and uses the current UTC year. Its returned
        // row is not used, because the final state is reread below.
        await RufeEinzelRpcAsync<Reklamation>("reklamation_nummer_vergeben", new Dictionary<string, object?>
        {
            ["p_firma_id"] = firmaId,
            ["p_reklamation_id"] = kopf.Id,
            ["p_jahr"] = DateTime.UtcNow.Year,
            ["p_mitarbeiter_id"] = request.VerantwortlicherMitarbeiterId
        }, ct);

        // The reread returns the aggregate with positions, contacts and the assigned number. If
        // the new case cannot be found under the active company, creation ends with an exception
        // instead of null.
        return await HoleAsync(kopf.Id, ct)
               ?? throw new InvalidOperationException("Der angelegte Fall ist nicht lesbar.");
    }

    /// <summary>Die falsche Bezugsart trifft die CHECK-Constraint sonst erst auf dem Server.</summary>
    private static void PruefeAnlage(FallAnlageRequest request)
    {
        // A supplier case needs a supplier id above 0 and no customer id above 0. For example,
        // LieferantId 5 with KundeId 0 passes, while KundeId 2 throws.
        if (request.Richtung == ReklamationRichtung.GegenLieferant)
        {
            if (!request.LieferantId.HasValue || request.LieferantId.Value <= 0)
                throw new InvalidOperationException(
                    "Ein Lieferantenfall braucht einen Lieferanten (ck_reklamationen_partner).");
            if (request.KundeId.HasValue && request.KundeId.Value > 0)
                throw new InvalidOperationException(
                    "Ein Lieferantenfall traegt keinen Kunden (ck_reklamationen_partner).");
            return;
        }
        // Any other direction is a customer case, which must not carry a supplier id above 0. No
        // customer id is required here.
        if (request.LieferantId.HasValue && request.LieferantId.Value > 0)
            throw new InvalidOperationException(
                "Ein Kundenfall traegt keinen Lieferanten (ck_reklamationen_partner).");
    }

    /// <summary>Ein RPC, eine Zeile. Liefert er keine, ist das ein Fehler.</summary>
    private async Task<T> RufeEinzelRpcAsync<T>(string rpc, Dictionary<string, object?> parameter,
                                                CancellationToken ct)
    {
        // Checked before and after the call, because the Rpc call itself is not given the token.
        ct.ThrowIfCancellationRequested();
        try
        {
            var antwort = await _db.Client.Rpc(rpc, parameter);
            ct.ThrowIfCancellationRequested();
            // Missing content counts as an empty array, so it reaches the no-row error below. Only
            // the first row is returned, and further rows are ignored.
            var ergebnis = Newtonsoft.Json.JsonConvert.DeserializeObject<List<T>>(antwort?.Content ?? "[]", PostgrestLesen.Einstellungen()) ?? new List<T>();
            if (ergebnis.Count < 1)
                throw new InvalidOperationException($"{rpc} lieferte keinen Datensatz.");
            return ergebnis[0];
        }
        catch (Supabase.Postgrest.Exceptions.PostgrestException ex) when (IstNebenlaeufigkeitsfehler(ex.Message))
        {
            // Only Postgrest errors whose message contains "zwischenzeitlich" or "Version",
            // case-insensitively, become FallConcurrencyException. Other server errors, the no-row
            // error and cancellations pass through unchanged.
            throw new FallConcurrencyException(
                "Der Fall wurde zwischenzeitlich von jemand anderem geändert.", ex);
        }
    }

    /// <summary>
    /// Sends the whole head each time, not only changed fields. Null texts go as empty strings and
    /// optional enums and dates as null.
    /// </summary>
    public async Task<Reklamation> AendereKopfAsync(Reklamation kopf, long erwarteteVersion, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(kopf);
        var firmaId = FirmaId;

        // An erwarteteVersion of 0 or below is sent as null instead of a number. Dates are passed
        // as round-trip strings via Iso, and optional enums as int or null.
        var geaendert = await RufeEinzelRpcAsync<Reklamation>("reklamation_kopf_aendern",
            new Dictionary<string, object?>
            {
                ["p_firma_id"] = firmaId,
                ["p_id"] = kopf.Id,
                ["p_erwartete_version"] = erwarteteVersion > 0 ? erwarteteVersion : null,
                ["p_status"] = (int)kopf.Status,
                ["p_prioritaet"] = (int)kopf.Prioritaet,
                ["p_art"] = (int)kopf.Art,
                ["p_vermutete_ursache"] = (int)kopf.VermuteteUrsache,
                ["p_verantwortlicher_mitarbeiter_id"] = kopf.VerantwortlicherMitarbeiterId,
                ["p_naechster_schritt"] = kopf.NaechsterSchritt ?? "",
                ["p_faellig_am_utc"] = Iso(kopf.FaelligAmUtc),
                ["p_wiedervorlage_am_utc"] = Iso(kopf.WiedervorlageAmUtc),
                ["p_mangelbeschreibung"] = kopf.Mangelbeschreibung ?? "",
                ["p_interne_bemerkung"] = kopf.InterneBemerkung ?? "",
                ["p_kundentext"] = kopf.Kundentext ?? "",
                ["p_kundenforderung"] = kopf.GeforderteLoesung.HasValue ? (int)kopf.GeforderteLoesung.Value : (object?)null,
                ["p_eigene_entscheidung"] = kopf.EigeneEntscheidung.HasValue ? (int)kopf.EigeneEntscheidung.Value : (object?)null,
                ["p_lieferant_kontakt_id"] = kopf.LieferantKontaktId,
                ["p_forderung_betrag"] = kopf.ForderungBetrag,
                ["p_ausgleich_betrag"] = kopf.AusgleichBetrag,
                ["p_ausgleich_art"] = kopf.AusgleichArt.HasValue ? (int)kopf.AusgleichArt.Value : (object?)null,
                ["p_abschluss_ergebnis"] = kopf.AbschlussErgebnis ?? "",
                ["p_abgeschlossen_am_utc"] = Iso(kopf.AbgeschlossenAmUtc),
                ["p_mitarbeiter_name"] = ""
            }, ct);
        // The returned row reflects the server's answer to the change, with timestamps passed
        // through NachUtc before it reaches the caller.
        return NachUtc(geaendert);
    }

    public async Task<ReklamationPosition> PositionHinzufuegenAsync(int fallId, FallPositionRequest position,
                                                                    CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(position);
        // Unlike HoleAsync, an invalid id throws here, because a position needs an existing case.
        if (fallId <= 0)
            throw new ArgumentOutOfRangeException(nameof(fallId),
                "Ohne bestehenden Fall laesst sich keine Position nachtragen.");

        var firmaId = FirmaId;
        // Same parameter mapping as for the positions in AnlegenAsync. The created row is returned
        // as delivered, without NachUtc.
        return await RufeEinzelRpcAsync<ReklamationPosition>("reklamation_position_anlegen",
            new Dictionary<string, object?>
            {
                ["p_firma_id"] = firmaId,
                ["p_reklamation_id"] = fallId,
                ["p_eingangsposition_id"] = position.EingangspositionId,
                ["p_einkauf_position_id"] = position.EinkaufPositionId,
                ["p_produkt_id"] = position.ProduktId,
                ["p_bezeichnung"] = position.Bezeichnung ?? "",
                ["p_gelieferte_menge"] = position.GelieferteMenge,
                ["p_reklamierte_menge"] = position.ReklamierteMenge,
                ["p_seriennummer"] = position.Seriennummer ?? "",
                ["p_mangel_text"] = position.MangelText ?? ""
            }, ct);
    }

    public async Task<ReklamationKontakt> KontaktAnlegenAsync(ReklamationKontakt kontakt,
                                                              CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(kontakt);
        // Checked before FirmaId, so a deadline without a promise fails even when no company is
        // active.
        PruefeZusage(kontakt);
        var firmaId = FirmaId;

        // The case id comes from kontakt.ReklamationId and is not checked locally. RequestId is
        // passed on unchanged.
        var angelegt = await RufeEinzelRpcAsync<ReklamationKontakt>("reklamation_kontakt_anlegen",
            new Dictionary<string, object?>
            {
                ["p_firma_id"] = firmaId,
                ["p_reklamation_id"] = kontakt.ReklamationId,
                ["p_kontakt_am_utc"] = Iso(kontakt.KontaktAmUtc),
                ["p_kanal"] = (int)kontakt.Kanal,
                ["p_richtung"] = (int)kontakt.Richtung,
                ["p_lieferant_kontakt_id"] = kontakt.LieferantKontaktId,
                ["p_ansprechpartner_name"] = kontakt.AnsprechpartnerName ?? "",
                ["p_betreff"] = kontakt.Betreff ?? "",
                ["p_inhalt"] = kontakt.Inhalt ?? "",
                ["p_zusage"] = kontakt.Zusage ?? "",
                ["p_zusage_bis_utc"] = Iso(kontakt.ZusageBisUtc),
                ["p_email_id"] = kontakt.EmailId,
                ["p_erstellt_von_mitarbeiter_id"] = kontakt.ErstelltVonMitarbeiterId,
                ["p_erstellt_von_name"] = kontakt.ErstelltVonName ?? "",
                ["p_request_id"] = kontakt.RequestId
            }, ct);
        return NachUtc(angelegt);
    }

    public async Task<ReklamationKontakt> KontaktAendernAsync(ReklamationKontakt kontakt,
                                                              CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(kontakt);
        // The contact is addressed by kontakt.Id, and its creator id and name are sent as the
        // editing employee.
        PruefeZusage(kontakt);
        var firmaId = FirmaId;

        var geaendert = await RufeEinzelRpcAsync<ReklamationKontakt>("reklamation_kontakt_aendern",
            new Dictionary<string, object?>
            {
                ["p_firma_id"] = firmaId,
                ["p_id"] = kontakt.Id,
                ["p_kontakt_am_utc"] = Iso(kontakt.KontaktAmUtc),
                ["p_kanal"] = (int)kontakt.Kanal,
                ["p_richtung"] = (int)kontakt.Richtung,
                ["p_lieferant_kontakt_id"] = kontakt.LieferantKontaktId,
                ["p_ansprechpartner_name"] = kontakt.AnsprechpartnerName ?? "",
                ["p_betreff"] = kontakt.Betreff ?? "",
                ["p_inhalt"] = kontakt.Inhalt ?? "",
                ["p_zusage"] = kontakt.Zusage ?? "",
                ["p_zusage_bis_utc"] = Iso(kontakt.ZusageBisUtc),
                ["p_zusage_erfuellt"] = kontakt.ZusageErfuellt,
                ["p_mitarbeiter_id"] = kontakt.ErstelltVonMitarbeiterId,
                ["p_mitarbeiter_name"] = kontakt.ErstelltVonName ?? ""
            }, ct);
        return NachUtc(geaendert);
    }

    /// <summary>Frist ohne Zusage widerspricht ck_rekla_kontakt_zusage. Frueh pruefen, damit der Dialog
    /// eine verstaendliche Meldung zeigt statt einer rohen Constraint-Verletzung.</summary>
    private static void PruefeZusage(ReklamationKontakt kontakt)
    {
        if (kontakt.ZusageBisUtc.HasValue && string.IsNullOrWhiteSpace(kontakt.Zusage))
            throw new InvalidOperationException(
                "Eine Frist ohne Zusage ist nicht zulässig (ck_rekla_kontakt_zusage).");
    }

    public async Task<IReadOnlyList<ReklamationKontakt>> KontakteAsync(int fallId, CancellationToken ct = default)
    {
        // Invalid ids return an empty list rather than null, so HoleAsync can assign the result
        // directly.
        if (fallId <= 0) return Array.Empty<ReklamationKontakt>();
        ct.ThrowIfCancellationRequested();
        var firmaId = FirmaId;

        // Contacts are sorted newest first by KontaktAmUtc.
        var response = await _db.Client
            .From<ReklamationKontakt>()
            .Where(x => x.FirmaId == firmaId)
            .Where(x => x.ReklamationId == fallId)
            .Order(x => x.KontaktAmUtc, Supabase.Postgrest.Constants.Ordering.Descending)
            .Get();
        return response.Models.Select(NachUtc).ToList();
    }

    public async Task<IReadOnlyDictionary<int, IReadOnlyList<ReklamationKontakt>>> KontakteZuFaellenAsync(
        IReadOnlyCollection<int> fallIds, CancellationToken ct = default)
    {
        // Null input counts as empty, and ids of 0 or below and duplicates are dropped, so {3, 3,
        // -1, 7} becomes [3, 7].
        var ids = (fallIds ?? Array.Empty<int>()).Where(i => i > 0).Distinct().ToList();
        // With no usable id, no query is sent and FirmaId is not read, so no active company is
        // required.
        if (ids.Count == 0)
            return new Dictionary<int, IReadOnlyList<ReklamationKontakt>>();
        ct.ThrowIfCancellationRequested();
        var firmaId = FirmaId;

        // A single query with an IN filter covers all ids at once. Its descending order carries
        // over into each per-case list.
        var response = await _db.Client
            .From<ReklamationKontakt>()
            .Where(x => x.FirmaId == firmaId)
            .Filter("reklamation_id", Supabase.Postgrest.Constants.Operator.In, ids)
            .Order(x => x.KontaktAmUtc, Supabase.Postgrest.Constants.Ordering.Descending)
            .Get();

        // Every requested id gets a key, so a case without contacts maps to an empty list instead
        // of being absent. For [3, 7] with contacts only on 3, key 7 holds an empty list.
        var ergebnis = ids.ToDictionary(id => id, _ => new List<ReklamationKontakt>());
        foreach (var kontakt in response.Models.Select(NachUtc))
        {
            // Rows whose case id is not among the requested ids are skipped.
            if (ergebnis.TryGetValue(kontakt.ReklamationId, out var liste))
                liste.Add(kontakt);
        }

        return ergebnis.ToDictionary(p => p.Key, p => (IReadOnlyList<ReklamationKontakt>)p.Value);
    }

    /// <summary>
    /// Changes the given object in place and returns the same instance, so callers holding the
    /// reference see the converted values too. Each of the ten timestamps goes through
    /// PostgrestZeit.AlsUtc.
    /// </summary>
    private static Reklamation NachUtc(Reklamation wert)
    {
        wert.FaelligAmUtc = PostgrestZeit.AlsUtc(wert.FaelligAmUtc);
        wert.WiedervorlageAmUtc = PostgrestZeit.AlsUtc(wert.WiedervorlageAmUtc);
        wert.GemeldetAmUtc = PostgrestZeit.AlsUtc(wert.GemeldetAmUtc);
        wert.FestgestelltAmUtc = PostgrestZeit.AlsUtc(wert.FestgestelltAmUtc);
        wert.LieferdatumUtc = PostgrestZeit.AlsUtc(wert.LieferdatumUtc);
        wert.SchadenseintrittAmUtc = PostgrestZeit.AlsUtc(wert.SchadenseintrittAmUtc);
        wert.EntschiedenAmUtc = PostgrestZeit.AlsUtc(wert.EntschiedenAmUtc);
        wert.AbgeschlossenAmUtc = PostgrestZeit.AlsUtc(wert.AbgeschlossenAmUtc);
        wert.ErstelltAmUtc = PostgrestZeit.AlsUtc(wert.ErstelltAmUtc);
        wert.GeaendertAmUtc = PostgrestZeit.AlsUtc(wert.GeaendertAmUtc);
        return wert;
    }

    /// <summary>
    /// The same in-place conversion, for the four timestamps of a contact.
    /// </summary>
    private static ReklamationKontakt NachUtc(ReklamationKontakt wert)
    {
        wert.KontaktAmUtc = PostgrestZeit.AlsUtc(wert.KontaktAmUtc);
        wert.ZusageBisUtc = PostgrestZeit.AlsUtc(wert.ZusageBisUtc);
        wert.ErstelltAmUtc = PostgrestZeit.AlsUtc(wert.ErstelltAmUtc);
        wert.GeaendertAmUtc = PostgrestZeit.AlsUtc(wert.GeaendertAmUtc);
        return wert;
    }

    /// <summary>Formatiert einen Zeitpunkt oder NULL fuer Postgres.</summary>
    private static string? Iso(DateTime? wert)
    {
        // Null stays null, so optional dates are sent as null. The "O" format with invariant
        // culture gives a round-trip string independent of the local culture.
        return wert?.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static bool IstNebenlaeufigkeitsfehler(string? meldung)
    {
        // Matching is by message text and ignores case, so "version" in any casing counts as a
        // conflict.
        return meldung?.Contains("zwischenzeitlich", StringComparison.OrdinalIgnoreCase) == true ||
               meldung?.Contains("Version", StringComparison.OrdinalIgnoreCase) == true;
    }
}
