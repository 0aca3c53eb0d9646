/*
 * Wraps the reservation store for order documents behind ILagerReservierungRepository. It runs
 * four database RPCs (reconcile, book sale, book correction return, balance) and reads
 * reservations, allocations and log rows with PostgREST queries. Every call first validates the
 * session and takes the company id from it: RPC payloads get it written into "firma_id", and
 * queries filter on it. When the error text reports a missing table or function, RPC methods
 * return their result type's OhneMigration value and reads return empty lists. Multi-page reads go
 * through ExportSeitenLader, paging on ascending Id.
 */
namespace BribeRio.Database.SupabaseRepository;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using BribeRio.SharedModels.Lager.Reservierung;
using Supabase.Postgrest.Constants;

/// <summary>
/// Reservierungen je Auftragsbeleg (<c>ui_auftrag_reservierung</c>) als
/// Repository und RPCs.
/// Die Buchungs- und Stornologik lebt in der Datenbank (<c>auftrag_reservierung_abgleichen</c>,
/// <c>lager_verkauf_buchen</c>, <c>auftrag_reservierungen_ausgleichen</c>) und wird hier NUR
/// ausgefuehrt. <c>firma_id</c> kommt aus der eingeloggten Session, nie uebergeben.
/// </summary>
public sealed class SupabaseLagerReservierungRepository : ILagerReservierungRepository
{
    /// <summary>RPC-Funktionsname fuer den Reservierungsabgleich.</summary>
    public const string RpcAbgleichen = "auftrag_reservierung_abgleichen";

    /// <summary>RPC-Funktionsname fuer die Verkaufsbuchung.</summary>
    public const string RpcVerkaufBuchen = "lager_verkauf_buchen";

    /// <summary>RPC-Funktionsname fuer den Reservierungsausgleich.</summary>
    public const string RpcAusgleichen = "auftrag_reservierungen_ausgleichen";

    /// <summary>RPC-Funktionsname Korrektur-Rueckgabe-Buchung.</summary>
    public const string RpcKorrekturRueckgabeBuchen = "lager_korrektur_rueckgabe_buchen";

    // Sammel-Lesen in Bloecken: ein einzelner `GET type=within` koennte an der PostgREST-
    // URL-Grenze scheitern, Block um Block ist unbegrenzt sicher.
    private const int IdsJeBlock = 200;
    /// <summary>
    /// Page size for the paged reads. Range(0, ZeilenJeSeite - 1) asks for rows 0 to 499 inclusive,
    /// so each request returns up to 500 rows, each page starting after the last Id already seen.
    /// </summary>
    private const int ZeilenJeSeite = 500;
    private readonly DatabaseSupabase _db;

    /// <summary>Erstellt das Repository um die Basis-Datenbank.</summary>
    /// <param name="db">Die Datenbank-Sitzung.</param>
    public SupabaseLagerReservierungRepository(DatabaseSupabase db)
    {
        // A null database is rejected here, so no later method needs to check _db.
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    // Erkennt ueber den Meldetext, dass ein Datenbankobjekt (Tabelle, Funktion) noch fehlt,
    // die Migration also noch nicht eingespielt ist.
    private static bool IstMigrationFehlt(Exception ex) =>
        SupabaseLagerFotoRepository.IstFehlendesObjekt(InventurKampagnenNichtVerfuegbarException.Fehlertext(ex));

    /// <inheritdoc/>
    public async Task<ReservierungsAbgleichErgebnis> AbgleichenAsync(ReservierungsAbgleichAuftrag auftrag)
    {
        ArgumentNullException.ThrowIfNull(auftrag);
        // RufeAsync adds the session's firma_id to the JObject built by BaueAbgleich and returns
        // null when the function is missing.
        var antwort = await RufeAsync(RpcAbgleichen, AuftragsReservierungFormat.BaueAbgleich(auftrag));
        // A null answer becomes OhneMigration; any other answer is the raw response text handed to
        // LiesAbgleich for parsing.
        return antwort is null
            ? ReservierungsAbgleichErgebnis.OhneMigration()
            : AuftragsReservierungFormat.LiesAbgleich(antwort);
    }

    /// <inheritdoc/>
    public async Task<VerkaufsBuchungsErgebnis> VerkaufBuchenAsync(
        VerkaufsBuchungsAuftrag auftrag)
    {
        ArgumentNullException.ThrowIfNull(auftrag);
        var antwort = await RufeAsync(
            RpcVerkaufBuchen,
            AuftragsReservierungFormat.BaueVerkauf(auftrag));
        // Same null-to-OhneMigration mapping as AbgleichenAsync, here parsed by LiesVerkauf.
        return antwort is null
            ? VerkaufsBuchungsErgebnis.OhneMigration()
            : AuftragsReservierungFormat.LiesVerkauf(antwort);
    }

    /// <inheritdoc/>
    public async Task<VerkaufsBuchungsErgebnis> KorrekturRueckgabeBuchenAsync(
        VerkaufsBuchungsAuftrag auftrag,
        int rechnungNr,
        IReadOnlyDictionary<int, int> rueckgabe)
    {
        ArgumentNullException.ThrowIfNull(auftrag);
        // Only auftrag is checked for null here; rechnungNr and rueckgabe go unchecked to
        // BaueKorrekturRueckgabe.
        var antwort = await RufeAsync(
            RpcKorrekturRueckgabeBuchen,
            AuftragsReservierungFormat.BaueKorrekturRueckgabe(auftrag, rechnungNr, rueckgabe));
        // The correction return shares VerkaufsBuchungsErgebnis with the sale booking, so its
        // answer is parsed by the same LiesVerkauf.
        return antwort is null
            ? VerkaufsBuchungsErgebnis.OhneMigration()
            : AuftragsReservierungFormat.LiesVerkauf(antwort);
    }

    /// <inheritdoc/>
    public async Task<ReservierungsAusgleichErgebnis> AusgleichenAsync(
        ReservierungsAusgleichAuftrag auftrag)
    {
        ArgumentNullException.ThrowIfNull(auftrag);
        var antwort = await RufeAsync(RpcAusgleichen, AuftragsReservierungFormat.BaueAusgleich(auftrag));
        // Same null-to-OhneMigration mapping, parsed by LiesAusgleich.
        return antwort is null
            ? ReservierungsAusgleichErgebnis.OhneMigration()
            : AuftragsReservierungFormat.LiesAusgleich(antwort);
    }

    // null = RPC-Funktion fehlt noch.
    private async Task<string?> RufeAsync(string funktion, JObject auftrag)
    {
        // Session check and company lookup sit outside the try, so a missing company id is thrown
        // to the caller and is not read as a missing migration.
        await _db.EnsureSessionValidAsync();
        // Assigning by key replaces any firma_id the builder may have set, and it changes the
        // passed JObject itself.
        auftrag["firma_id"] = _db.GetFirmaIdOrThrow();
        try
        {
            // The whole payload goes to the database function as its single parameter p_auftrag.
            var response = await _db.Client.Rpc(funktion, new Dictionary<string, object?> { { "p_auftrag", auftrag } });
            // A null response or null Content also yields null, which callers map to OhneMigration
            // in the same way as a missing function.
            return response?.Content;
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            // Only exceptions whose text reads as a missing object are caught; every other error
            // propagates.
            return null;
        }
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<AuftragReservierung>> GetFuerBelegAsync(
        string belegTyp,
        string belegNummer)
    {
        // Blank type or number returns an empty list without any database call.
        if (string.IsNullOrWhiteSpace(belegTyp) || string.IsNullOrWhiteSpace(belegNummer))
        {
            return Array.Empty<AuftragReservierung>();
        }
        // Trimmed values are used in the filters, so " RE " matches a stored "RE".
        var typ = belegTyp.Trim();
        var nummer = belegNummer.Trim();
        try
        {
            await _db.EnsureSessionValidAsync();
            var firmaId = _db.GetFirmaIdOrThrow();
            // One request with no Range, so unlike the product reads this is not paged.
            var ergebnis = await _db.Client.From<AuftragReservierung>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.BelegTyp == typ)
                .Where(x => x.BelegNummer == nummer)
                .Order(x => x.PositionIndex, Ordering.Ascending, NullPosition.First)
                .Get();
            // Null Models counts as empty; the client-side sort with Id as tiebreaker gives a
            // fixed order for rows with equal PositionIndex.
            return (ergebnis.Models ?? new List<AuftragReservierung>())
                .OrderBy(r => r.PositionIndex)
                .ThenBy(r => r.Id)
                .ToList();
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            return Array.Empty<AuftragReservierung>();
        }
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<AuftragReservierung>> GetFuerProduktAsync(int produktId, bool nurAktive = true)
    {
        // Ids of zero or below return an empty list without a query.
        if (produktId <= 0) { return Array.Empty<AuftragReservierung>(); }
        try
        {
            await _db.EnsureSessionValidAsync();
            var firmaId = _db.GetFirmaIdOrThrow();
            // The loader passes the last Id seen into this lambda and reads each row's Id through
            // the key selector r => r.Id to carry paging forward.
            var liste = await ExportSeitenLader.LadeAlleAsync(async (letzteId) =>
            {
                var abfrage = _db.Client.From<AuftragReservierung>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.ProduktId == produktId)
                    .Where(x => x.Id > letzteId);
                // With nurAktive (the default), inactive reservations are left out on the server.
                if (nurAktive)
                {
                    abfrage = abfrage.Where(x => x.Aktiv == true);
                }
                var ergebnis = await abfrage.Order(x => x.Id, Ordering.Ascending, NullPosition.First)
                    .Range(0, ZeilenJeSeite - 1).Get();
                return ergebnis.Models;
            }, r => r.Id);
            // Pages load in Id order; the result is re-sorted by PrioritaetDatum, with Id as
            // tiebreaker.
            return liste.OrderBy(r => r.PrioritaetDatum).ThenBy(r => r.Id).ToList();
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            return Array.Empty<AuftragReservierung>();
        }
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<AuftragReservierung>> GetAktiveAsync()
    {
        try
        {
            await _db.EnsureSessionValidAsync();
            var firmaId = _db.GetFirmaIdOrThrow();
            // Unlike the other reads, the loader's result is returned as is, in ascending Id
            // order.
            return await ExportSeitenLader.LadeAlleAsync(async (letzteId) =>
            {
                var ergebnis = await _db.Client.From<AuftragReservierung>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.Aktiv == true)
                    .Where(x => x.Id > letzteId)
                    .Order(x => x.Id, Ordering.Ascending, NullPosition.First)
                    .Range(0, ZeilenJeSeite - 1).Get();
                return ergebnis.Models;
            }, r => r.Id);
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            return Array.Empty<AuftragReservierung>();
        }
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<AuftragReservierungZuteilung>> GetZuteilungenAsync(
        IReadOnlyCollection<int>? produktIds = null)
    {
        try
        {
            await _db.EnsureSessionValidAsync();
            var firmaId = _db.GetFirmaIdOrThrow();
            // Null means every allocation of the company; an empty collection instead yields an
            // empty list, because the block loop below runs zero times.
            if (produktIds is null)
            {
                var alle = await ExportSeitenLader.LadeAlleAsync(async (letzteId) =>
                {
                    var ergebnis = await _db.Client.From<AuftragReservierungZuteilung>()
                        .Where(x => x.FirmaId == firmaId)
                        .Where(x => x.Id > letzteId)
                        .Order(x => x.Id, Ordering.Ascending, NullPosition.First)
                        .Range(0, ZeilenJeSeite - 1).Get();
                    return ergebnis.Models;
                }, z => z.Id);
                return alle.OrderBy(z => z.ProduktId).ThenBy(z => z.LagerortId).ThenBy(z => z.Id).ToList();
            }
            // Non-positive ids and duplicates are dropped, e.g. [5, 5, 0, 7] becomes [5, 7].
            var ids = produktIds.Where(i => i > 0).Distinct().ToList();
            var ergebnis2 = new List<AuftragReservierungZuteilung>();
            // Blocks of IdsJeBlock ids: 450 ids give starts 0, 200 and 400, that is blocks of 200,
            // 200 and 50, each paged on its own.
            for (var start = 0; start < ids.Count; start += IdsJeBlock)
            {
                // Ids are boxed to object because the In filter takes a list of objects.
                var block = ids.Skip(start).Take(IdsJeBlock).Select(i => (object)i).ToList();
                ergebnis2.AddRange(await ExportSeitenLader.LadeAlleAsync(async (letzteId) =>
                {
                    var ergebnis = await _db.Client.From<AuftragReservierungZuteilung>()
                        .Where(x => x.FirmaId == firmaId)
                        .Filter("produkt_id", Operator.In, block)
                        .Where(x => x.Id > letzteId)
                        .Order(x => x.Id, Ordering.Ascending, NullPosition.First)
                        .Range(0, ZeilenJeSeite - 1).Get();
                    return ergebnis.Models;
                }, z => z.Id));
            }
            // Because the ids are distinct, blocks cover disjoint products and the merged list
            // holds no row twice; it is sorted like the unfiltered branch.
            return ergebnis2.OrderBy(z => z.ProduktId).ThenBy(z => z.LagerortId).ThenBy(z => z.Id).ToList();
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            return Array.Empty<AuftragReservierungZuteilung>();
        }
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<AuftragReservierungProtokoll>> GetProtokollAsync(
        int? produktId = null,
        string? belegTyp = null,
        string? belegNummer = null,
        int limit = 200)
    {
        try
        {
            await _db.EnsureSessionValidAsync();
            var firmaId = _db.GetFirmaIdOrThrow();
            var abfrage = _db.Client.From<AuftragReservierungProtokoll>().Where(x => x.FirmaId == firmaId);
            if (produktId.HasValue)
            {
                // The value is copied into a local so the filter lambda compares against a plain
                // int.
                var id = produktId.GetValueOrDefault();
                abfrage = abfrage.Where(x => x.ProduktId == id);
            }
            if (!string.IsNullOrWhiteSpace(belegTyp))
            {
                var typ = belegTyp.Trim();
                abfrage = abfrage.Where(x => x.BelegTyp == typ);
            }
            if (!string.IsNullOrWhiteSpace(belegNummer))
            {
                var nummer = belegNummer.Trim();
                abfrage = abfrage.Where(x => x.BelegNummer == nummer);
            }
            // The newest Ids are taken first, and limit is clamped to 1..5000, so 0 becomes 1 and
            // 10000 becomes 5000.
            var ergebnis = await abfrage.Order(x => x.Id, Ordering.Descending, NullPosition.First)
                .Limit(Math.Clamp(limit, 1, 5000)).Get();
            // The limit picked rows by highest Id; this sorts only those rows by ZeitpunktUtc,
            // newest first, with Id as tiebreaker.
            return (ergebnis.Models ?? new List<AuftragReservierungProtokoll>())
                .OrderByDescending(z => z.ZeitpunktUtc)
                .ThenByDescending(z => z.Id)
                .ToList();
        }
        catch (Exception ex) when (IstMigrationFehlt(ex))
        {
            return Array.Empty<AuftragReservierungProtokoll>();
        }
    }
}
