/*
 * Reads and writes per-company layout settings for document forms, one row per area in the table
 * beleg_gestaltung, guarded by an integer version. Reading returns all rows of the current company
 * sorted by area. Writing inserts with version 1 when the expected version is 0. Otherwise it
 * updates only the row whose version still matches and raises that version by one. A write that
 * changes no row, from a lost insert race or a stale version, returns Konflikt together with the
 * row now on the server. Errors recognised as a missing database object become a NichtVerfuegbar
 * result instead of an exception.
 */
using Newtonsoft.Json;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Beleg;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Models;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Gestaltung der Belegvordrucke mit optimistischer Sperre über die Versionsnummer.
/// </summary>
public sealed class SupabaseBelegGestaltungRepository
  : IBelegGestaltungRepository
{
    /// <summary>
    /// Private Postgrest mapping of one table row; callers only ever see it converted by Lies.
    /// </summary>
    [Table("beleg_gestaltung")]
    private sealed class Zeile : BaseModel
    {
        /// <summary>
        /// The false flag keeps the id out of inserts, so the server assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public long Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("bereich")]
        public string Bereich { get; set; } = string.Empty;

        [Column("daten_json")]
        public string DatenJson { get; set; } = "{}";

        [Column("version")]
        public int Version { get; set; }

        /// <summary>
        /// The converter handles the timestamptz column as UTC when reading and writing.
        /// </summary>
        [Column("geaendert_am"), JsonConverter(typeof(UtcTimestamptzConverter))]
        public DateTime GeaendertAm { get; set; }

        [Column("geaendert_von")]
        public string? GeaendertVon { get; set; }

        [Column("user_id")]
        public Guid? UserId { get; set; }
    }

    private readonly DatabaseSupabase _db;

    public SupabaseBelegGestaltungRepository(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// The exception's error text is taken through Fehlertext and tested for a missing object; used
    /// as a filter, only that case is caught, and all other errors propagate.
    /// </summary>
    internal static bool IstMigrationFehlt(Exception ex)
    {
        return SupabaseLagerFotoRepository.IstFehlendesObjekt(
            BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagnenNichtVerfuegbarException
                .Fehlertext(ex));
    }

    public async Task<BelegGestaltungStand> LiesAlleAsync(
        CancellationToken ct = default)
    {
        try
        {
            // The session is validated before the company id is read, so the query runs under a
            // current login.
            await _db.EnsureSessionValidAsync(ct: ct);
            var firmaId = _db.GetFirmaIdOrThrow();
            var zeilen = await LiesAlleAsync(firmaId, ct);
            return new BelegGestaltungStand(true, zeilen);
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            return BelegGestaltungStand.NichtVerfuegbar;
        }
    }

    public async Task<BelegGestaltungSpeicherErgebnis> SchreibeAsync(
        string bereich, string datenJson, int erwarteteVersion,
        string wer, CancellationToken ct = default)
    {
        // Negative versions are a caller error; 0 is reserved for "not yet created".
        if (erwarteteVersion < 0)
            throw new ArgumentOutOfRangeException(nameof(erwarteteVersion));
        /// Ungültige Bereiche oder Daten gar nicht erst an den Server senden.
        if (!BelegGestaltungBereiche.IstGueltig(bereich, datenJson))
            return new BelegGestaltungSpeicherErgebnis(
                BelegGestaltungSpeicherArt.Ungueltig, null);
        try
        {
            await _db.EnsureSessionValidAsync(ct: ct);
            var firmaId = _db.GetFirmaIdOrThrow();
            var akteur = BelegGestaltungBereiche.Kurz(wer);
            var userId = _db.CurrentBenutzerFirma?.User_Id;
            Zeile? gespeichert;
            // Version 0 means insert; the new row starts at version 1.
            if (erwarteteVersion == 0)
                try
                {
                    var neu = new Zeile {
                        FirmaId = firmaId, Bereich = bereich, DatenJson = datenJson,
                        Version = 1, GeaendertAm = DateTime.UtcNow,
                        GeaendertVon = akteur, UserId = userId };
                    /// Die Antwortzeile ist maßgeblich; sie enthält auch den
                    /// vom Server erzeugten Schlüssel.
                    gespeichert = (await _db.Client.From<Zeile>()
                        .Insert(neu, cancellationToken: ct)).Models.FirstOrDefault()
                        ?? throw new InvalidOperationException(
                            "Die Beleg-Gestaltung wurde angelegt, aber die Antwort enthielt keine Zeile.");
                }
                catch (Exception ex) when (
                    DbUniqueViolation.IstPostgrest(
                        BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagnenNichtVerfuegbarException
                            .Fehlertext(ex)))
                {
                    gespeichert = null;  // bereich ist unique: ein anderer Anlageversuch hat gewonnen.
                }
            else
            {
                // Optimistic update example: expected 3 matches only a row still at version 3 and
                // sets it to 4; if another writer already stored 4, no row matches and gespeichert
                // is null.
                var version = erwarteteVersion;
                /// firma_id beim Aktualisieren nicht überschreiben; bereich ist natürlicher Key.
                gespeichert = (await _db.Client.From<Zeile>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.Bereich == bereich)
                    .Where(x => x.Version == version)
                    .Set(x => x.DatenJson, datenJson)
                    .Set(x => x.GeaendertVon, akteur)
                    .Set(x => x.UserId, userId)
                    .Set(x => x.GeaendertAm, DateTime.UtcNow)
                    .Set(x => x.Version, version + 1)
                    .Update(cancellationToken: ct)).Models.FirstOrDefault();
            }
            // A null gespeichert means either the unique-violation path on insert or an update
            // that matched zero rows.
            BelegGestaltungZeile? zeile = gespeichert != null ? Lies(gespeichert) : null;
            if (zeile != null)
                return new BelegGestaltungSpeicherErgebnis(
                    BelegGestaltungSpeicherArt.Erfolg, zeile);
            /// 0 Zeilen: ein anderer hat anlegend/ändernd gesiegt.
            zeile = await LiesEineAsync(firmaId, bereich, ct);
            // The returned row may be null, e.g. an update with version 2 for an area that was
            // never created finds no row to report.
            return new BelegGestaltungSpeicherErgebnis(
                BelegGestaltungSpeicherArt.Konflikt, zeile);
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            return new BelegGestaltungSpeicherErgebnis(
                BelegGestaltungSpeicherArt.NichtVerfuegbar, null);
        }
    }

    /// <summary>
    /// Ordering by area gives callers a stable sequence for the company's rows.
    /// </summary>
    private async Task<IReadOnlyList<BelegGestaltungZeile>> LiesAlleAsync(
        int firmaId, CancellationToken ct)
    {
        var liste = await _db.Client.From<Zeile>()
            .Where(x => x.FirmaId == firmaId)
            .Order(x => x.Bereich, Ordering.Ascending)
            .Get(ct);
        return liste.Models.Select(Lies).ToList();
    }

    /// <summary>
    /// Used only after a conflict, to report the current server state of one area.
    /// </summary>
    private async Task<BelegGestaltungZeile?> LiesEineAsync(
        int firmaId, string bereich, CancellationToken ct)
    {
        var liste = await _db.Client.From<Zeile>()
            .Where(x => x.FirmaId == firmaId)
            .Where(x => x.Bereich == bereich)
            .Limit(1)
            .Get(ct);
        var zeile = liste.Models.FirstOrDefault();
        return zeile != null ? Lies(zeile) : null;
    }

    /// <summary>
    /// The stored time is normalized to UTC by PostgrestZeit.AlsUtc and then converted to local
    /// time for the returned row.
    /// </summary>
    private static BelegGestaltungZeile Lies(Zeile z) => new(
        z.Bereich, z.DatenJson, z.Version,
        PostgrestZeit.AlsUtc(z.GeaendertAm).ToLocalTime(), z.GeaendertVon);
}
