/*
 * Stores the per-invoice, per-level reminder checkmarks and the firm's dunning rules in two
 * Supabase tables, and every query or update is filtered by the firm id of the current session.
 * Public methods check the session before they touch the database. Writes use an integer version
 * column as an optimistic lock: an update matches only the row whose version the caller last saw,
 * and it raises that version by one. Checkmark writes retry up to three times and read the row
 * again after losing an insert or update race. Most methods recognise a table or column that an
 * older database does not yet have by its error text, and they return an empty result, null or a
 * dedicated result kind.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using BribeRio.SharedModels.Mahnwesen;
using BribeRio.Database.SqlRepository;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Exceptions;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Vorbereitung (Häkchen) und Mahnregeln, Supabase. Gegenstück zur SQL-Fassung
/// <see cref="IMahnVorbereitungRepository"/>; gleiche Verträge, gleiche Fehler.
/// <para>Neue Zeile: Insert; scheitert er am eindeutigen Index, wird neu gelesen und
/// aktualisiert statt angelegt. Zeile da: der <c>Update</c> trägt
/// <c>Where(Version == erwartet)</c> – kommt keine Zeile zurück, hat eine zweite GUI
/// gewonnen.</para>
/// </summary>
public sealed class SupabaseMahnVorbereitungRepository : IMahnVorbereitungRepository
{
    /// <summary>
    /// Page size for GetAlleAsync. Range(0, 999) asks for at most 1000 rows per request.
    /// </summary>
    private const int Seite = 1000;

    /// <summary>
    /// Supplies the Postgrest client, the session check, the current firm id and the current user
    /// id that each write records.
    /// </summary>
    private readonly DatabaseSupabase _db;

    // 0 = noch nicht geprüft, 1 = Spalte „einmalig" vorhanden, -1 = fehlt.
    private int _einmaligStand;

    public SupabaseMahnVorbereitungRepository(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Extracts the error text and passes it to the shared missing-object check. Callers use this
    /// in exception filters, so every other failure still propagates.
    /// </summary>
    internal static bool IstMigrationFehlt(Exception ex) => SupabaseLagerFotoRepository.IstFehlendesObjekt(InventurKampagnenNichtVerfuegbarException.Fehlertext(ex));

    /// <summary>
    /// Eine Spalte, die ein neuerer Datenbankstand hinzugefügt hat, fehlt noch.
    /// </summary>
    internal static bool IstSpalteFehlt(Exception ex)
    {
        var fehlertext = InventurKampagnenNichtVerfuegbarException.Fehlertext(ex);
        // A missing column is recognised by either error code, compared exactly, or by a message
        // that contains both "column" and "does not exist" in any casing.
        return fehlertext.Contains("PGRST204", StringComparison.Ordinal)
               || fehlertext.Contains("42703", StringComparison.Ordinal)
               || (fehlertext.Contains("column", StringComparison.OrdinalIgnoreCase)
                   && fehlertext.Contains("does not exist", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gibt es die Spalte „einmalig"? Einmal gefragt, dann gemerkt.
    /// </summary>
    private async Task<bool> HatEinmaligAsync(int firmaId, CancellationToken ct)
    {
        // Pairs with the Volatile.Write below, so a state stored by another thread is seen here
        // and no further database round trip is needed.
        var stand = Volatile.Read(ref _einmaligStand);
        if (stand != 0)
        {
            return stand > 0;
        }

        bool vorhanden;
        // Two callers that both find state 0 will both probe and both store their result.
        try
        {
            // The probe names the column in the select list for at most one row of the firm. It
            // fails with a column error when the column is absent, even if the firm has no rows.
            await _db.Client.From<VorbereitungZeile>().Select("id,einmalig")
                .Where(x => x.FirmaId == firmaId).Limit(1).Get(ct);
            vorhanden = true;
        }
        catch (Exception ex) when (IstSpalteFehlt(ex))
        {
            vorhanden = false;
        }

        // The state is written only here and only as 1 or -1. After the first finished probe, the
        // answer stays fixed for this instance.
        Volatile.Write(ref _einmaligStand, vorhanden ? 1 : -1);
        return vorhanden;
    }

    public async Task<bool> IstBereitAsync(CancellationToken ct = default)
    {
        try
        {
            await _db.EnsureSessionValidAsync(cancellationToken: ct);
            var firmaId = _db.GetFirmaIdOrThrow();
            // A one-row query is enough. It succeeds even with zero rows, and it fails with a
            // missing-object error when the table does not exist yet. Other errors are not caught.
            await _db.Client.From<VorbereitungZeile>().Select("id").Where(x => x.FirmaId == firmaId).Limit(1).Get(ct);
            return true;
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            return false;
        }
    }

    public async Task<IReadOnlyList<MahnVorbereitung>> GetAlleAsync(CancellationToken ct = default)
    {
        try
        {
            await _db.EnsureSessionValidAsync(cancellationToken: ct);
            var firmaId = _db.GetFirmaIdOrThrow();

            // Keyset paging. The callback fetches up to Seite rows with ids above the given id, in
            // ascending id order. The selector z => z.Id gives the loader the key of each row to
            // continue from.
            var zeilen = await ExportSeitenLader.LadeAlleAsync<VorbereitungZeile>(async letzteId =>
            {
                var antwort = await _db.Client.From<VorbereitungZeile>()
                    .Where(x => x.FirmaId == firmaId).Where(x => x.Id > letzteId)
                    .Order(x => x.Id, Ordering.Ascending).Range(0, Seite - 1).Get(ct);
                return antwort.Models;
            }, z => z.Id);

            // Rows whose status text does not map to a defined status are dropped, so one bad row
            // does not fail the whole list.
            return zeilen.Select(Lies).Where(z => z != null).Select(z => z!).ToList();
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            // Wer die Migration nicht eingespielt hat, hat keine Vorbereitungen.
            return Array.Empty<MahnVorbereitung>();
        }
    }

    /// <summary>
    /// Returns null both when no row exists for this invoice and level and when the table is
    /// missing.
    /// </summary>
    public async Task<MahnVorbereitung?> GetAsync(int rechnungId, int stufe, CancellationToken ct = default)
    {
        try
        {
            await _db.EnsureSessionValidAsync(cancellationToken: ct);
            var firmaId = _db.GetFirmaIdOrThrow();
            return await LiesEineAsync(firmaId, rechnungId, stufe, ct);
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Sets the checkmark for one invoice and level, creates the row on first use, and returns the
    /// stored state. It throws after three lost races. A missing table is not caught here.
    /// </summary>
    public async Task<MahnVorbereitung> SetzeAktivAsync(int rechnungId, int stufe, bool aktiv, string? bearbeitetVon, CancellationToken ct = default)
    {
        // Invoice ids start at 1. Level 0 is allowed.
        if (rechnungId <= 0) throw new ArgumentOutOfRangeException(nameof(rechnungId));
        if (stufe < 0) throw new ArgumentOutOfRangeException(nameof(stufe));

        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        var firmaId = _db.GetFirmaIdOrThrow();
        var wer = Kurz(bearbeitetVon);
        // This is null when no firm membership is loaded, and the row then records no user.
        var user = _db.CurrentBenutzerFirma?.User_Id;

        const int maxVersuche = 3;
        // Each attempt reads the row again. Example: attempt 0 finds no row and its insert hits
        // the unique index; attempt 1 then reads version 1 and updates where version = 1, which
        // sets version 2.
        for (var versuch = 0; versuch < maxVersuche; versuch++)
        {
            var vorhanden = await LiesEineAsync(firmaId, rechnungId, stufe, ct);

            if (vorhanden == null)
            {
                try
                {
                    // Angelegt wird ohne die Spalte „einmalig", damit das Anlegen auch
                    // vor dem Stand gelingt, der sie einführt.
                    var anlegen = new NeueZeile
                    {
                        FirmaId = firmaId,
                        RechnungId = rechnungId,
                        Stufe = stufe,
                        Aktiv = aktiv,
                        Status = MahnVorbereitungStatus.Geplant.ToString(),
                        BearbeitetVon = wer,
                        UserId = user,
                        AngelegtAm = DateTime.UtcNow,
                        GeaendertAm = DateTime.UtcNow,
                        Version = 1
                    };

                    // NeueZeile maps the same table without the einmalig property, so this insert
                    // payload never names that column. The returned row is therefore read with
                    // Einmalig false.
                    var angelegt = (await _db.Client.From<NeueZeile>().Insert(anlegen, cancellationToken: ct)).Models.FirstOrDefault();
                    if (angelegt != null)
                    {
                        var anlegenLiesen = Lies(angelegt, false);
                        if (anlegenLiesen != null) return anlegenLiesen;
                    }
                }
                catch (PostgrestException ex) when (DbUniqueViolation.IstPostgrest(ex.Message))
                {
                    // Jemand anderes hat im selben Moment angelegt – nochmal lesen, dann
                    // die Update-Seite, mit der Version, die gerade gewonnen hat.
                    continue;
                }

                // An insert that returned no row, or a row with an unreadable status, also falls
                // through to a fresh read on the next attempt.
                continue;
            }

            // The version just read is the expected version for the guarded update. If another
            // writer changes the row in between, the update matches nothing.
            var id = vorhanden.Id;
            var version = vorhanden.Version;

            // Wer das Häkchen ausdrücklich setzt, nimmt die einmalige Vormerkung zurück.
            var aenderung = _db.Client.From<VorbereitungZeile>()
                .Where(x => x.Id == id).Where(x => x.FirmaId == firmaId).Where(x => x.Version == version)
                .Set(x => x.Aktiv, aktiv)
                .Set(x => x.BearbeitetVon, wer)
                .Set(x => x.UserId, user)
                .Set(x => x.GeaendertAm, DateTime.UtcNow)
                .Set(x => x.Version, version + 1);
            // The column probe guards this extra Set, so the update still works on a database
            // without the column. Switching the checkmark off leaves Einmalig as it was.
            if (aktiv && await HatEinmaligAsync(firmaId, ct))
            {
                aenderung = aenderung.Set(x => x.Einmalig, false);
            }
            // Postgrest returns the updated rows. An empty result means the version filter matched
            // nothing, and the loop retries with a fresh read.
            var geaendert = (await aenderung.Update(cancellationToken: ct)).Models.FirstOrDefault();

            if (geaendert != null)
            {
                var gespeichert = Lies(geaendert);
                if (gespeichert != null) return gespeichert;
            }
        }

        // Reached after three attempts that produced no stored, readable row.
        throw new InvalidOperationException(
            "Das Häkchen der Zahlungserinnerung ließ sich nicht speichern (gleichzeitige Änderung).");
    }

    /// <summary>
    /// Marks an invoice level for one-time preparation without switching its checkmark on, and
    /// creates the row if needed. Returns null when the einmalig column or the table is missing,
    /// and throws after three lost races.
    /// </summary>
    public async Task<MahnVorbereitung?> LegeEinmaligAnAsync(
        int rechnungId,
        int stufe,
        bool aktivFuerNeueZeile,
        string? bearbeitetVon,
        CancellationToken ct = default)
    {
        if (rechnungId <= 0) throw new ArgumentOutOfRangeException(nameof(rechnungId));
        if (stufe < 0) throw new ArgumentOutOfRangeException(nameof(stufe));

        try
        {
            await _db.EnsureSessionValidAsync(cancellationToken: ct);
            var firmaId = _db.GetFirmaIdOrThrow();

            // Ohne die Spalte „einmalig" ist die Migration noch nicht eingespielt –
            // dann wird nichts angelegt.
            if (!await HatEinmaligAsync(firmaId, ct)) return null;

            var wer = Kurz(bearbeitetVon);
            var user = _db.CurrentBenutzerFirma?.User_Id;

            const int maxVersuche = 3;
            for (var versuch = 0; versuch < maxVersuche; versuch++)
            {
                var vorhanden = await LiesEineAsync(firmaId, rechnungId, stufe, ct);

                if (vorhanden == null)
                {
                    try
                    {
                        // VorbereitungZeile is used here so that einmalig is sent; the probe above
                        // has confirmed the column exists. Aktiv and Einmalig are set as
                        // opposites: true makes the row active and not one-time, false makes it
                        // inactive and one-time.
                        var angelegt = (await _db.Client.From<VorbereitungZeile>().Insert(new VorbereitungZeile
                        {
                            FirmaId = firmaId,
                            RechnungId = rechnungId,
                            Stufe = stufe,
                            Aktiv = aktivFuerNeueZeile,
                            Einmalig = !aktivFuerNeueZeile,
                            Status = MahnVorbereitungStatus.Geplant.ToString(),
                            BearbeitetVon = wer,
                            UserId = user,
                            AngelegtAm = DateTime.UtcNow,
                            GeaendertAm = DateTime.UtcNow,
                            Version = 1
                        }, cancellationToken: ct)).Models.FirstOrDefault();

                        // Unlike the checkmark insert, this one takes Einmalig from the returned
                        // row.
                        var angelegtLiesen = angelegt == null ? null : Lies(angelegt);
                        if (angelegtLiesen != null) return angelegtLiesen;
                    }
                    catch (PostgrestException ex) when (DbUniqueViolation.IstPostgrest(ex.Message))
                    {
                        // A concurrent insert won. The next attempt reads that row and then either
                        // returns early or takes the update path.
                        continue;
                    }

                    continue;
                }

                // Aktiv oder schon einmal vorgemerkt: nichts mehr zu tun.
                if (vorhanden.Aktiv || vorhanden.Einmalig) return vorhanden;

                // The guarded update sets only Einmalig and the editor fields, so Aktiv stays
                // false.
                var id = vorhanden.Id;
                var version = vorhanden.Version;
                var geaendert = (await _db.Client.From<VorbereitungZeile>()
                    .Where(x => x.Id == id).Where(x => x.FirmaId == firmaId).Where(x => x.Version == version)
                    .Set(x => x.Einmalig, true)
                    .Set(x => x.BearbeitetVon, wer)
                    .Set(x => x.UserId, user)
                    .Set(x => x.GeaendertAm, DateTime.UtcNow)
                    .Set(x => x.Version, version + 1)
                    .Update(cancellationToken: ct)).Models.FirstOrDefault();

                if (geaendert != null)
                {
                    var gespeichert = Lies(geaendert);
                    if (gespeichert != null) return gespeichert;
                }
            }

            throw new InvalidOperationException(
                "Die einmalige Vorbereitung der Zahlungserinnerung ließ sich nicht speichern (gleichzeitige Änderung).");
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the workflow fields of an existing preparation under the caller's expected version
    /// and returns the stored state. Returns null when the id, the firm or the version does not
    /// match. Aktiv, Einmalig, invoice and level are not written, and a missing table is not
    /// caught.
    /// </summary>
    public async Task<MahnVorbereitung?> AendereAsync(MahnVorbereitung neu, int erwarteteVersion, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(neu);

        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        var firmaId = _db.GetFirmaIdOrThrow();
        var id = neu.Id;
        // The guard uses erwarteteVersion, not neu.Version, and the row then gets erwarteteVersion
        // + 1.
        var version = erwarteteVersion;

        var geaendert = (await _db.Client.From<VorbereitungZeile>()
            .Where(x => x.Id == id).Where(x => x.FirmaId == firmaId).Where(x => x.Version == version)
            .Set(x => x.Status, neu.Status.ToString())
            .Set(x => x.Grund, neu.Grund)
            .Set(x => x.VorbereitetAm, AlsUtc(neu.VorbereitetAm))
            .Set(x => x.SpaeterBis, PostgrestZeit.AlsDatum(neu.SpaeterBis))
            .Set(x => x.MahnungDokumentId, neu.MahnungDokumentId)
            .Set(x => x.VersendetAm, AlsUtc(neu.VersendetAm))
            .Set(x => x.AbgeschlossenAm, AlsUtc(neu.AbgeschlossenAm))
            .Set(x => x.BearbeitetVon, Kurz(neu.BearbeitetVon))
            .Set(x => x.UserId, _db.CurrentBenutzerFirma?.User_Id)
            .Set(x => x.GeaendertAm, DateTime.UtcNow)
            .Set(x => x.Version, version + 1)
            .Update(cancellationToken: ct)).Models.FirstOrDefault();

        // Null here signals a conflict. Lies also yields null for a row whose status text is
        // unknown.
        return geaendert != null ? Lies(geaendert) : null;
    }

    /// <summary>
    /// Returns null when the firm has no rules row yet or when the table is missing.
    /// </summary>
    public async Task<MahnEinstellungen?> LiesEinstellungenAsync(CancellationToken ct = default)
    {
        try
        {
            await _db.EnsureSessionValidAsync(cancellationToken: ct);
            var firmaId = _db.GetFirmaIdOrThrow();
            return await LiesEinstellungenAsync(firmaId, ct);
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Saves the dunning rules under optimistic locking, where erwarteteVersion 0 means a new row
    /// is to be created. The result kind reports one of: saved, invalid, conflict (with the current
    /// rules attached), fees unavailable, or table unavailable.
    /// </summary>
    public async Task<MahnEinstellungenSpeicherErgebnis> SpeichereEinstellungenAsync(
        MahnEinstellungen neu,
        int erwarteteVersion,
        string? wer,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(neu);
        if (erwarteteVersion < 0) throw new ArgumentOutOfRangeException(nameof(erwarteteVersion));

        // Validation runs before any session check or database access.
        if (!neu.IstGueltig())
        {
            return new MahnEinstellungenSpeicherErgebnis(MahnEinstellungenSpeicherArt.Ungueltig, null);
        }

        try
        {
            await _db.EnsureSessionValidAsync(cancellationToken: ct);
            var firmaId = _db.GetFirmaIdOrThrow();
            var von = Kurz(wer);
            var user = _db.CurrentBenutzerFirma?.User_Id;

            EinstellungenZeile? geschrieben;
            // The first try writes all columns. A missing-column error switches to the reduced
            // write below.
            try
            {
                geschrieben = await SchreibeEinstellungenAsync(neu, erwarteteVersion, firmaId, von, user,
                    mitGebuehren: true, ct);
            }
            catch (Exception ex) when (IstSpalteFehlt(ex))
            {
                // Die Spalten der Gebühren und der Fristen fehlen noch. Steht der
                // Standardsatz im Fenster, reicht das Speichern ohne sie; jede Abweichung
                // darf nicht leise verloren gehen, also wird dann nicht gespeichert.
                if (!neu.GebuehrenUndFristenSindStandard)
                {
                    return new MahnEinstellungenSpeicherErgebnis(
                        MahnEinstellungenSpeicherArt.GebuehrenNichtVerfuegbar, null);
                }

                // The reduced write leaves the fee and deadline columns out of both the insert and
                // the update.
                geschrieben = await SchreibeEinstellungenAsync(neu, erwarteteVersion, firmaId, von, user,
                    mitGebuehren: false, ct);
            }

            // A null from the write means the version guard or the unique index rejected it.
            if (geschrieben != null)
            {
                return new MahnEinstellungenSpeicherErgebnis(MahnEinstellungenSpeicherArt.Gespeichert,
                    LiesEinstellungen(geschrieben));
            }

            // The current rules are returned with the conflict. They are null when the firm has no
            // row, for example when erwarteteVersion is 3 but no row exists.
            var aktuell = await LiesEinstellungenAsync(firmaId, ct);
            return new MahnEinstellungenSpeicherErgebnis(MahnEinstellungenSpeicherArt.Konflikt, aktuell);
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            return new MahnEinstellungenSpeicherErgebnis(MahnEinstellungenSpeicherArt.NichtVerfuegbar, null);
        }
    }

    /// <summary>
    /// Creates the firm's rules row when erwarteteVersion is 0, and otherwise updates it under the
    /// version guard. Returns the written row, or null when another writer won. Missing-column
    /// errors are not caught here and reach the caller's fallback.
    /// </summary>
    private async Task<EinstellungenZeile?> SchreibeEinstellungenAsync(
        MahnEinstellungen neu, int erwarteteVersion, int firmaId, string? von, Guid? user, bool mitGebuehren, CancellationToken ct)
    {
        if (erwarteteVersion == 0)
        {
            // Anlegen nur mit Version 1 – ein zweites Anlegen scheitert über den
            // eindeutigen Index.
            try
            {
                // With mitGebuehren false, the nullable fee and deadline properties stay null.
                // Because their columns use NullValueHandling.Ignore, they are left out of the
                // insert payload.
                var zeile = new EinstellungenZeile
                {
                    FirmaId = firmaId,
                    TageBisErinnerung = neu.TageBisErinnerung,
                    AbstandMahnung2 = neu.AbstandMahnung2,
                    AbstandMahnung3 = neu.AbstandMahnung3,
                    Version = 1,
                    GeaendertAm = DateTime.UtcNow,
                    GeaendertVon = von,
                    UserId = user
                };

                // Ohne die Spalten der Gebühren und Fristen werden sie nicht mitgeschrieben.
                if (mitGebuehren)
                {
                    zeile.GebuehrErinnerung = neu.GebuehrErinnerung;
                    zeile.GebuehrMahnung2 = neu.GebuehrMahnung2;
                    zeile.GebuehrMahnung3 = neu.GebuehrMahnung3;
                    zeile.FristErinnerung = neu.FristErinnerung;
                    zeile.FristMahnung2 = neu.FristMahnung2;
                    zeile.FristMahnung3 = neu.FristMahnung3;
                }

                var angelegt = (await _db.Client.From<EinstellungenZeile>().Insert(zeile, cancellationToken: ct)).Models.FirstOrDefault();
                // An empty insert response is treated as an error, not a conflict, because no
                // unique violation occurred.
                return angelegt ?? throw new InvalidOperationException("Die Mahnregeln wurden angelegt, aber die Antwort enthielt keine Zeile.");
            }
            catch (Exception ex) when (DbUniqueViolation.IstPostgrest(InventurKampagnenNichtVerfuegbarException.Fehlertext(ex)))
            {
                // A second creator hit the unique index. Returning null lets the caller report a
                // conflict together with the winner's row.
                return null;
            }
        }

        var version = erwarteteVersion;
        // The filter names no row id, only firm and version. Example: an expected version of 2
        // matches only while the row still holds 2, and the update then sets it to 3.
        var aenderung = _db.Client.From<EinstellungenZeile>()
            .Where(x => x.FirmaId == firmaId).Where(x => x.Version == version)
            .Set(x => x.TageBisErinnerung, neu.TageBisErinnerung)
            .Set(x => x.AbstandMahnung2, neu.AbstandMahnung2)
            .Set(x => x.AbstandMahnung3, neu.AbstandMahnung3);
        if (mitGebuehren)
        {
            aenderung = aenderung
                .Set(x => x.GebuehrErinnerung, neu.GebuehrErinnerung)
                .Set(x => x.GebuehrMahnung2, neu.GebuehrMahnung2)
                .Set(x => x.GebuehrMahnung3, neu.GebuehrMahnung3)
                .Set(x => x.FristErinnerung, neu.FristErinnerung)
                .Set(x => x.FristMahnung2, neu.FristMahnung2)
                .Set(x => x.FristMahnung3, neu.FristMahnung3);
        }
        return (await aenderung
            .Set(x => x.GeaendertVon, von)
            .Set(x => x.UserId, user)
            .Set(x => x.GeaendertAm, DateTime.UtcNow)
            .Set(x => x.Version, version + 1)
            .Update(cancellationToken: ct)).Models.FirstOrDefault();
    }

    private async Task<MahnEinstellungen?> LiesEinstellungenAsync(int firmaId, CancellationToken ct)
    {
        // Takes the first row of the firm, without any ordering.
        var zeile = (await _db.Client.From<EinstellungenZeile>()
            .Where(x => x.FirmaId == firmaId).Limit(1).Get(ct)).Models.FirstOrDefault();

        return zeile == null ? null : LiesEinstellungen(zeile);
    }

    private async Task<MahnVorbereitung?> LiesEineAsync(int firmaId, int rechnungId, int stufe, CancellationToken ct)
    {
        // Firm, invoice and level identify the row. Limit(1) returns at most one row even if more
        // match.
        var z = (await _db.Client.From<VorbereitungZeile>()
            .Where(x => x.FirmaId == firmaId).Where(x => x.RechnungId == rechnungId)
            .Where(x => x.Stufe == stufe).Limit(1).Get(ct)).Models.FirstOrDefault();

        return z == null ? null : Lies(z);
    }

    /// <summary>
    /// The full row type carries Einmalig. Rows of type NeueZeile go through the other overload
    /// with an explicit value instead.
    /// </summary>
    private static MahnVorbereitung? Lies(VorbereitungZeile z) => Lies(z, z.Einmalig);

    private static MahnVorbereitung? Lies(ZeileBasis z, bool einmalig)
    {
        // Enum.TryParse also accepts numeric text, so "99" would parse to an undefined value.
        // IsDefined rejects that value, and the row reads as null.
        if (!Enum.TryParse<MahnVorbereitungStatus>(z.Status, out var status) || !Enum.IsDefined(status))
        {
            return null;
        }

        // Stored timestamps are turned into local time. A missing creation time becomes
        // DateTime.MinValue, and SpaeterBis keeps only its date part.
        return new MahnVorbereitung
        {
            Id = z.Id,
            FirmaId = z.FirmaId,
            RechnungId = z.RechnungId,
            Stufe = z.Stufe,
            Aktiv = z.Aktiv,
            Einmalig = einmalig,
            Status = status,
            Grund = z.Grund,
            VorbereitetAm = Lokal(z.VorbereitetAm),
            SpaeterBis = z.SpaeterBis?.Date,
            MahnungDokumentId = z.MahnungDokumentId,
            VersendetAm = Lokal(z.VersendetAm),
            AbgeschlossenAm = Lokal(z.AbgeschlossenAm),
            BearbeitetVon = z.BearbeitetVon,
            UserId = z.UserId,
            AngelegtAm = Lokal(z.AngelegtAm) ?? default,
            GeaendertAm = Lokal(z.GeaendertAm) ?? default,
            Version = z.Version
        };
    }

    /// <summary>
    /// Nullable fee and deadline columns fall back to fixed values. For example, gebuehr_mahnung_2
    /// null reads as 5 and frist_mahnung_3 null reads as 7. The three day-count columns are taken
    /// as stored.
    /// </summary>
    private static MahnEinstellungen LiesEinstellungen(EinstellungenZeile z) => new()
    {
        FirmaId = z.FirmaId,
        TageBisErinnerung = z.TageBisErinnerung,
        AbstandMahnung2 = z.AbstandMahnung2,
        AbstandMahnung3 = z.AbstandMahnung3,
        // Spalte null (vor dem Stand mit Gebühren und Fristen) = Standardsatz.
        GebuehrErinnerung = z.GebuehrErinnerung ?? 0m,
        GebuehrMahnung2 = z.GebuehrMahnung2 ?? 5m,
        GebuehrMahnung3 = z.GebuehrMahnung3 ?? 10m,
        FristErinnerung = z.FristErinnerung ?? 14,
        FristMahnung2 = z.FristMahnung2 ?? 10,
        FristMahnung3 = z.FristMahnung3 ?? 7,
        Version = z.Version,
        GeaendertAm = Lokal(z.GeaendertAm),
        GeaendertVon = z.GeaendertVon
    };

    /// <summary>
    /// Passes the value through PostgrestZeit.AlsUtc, then ToLocalTime converts it to the machine's
    /// local time.
    /// </summary>
    private static DateTime? Lokal(DateTime? utc) => utc is null
        ? null
        : PostgrestZeit.AlsUtc(utc.Value).ToLocalTime();

    /// <summary>
    /// A UTC value passes unchanged, and any other Kind, including Unspecified, is read as local
    /// time. Example: 10:00 Unspecified on a machine at UTC+2 becomes 08:00 UTC.
    /// </summary>
    private static DateTime? AlsUtc(DateTime? lokal) => lokal is null
        ? null
        : (lokal.Value.Kind == DateTimeKind.Utc ? lokal.Value : DateTime.SpecifyKind(lokal.Value, DateTimeKind.Local).ToUniversalTime());

    /// <summary>
    /// Blank or whitespace-only names become null. Longer names are cut to their first 120
    /// characters, so a 150-character name keeps 120.
    /// </summary>
    private static string? Kurz(string? wer) =>
        string.IsNullOrWhiteSpace(wer) ? null : wer.Length <= 120 ? wer : wer[..120];

    /// <summary>
    /// Full row type, including einmalig. It is used for reads and updates, and for inserts only
    /// after the column probe has confirmed the column exists.
    /// </summary>
    [Table("mahn_vorbereitungen")]
    private sealed class VorbereitungZeile : ZeileBasis
    {
        [Column("einmalig")]
        public bool Einmalig { get; set; }
    }

    /// <summary>
    /// Maps the same table without the einmalig property, so inserts through this type never name
    /// that column.
    /// </summary>
    [Table("mahn_vorbereitungen")]
    private sealed class NeueZeile : ZeileBasis;

    /// <summary>
    /// Column mapping shared by both row types. BaseModel lets Postgrest map them to and from JSON.
    /// </summary>
    private abstract class ZeileBasis : BaseModel
    {
        /// <summary>
        /// With the second argument false, the id is not sent on insert and is left to the
        /// database.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("rechnung_id")]
        public int RechnungId { get; set; }

        [Column("stufe")]
        public int Stufe { get; set; }

        [Column("aktiv")]
        public bool Aktiv { get; set; }

        [Column("status")]
        public string? Status { get; set; }

        [Column("grund")]
        public string? Grund { get; set; }

        /// <summary>
        /// UtcTimestamptzConverter applies to each timestamp column here. Lokal turns the values
        /// into local time when they are read.
        /// </summary>
        [Column("vorbereitet_am"), Newtonsoft.Json.JsonConverter(typeof(BribeRio.SharedModels.UtcTimestamptzConverter))]
        public DateTime? VorbereitetAm { get; set; }

        /// <summary>
        /// This column has no converter. It is written through PostgrestZeit.AlsDatum and read back
        /// as its date part.
        /// </summary>
        [Column("spaeter_bis")]
        public DateTime? SpaeterBis { get; set; }

        [Column("mahnung_dokument_id")]
        public int? MahnungDokumentId { get; set; }

        [Column("versendet_am"), Newtonsoft.Json.JsonConverter(typeof(BribeRio.SharedModels.UtcTimestamptzConverter))]
        public DateTime? VersendetAm { get; set; }

        [Column("abgeschlossen_am"), Newtonsoft.Json.JsonConverter(typeof(BribeRio.SharedModels.UtcTimestamptzConverter))]
        public DateTime? AbgeschlossenAm { get; set; }

        [Column("bearbeitet_von")]
        public string? BearbeitetVon { get; set; }

        [Column("user_id")]
        public Guid? UserId { get; set; }

        [Column("angelegt_am"), Newtonsoft.Json.JsonConverter(typeof(BribeRio.SharedModels.UtcTimestamptzConverter))]
        public DateTime? AngelegtAm { get; set; }

        [Column("geaendert_am"), Newtonsoft.Json.JsonConverter(typeof(BribeRio.SharedModels.UtcTimestamptzConverter))]
        public DateTime GeaendertAm { get; set; }

        /// <summary>
        /// Optimistic-lock counter: it starts at 1 on insert and rises by 1 with each guarded
        /// update.
        /// </summary>
        [Column("version")]
        public int Version { get; set; }
    }

    /// <summary>
    /// Holds the firm's rules, with one row per firm enforced by a unique index and protected by
    /// the same kind of version counter.
    /// </summary>
    [Table("mahn_einstellungen")]
    private sealed class EinstellungenZeile : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("tage_bis_erinnerung")]
        public int TageBisErinnerung { get; set; }

        [Column("abstand_mahnung_2")]
        public int AbstandMahnung2 { get; set; }

        [Column("abstand_mahnung_3")]
        public int AbstandMahnung3 { get; set; }

        /// <summary>
        /// NullValueHandling.Ignore leaves these columns out of the payload when they are null.
        /// This is how inserts without fees avoid naming columns that may not exist.
        /// </summary>
        [Column("gebuehr_erinnerung", NullValueHandling.Ignore)]
        public decimal? GebuehrErinnerung { get; set; }

        [Column("gebuehr_mahnung_2", NullValueHandling.Ignore)]
        public decimal? GebuehrMahnung2 { get; set; }

        [Column("gebuehr_mahnung_3", NullValueHandling.Ignore)]
        public decimal? GebuehrMahnung3 { get; set; }

        [Column("frist_erinnerung", NullValueHandling.Ignore)]
        public int? FristErinnerung { get; set; }

        [Column("frist_mahnung_2", NullValueHandling.Ignore)]
        public int? FristMahnung2 { get; set; }

        [Column("frist_mahnung_3", NullValueHandling.Ignore)]
        public int? FristMahnung3 { get; set; }

        [Column("version")]
        public int Version { get; set; }

        [Column("geaendert_am"), Newtonsoft.Json.JsonConverter(typeof(BribeRio.SharedModels.UtcTimestamptzConverter))]
        public DateTime GeaendertAm { get; set; }

        [Column("geaendert_von")]
        public string? GeaendertVon { get; set; }

        [Column("user_id")]
        public Guid? UserId { get; set; }
    }
}
