/*
 * Reads and writes eBay data records, fetch states and actions in three Supabase tables through
 * Postgrest, and each request is scoped to the company id taken from the current login. Public
 * methods get that company id from `_db` and a client from ClientAsync. Writes convert the
 * prepared models into private write-row classes and upsert them with fixed conflict columns.
 * Reads fetch ordered ranges page by page and convert the returned timestamps to UTC. If an
 * exception shows the tables are missing, reads return empty, null or false and writes throw
 * InvalidOperationException, while bulk deletions and cleanups run as database RPC functions.
 */
using System.Linq.Expressions;
using Newtonsoft.Json;
using BribeRio.SharedModels.Ebay;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// eBay-Zentrale über Supabase (Postgrest).
///
/// Der Mandant fließt **nicht** als Parameter ein, sondern aus der Anmeldung
/// (<see cref="DatabaseSupabase.GetFirmaIdOrThrow"/>).
///
/// Ein Bereich ist eine Tabelle von Schlüssel/Status/Datum/Betrag, der vollständige Gegenstand
/// steht als JSON daneben.
/// </summary>
public sealed class SupabaseEbayZentraleRepository : IEbayZentraleRepository
{
    /// <summary>Mandant aus der Anmeldung.</summary>
    public int? AngemeldeteFirmaId => _db.FirmenModel?.Id is var f and > 0 ? f.Value : null;

    /// <summary>
    /// Page size for the paging loops in AbrufstaendeAsync and AktionenAsync; a page shorter than
    /// this ends the loop.
    /// </summary>
    private const int Seite = 1000;
    /// <summary>
    /// Rows per upsert request in DatensaetzeSchreibenAsync, so 250 rows are sent as blocks of 100,
    /// 100 and 50.
    /// </summary>
    private const int ZeilenJeUpsert = 100;
    private readonly DatabaseSupabase _db;

    public SupabaseEbayZentraleRepository(DatabaseSupabase db)
    {
        // A null database object fails here, so every later use of `_db` can assume an instance.
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>Erkennt, ob die Migration 315 (noch) nicht eingespielt ist.</summary>
    internal static bool IstMigrationFehlt(Exception ex)
        => SupabaseLagerFotoRepository.IstFehlendesObjekt(BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagnenNichtVerfuegbarException.Fehlertext(ex));

    /// <summary>
    /// Validates the session before every request so the returned client belongs to a live login;
    /// if no client exists afterwards, the caller gets SitzungAbgelaufenException instead of a null
    /// reference.
    /// </summary>
    private async Task<BribeRioSupabaseClient> ClientAsync(CancellationToken ct)
    {
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        return _db.Client ?? throw new SitzungAbgelaufenException("Keine gültige Cloud-Anmeldung. Bitte neu anmelden.");
    }

    /// <summary>
    /// Probes each of the three tables with a one-row id query filtered by company; true only if
    /// all three probes succeed.
    /// </summary>
    public async Task<bool> IstBereitAsync(CancellationToken ct = default)
    {
        try
        {
            var c = await ClientAsync(ct);
            var firma = _db.GetFirmaIdOrThrow();
            await c.From<EbayDatensatzModel>().Select("id").Where(x => x.FirmaId == firma).Limit(1).Get(ct);
            await c.From<EbayAbrufstandModel>().Select("id").Where(x => x.FirmaId == firma).Limit(1).Get(ct);
            await c.From<EbayAktionModel>().Select("id").Where(x => x.FirmaId == firma).Limit(1).Get(ct);
            return true;
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            // Only a missing-table error becomes false; every other exception, including network
            // or session errors, propagates to the caller.
            return false;
        }
    }

    /// <summary>
    /// Rows are first normalized and stamped with the login's company by ZeilenVorbereiten; an
    /// empty result returns before any client or session check.
    /// </summary>
    public async Task DatensaetzeSchreibenAsync(IReadOnlyList<EbayDatensatzModel> zeilen, CancellationToken ct = default)
    {
        var firma = _db.GetFirmaIdOrThrow();
        var vorbereitet = EbayZentraleRegeln.ZeilenVorbereiten(zeilen, firma);
        if (vorbereitet.Count == 0)
            return;

        try
        {
            // Each block is a separate request, so an exception in a later block leaves the
            // earlier blocks already written.
            var c = await ClientAsync(ct);
            // In Blöcken: eine einzige Anfrage mit tausend Zeilen sprengt die Grenze der Plattform.
            for (var start = 0; start < vorbereitet.Count; start += ZeilenJeUpsert)
            {
                // The write row has no id column, so existing rows are matched only through the
                // conflict key firma_id, bereich and schluessel, and are updated rather than
                // duplicated.
                var block = vorbereitet.Skip(start).Take(ZeilenJeUpsert).Select(DatensatzSchreibzeile.Aus).ToList();
                await c.From<DatensatzSchreibzeile>().Upsert(block, UpsertDatensaetze, ct);
            }
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            // Callers of write methods get a clear error instead of the raw Postgrest failure; the
            // original exception stays attached as inner exception.
            throw new InvalidOperationException(
                "Die Ablage der eBay-Zentrale (Migration 315) ist in dieser Datenbank nicht eingespielt.", ex);
        }
    }

    /// <summary>
    /// Area and keep list are validated before the company id is read, so invalid arguments fail
    /// without touching the session.
    /// </summary>
    public async Task DatensaetzeAusduennenAsync(string bereich, IReadOnlyCollection<string> behalten,
        CancellationToken ct = default)
    {
        EbayZentraleRegeln.DatensatzBereichPruefen(bereich, nameof(bereich));
        var liste = EbayZentraleRegeln.BehaltenPruefen(behalten, nameof(behalten));
        var firma = _db.GetFirmaIdOrThrow();
        try
        {
            // The deletion itself runs inside the database function, which receives company, area
            // and the keys to keep as an array.
            await (await ClientAsync(ct)).Rpc("ebay_datensaetze_ausduennen",
                new Dictionary<string, object>
                {
                    ["p_firma_id"] = firma,
                    ["p_bereich"] = bereich,
                    ["p_behalten"] = liste.ToArray()
                });
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            throw new InvalidOperationException(
                "Die Ablage der eBay-Zentrale (Migration 315) ist in dieser Datenbank nicht eingespielt.", ex);
        }
    }

    /// <summary>
    /// Returns the number reported by the database function; the cutoff time is sent as invariant
    /// UTC text via UtcText.
    /// </summary>
    public async Task<int> DatensaetzeAufraeumenAsync(string bereich, DateTime aelterAlsUtc, CancellationToken ct = default)
    {
        EbayZentraleRegeln.FilterBereichPruefen(bereich, nameof(bereich));
        var firma = _db.GetFirmaIdOrThrow();
        try
        {
            var antwort = await (await ClientAsync(ct)).Rpc("ebay_datensaetze_aufraeumen",
                new Dictionary<string, object>
                {
                    ["p_firma_id"] = firma,
                    ["p_bereich"] = bereich,
                    ["p_aelter_als"] = UtcText(aelterAlsUtc)
                });
            // The reply body is trimmed and parsed as an invariant integer, so " 12\n" yields 12,
            // while an empty, null or non-numeric body yields 0 instead of an exception.
            return int.TryParse(antwort?.Content?.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            throw new InvalidOperationException(
                "Die Ablage der eBay-Zentrale (Migration 315) ist in dieser Datenbank nicht eingespielt.", ex);
        }
    }

    /// <summary>
    /// Returns whether the database function reported at least one removed row.
    /// </summary>
    public async Task<bool> DatensatzEntfernenAsync(string bereich, string schluessel, CancellationToken ct = default)
    {
        EbayZentraleRegeln.DatensatzBereichPruefen(bereich, nameof(bereich));
        EbayZentraleRegeln.SchluesselPruefen(schluessel, nameof(schluessel));
        var firma = _db.GetFirmaIdOrThrow();
        try
        {
            var antwort = await (await ClientAsync(ct)).Rpc("ebay_datensaetze_entfernen",
                new Dictionary<string, object>
                {
                    ["p_firma_id"] = firma,
                    ["p_bereich"] = bereich,
                    ["p_schluessel"] = schluessel
                });
            // A reply of "0", a negative number or unparseable text all give false.
            return int.TryParse(antwort?.Content?.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0;
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            throw new InvalidOperationException(
                "Die Ablage der eBay-Zentrale (Migration 315) ist in dieser Datenbank nicht eingespielt.", ex);
        }
    }

    /// <summary>
    /// Returns one page of matching records plus the total hit count for the same filter.
    /// </summary>
    public async Task<(IReadOnlyList<EbayDatensatzModel> Zeilen, int Gesamt)> DatensaetzeLesenAsync(
        EbayDatensatzFilter filter, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        EbayZentraleRegeln.FilterBereichPruefen(filter.Bereich, nameof(filter));
        var firma = _db.GetFirmaIdOrThrow();
        // Offset and page size come from the filter; Range is inclusive on both ends, so offset 50
        // and size 25 request rows 50 to 74.
        var (versatz, groesse) = EbayZentraleRegeln.Seite(filter);

        try
        {
            var c = await ClientAsync(ct);
            // Rows without a date sort last, and fetch time, key and id break ties, so pages stay
            // stable across requests.
            var antwort = await Filtern(c.From<EbayDatensatzModel>(), filter, firma)
                .Order("datum_utc", Constants.Ordering.Descending, nullPosition: Constants.NullPosition.Last)
                .Order("abgerufen_utc", Constants.Ordering.Descending, nullPosition: Constants.NullPosition.Last)
                .Order("schluessel", Constants.Ordering.Ascending, nullPosition: Constants.NullPosition.Last)
                .Order("id", Constants.Ordering.Ascending, nullPosition: Constants.NullPosition.Last)
                .Range(versatz, versatz + groesse - 1)
                .Get(ct);

            // Timestamps are converted in place on the returned models.
            var zeilen = antwort.Models.Select(Utc).ToList();

            // Eine unvollständig gefüllte erste Seite ist die ganze Liste: ihre Länge ist die
            // Trefferzahl. Sonst wird die Trefferzahl eigens gezählt.
            var ergebnisse = versatz == 0 && zeilen.Count < groesse
                ? zeilen.Count
                : await Filtern(c.From<EbayDatensatzModel>().Select("id"), filter, firma).Count(Constants.CountType.Exact, ct);

            return (zeilen, ergebnisse);
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            // Missing tables read as an empty list with total 0.
            return (Array.Empty<EbayDatensatzModel>(), 0);
        }
    }

    /// <summary>Mandant und Bereich immer, die übrigen Filter nur, wenn der Aufrufer sie vorgibt.</summary>
    private static IPostgrestTable<EbayDatensatzModel> Filtern(
        IPostgrestTable<EbayDatensatzModel> abfrage, EbayDatensatzFilter f, int firma)
    {
        // The company filter is applied first and unconditionally, so no filter combination can
        // read another company's rows.
        abfrage = abfrage.Where(x => x.FirmaId == firma);

        // For a prefix area the text is escaped before the wildcard is appended, so "ab_c" becomes
        // "ab\_c*" and the underscore matches only itself.
        if (EbayZentraleRegeln.IstPraefix(f.Bereich))
            // Präfix: im Postgrest-Muster steht das Sternzeichen für beliebig viele Zeichen.
            abfrage = abfrage.Filter("bereich", Constants.Operator.Like, LikeMaskieren(f.Bereich) + "*");
        else
        {
            var bereich = f.Bereich;
            // A plain area is compared for exact equality.
            abfrage = abfrage.Where(x => x.Bereich == bereich);
        }

        // Both date bounds are inclusive and are sent as UTC text.
        if (f.VonUtc is { } von)
            abfrage = abfrage.Filter("datum_utc", Constants.Operator.GreaterThanOrEqual, UtcText(von));
        if (f.BisUtc is { } bis)
            abfrage = abfrage.Filter("datum_utc", Constants.Operator.LessThanOrEqual, UtcText(bis));
        // Status and reference get no added wildcards, so they match the whole column
        // case-insensitively; only a "*" in the caller's text, turned into a single-character
        // placeholder by LikeMaskieren, loosens the match.
        if (!string.IsNullOrWhiteSpace(f.Status))
            abfrage = abfrage.Filter("status", Constants.Operator.ILike, LikeMaskieren(f.Status));
        if (!string.IsNullOrWhiteSpace(f.Bezug))
            abfrage = abfrage.Filter("bezug", Constants.Operator.ILike, LikeMaskieren(f.Bezug));
        if (!string.IsNullOrWhiteSpace(f.Text))
        {
            // Freitext: Teilstring in Titel, Schlüssel, Bezug oder Kunde. Das Muster steht in
            // Anführungszeichen, damit Trennzeichen im Text die Oder-Liste nicht aufbrechen.
            var muster = FreitextMuster(f.Text.Trim());
            // The four conditions are joined with OR, and the combined group is still ANDed with
            // the company and area filters above.
            abfrage = abfrage.Or(new List<IPostgrestQueryFilter>
            {
                new QueryFilter("titel", Constants.Operator.ILike, muster),
                new QueryFilter("schluessel", Constants.Operator.ILike, muster),
                new QueryFilter("bezug", Constants.Operator.ILike, muster),
                new QueryFilter("kunde", Constants.Operator.ILike, muster)
            });
        }
        // The builder is returned unordered and unpaged so callers can reuse it both for the data
        // query and for the count query.
        return abfrage;
    }

    /// <summary>
    /// Maskiert Rückstrich sowie die LIKE-Platzhalter <c>%</c> und <c>_</c>; ein Sternzeichen im Text
    /// wird zum Einzelzeichen-Platzhalter, damit es das Muster nicht beliebig erweitert.
    /// </summary>
    internal static string LikeMaskieren(string text)
        => text.Replace("\\", "\\\\", StringComparison.Ordinal)
               .Replace("%", "\\%", StringComparison.Ordinal)
               .Replace("_", "\\_", StringComparison.Ordinal)
               .Replace("*", "_", StringComparison.Ordinal);

    /// <summary>
    /// Stellt einen Freitext als Teilstring-Muster dar, in Anführungszeichen und mit maskiertem
    /// Rückstrich und Anführungszeichen.
    /// </summary>
    internal static string FreitextMuster(string text)
    {
        // Example: "50%" becomes "50\%" for LIKE, then "*50\%*" as substring pattern, and finally
        // "\"*50\\\\%*\"" once the backslash is doubled again for the quoted value.
        var teil = LikeMaskieren(text);
        var muster = "*" + teil + "*";
        // Escaping the quote keeps a quote in the search text from ending the quoted value early
        // inside the OR list.
        return "\"" + muster
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Looks up a single record by company, area and key.
    /// </summary>
    public async Task<EbayDatensatzModel?> DatensatzAsync(string bereich, string schluessel, CancellationToken ct = default)
    {
        // Blank area or key returns null without a request and without reading the company id.
        if (string.IsNullOrWhiteSpace(bereich) || string.IsNullOrWhiteSpace(schluessel))
            return null;

        var firma = _db.GetFirmaIdOrThrow();
        try
        {
            var c = await ClientAsync(ct);
            var antwort = await c.From<EbayDatensatzModel>()
                .Where(x => x.FirmaId == firma)
                .Where(x => x.Bereich == bereich)
                .Where(x => x.Schluessel == schluessel)
                .Limit(1)
                .Get(ct);

            // Only the first match is used; its timestamps are converted to UTC before returning.
            return antwort.Models.FirstOrDefault() is { } z ? Utc(z) : null;
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Loads all fetch states of the company, ordered by area and id.
    /// </summary>
    public async Task<IReadOnlyList<EbayAbrufstandModel>> AbrufstaendeAsync(CancellationToken ct = default)
    {
        var firma = _db.GetFirmaIdOrThrow();
        try
        {
            var c = await ClientAsync(ct);
            var alle = new List<EbayAbrufstandModel>();
            // Example: 2500 rows are fetched as 1000, 1000 and 500; with exactly 1000 rows a
            // second request returns none and then ends the loop.
            for (var start = 0;; start += Seite)
            {
                var antwort = await c.From<EbayAbrufstandModel>()
                    .Where(x => x.FirmaId == firma)
                    .Order("bereich", Constants.Ordering.Ascending, nullPosition: Constants.NullPosition.Last)
                    .Order("id", Constants.Ordering.Ascending, nullPosition: Constants.NullPosition.Last)
                    .Range(start, start + Seite - 1)
                    .Get(ct);
                foreach (var z in antwort.Models)
                {
                    // All three timestamps of each state are converted to UTC before the state is
                    // collected.
                    z.BeginnUtc = PostgrestZeit.AlsUtc(z.BeginnUtc);
                    z.EndeUtc = PostgrestZeit.AlsUtc(z.EndeUtc);
                    z.GeaendertUtc = PostgrestZeit.AlsUtc(z.GeaendertUtc);
                    alle.Add(z);
                }
                if (antwort.Models.Count < Seite)
                    break;
            }
            return alle;
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            return Array.Empty<EbayAbrufstandModel>();
        }
    }

    /// <summary>
    /// The state is prepared with the login's company and upserted on firma_id and bereich, so each
    /// area keeps one row that is replaced on every call.
    /// </summary>
    public async Task AbrufstandSetzenAsync(EbayAbrufstandModel stand, CancellationToken ct = default)
    {
        var firma = _db.GetFirmaIdOrThrow();
        var zeile = EbayZentraleRegeln.AbrufstandVorbereiten(stand, firma);
        try
        {
            var c = await ClientAsync(ct);
            await c.From<AbrufstandSchreibzeile>().Upsert(AbrufstandSchreibzeile.Aus(zeile), UpsertAbrufstand, ct);
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            throw new InvalidOperationException(
                "Die Ablage der eBay-Zentrale (Migration 315) ist in dieser Datenbank nicht eingespielt.", ex);
        }
    }

    /// <summary>
    /// Inserts one action and writes the database-assigned id back into the caller's object.
    /// </summary>
    public async Task AktionSchreibenAsync(EbayAktionModel aktion, CancellationToken ct = default)
    {
        var firma = _db.GetFirmaIdOrThrow();
        // Benutzer aus der Anmeldung.
        var zeile = EbayZentraleRegeln.AktionVorbereiten(aktion, firma, _db.CurrentBenutzerFirma?.User_Id);
        try
        {
            var c = await ClientAsync(ct);
            // MitAntwort requests the stored row back; if the reply holds no row, `aktion.Id`
            // keeps its previous value.
            var antwort = await c.From<EbayAktionModel>().Insert(zeile, MitAntwort, ct);
            if (antwort.Models.FirstOrDefault() is { } layer)
                aktion.Id = layer.Id; // die Laufnummer kommt von der Datenbank
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            throw new InvalidOperationException(
                "Die Ablage der eBay-Zentrale (Migration 315) ist in dieser Datenbank nicht eingespielt.", ex);
        }
    }

    /// <summary>
    /// Returns at most `hoechstens` actions, newest first, optionally limited to one area; a null
    /// area means all areas.
    /// </summary>
    public async Task<IReadOnlyList<EbayAktionModel>> AktionenAsync(string? bereich, int hoechstens,
        CancellationToken ct = default)
    {
        // A limit of zero or less returns an empty list without contacting the server.
        if (hoechstens <= 0)
            return Array.Empty<EbayAktionModel>();

        var firma = _db.GetFirmaIdOrThrow();
        try
        {
            var c = await ClientAsync(ct);
            var alle = new List<EbayAktionModel>();
            while (alle.Count < hoechstens)
            {
                // Each round asks only for what is still missing, so a limit of 2500 requests rows
                // 0 to 999, 1000 to 1999 and 2000 to 2499.
                var anzahl = Math.Min(Seite, hoechstens - alle.Count);
                // The query is rebuilt each round with the same company and area filters and only
                // the range changes.
                IPostgrestTable<EbayAktionModel> abfrage = c.From<EbayAktionModel>().Where(x => x.FirmaId == firma);
                if (bereich is not null)
                    abfrage = abfrage.Where(x => x.Bereich == bereich);
                var antwort = await abfrage
                    .Order("zeit_utc", Constants.Ordering.Descending, nullPosition: Constants.NullPosition.Last)
                    .Order("id", Constants.Ordering.Descending, nullPosition: Constants.NullPosition.Last)
                    .Range(alle.Count, alle.Count + anzahl - 1)
                    .Get(ct);
                foreach (var z in antwort.Models)
                {
                    z.ZeitUtc = PostgrestZeit.AlsUtc(z.ZeitUtc);
                    alle.Add(z);
                }
                // A page shorter than requested means no further rows exist.
                if (antwort.Models.Count < anzahl)
                    break;
            }
            return alle;
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            return Array.Empty<EbayAktionModel>();
        }
    }

    /// <summary>
    /// Zeitpunkt für die Abfrage: immer in UTC mit <c>Z</c> und siebenstelligen Sekundenbruchteilen,
    /// kulturunabhängig formatiert.
    /// </summary>
    private static string UtcText(DateTime wert)
        => EbayZentraleRegeln.Utc(wert).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts the three timestamps in place and returns the same instance, so it can be used
    /// directly inside Select.
    /// </summary>
    private static EbayDatensatzModel Utc(EbayDatensatzModel z)
    {
        z.DatumUtc = PostgrestZeit.AlsUtc(z.DatumUtc);
        z.AbgerufenUtc = PostgrestZeit.AlsUtc(z.AbgerufenUtc);
        z.GeaendertUtc = PostgrestZeit.AlsUtc(z.GeaendertUtc);
        return z;
    }

    /// <summary>Konflikt über Firma, Bereich und Schlüssel.</summary>
    private static readonly QueryOptions UpsertDatensaetze = new()
        { OnConflict = "firma_id,bereich,schluessel", Returning = QueryOptions.ReturnType.Minimal };

    /// <summary>Konflikt über Firma und Bereich: eine Zeile je Bereich.</summary>
    private static readonly QueryOptions UpsertAbrufstand = new()
        { OnConflict = "firma_id,bereich", Returning = QueryOptions.ReturnType.Minimal };

    /// <summary>
    /// Representation makes the insert return the stored row, which is the only source of the
    /// generated id.
    /// </summary>
    private static readonly QueryOptions MitAntwort = new() { Returning = QueryOptions.ReturnType.Representation };

    #region Schreibzeilen

    /// <summary>
    /// Write-only mapping of the records table that declares no id column, so upserts send only
    /// these columns.
    /// </summary>
    [Table("ebay_datensaetze")]
    private sealed class DatensatzSchreibzeile : BaseModel
    {
        [Column("firma_id")] public int FirmaId { get; set; }
        [Column("bereich")] public string Bereich { get; set; } = "";
        [Column("schluessel")] public string Schluessel { get; set; } = "";
        [Column("titel")] public string Titel { get; set; }
        [Column("status")] public string Status { get; set; }
        [Column("datum_utc")] public DateTime? DatumUtc { get; set; }
        [Column("betrag")] public decimal? Betrag { get; set; }
        [Column("waehrung")] public string Waehrung { get; set; }
        [Column("bezug")] public string Bezug { get; set; }
        [Column("kunde")] public string Kunde { get; set; }
        [Column("daten_json")] public string DatenJson { get; set; } = "{}";
        [Column("abgerufen_utc")] public DateTime AbgerufenUtc { get; set; }
        [Column("geaendert_utc")] public DateTime GeaendertUtc { get; set; }
        [Column("version")] public int Version { get; set; }

        /// <summary>
        /// Copies the prepared model field by field; company and area come from the rows already
        /// prepared with the login's company.
        /// </summary>
        public static DatensatzSchreibzeile Aus(EbayDatensatzModel z) => new()
        {
            FirmaId = z.FirmaId,
            Bereich = z.Bereich,
            Schluessel = z.Schluessel,
            Titel = z.Titel,
            Status = z.Status,
            DatumUtc = z.DatumUtc,
            Betrag = z.Betrag,
            Waehrung = z.Waehrung,
            Bezug = z.Bezug,
            Kunde = z.Kunde,
            DatenJson = z.DatenJson,
            AbgerufenUtc = z.AbgerufenUtc,
            GeaendertUtc = z.GeaendertUtc,
            Version = z.Version
        };
    }

    /// <summary>
    /// Write-only mapping of the fetch-state table, likewise declaring no id column, used for the
    /// single-row upsert in AbrufstandSetzenAsync.
    /// </summary>
    [Table("ebay_abrufstand")]
    private sealed class AbrufstandSchreibzeile : BaseModel
    {
        [Column("firma_id")] public int FirmaId { get; set; }
        [Column("bereich")] public string Bereich { get; set; } = "";
        [Column("beginn_utc")] public DateTime? BeginnUtc { get; set; }
        [Column("ende_utc")] public DateTime? EndeUtc { get; set; }
        [Column("erfolg")] public bool Erfolg { get; set; }
        [Column("anzahl")] public int Anzahl { get; set; }
        [Column("fortsetzung")] public string Fortsetzung { get; set; }
        [Column("fehler")] public string Fehler { get; set; }
        [Column("geaendert_utc")] public DateTime GeaendertUtc { get; set; }

        /// <summary>
        /// Field-by-field copy of the prepared fetch state, including its continuation and error
        /// texts.
        /// </summary>
        public static AbrufstandSchreibzeile Aus(EbayAbrufstandModel s) => new()
        {
            FirmaId = s.FirmaId,
            Bereich = s.Bereich,
            BeginnUtc = s.BeginnUtc,
            EndeUtc = s.EndeUtc,
            Erfolg = s.Erfolg,
            Anzahl = s.Anzahl,
            Fortsetzung = s.Fortsetzung,
            Fehler = s.Fehler,
            GeaendertUtc = s.GeaendertUtc
        };
    }

    #endregion
}
