/*
 * Stores product lists and their runs in Supabase tables through Postgrest, and every query is
 * filtered to the firm id taken from the current session. Each public method except
 * IstVerfuegbarAsync runs its work through MitFirmaAsync, which checks the session, reads the firm
 * id, and turns errors accepted by IstMigrationFehlt into ProduktlistenNichtEingerichtetException.
 * Writes to a list use a version number: the update matches only the version the caller read and
 * stores that version plus one. BeanspruchenAsync and FreigebenAsync set and clear laeuft_bei and
 * laeuft_seit as a pair, and every row read passes through Normalisiere so its timestamps are UTC.
 */
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels.Cms.Produktlisten;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;
using static BribeRio.Database.SupabaseRepository.SupabaseAenderungsprotokollRepository;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Produktlisten und ihre Läufe: prüft die Sitzung, liest und schreibt <em>immer</em> die Firma der Sitzung
/// (<see cref="DatabaseSupabase.GetFirmaIdOrThrow"/>), begrenzt Abfragen auf 1.000 Zeilen und wirft
/// bei fehlender Migration <see cref="ProduktlistenNichtEingerichtetException"/>.
/// </summary>
public sealed class SupabaseProduktlistenRepository : IProduktlistenRepository
{
    /// <summary>
    /// Row cap for list reads; LiesLaeufeAsync also clamps its requested count to this value.
    /// </summary>
    private const int MaxZeilenProAbfrage = 1000;

    private readonly DatabaseSupabase _db;

    public SupabaseProduktlistenRepository(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <inheritdoc />
    public async Task<bool> IstVerfuegbarAsync(CancellationToken ct = default)
    {
        try
        {
            // Session and firm errors not accepted by IstMigrationFehlt propagate; only a
            // missing-migration error yields false.
            await _db.EnsureSessionValidAsync(false, ct);
            int firma = _db.GetFirmaIdOrThrow();

            // Beides prüfen: eine nur zur Hälfte eingespielte Baustufe gilt als nicht verfügbar.
            await _db.Client.From<ProduktlisteZeile>().Select("id")
                .Filter("firma_id", Operator.Equals, firma).Limit(1).Get(ct);
            await _db.Client.From<ProduktlisteLaufZeile>().Select("id")
                .Filter("firma_id", Operator.Equals, firma).Limit(1).Get(ct);
            // Reached only when both probe queries ran; an empty result still counts as available.
            return true;
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            return false;
        }
    }

    // ------------------------------------------------------------
    // Listen
    // ------------------------------------------------------------

    /// <inheritdoc />
    public Task<IReadOnlyList<ProduktlisteZeile>> LiesListenAsync(CancellationToken ct = default) =>
        MitFirmaAsync(async firma =>
        {
            // Sorted by name and capped at 1,000 rows, so any rows beyond that are not returned.
            var res = await _db.Client
                .From<ProduktlisteZeile>()
                .Filter("firma_id", Operator.Equals, firma)
                .Order("name", Ordering.Ascending)
                .Limit(MaxZeilenProAbfrage)
                .Get(ct);
            // The cast fixes MitFirmaAsync's T as IReadOnlyList; otherwise T would be List and the
            // Task types would not match.
            return (IReadOnlyList<ProduktlisteZeile>)res.Models.Select(Normalisiere).ToList();
        }, ct);

    /// <inheritdoc />
    public Task<ProduktlisteZeile?> LiesListeAsync(Guid id, CancellationToken ct = default) =>
        MitFirmaAsync(firma => NachIdAsync(id, firma, ct), ct);

    /// <inheritdoc />
    public Task<ProduktlisteZeile> LegeAnAsync(ProduktlisteZeile neu, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(neu);
        // The caller's id is required because it is the insert key and is used to re-read the row
        // after a failed or empty insert.
        if (neu.Id == Guid.Empty)
            throw new ArgumentException("Die Liste braucht eine Id.", nameof(neu));

        return MitFirmaAsync(async firma =>
        {
            // Only these fields are taken from the caller: the firm comes from the session, the
            // version starts at 1, the name is trimmed and limited to 120 with "" as fallback, and
            // blank settings become "{}"; for example "  Wochenliste  " is stored as
            // "Wochenliste".
            var zeile = new ProduktlisteZeile
            {
                Id = neu.Id,
                FirmaId = firma,
                Name = ProduktlistenGrenzen.Kurz((neu.Name ?? "").Trim(), 120) ?? "",
                EinstellungenJson = string.IsNullOrWhiteSpace(neu.EinstellungenJson) ? "{}" : neu.EinstellungenJson,
                ZeitplanAktiv = neu.ZeitplanAktiv,
                NaechsterLaufUtc = Utc(neu.NaechsterLaufUtc),
                ErstelltVon = ProduktlistenGrenzen.Kurz(neu.ErstelltVon, 200),
                Version = 1,
            };

            try
            {
                var res = await _db.Client.From<ProduktlisteZeile>()
                    .Insert(zeile, new QueryOptions { Returning = QueryOptions.ReturnType.Representation }, ct);
                // If the insert returns no representation, the row is read back by id; if it still
                // cannot be found, the method throws.
                return res.Models.Select(Normalisiere).FirstOrDefault()
                       ?? await NachIdAsync(neu.Id, firma, ct)
                       ?? throw new InvalidOperationException("Die angelegte Produktliste ließ sich nicht lesen.");
            }
            catch (Exception ex) when (DbUniqueViolation.IstPostgrest(ex.Message))
            {
                // On a unique violation, a row with this id in the same firm is returned as if
                // just created, so a repeated create with the same id gives the existing row; if
                // that row is not found in this firm, the original exception is rethrown.
                var vorhanden = await NachIdAsync(neu.Id, firma, ct);
                if (vorhanden != null) return vorhanden;
                throw;
            }
        }, ct);
    }

    /// <inheritdoc />
    public Task<ProduktlisteZeile> SpeichereAsync(ProduktlisteZeile stand, int gelesenerStand,
                                                  CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stand);

        return MitFirmaAsync(async firma =>
        {
            // The update matches only if id, firm and version all fit: with version 3 read, the
            // filter is version=3 and 4 is written, so a second writer also holding 3 matches
            // nothing; ErstelltVon and the claim fields are left alone.
            var res = await _db.Client
                .From<ProduktlisteZeile>()
                .Filter("id", Operator.Equals, stand.Id.ToString())
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("version", Operator.Equals, gelesenerStand)
                .Set(x => x.Name, ProduktlistenGrenzen.Kurz((stand.Name ?? "").Trim(), 120) ?? "")
                .Set(x => x.EinstellungenJson,
                     string.IsNullOrWhiteSpace(stand.EinstellungenJson) ? "{}" : stand.EinstellungenJson)
                .Set(x => x.ZeitplanAktiv, stand.ZeitplanAktiv)
                .Set(x => x.NaechsterLaufUtc, Utc(stand.NaechsterLaufUtc))
                .Set(x => x.Version, gelesenerStand + 1)
                .Update(null, ct);
            // No matched row gives null, meaning the list was changed or deleted after it was
            // read.
            return res?.Models.Select(Normalisiere).FirstOrDefault();
        }, ct);
    }

    /// <inheritdoc />
    public Task<bool> LoescheAsync(Guid id, int gelesenerStand, CancellationToken ct = default) =>
        MitFirmaAsync(async firma =>
        {
            // This check lets a stale version return false without sending a delete.
            var alt = await NachIdAsync(id, firma, ct);
            if (alt == null || alt.Version != gelesenerStand)
                return false;

            // The delete still filters on version, so a change between the check and this call
            // leaves the row in place.
            await _db.Client.From<ProduktlisteZeile>()
                .Filter("id", Operator.Equals, id.ToString())
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("version", Operator.Equals, gelesenerStand)
                .Delete(null, ct);

            // Success is decided by reading again: true only if the row is now gone.
            return await NachIdAsync(id, firma, ct) == null;
        }, ct);

    /// <inheritdoc />
    public Task<ProduktlisteZeile> BeanspruchenAsync(Guid id, int gelesenerStand, string wer,
                                                     DateTime jetztUtc, DateTime? naechsterLaufUtc,
                                                     TimeSpan frist, CancellationToken ct = default)
    {
        // An empty sender name is rejected before the session is checked.
        if (string.IsNullOrWhiteSpace(wer))
            throw new ArgumentException("Wer sendet?", nameof(wer));

        return MitFirmaAsync(async firma =>
        {
            // jetztUtc is only marked as UTC, not converted, unlike the Utc helper, which converts
            // Local values first.
            var jetzt = DateTime.SpecifyKind(jetztUtc, DateTimeKind.Utc);
            var vorher = await NachIdAsync(id, firma, ct);
            if (vorher == null || vorher.Version != gelesenerStand)
                return null;   // gelöscht oder schon überschrieben → eine Runde später

            // An existing claim is respected while it is fresh: with frist 10 minutes and jetzt
            // 12:00, a claim since 11:55 is at or after 11:50, so the method returns null, while
            // one since 11:45 is taken over; a claim with no LaeuftSeitUtc is always taken over.
            if (!string.IsNullOrEmpty(vorher.LaeuftBei)
                && vorher.LaeuftSeitUtc is { } seit
                && seit >= jetzt - frist)
                return null;

            // The version filter means that when two senders read the same version, only one
            // update matches; NaechsterLaufUtc is overwritten with the passed value, even when
            // that value is null.
            var res = await _db.Client.From<ProduktlisteZeile>()
                .Filter("id", Operator.Equals, id.ToString())
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("version", Operator.Equals, gelesenerStand)
                .Set(x => x.LaeuftBei, ProduktlistenGrenzen.Kurz(wer, 200))
                .Set(x => x.LaeuftSeitUtc, jetzt)
                .Set(x => x.NaechsterLaufUtc, Utc(naechsterLaufUtc))
                .Set(x => x.Version, gelesenerStand + 1)
                .Update(null, ct);

            // Null here means another writer changed the row first.
            return res?.Models.Select(Normalisiere).FirstOrDefault();
        }, ct);
    }

    /// <inheritdoc />
    public Task<bool> FreigebenAsync(Guid id, string wer, DateTime letzterLaufUtc, string letzterStatus,
                                     CancellationToken ct = default) =>
        MitFirmaAsync(async firma =>
        {
            // Only the sender named in laeuft_bei can release the list. If another sender took
            // over a stale claim, this update matches nothing and false is returned. wer is cut to
            // 200 the same way as when claiming, so a long name still matches. The version rises, so
            // edits read before the release fail.
            var alt = await NachIdAsync(id, firma, ct);
            if (alt == null)
                return false;
            // The version filter uses the value just read, so a change between that read and this
            // update also makes the method return false; a null result from Kurz becomes "".
            var res = await _db.Client.From<ProduktlisteZeile>()
                .Filter("id", Operator.Equals, id.ToString())
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("laeuft_bei", Operator.Equals, ProduktlistenGrenzen.Kurz(wer, 200) ?? "")
                .Filter("version", Operator.Equals, alt.Version)
                .Set(x => x.Version, alt.Version + 1)
                .Set(x => x.LaeuftBei, null)
                .Set(x => x.LaeuftSeitUtc, null)
                .Set(x => x.LetzterLaufUtc, DateTime.SpecifyKind(letzterLaufUtc, DateTimeKind.Utc))
                .Set(x => x.LetzterStatus, letzterStatus)
                .Update(null, ct);

            // True only when a row was actually updated.
            return (res?.Models?.Count ?? 0) > 0;
        }, ct);

    // ------------------------------------------------------------
    // Läufe
    // ------------------------------------------------------------

    /// <inheritdoc />
    public Task<IReadOnlyList<ProduktlisteLaufZeile>> LiesLaeufeAsync(Guid? listeId, int anzahl,
                                                                      CancellationToken ct = default) =>
        MitFirmaAsync(async firma =>
        {
            var abfrage = _db.Client.From<ProduktlisteLaufZeile>()
                .Filter("firma_id", Operator.Equals, firma);
            // Without listeId, the runs of all lists of the firm are returned.
            if (listeId.HasValue)
                abfrage = abfrage.Filter("liste_id", Operator.Equals, listeId.Value.ToString());

            // Newest runs come first; an anzahl of 0 or less becomes 1, and an anzahl above 1,000
            // becomes 1,000.
            var res = await abfrage.Order("gestartet_am_utc", Ordering.Descending)
                .Limit(Math.Clamp(anzahl, 1, MaxZeilenProAbfrage))
                .Get(ct);
            return (IReadOnlyList<ProduktlisteLaufZeile>)res.Models.Select(Normalisiere).ToList();
        }, ct);

    /// <inheritdoc />
    public Task<ProduktlisteLaufZeile> LegeLaufAnAsync(ProduktlisteLaufZeile lauf,
                                                       CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(lauf);
        return MitFirmaAsync(async firma =>
        {
            var neu = Begrenzt(lauf);
            // An empty id gets a new Guid, and a default start time becomes the current UTC time,
            // before the insert.
            neu.Id = lauf.Id == Guid.Empty ? Guid.NewGuid() : lauf.Id;
            neu.FirmaId = firma;
            neu.GestartetAmUtc = DateTime.SpecifyKind(
                lauf.GestartetAmUtc == default ? DateTime.UtcNow : lauf.GestartetAmUtc, DateTimeKind.Utc);

            var res = await _db.Client.From<ProduktlisteLaufZeile>()
                .Insert(neu, new QueryOptions { Returning = QueryOptions.ReturnType.Representation }, ct);
            // If the insert returns no representation, the row built here is returned instead.
            return res.Models.Select(Normalisiere).FirstOrDefault() ?? neu;
        }, ct);
    }

    /// <inheritdoc />
    public Task<bool> SchreibeLaufAsync(ProduktlisteLaufZeile lauf, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(lauf);
        return MitFirmaAsync(async firma =>
        {
            // The same length limits apply as when a run is created.
            var b = Begrenzt(lauf);
            // The update is matched by id and firm only, with no version check, so the last write
            // wins; Wer, the list id and the start time are not updated.
            var res = await _db.Client.From<ProduktlisteLaufZeile>()
                .Filter("id", Operator.Equals, lauf.Id.ToString())
                .Filter("firma_id", Operator.Equals, firma)
                .Set(x => x.Status, b.Status)
                .Set(x => x.BeendetAmUtc, Utc(b.BeendetAmUtc))
                .Set(x => x.AussendungId, b.AussendungId)
                .Set(x => x.Produkte, b.Produkte)
                .Set(x => x.Empfaenger, b.Empfaenger)
                .Set(x => x.Gesendet, b.Gesendet)
                .Set(x => x.Fehler, b.Fehler)
                .Set(x => x.Dateien, b.Dateien)
                .Set(x => x.Meldung, b.Meldung)
                .Update(null, ct);
            // False when no run with this id exists in the firm.
            return (res?.Models?.Count ?? 0) > 0;
        }, ct);
    }

    // ------------------------------------------------------------
    // Gemeinsam
    // ------------------------------------------------------------

    private async Task<T> MitFirmaAsync<T>(Func<int, Task<T>> arbeit, CancellationToken ct)
    {
        try
        {
            // The firm id is read only after the session check; any exception that
            // IstMigrationFehlt does not accept propagates unchanged.
            await _db.EnsureSessionValidAsync(false, ct);
            var firma = _db.GetFirmaIdOrThrow();
            return await arbeit(firma);
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            // The original exception is passed on so its details stay available.
            throw new ProduktlistenNichtEingerichtetException(ex);
        }
    }

    private async Task<ProduktlisteZeile?> NachIdAsync(Guid id, int firma, CancellationToken ct)
    {
        // Because of the firm filter, a row belonging to another firm reads as missing, and null
        // is returned.
        var res = await _db.Client
            .From<ProduktlisteZeile>()
            .Filter("id", Operator.Equals, id.ToString())
            .Filter("firma_id", Operator.Equals, firma)
            .Limit(1)
            .Get(ct);
        return res.Models.Select(Normalisiere).FirstOrDefault();
    }

    /// <summary>
    /// Limits the text fields before writing: Dateien to 1000, Meldung to 2000 and Wer to 200.
    /// </summary>
    private static ProduktlisteLaufZeile Begrenzt(ProduktlisteLaufZeile l)
    {
        var k = l.Kopie();
        k.Dateien = ProduktlistenGrenzen.Kurz(l.Dateien, 1000);
        k.Meldung = ProduktlistenGrenzen.Kurz(l.Meldung, 2000);
        k.Wer = ProduktlistenGrenzen.Kurz(l.Wer, 200);
        return k;
    }

    /// <summary>
    /// Changes the given instance in place and returns it, so it can be used directly in Select.
    /// </summary>
    private static ProduktlisteZeile Normalisiere(ProduktlisteZeile z)
    {
        z.NaechsterLaufUtc = PostgrestZeit.AlsUtc(z.NaechsterLaufUtc);
        z.LaeuftSeitUtc = PostgrestZeit.AlsUtc(z.LaeuftSeitUtc);
        z.LetzterLaufUtc = PostgrestZeit.AlsUtc(z.LetzterLaufUtc);
        z.ErstelltAm = PostgrestZeit.AlsUtc(z.ErstelltAm);
        z.GeaendertAm = PostgrestZeit.AlsUtc(z.GeaendertAm);
        return z;
    }

    /// <summary>
    /// Run counterpart of the list version: the start and end times are normalised to UTC.
    /// </summary>
    private static ProduktlisteLaufZeile Normalisiere(ProduktlisteLaufZeile l)
    {
        l.GestartetAmUtc = PostgrestZeit.AlsUtc(l.GestartetAmUtc);
        l.BeendetAmUtc = PostgrestZeit.AlsUtc(l.BeendetAmUtc);
        return l;
    }

    /// <summary>UTC-Zeitstempel für das Schreiben.</summary>
    private static DateTime? Utc(DateTime? wert) => wert == null
        ? null : DateTime.SpecifyKind(wert.Value.Kind == DateTimeKind.Local ? wert.Value.ToUniversalTime() : wert.Value,
                                      DateTimeKind.Utc);
}
