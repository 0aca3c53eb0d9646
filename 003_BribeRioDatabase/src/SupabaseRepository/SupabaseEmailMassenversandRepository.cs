/*
 * Stores and reads mass-mail campaigns for the current firm through the Supabase Postgrest client.
 * It covers campaign headers and content, the per-recipient rows and the unsubscribe list, and it
 * also runs read-only reply lookups against EmailReceived. Every public operation runs through
 * MitFirmaAsync, which checks the session, resolves the firm id that scopes each query by
 * firma_id, and turns missing-table errors into MassenversandNichtVerfuegbarException. Concurrency
 * is handled by filters on each write: edits compare the version column, a sending run claims a
 * campaign by writing its identifier into laeuft_bei and refreshing lebenszeichen_am, and
 * recipient updates compare the expected status. Whether such a conditional write succeeded is
 * read from the count of returned rows, so inserts and updates request the full row back, and the
 * Lies overloads map the private row classes to shared models.
 */
using Newtonsoft.Json;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Email.Massenversand;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;
using PgConstants = Supabase.Postgrest.Constants;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Supabase-Implementierung. Tabellen: <c>email_aussendung</c>,
/// <c>email_aussendung_empfaenger</c>, <c>email_abmeldung</c>; aus der Bestandstabelle
/// <c>EmailReceived</c> wird nur gelesen (Rückläufe und Abmelde-Erkennung).
/// </summary>
public sealed class SupabaseEmailMassenversandRepository : IEmailMassenversandRepository
{
    /// <summary>Seitenbreite für das Nachladen der Tabellen.</summary>
    private const int Seite = 1000;

    /// <summary>
    /// Number of recipient rows sent per insert request; FuegeEmpfaengerHinzuAsync splits larger
    /// lists, so 1200 rows become three inserts of 500, 500 and 200.
    /// </summary>
    private const int EinfuegeBlock = 500;
    /// <summary>
    /// Maximum number of values placed in one in_reply_to IN filter; 250 message ids produce three
    /// queries of 100, 100 and 50.
    /// </summary>
    private const int InBlock = 100;

    /// <summary>Kopfspalten, <c>html</c> bewusst ausgelassen (lazy-load).</summary>
    private const string KopfSpalten =
        "id,firma_id,name,status,betreff,einstellungen_json,anzahl_empfaenger,anzahl_gesendet,anzahl_fehler,anzahl_unklar,anzahl_ausgeschlossen,anzahl_offen,version,erstellt_am,erstellt_von,user_id,geaendert_am,gestartet_am,beendet_am,laeuft_bei,lebenszeichen_am";

    /// <summary>Rückläufe-Erkennung: ausschließlich lesend, <c>EmailReceived</c> ist Bestand.</summary>
    private const string KandidatSpalten = "id,\"emailFrom\",betreff,\"previewSnippet\",datum,in_reply_to";

    /// <summary>
    /// Shared database wrapper that supplies the client, the session check and the current firm; it
    /// is set once in the constructor and never replaced.
    /// </summary>
    private readonly DatabaseSupabase _db;

    // ------------------------------------------------------------------
    // Konstruktion + Migrations-Pre-Flight
    // ------------------------------------------------------------------

    public SupabaseEmailMassenversandRepository(DatabaseSupabase db)
    {
        // A missing wrapper fails here at construction rather than on the first query.
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Fehlende Tabelle/Spalte: die Migration ist noch nicht eingespielt.
    /// </summary>
    internal static bool IstMigrationFehlt(Exception ex)
        => SupabaseLagerFotoRepository.IstFehlendesObjekt(
            InventurKampagnenNichtVerfuegbarException.Fehlertext(ex));

    /// <inheritdoc />
    public async Task<bool> IstVerfuegbarAsync(CancellationToken ct = default)
    {
        // The probe only tells a missing migration from a present one; any other failure, such as
        // a network error, is rethrown to the caller rather than reported as false.
        try
        {
            // The session must be valid before the firm id can be read; the false argument is
            // passed through as given.
            await _db.EnsureSessionValidAsync(false, ct);
            int firmaId = _db.GetFirmaIdOrThrow();

            // Each of the three tables is probed with a one-row select of id, which fails if the
            // table or column is absent; the returned rows are ignored, so an empty table still
            // counts as available.
            await _db.Client.From<AussendungZeile>().Select("id")
                .Where(x => x.FirmaId == firmaId).Limit(1).Get(ct);
            await _db.Client.From<EmpfaengerZeile>().Select("id")
                .Where(x => x.FirmaId == firmaId).Limit(1).Get(ct);
            await _db.Client.From<AbmeldungZeile>().Select("id")
                .Where(x => x.FirmaId == firmaId).Limit(1).Get(ct);
            // Reached only when all three probes returned without error; EmailReceived is not
            // probed here.
            return true;
        }
        catch (Exception ex) when (IstMigrationFehlt(ex)) { return false; }
    }

    // ------------------------------------------------------------------
    // Aussendungen
    // ------------------------------------------------------------------

    /// <inheritdoc />
    public Task<IReadOnlyList<EmailAussendung>> LiesAussendungenAsync(
        CancellationToken ct = default)
        => MitFirmaAsync(async firmaId =>
        {
            // Lists every campaign of the firm, newest first, with only the header columns, so the
            // overview does not load HTML or the JSON payloads; LiesAussendungAsync loads the full
            // content of a single campaign.
            var antwort = await _db.Client
                .From<AussendungZeile>()
                .Select(KopfSpalten)
                .Where(x => x.FirmaId == firmaId)
                .Order(x => x.ErstelltAm, PgConstants.Ordering.Descending)
                .Get(ct);

            // The cast fixes the generic type of MitFirmaAsync to the interface's list type; ganz
            // false leaves Html, AnlagenJson and EmpfaengerJson null because those columns were
            // not selected.
            return (IReadOnlyList<EmailAussendung>)antwort.Models
                .Select(z => Lies(z, ganz: false))
                .ToList();
        }, ct);

    /// <inheritdoc />
    public Task<EmailAussendung?> LiesAussendungAsync(long id, CancellationToken ct = default)
        => MitFirmaAsync(firmaId => LiesGanzAsync(firmaId, id, ct), ct);

    /// <inheritdoc />
    public Task<EmailAussendung> LegeAnAsync(EmailAussendung neu, CancellationToken ct = default)
    {
        // Checked before entering MitFirmaAsync, so a null argument throws without touching the
        // session.
        if (neu == null) throw new ArgumentNullException(nameof(neu));

        return MitFirmaAsync(async firmaId =>
        {
            // One timestamp feeds both ErstelltAm and GeaendertAm, so a new campaign shows
            // identical creation and change times.
            DateTime jetzt = DateTime.UtcNow;
            // A new campaign always starts as a draft with version 1, whatever status or version
            // the caller's object carries; text fields go through MassenversandGrenzen.Kurz with
            // per-column limits, and blank settings become an empty JSON object.
            var zeile = new AussendungZeile
            {
                FirmaId = firmaId,
                Name = MassenversandGrenzen.Kurz(neu.Name ?? string.Empty, 200),
                Status = "entwurf",
                Betreff = MassenversandGrenzen.Kurz(neu.Betreff ?? string.Empty, 998),
                Html = neu.Html ?? string.Empty,
                AnlagenJson = neu.AnlagenJson,
                EinstellungenJson = string.IsNullOrWhiteSpace(neu.EinstellungenJson)
                    ? "{}" : neu.EinstellungenJson,
                EmpfaengerJson = neu.EmpfaengerJson,
                AnzahlEmpfaenger = neu.Zaehler?.Empfaenger ?? 0,
                AnzahlAusgeschlossen = neu.Zaehler?.Ausgeschlossen ?? 0,
                AnzahlOffen = neu.Zaehler?.Offen ?? 0,
                Version = 1,
                ErstelltAm = jetzt,
                ErstelltVon = MassenversandGrenzen.Kurz(neu.ErstelltVon, 120),
                UserId = _db.CurrentBenutzerFirma?.User_Id,
                GeaendertAm = jetzt,
            };

            // MitAntwort asks the server to return the inserted row, which carries the id assigned
            // by the database.
            var antwort = await _db.Client.From<AussendungZeile>()
                .Insert(zeile, MitAntwort, ct);
            // The returned row is mapped with full content; an empty response is treated as an
            // error rather than returned as null.
            return Lies(antwort.Models.FirstOrDefault()
                ?? throw new InvalidOperationException(
                    "Die Aussendung wurde angelegt, aber die Antwort enthielt keine Zeile."), true);
        }, ct);
    }

    /// <inheritdoc />
    public async Task<MassenversandSpeicherErgebnis> SpeichereAsync(
        EmailAussendung stand, CancellationToken ct = default)
    {
        // Checked before any session or database work.
        if (stand == null) throw new ArgumentNullException(nameof(stand));

        try
        {
            // Saving is an optimistic update: the filter requires the stored version to equal the
            // version the caller read, and the update increments it. Of two editors starting from
            // version 3, only the first matches and writes version 4; the second finds no row.
            return await MitFirmaAsync(async firmaId =>
            {
                // Copied into locals so the filter expressions capture plain values instead of the
                // caller's object.
                long id = stand.Id;
                int versionAlt = stand.Version;

                // Name, Version und Zeitmarke gehen immer mit: sie sind vom
                // Sperrstand unabhängig.
                var update = _db.Client.From<AussendungZeile>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.Id == id)
                    .Where(x => x.Version == versionAlt)
                    .Set(x => x.Name,
                        MassenversandGrenzen.Kurz(stand.Name ?? string.Empty, 200))
                    .Set(x => x.Version, versionAlt + 1)
                    .Set(x => x.GeaendertAm, DateTime.UtcNow);

                // For an editable campaign the content columns are added together with extra
                // filters. If a send has started or a run holds the campaign, the whole update
                // matches nothing, and that includes the name change.
                if (!stand.InhaltGesperrt)
                {
                    // Inhalt nur, solange noch nichts gesendet wurde und kein Lauf
                    // die Aussendung hält.
                    update = update
                        .Where(x => x.AnzahlGesendet == 0)
                        .Where(x => x.AnzahlUnklar == 0)
                        .Where(x => x.AnzahlFehler == 0)
                        .Filter("laeuft_bei", PgConstants.Operator.Is, "null")
                        .Set(x => x.Betreff,
                            MassenversandGrenzen.Kurz(stand.Betreff ?? string.Empty, 998))
                        .Set(x => x.Html, stand.Html ?? string.Empty)
                        .Set(x => x.AnlagenJson, stand.AnlagenJson)
                        .Set(x => x.EinstellungenJson,
                            string.IsNullOrWhiteSpace(stand.EinstellungenJson) ? "{}" : stand.EinstellungenJson)
                        .Set(x => x.EmpfaengerJson, stand.EmpfaengerJson)
                        .Set(x => x.AnzahlEmpfaenger, stand.Zaehler?.Empfaenger ?? 0)
                        .Set(x => x.AnzahlAusgeschlossen, stand.Zaehler?.Ausgeschlossen ?? 0)
                        .Set(x => x.AnzahlOffen, stand.Zaehler?.Offen ?? 0);
                }

                // With the representation requested, a matched row comes back; zero rows means the
                // version check or the content filters failed.
                var antwort = await update.Update(MitAntwort, ct);
                AussendungZeile? geliefert = antwort.Models.FirstOrDefault();
                // One returned row means the save went through, and the stored state, with its new
                // version, goes back to the caller.
                if (geliefert != null)
                    return new MassenversandSpeicherErgebnis(
                        MassenversandSpeicherArt.Gespeichert, Lies(geliefert, true));

                // Kein Treffer: Version oder Sperrstand passen nicht mehr zum Filter.
                EmailAussendung? vorhanden = await LiesGanzAsync(firmaId, id, ct);
                // The current stored state is handed back so the caller can show or merge it; it
                // is null if the campaign no longer exists for this firm.
                return new MassenversandSpeicherErgebnis(
                    MassenversandSpeicherArt.NichtMehrEntwurf, vorhanden);
            }, ct);
        }
        catch (MassenversandNichtVerfuegbarException)
        {
            // Die Tabellen sind aus dieser Verbindung noch nicht zu sehen, was
            // dasselbe ist wie sie nicht da: es gibt nichts zu speichern.
            return new MassenversandSpeicherErgebnis(
                MassenversandSpeicherArt.NichtAngelegt, null);
        }
    }

    /// <inheritdoc />
    public Task<bool> LoescheEntwurfAsync(long id, CancellationToken ct = default)
        => MitFirmaAsync(async firmaId =>
        {
            // Der Filter verlangt den Entwurfszustand: ist die Aussendung schon
            // freigegeben, findet die Abfrage keine Zeile und es wird nichts gelöscht.
            var weg = await EntwurfFilter(
                    _db.Client.From<AussendungZeile>().Select("id"), firmaId, id)
                .Get(ct);
            // Nothing matched the draft filter, so nothing is deleted and the caller learns that
            // the campaign could not be removed.
            if (weg.Models.Count == 0) return false;

            // The delete repeats the draft filter instead of deleting by id alone, so a campaign
            // that left the draft state after the select is still not deleted.
            await EntwurfFilter(_db.Client.From<AussendungZeile>(), firmaId, id)
                .Delete(cancellationToken: ct);
            // True reports that a matching draft was found; the delete request itself returns no
            // rows to confirm a count.
            return true;
        }, ct);

    /// <inheritdoc />
    public Task<string?> BeanspruchenAsync(
        long id, string wer, DateTime jetztUtc, TimeSpan frist, CancellationToken ct = default)
    {
        // A sender identifier is required because it becomes the lock value in laeuft_bei, and a
        // blank one would look the same as a free campaign.
        if (string.IsNullOrWhiteSpace(wer))
            throw new ArgumentException("Wer sendet, fehlt.", nameof(wer));
        // The identifier is shortened the same way here as in LebenszeichenAsync and
        // FreigebenAsync, so all three compare the same stored string.
        string klein = MassenversandGrenzen.Kurz(wer, 200);

        return MitFirmaAsync(async firmaId =>
        {
            // SpecifyKind only relabels the value as UTC without shifting it, so the caller must
            // already pass UTC.
            DateTime jetzt = DateTime.SpecifyKind(jetztUtc, DateTimeKind.Utc);

            // Reads only the lock columns; a missing campaign is an error here, unlike the read
            // methods, which return null.
            var vorhanden = await _db.Client.From<AussendungZeile>()
                .Select("id,laeuft_bei,lebenszeichen_am,gestartet_am")
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.Id == id)
                .Limit(1)
                .Get(ct);
            AussendungZeile zeile = vorhanden.Models.FirstOrDefault()
                ?? throw new InvalidOperationException("Die Aussendung gibt es nicht (mehr).");

            // Schon ich = Wiederholung derselben Anfrage, kein zweiter Auftrag.
            bool frei = string.IsNullOrEmpty(zeile.LaeuftBei)
                || zeile.LaeuftBei == klein
                || !zeile.LebenszeichenAm.HasValue
                || zeile.LebenszeichenAm.Value < jetzt - frist;
            // Another holder with a recent heartbeat keeps the campaign. With a frist of five
            // minutes, a heartbeat four minutes old blocks the claim and the holder's identifier
            // is returned, while one six minutes old counts as abandoned and may be taken over.
            if (!frei) return zeile.LaeuftBei;

            // Nur wenn die Kennung noch so steht wie gelesen, trifft das UPDATE
            // die Zeile; sonst war ein anderer schneller.
            var update = _db.Client.From<AussendungZeile>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.Id == id);

            // The lock filter must match the holder exactly as read. A free campaign needs IS
            // NULL, because an equality test against null matches no row in SQL; otherwise the
            // filter compares with the old identifier.
            if (string.IsNullOrEmpty(zeile.LaeuftBei))
                update = update.Filter("laeuft_bei", PgConstants.Operator.Is, "null");
            else
            {
                // Copied into a local so the filter captures the value read above.
                string alt = zeile.LaeuftBei;
                update = update.Where(x => x.LaeuftBei == alt);
            }

            // Claiming stamps the heartbeat with the claim time, marks the campaign running and
            // clears any earlier end time, so a resumed campaign no longer looks finished.
            update = update
                .Set(x => x.LaeuftBei, klein)
                .Set(x => x.LebenszeichenAm, jetzt)
                .Set(x => x.Status, "laeuft")
                .Set(x => x.BeendetAm, null);

            // Der erste Anlauf setzt den Zeitpunkt, danach bleibt er stehen.
            if (!zeile.GestartetAm.HasValue)
                update = update.Set(x => x.GestartetAm, jetzt);

            // The update returns the row only if the holder still matched what was read, which
            // makes the read and the write act as a compare-and-set.
            var antwort = await update.Update(MitAntwort, ct);
            // Exactly one returned row means this caller now holds the campaign; null is this
            // method's success signal.
            if (antwort.Models.Count == 1) return null;

            // Gewonnen hat ein anderer (Wettlauf): dessen Kennung zurückgeben.
            EmailAussendung? nachher = await LiesGanzAsync(firmaId, id, ct);
            // Any non-null result means the claim failed; if the campaign can no longer be read,
            // an empty string is returned in place of a holder.
            return nachher?.LaeuftBei ?? string.Empty;
        }, ct);
    }

    /// <inheritdoc />
    public Task<bool> LebenszeichenAsync(
        long id, string wer, DateTime jetztUtc, AussendungZaehler zaehler,
        CancellationToken ct = default)
    {
        // Unlike BeanspruchenAsync, no blank check is made here; the shortened value only has to
        // match the stored holder.
        string klein = MassenversandGrenzen.Kurz(wer, 200);

        return MitFirmaAsync(async firmaId =>
        {
            // The heartbeat and the current counters are written in one request, filtered on the
            // caller still being the holder.
            var antwort = await MitZaehlern(
                    _db.Client.From<AussendungZeile>()
                        .Where(x => x.FirmaId == firmaId)
                        .Where(x => x.Id == id)
                        .Where(x => x.LaeuftBei == klein)
                        .Set(x => x.LebenszeichenAm, DateTime.SpecifyKind(jetztUtc, DateTimeKind.Utc)),
                    zaehler)
                .Update(MitAntwort, ct);
            // False tells the running job it no longer holds the campaign, for example after
            // another sender took over a stale lock, so it should stop writing.
            return antwort.Models.Count == 1;
        }, ct);
    }

    /// <inheritdoc />
    public Task<bool> FreigebenAsync(
        long id, string wer, string status, AussendungZaehler zaehler,
        DateTime? beendetAmUtc, CancellationToken ct = default)
    {
        // The status is checked against AussendungStatus.Alle before any database access; an
        // unknown value throws ArgumentOutOfRangeException.
        PruefeStatus(status);
        string klein = MassenversandGrenzen.Kurz(wer, 200);

        // Nur die eigene Kennung löschen: hat unterdessen ein anderer übernommen,
        // darf dieser Auftrag nichts mehr ändern.
        return MitFirmaAsync(async firmaId =>
        {
            // Releasing clears laeuft_bei and sets the final status, end time and counters in one
            // conditional update; a null beendetAmUtc writes NULL into beendet_am.
            var antwort = await MitZaehlern(
                    _db.Client.From<AussendungZeile>()
                        .Where(x => x.FirmaId == firmaId)
                        .Where(x => x.Id == id)
                        .Where(x => x.LaeuftBei == klein)
                        .Set(x => x.LaeuftBei, null)
                        .Set(x => x.Status, status)
                        .Set(x => x.BeendetAm, beendetAmUtc.HasValue
                            ? DateTime.SpecifyKind(beendetAmUtc.Value, DateTimeKind.Utc)
                            : null),
                    zaehler)
                .Update(MitAntwort, ct);
            // False means another run holds the campaign by now, or it does not exist for this
            // firm, and nothing was changed.
            return antwort.Models.Count == 1;
        }, ct);
    }

    /// <inheritdoc />
    public Task<bool> SchreibeZaehlerAsync(
        long id, string status, AussendungZaehler zaehler, CancellationToken ct = default)
    {
        // Same status check as in FreigebenAsync, made before the session is touched.
        PruefeStatus(status);

        // Status and counters are written together, so a corrected count and its status cannot
        // drift apart.
        return MitFirmaAsync(async firmaId =>
        {
            // Nur ohne laufenden Auftrag: hält jemand die Aussendung, schreibt
            // dieser die Zähler selbst.
            var antwort = await MitZaehlern(
                    _db.Client.From<AussendungZeile>()
                        .Where(x => x.FirmaId == firmaId)
                        .Where(x => x.Id == id)
                        .Filter("laeuft_bei", PgConstants.Operator.Is, "null")
                        .Set(x => x.Status, status),
                    zaehler)
                .Update(MitAntwort, ct);
            // False when a run holds the campaign or it does not exist for this firm.
            return antwort.Models.Count == 1;
        }, ct);
    }

    // ------------------------------------------------------------------
    // Empfänger
    // ------------------------------------------------------------------

    /// <inheritdoc />
    public Task<IReadOnlyList<EmailAussendungEmpfaenger>> LiesEmpfaengerAsync(
        long aussendungId, CancellationToken ct = default)
        => MitFirmaAsync(async firmaId =>
        {
            // All recipient rows are fetched page by page through AlleSeitenAsync, each page a
            // Range of Seite rows starting at the offset it supplies.
            var zeilen = await AlleSeitenAsync(ab => _db.Client.From<EmpfaengerZeile>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.AussendungId == aussendungId)
                // Reihenfolge trägt der Sortierwert, die Zeilen-Id entscheidet
                // bei Gleichstand. Ohne feste Ordnung wären die Seiten nicht
                // stabil (Verlust, Dublette).
                .Order("reihenfolge", PgConstants.Ordering.Ascending)
                .Order("id", PgConstants.Ordering.Ascending)
                .Range(ab, ab + Seite - 1)
                .Get(ct));
            // This Lies is the recipient overload; it maps every row from all pages in the fixed
            // order.
            return (IReadOnlyList<EmailAussendungEmpfaenger>)zeilen.Select(Lies).ToList();
        }, ct);

    /// <inheritdoc />
    public Task FuegeEmpfaengerHinzuAsync(
        long aussendungId, IReadOnlyList<EmailAussendungEmpfaenger> zeilen,
        CancellationToken ct = default)
    {
        // A null or empty list returns at once, before the session check and before the ownership
        // check.
        if (zeilen == null || zeilen.Count == 0) return Task.CompletedTask;

        // MitFirmaAsync needs a result type, so the work returns a null object and the caller only
        // gets a plain Task.
        return MitFirmaAsync<object?>(async firmaId =>
        {
            // Die Aussendung muss zur Firma gehören, sonst hingen die Zeilen an
            // einer fremden.
            if (await LiesGanzAsync(firmaId, aussendungId, ct) == null)
                throw new InvalidOperationException(
                    "Die Aussendung gibt es für diese Firma nicht.");

            // One timestamp is shared by every block of this call.
            DateTime jetzt = DateTime.UtcNow;
            // Each block is a separate insert request; if a later block fails, the earlier blocks
            // stay inserted.
            foreach (EmailAussendungEmpfaenger[] block in zeilen.Chunk(EinfuegeBlock))
            {
                // Ids are left to the database and Versuche starts at 0. Each status goes through
                // PruefeZeilenStatus, which throws for an unknown value while the block is being
                // built, before that block is sent.
                var liste = block.Select(z => new EmpfaengerZeile
                {
                    AussendungId = aussendungId,
                    FirmaId = firmaId,
                    KundeId = z.KundeId,
                    Name = MassenversandGrenzen.Kurz(z.Name ?? string.Empty, 300),
                    Adresse = MassenversandGrenzen.Kurz(z.Adresse, 320),
                    AdressQuelle = MassenversandGrenzen.Kurz(z.AdressQuelle, 200),
                    Status = PruefeZeilenStatus(z.Status),
                    Grund = MassenversandGrenzen.Kurz(z.Grund, 40),
                    FehlerText = MassenversandGrenzen.Kurz(z.FehlerText, 2000),
                    Persoenlich = MassenversandGrenzen.Kurz(z.Persoenlich, 1000),
                    Reihenfolge = z.Reihenfolge,
                    Versuche = 0,
                    GeaendertAm = jetzt,
                })
                .ToList();

                // The minimal return type skips sending the inserted rows back, since this method
                // returns nothing.
                await _db.Client.From<EmpfaengerZeile>()
                    .Insert(liste, new QueryOptions { Returning = QueryOptions.ReturnType.Minimal }, ct);
            }
            return null;
        }, ct);
    }

    /// <inheritdoc />
    public Task<bool> AendereEmpfaengerAsync(
        EmailAussendungEmpfaenger zeile, string erwarteterStatus, CancellationToken ct = default)
    {
        // Both the new and the expected status are checked below before any query runs.
        if (zeile == null) throw new ArgumentNullException(nameof(zeile));
        PruefeZeilenStatus(zeile.Status);
        PruefeZeilenStatus(erwarteterStatus);

        return MitFirmaAsync(async firmaId =>
        {
            // Copied into locals so the filter captures plain values.
            long id = zeile.Id;
            // Der Statusvergleich im Filter ist die Sperre: geändert wird nur,
            // wenn der erwartete Stand noch angetroffen wird.
            string erwartet = erwarteterStatus;
            // Every editable column is overwritten from the given row, nulls included, so the
            // caller must pass the complete row state and not only the changed fields.
            var antwort = await _db.Client.From<EmpfaengerZeile>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.Id == id)
                .Where(x => x.Status == erwartet)
                .Set(x => x.Status, zeile.Status)
                .Set(x => x.Grund, MassenversandGrenzen.Kurz(zeile.Grund, 40))
                .Set(x => x.FehlerText, MassenversandGrenzen.Kurz(zeile.FehlerText, 2000))
                .Set(x => x.Adresse, MassenversandGrenzen.Kurz(zeile.Adresse, 320))
                .Set(x => x.AdressQuelle, MassenversandGrenzen.Kurz(zeile.AdressQuelle, 200))
                .Set(x => x.Persoenlich, MassenversandGrenzen.Kurz(zeile.Persoenlich, 1000))
                .Set(x => x.Versuche, zeile.Versuche)
                .Set(x => x.GesendetAm, zeile.GesendetAmUtc.HasValue
                    ? DateTime.SpecifyKind(zeile.GesendetAmUtc.Value, DateTimeKind.Utc)
                    : null)
                .Set(x => x.SendLogId, zeile.SendLogId)
                .Set(x => x.MessageId, MassenversandGrenzen.Kurz(zeile.MessageId, 400))
                .Set(x => x.GeaendertAm, DateTime.UtcNow)
                .Update(MitAntwort, ct);
            // False when the stored status no longer equals erwarteterStatus, or the row belongs
            // to another firm or does not exist.
            return antwort.Models.Count == 1;
        }, ct);
    }

    // ------------------------------------------------------------------
    // Abmeldungen
    // ------------------------------------------------------------------

    /// <inheritdoc />
    public Task<IReadOnlyList<EmailAbmeldung>> LiesAbmeldungenAsync(CancellationToken ct = default)
        => MitFirmaAsync(async firmaId =>
        {
            // Unsubscribes are paged newest first; id as the second key keeps entries with the
            // same timestamp in a fixed order across pages.
            var zeilen = await AlleSeitenAsync(ab => _db.Client.From<AbmeldungZeile>()
                .Where(x => x.FirmaId == firmaId)
                .Order(x => x.ErstelltAm, PgConstants.Ordering.Descending)
                .Order("id", PgConstants.Ordering.Descending)
                .Range(ab, ab + Seite - 1)
                .Get(ct));
            return (IReadOnlyList<EmailAbmeldung>)zeilen.Select(Lies).ToList();
        }, ct);

    /// <inheritdoc />
    public Task<EmailAbmeldung> TrageAbmeldungEinAsync(
        EmailAbmeldung abmeldung, CancellationToken ct = default)
    {
        if (abmeldung == null) throw new ArgumentNullException(nameof(abmeldung));
        // The address is trimmed and lower-cased before it is stored and looked up, so addresses
        // that differ only in case or surrounding spaces map to one entry.
        string adresse = (abmeldung.Adresse ?? string.Empty).Trim().ToLowerInvariant();
        // An address that is empty after trimming or longer than 320 characters is rejected before
        // any database access.
        if (adresse.Length == 0 || adresse.Length > 320)
            throw new ArgumentException("Ungültige Adresse für die Abmeldeliste.", nameof(abmeldung));

        return MitFirmaAsync(async firmaId =>
        {
            // Id is left to the database, and the user id comes from the current session rather
            // than from the argument.
            var geschrieben = new AbmeldungZeile
            {
                FirmaId = firmaId,
                Adresse = adresse,
                KundeId = abmeldung.KundeId,
                Grund = MassenversandGrenzen.Kurz(abmeldung.Grund, 500),
                ErstelltAm = DateTime.UtcNow,
                ErstelltVon = MassenversandGrenzen.Kurz(abmeldung.ErstelltVon, 120),
                UserId = _db.CurrentBenutzerFirma?.User_Id,
            };
            try
            {
                // The insert is attempted directly; an existing entry for this firm and address is
                // detected through the unique violation below rather than checked beforehand.
                var antwort = await _db.Client.From<AbmeldungZeile>()
                    .Insert(geschrieben, MitAntwort, ct);
                // First expects the inserted row in the response and throws if the response is
                // empty.
                return Lies(antwort.Models.First());
            }
            catch (Exception ex) when (
                DbUniqueViolation.IstPostgrest(InventurKampagnenNichtVerfuegbarException.Fehlertext(ex)))
            {
                // Schon eingetragen: kein Fehler, sondern der vorhandene Eintrag.
                var liste = await _db.Client.From<AbmeldungZeile>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.Adresse == adresse)
                    .Limit(1)
                    .Get(ct);
                // After a unique violation the existing entry for the same firm and normalised
                // address is read and returned, so a second insert of the same address gives back
                // the first entry. If that row cannot be read, the original error is kept as the
                // inner exception.
                return Lies(liste.Models.FirstOrDefault()
                    ?? throw new InvalidOperationException("Abmeldung nicht lesbar.", ex));
            }
        }, ct);
    }

    /// <inheritdoc />
    public Task<bool> EntferneAbmeldungAsync(long id, CancellationToken ct = default)
        => MitFirmaAsync(async firmaId =>
        {
            // Existence is checked first because the delete does not report how many rows it
            // removed; false means there is no entry with that id for this firm.
            var vorhanden = await _db.Client.From<AbmeldungZeile>().Select("id")
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.Id == id)
                .Limit(1)
                .Get(ct);
            if (vorhanden.Models.Count == 0) return false;

            // The delete again filters on the firm as well as the id.
            await _db.Client.From<AbmeldungZeile>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.Id == id)
                .Delete(cancellationToken: ct);
            return true;
        }, ct);

    // ------------------------------------------------------------------
    // Rückläufe (nur lesend, Bestand EmailReceived)
    // ------------------------------------------------------------------

    /// <inheritdoc />
    public Task<IReadOnlyDictionary<string, int>> ZaehleAntwortenAsync(
        IReadOnlyCollection<string> messageIds, CancellationToken ct = default)
    {
        // Ids are normalised before querying: blank entries are dropped, spaces and angle brackets
        // are stripped, so "<id-1>" becomes "id-1", and entries differing only in case are merged.
        var ids = (messageIds ?? Array.Empty<string>())
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Select(m => m.Trim().Trim('<', '>'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With nothing to look up, an empty map is returned without a session check or query.
        if (ids.Count == 0)
            return Task.FromResult<IReadOnlyDictionary<string, int>>(
                new Dictionary<string, int>());

        return MitFirmaAsync(async firmaId =>
        {
            // Unterschiedliche Message-IDs zählen, nicht Zeilen: ein doppelt in den
            // Bestand gelaufener Rücklauf würde sonst doppelt zählen.
            var gesehen = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (string[] block in ids.Chunk(InBlock))
            {
                // AntwortZeile has no firma_id property, so the firm filter is given by column
                // name; only the three columns needed for counting are selected.
                var antwort = await _db.Client.From<AntwortZeile>()
                    .Select("id,in_reply_to,message_id")
                    .Filter("firma_id", PgConstants.Operator.Equals, firmaId)
                    .Filter("in_reply_to", PgConstants.Operator.In,
                        block.Select(x => (object)x).ToList())
                    .Get(ct);

                foreach (AntwortZeile z in antwort.Models)
                {
                    // A row without in_reply_to cannot be assigned to any sent mail.
                    if (string.IsNullOrWhiteSpace(z.InReplyTo)) continue;
                    // Each replied-to id gets its own case-insensitive set of reply message ids.
                    if (!gesehen.TryGetValue(z.InReplyTo, out var menge))
                        gesehen[z.InReplyTo] = menge = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // A reply without its own message id is keyed by "#" plus the row id. Two rows
                    // carrying the same message id for one sent mail count 1, and a third row 17
                    // without one adds "#17", making 2.
                    menge.Add(string.IsNullOrWhiteSpace(z.MessageId) ? $"#{z.Id}" : z.MessageId);
                }
            }
            // The map holds each in_reply_to value as stored, with its count of distinct replies;
            // sent ids without any reply are absent rather than zero.
            return (IReadOnlyDictionary<string, int>)gesehen
                .ToDictionary(p => p.Key, p => p.Value.Count, StringComparer.OrdinalIgnoreCase);
        }, ct);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<EmpfangeneMailKurz>> LiesAbmeldeKandidatenAsync(
        IReadOnlyCollection<string> messageIds, IReadOnlyCollection<string> betreffWoerter,
        DateTime ab, CancellationToken ct = default)
    {
        // Message ids get the same normalisation as in ZaehleAntwortenAsync, so both lookups
        // compare the same form.
        var ids = (messageIds ?? Array.Empty<string>())
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Select(m => m.Trim().Trim('<', '>'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Subject words are trimmed and de-duplicated case-insensitively; their inner text is kept
        // unchanged for the pattern.
        var woerter = (betreffWoerter ?? Array.Empty<string>())
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .Select(w => w.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Without ids and without words there is nothing to match, so no query is made.
        if (ids.Count == 0 && woerter.Count == 0)
            return Task.FromResult<IReadOnlyList<EmpfangeneMailKurz>>(Array.Empty<EmpfangeneMailKurz>());

        // ISO 8601 mit "Z", ohne Zeitzonenumrechnung.
        string abText = DateTime.SpecifyKind(ab, DateTimeKind.Utc)
            .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

        return MitFirmaAsync(async firmaId =>
        {
            // Keyed by row id, so a mail found both as a reply and by a subject word, or by
            // several words, appears only once.
            var gefunden = new Dictionary<long, EmpfangeneMailKurz>();

            // Antworten auf eine versandte Mail.
            foreach (string[] block in ids.Chunk(InBlock))
            {
                // Replies are limited to the firm and to datum at or after ab, which is compared
                // as the formatted UTC text.
                var antwort = await _db.Client.From<KandidatZeile>()
                    .Select(KandidatSpalten)
                    .Filter("firma_id", PgConstants.Operator.Equals, firmaId)
                    .Filter("datum", PgConstants.Operator.GreaterThanOrEqual, abText)
                    .Filter("in_reply_to", PgConstants.Operator.In,
                        block.Select(x => (object)x).ToList())
                    .Get(ct);
                Aufnehmen(antwort.Models, gefunden);
            }

            // Schlüsselwort im Betreff, je Wort eine Abfrage.
            foreach (string wort in woerter)
            {
                // Each word runs one case-insensitive substring search on betreff via ILIKE within
                // the same firm and date limits, and at most Seite rows are returned per word.
                var antwort = await _db.Client.From<KandidatZeile>()
                    .Select(KandidatSpalten)
                    .Filter("firma_id", PgConstants.Operator.Equals, firmaId)
                    .Filter("datum", PgConstants.Operator.GreaterThanOrEqual, abText)
                    .Filter("betreff", PgConstants.Operator.ILike, $"%{wort}%")
                    .Limit(Seite)
                    .Get(ct);
                Aufnehmen(antwort.Models, gefunden);
            }

            // Sorted by date and then id, so the order does not depend on which query found a
            // mail.
            return (IReadOnlyList<EmpfangeneMailKurz>)gefunden.Values
                .OrderBy(m => m.Datum).ThenBy(m => m.Id)
                .ToList();
        }, ct);
    }

    /// <summary>
    /// Copies candidate rows into the shared map; a later hit for the same id replaces the earlier
    /// one, and null text columns become empty strings.
    /// </summary>
    private static void Aufnehmen(
        IEnumerable<KandidatZeile> zeilen, Dictionary<long, EmpfangeneMailKurz> gefunden)
    {
        foreach (KandidatZeile z in zeilen)
            gefunden[z.Id] = new EmpfangeneMailKurz(
                z.Id, z.Absender ?? string.Empty, z.Betreff ?? string.Empty,
                z.Auszug ?? string.Empty, z.Datum, z.InReplyTo);
    }

    // ------------------------------------------------------------------
    // Hilfen
    // ------------------------------------------------------------------

    /// <summary>
    /// Ruft eine Arbeit unter der Sitzung der Firma auf und ordnet eine fehlende
    /// Migration der fachlichen Ausnahme zu.
    /// </summary>
    private async Task<T> MitFirmaAsync<T>(Func<int, Task<T>> arbeit, CancellationToken ct)
    {
        try
        {
            // Every operation checks the session before reading the firm id, so the work delegate
            // always receives a resolved firm.
            await _db.EnsureSessionValidAsync(false, ct);
            int firmaId = _db.GetFirmaIdOrThrow();
            // The firm id passed here is what scopes every query built inside the delegate.
            return await arbeit(firmaId);
        }
        catch (Exception ex) when (ex is not MassenversandNichtVerfuegbarException && IstMigrationFehlt(ex))
        {
            // The original error becomes the inner exception. The exclusion in the filter keeps an
            // exception that was already translated from being wrapped again, and errors not
            // caused by missing tables pass through unchanged.
            throw new MassenversandNichtVerfuegbarException(ex);
        }
    }

    /// <summary>Ganze Zeile (mit HTML-Stand).</summary>
    private async Task<EmailAussendung?> LiesGanzAsync(
        int firmaId, long id, CancellationToken ct)
    {
        // Selects all columns, unlike the list query, so Html and the JSON columns are filled.
        var antwort = await _db.Client.From<AussendungZeile>()
            .Where(x => x.FirmaId == firmaId)
            .Where(x => x.Id == id)
            .Limit(1)
            .Get(ct);
        AussendungZeile? zeile = antwort.Models.FirstOrDefault();
        // Null for a missing row and for a row of another firm alike.
        return zeile == null ? null : Lies(zeile, ganz: true);
    }

    /// <summary>
    /// Filter auf eine Aussendung, die noch Entwurf ist und nie gelaufen ist.
    /// </summary>
    private static Supabase.Postgrest.Interfaces.IPostgrestTable<AussendungZeile> EntwurfFilter(
        Supabase.Postgrest.Interfaces.IPostgrestTable<AussendungZeile> abfrage, int firmaId, long id)
        => abfrage
            .Where(x => x.FirmaId == firmaId)
            .Where(x => x.Id == id)
            .Where(x => x.Status == "entwurf")
            .Where(x => x.AnzahlGesendet == 0)
            .Where(x => x.AnzahlUnklar == 0)
            .Where(x => x.AnzahlFehler == 0)
            .Filter("laeuft_bei", PgConstants.Operator.Is, "null");

    /// <summary>Hängt die Zählerspalten an einen Auftrag.</summary>
    private static Supabase.Postgrest.Interfaces.IPostgrestTable<AussendungZeile> MitZaehlern(
        Supabase.Postgrest.Interfaces.IPostgrestTable<AussendungZeile> abfrage,
        AussendungZaehler z)
    {
        // A null counter object writes zeros to all six counters.
        z ??= new AussendungZaehler();
        // Only the counter columns are added here; the filters and other Set calls of the passed
        // query stay as they are.
        return abfrage
            .Set(x => x.AnzahlEmpfaenger, z.Empfaenger)
            .Set(x => x.AnzahlGesendet, z.Gesendet)
            .Set(x => x.AnzahlFehler, z.Fehler)
            .Set(x => x.AnzahlUnklar, z.Unklar)
            .Set(x => x.AnzahlAusgeschlossen, z.Ausgeschlossen)
            .Set(x => x.AnzahlOffen, z.Offen);
    }

    private static void PruefeStatus(string status)
    {
        // Only values listed in AussendungStatus.Alle can reach the status column through the
        // writes in this class.
        if (!AussendungStatus.Alle.Contains(status))
            throw new ArgumentOutOfRangeException(nameof(status), status, "Unbekannter Status.");
    }

    /// <summary>
    /// Returns the status so the check can be used inline in object initialisers, as
    /// FuegeEmpfaengerHinzuAsync does.
    /// </summary>
    private static string PruefeZeilenStatus(string status)
    {
        if (!EmpfaengerStatus.Alle.Contains(status))
            throw new ArgumentOutOfRangeException(nameof(status), status, "Unbekannter Zeilenstatus.");
        return status;
    }

    /// <summary>
    /// Both overloads route through PostgrestZeit.AlsUtc; the nullable one keeps null as null.
    /// </summary>
    private static DateTime Utc(DateTime wert) => PostgrestZeit.AlsUtc(wert);
    private static DateTime? Utc(DateTime? wert) =>
        wert.HasValue ? PostgrestZeit.AlsUtc(wert.Value) : null;

    // ------------------------------------------------------------------
    // Abbildung Zeile -> Modell
    // ------------------------------------------------------------------

    private static EmailAussendung Lies(AussendungZeile z, bool ganz) =>
        new()
        {
            Id = z.Id,
            FirmaId = z.FirmaId,
            Name = z.Name ?? string.Empty,
            Status = z.Status ?? "entwurf",
            Betreff = z.Betreff ?? string.Empty,
            Html = ganz ? (z.Html ?? string.Empty) : null,
            EinstellungenJson = string.IsNullOrWhiteSpace(z.EinstellungenJson)
                ? "{}" : z.EinstellungenJson,
            AnlagenJson = ganz ? z.AnlagenJson : null,
            EmpfaengerJson = ganz ? z.EmpfaengerJson : null,
            Zaehler = new AussendungZaehler
            {
                Empfaenger = z.AnzahlEmpfaenger,
                Gesendet = z.AnzahlGesendet,
                Fehler = z.AnzahlFehler,
                Unklar = z.AnzahlUnklar,
                Ausgeschlossen = z.AnzahlAusgeschlossen,
                Offen = z.AnzahlOffen,
            },
            Version = z.Version,
            ErstelltAmUtc = Utc(z.ErstelltAm),
            ErstelltVon = z.ErstelltVon,
            UserId = z.UserId,
            GeaendertAmUtc = Utc(z.GeaendertAm),
            GestartetAmUtc = Utc(z.GestartetAm),
            BeendetAmUtc = Utc(z.BeendetAm),
            LaeuftBei = z.LaeuftBei,
            LebenszeichenAmUtc = Utc(z.LebenszeichenAm),
        };

    /// <summary>
    /// A missing status reads as "offen" and a missing name as an empty string, while the address
    /// and other optional texts stay null.
    /// </summary>
    private static EmailAussendungEmpfaenger Lies(EmpfaengerZeile z) =>
        new()
        {
            Id = z.Id,
            AussendungId = z.AussendungId,
            FirmaId = z.FirmaId,
            KundeId = z.KundeId,
            Name = z.Name ?? string.Empty,
            Adresse = z.Adresse,
            AdressQuelle = z.AdressQuelle,
            Status = z.Status ?? "offen",
            Grund = z.Grund,
            FehlerText = z.FehlerText,
            Persoenlich = z.Persoenlich,
            Reihenfolge = z.Reihenfolge,
            Versuche = z.Versuche,
            GesendetAmUtc = Utc(z.GesendetAm),
            SendLogId = z.SendLogId,
            MessageId = z.MessageId,
            GeaendertAmUtc = Utc(z.GeaendertAm),
        };

    /// <summary>
    /// Address falls back to an empty string, which matches the non-null Adresse of the model.
    /// </summary>
    private static EmailAbmeldung Lies(AbmeldungZeile z) =>
        new()
        {
            Id = z.Id,
            FirmaId = z.FirmaId,
            Adresse = z.Adresse ?? string.Empty,
            KundeId = z.KundeId,
            Grund = z.Grund,
            ErstelltAmUtc = Utc(z.ErstelltAm),
            ErstelltVon = z.ErstelltVon,
            UserId = z.UserId,
        };

    /// <summary>
    /// Representation makes inserts and updates return the affected rows; the methods count those
    /// rows to decide whether a filtered write hit its target.
    /// </summary>
    private static readonly QueryOptions MitAntwort =
        new() { Returning = QueryOptions.ReturnType.Representation };

    // ------------------------------------------------------------------
    // Zeilenmodelle
    // ------------------------------------------------------------------

    [Table("email_aussendung")]
    private sealed class AussendungZeile : BaseModel
    {
        /// <summary>
        /// The false argument keeps id out of insert payloads, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)] public long Id { get; set; }
        [Column("firma_id")] public int FirmaId { get; set; }
        [Column("name")] public string Name { get; set; } = string.Empty;
        /// <summary>
        /// The default matches the draft status that LegeAnAsync writes and EntwurfFilter requires.
        /// </summary>
        [Column("status")] public string Status { get; set; } = "entwurf";
        [Column("betreff")] public string Betreff { get; set; } = string.Empty;
        /// <summary>
        /// Html is left out of KopfSpalten, so list rows keep this default and Lies with ganz false
        /// hides it.
        /// </summary>
        [Column("html")] public string Html { get; set; } = string.Empty;
        [Column("anlagen_json")] public string? AnlagenJson { get; set; }
        [Column("einstellungen_json")] public string EinstellungenJson { get; set; } = "{}";
        [Column("empfaenger_json")] public string? EmpfaengerJson { get; set; }
        [Column("anzahl_empfaenger")] public int AnzahlEmpfaenger { get; set; }
        [Column("anzahl_gesendet")] public int AnzahlGesendet { get; set; }
        [Column("anzahl_fehler")] public int AnzahlFehler { get; set; }
        [Column("anzahl_unklar")] public int AnzahlUnklar { get; set; }
        [Column("anzahl_ausgeschlossen")] public int AnzahlAusgeschlossen { get; set; }
        [Column("anzahl_offen")] public int AnzahlOffen { get; set; }
        /// <summary>
        /// Incremented by each successful SpeichereAsync; the optimistic check in that method
        /// compares against it.
        /// </summary>
        [Column("version")] public int Version { get; set; }
        /// <summary>
        /// Timestamp columns in these row classes are read and written through
        /// UtcTimestamptzConverter.
        /// </summary>
        [JsonConverter(typeof(BribeRio.SharedModels.UtcTimestamptzConverter))]
        [Column("erstellt_am")] public DateTime ErstelltAm { get; set; }
        [Column("erstellt_von")] public string? ErstelltVon { get; set; }
        [Column("user_id")] public Guid? UserId { get; set; }
        [JsonConverter(typeof(BribeRio.SharedModels.UtcTimestamptzConverter))]
        [Column("geaendert_am")] public DateTime GeaendertAm { get; set; }
        [JsonConverter(typeof(BribeRio.SharedModels.UtcTimestamptzConverter))]
        [Column("gestartet_am")] public DateTime? GestartetAm { get; set; }
        [JsonConverter(typeof(BribeRio.SharedModels.UtcTimestamptzConverter))]
        [Column("beendet_am")] public DateTime? BeendetAm { get; set; }
        /// <summary>
        /// Identifier of the run currently sending; null means free. Together with lebenszeichen_am
        /// it forms the lease that BeanspruchenAsync checks and renews.
        /// </summary>
        [Column("laeuft_bei")] public string? LaeuftBei { get; set; }
        [JsonConverter(typeof(BribeRio.SharedModels.UtcTimestamptzConverter))]
        [Column("lebenszeichen_am")] public DateTime? LebenszeichenAm { get; set; }
    }

    /// <summary>
    /// Holt alle Zeilen seitenweise zu je <see cref="Seite"/>; <paramref name="seite"/> liest die Seite ab
    /// dem gegebenen Versatz in fester Ordnung.
    /// </summary>
    private static async Task<List<TZeile>> AlleSeitenAsync<TZeile>(
        Func<int, Task<ModeledResponse<TZeile>>> seite) where TZeile : BaseModel, new()
    {
        // Collects rows until a page comes back empty or short; the delegate must apply a stable
        // order, or rows could be skipped or repeated between pages.
        var alle = new List<TZeile>();
        int ab = 0;
        while (true)
        {
            var antwort = await seite(ab);
            // An empty page ends the loop, which covers totals that are an exact multiple of
            // Seite: with 2000 rows the third request returns nothing.
            if (antwort.Models.Count == 0) break;

            alle.AddRange(antwort.Models);
            // The offset moves on by the rows received; with 2350 rows the requests cover 0 to
            // 999, 1000 to 1999 and 2000 to 2999, and the last one returns 350.
            ab += antwort.Models.Count;
            // A short page means the end was reached, which saves one more request.
            if (antwort.Models.Count < Seite) break;
        }
        return alle;
    }

    /// <summary>
    /// Recipient rows of a campaign, each carrying both the campaign id and the firm id so queries
    /// can filter on the firm directly.
    /// </summary>
    [Table("email_aussendung_empfaenger")]
    private sealed class EmpfaengerZeile : BaseModel
    {
        [PrimaryKey("id", false)] public long Id { get; set; }
        [Column("aussendung_id")] public long AussendungId { get; set; }
        [Column("firma_id")] public int FirmaId { get; set; }
        [Column("kunde_id")] public int? KundeId { get; set; }
        [Column("name")] public string Name { get; set; } = string.Empty;
        [Column("adresse")] public string? Adresse { get; set; }
        [Column("adress_quelle")] public string? AdressQuelle { get; set; }
        [Column("status")] public string Status { get; set; } = "offen";
        [Column("grund")] public string? Grund { get; set; }
        [Column("fehler_text")] public string? FehlerText { get; set; }
        [Column("persoenlich")] public string? Persoenlich { get; set; }
        /// <summary>
        /// Sort key for the recipient list; LiesEmpfaengerAsync breaks ties by id.
        /// </summary>
        [Column("reihenfolge")] public int Reihenfolge { get; set; }
        [Column("versuche")] public int Versuche { get; set; }
        [JsonConverter(typeof(BribeRio.SharedModels.UtcTimestamptzConverter))]
        [Column("gesendet_am")] public DateTime? GesendetAm { get; set; }
        [Column("send_log_id")] public int? SendLogId { get; set; }
        [Column("message_id")] public string? MessageId { get; set; }
        [JsonConverter(typeof(BribeRio.SharedModels.UtcTimestamptzConverter))]
        [Column("geaendert_am")] public DateTime GeaendertAm { get; set; }
    }

    [Table("email_abmeldung")]
    private sealed class AbmeldungZeile : BaseModel
    {
        [PrimaryKey("id", false)] public long Id { get; set; }
        [Column("firma_id")] public int FirmaId { get; set; }
        [Column("adresse")] public string Adresse { get; set; } = string.Empty;
        [Column("kunde_id")] public int? KundeId { get; set; }
        [Column("grund")] public string? Grund { get; set; }
        [JsonConverter(typeof(BribeRio.SharedModels.UtcTimestamptzConverter))]
        [Column("erstellt_am")] public DateTime ErstelltAm { get; set; }
        [Column("erstellt_von")] public string? ErstelltVon { get; set; }
        [Column("user_id")] public Guid? UserId { get; set; }
    }

    /// <summary>Bestandstabelle <c>EmailReceived</c>: nur <c>in_reply_to</c> und <c>message_id</c> gelesen.</summary>
    [Table("EmailReceived")]
    private sealed class AntwortZeile : BaseModel
    {
        /// <summary>
        /// Maps only the columns read for reply counting; firma_id is filtered by name and is not
        /// mapped.
        /// </summary>
        [PrimaryKey("id", false)] public int Id { get; set; }
        [Column("in_reply_to")] public string? InReplyTo { get; set; }
        [Column("message_id")] public string? MessageId { get; set; }
    }

    /// <summary>
    /// A second mapping of EmailReceived with the columns shown for unsubscribe candidates; the
    /// quoted camel-case names in KandidatSpalten correspond to emailFrom and previewSnippet here.
    /// </summary>
    [Table("EmailReceived")]
    private sealed class KandidatZeile : BaseModel
    {
        [PrimaryKey("id", false)] public long Id { get; set; }
        [Column("emailFrom")] public string? Absender { get; set; }
        [Column("betreff")] public string? Betreff { get; set; }
        [Column("previewSnippet")] public string? Auszug { get; set; }
        [JsonConverter(typeof(BribeRio.SharedModels.UtcTimestamptzConverter))]
        [Column("datum")] public DateTime Datum { get; set; }
        [Column("in_reply_to")] public string? InReplyTo { get; set; }
    }
}
